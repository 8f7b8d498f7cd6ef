/*
 * Serves five reference lists from the database through Entity Framework Core. Each list is kept
 * in a static, process-wide cache under its own key until a time-to-live runs out. Every public
 * getter passes a query delegate to GetOrCreateAsync, which returns a fresh cached list without
 * locking. On a miss it takes a per-key semaphore, checks the cache again, runs the query and
 * stores the result. TryGetFresh both reads entries and evicts stale ones.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxreNor.Contracts;
using IxreNor.Contracts.Services;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.Services
{
    /// <summary>
    /// Reference/lookup data with a tiny in-process cache. Reference
    /// lists change rarely, so caching them for a while removes repeated
    /// SQL round-trips from dialogs that open many times per session.
    /// </summary>
    public class LookupService : ILookupService
    {
        /// <summary>
        /// Static, so every LookupService instance shares one cache. The keys are the literal
        /// strings the getters pass, such as lookup.countries, and Invalidate expects the same
        /// strings.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
        /// <summary>
        /// One semaphore per key, created on first use and kept for the life of the process, so
        /// loads of different lists never wait on each other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

        /// <summary>
        /// How long a cached lookup list is served before re-reading the
        /// database.
        /// </summary>
        public static TimeSpan DefaultTtl { get; set; } = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Value is typed as object because one dictionary stores lists of several element types;
        /// TryGetFresh checks the type when reading.
        /// </summary>
        private sealed class CacheEntry
        {
            public object Value { get; init; } = default!;
            public DateTimeOffset ExpiresAt { get; init; }
        }

        private static SemaphoreSlim GetLock(string key)
            => _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        /// <summary>Drops one cached list (e.g. after its lookup row changed).</summary>
        public static void Invalidate(string key) => _cache.TryRemove(key, out _);

        /// <summary>Drops every cached lookup list.</summary>
        public static void InvalidateAll() => _cache.Clear();

        /// <summary>
        /// Reports a hit only when ExpiresAt is still ahead and Value is a List&lt;T&gt;. For
        /// example, an entry stored at time t with the 30-minute default is a hit until t plus 30
        /// minutes.
        /// </summary>
        private static bool TryGetFresh<T>(string key, out List<T>? value)
        {
            value = null;
            if (_cache.TryGetValue(key, out var entry))
            {
                if (entry.ExpiresAt > DateTimeOffset.UtcNow && entry.Value is List<T> list)
                {
                    value = list;
                    return true;
                }
                // Reached for an expired entry or one holding another element type; removing it
                // makes the caller rebuild the list.
                _cache.TryRemove(new KeyValuePair<string, CacheEntry>(key, entry));
            }
            return false;
        }

        /// <summary>
        /// Returns a cached list for <paramref name="key"/>, building it
        /// with <paramref name="factory"/> on a miss. Concurrent callers
        /// for the same key wait on the same in-flight query instead of
        /// each hammering the database.
        /// </summary>
        private static async Task<List<T>> GetOrCreateAsync<T>(
            string key, Func<Task<List<T>>> factory, TimeSpan? ttl = null)
        {
            // Lock-free fast path. Callers get the very list instance held in the cache, so any
            // change made to it is seen by later callers until the entry expires.
            if (TryGetFresh<T>(key, out var hit)) return hit!;

            var gate = GetLock(key);
            // Waits asynchronously, so a UI thread awaiting this call is not blocked while another
            // caller's query runs.
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Another caller may have filled it while we waited.
                if (TryGetFresh<T>(key, out hit)) return hit!;

                // A null from the factory is stored as an empty list. If the factory throws,
                // nothing is stored, the gate is released and the next caller retries.
                var fresh = await factory().ConfigureAwait(false) ?? new List<T>();
                // The TTL is read when the entry is built, so changing DefaultTtl affects only
                // entries created afterwards.
                var until = DateTimeOffset.UtcNow + (ttl ?? DefaultTtl);
                _cache[key] = new CacheEntry { Value = fresh, ExpiresAt = until };
                return fresh;
            }
            finally
            {
                // Runs on every path, including the early return after the second check; otherwise
                // later callers for this key would wait forever.
                gate.Release();
            }
        }

        public async Task<List<CustomerTypeDto>> GetCustomerTypesAsync()
            => await GetOrCreateAsync("lookup.customer_types", async () =>
            {
                // Each load opens and disposes its own context, since the cached list outlives the
                // query.
                using var db = AppDbContextFactory.CreateDbContext();
                return await db.CustomerTypes
                    .AsNoTracking()
                    .OrderBy(x => x.Id)
                    .Select(x => new CustomerTypeDto
                    {
                        Id = x.Id,
                        NameAr = x.NameAr,
                        NameEn = x.NameEn,
                        IsIndividual = CustomerTypeRules.IsIndividual(x.NameAr, x.NameEn)
                    })
                    .ToListAsync();
            });

        public async Task<List<CountryDto>> GetCountriesAsync()
            => await GetOrCreateAsync("lookup.countries", async () =>
            {
                using var db = AppDbContextFactory.CreateDbContext();
                return await db.Countries
                    .AsNoTracking()
                    .OrderBy(x => x.NameAr)
                    .Select(x => new CountryDto { Iso2 = x.Iso2, NameAr = x.NameAr })
                    .ToListAsync();
            });

        public async Task<List<NationalityDto>> GetNationalitiesAsync()
            => await GetOrCreateAsync("lookup.nationalities", async () =>
            {
                using var db = AppDbContextFactory.CreateDbContext();
                // Loads every row and does all mapping and sorting in memory, because names and
                // order are found by reflection.
                var entities = await db.Nationalities
                    .AsNoTracking()
                    .ToListAsync();
                // Returns the first candidate property, matched ignoring case, whose string value
                // is non-blank after trimming. All names in the first array are tried before any
                // in the second. For example, a row with a blank NameAr but a set NameEn yields
                // the trimmed NameEn. If nothing matches, the result is an empty string.
                string Pick(object obj, string[] candidateNames, string[] candidateEnglishNames)
                {
                    var type = obj.GetType();
                    foreach (var name in candidateNames)
                    {
                        var prop = type.GetProperty(name,
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.IgnoreCase);
                        if (prop == null) continue;
                        if (prop.GetValue(obj) is string value)
                        {
                            value = value.Trim();
                            if (!string.IsNullOrWhiteSpace(value)) return value;
                        }
                    }
                    foreach (var name in candidateEnglishNames)
                    {
                        var prop = type.GetProperty(name,
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.IgnoreCase);
                        if (prop == null) continue;
                        if (prop.GetValue(obj) is string value)
                        {
                            value = value.Trim();
                            if (!string.IsNullOrWhiteSpace(value)) return value;
                        }
                    }
                    return string.Empty;
                }

                // Reads an OrderIndex property as an int, parsing strings or other values' text. A
                // missing property, a null or an unparsable value gives int.MaxValue, so such rows
                // sort after all numbered ones.
                static int GetOrderIndex(object obj)
                {
                    var prop = obj.GetType().GetProperty("OrderIndex",
                            System.Reflection.BindingFlags.Public, null, typeof(object), Type.EmptyTypes, null) ??
                        obj.GetType().GetProperty("OrderIndex",
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.IgnoreCase);
                    if (prop == null) return int.MaxValue;
                    var value = prop.GetValue(obj);
                    if (value == null) return int.MaxValue;
                    switch (value)
                    {
                        case int i:
                            return i;
                        case string s when int.TryParse(s, out var si):
                            return si;
                        default:
                            var text = value.ToString();
                            return int.TryParse(text, out var parsed) ? parsed : int.MaxValue;
                    }
                }

                // Culture-aware comparer with case ignored, used only to order rows that share an
                // order index.
                var arOrder = StringComparer.Create(new CultureInfo("ar-SA"), true);
                return entities
                    .OrderBy(e => GetOrderIndex(e))
                    .ThenBy(e => Pick(e, new[] { "NationalityAr", "NameAr", "ArabicName", "Arabic", "NameAR", "ArName", "TitleAr", "DisplayNameAr", "DisplayName", "Name" }, new[] { "NationalityEn", "NameEn", "EnglishName", "English", "DisplayNameEn" }), arOrder)
                    .Select(e => new NationalityDto
                    {
                        Iso2 = GetStringProp(e, "Iso2"),
                        NameAr = Pick(e, new[] { "NationalityAr", "NameAr", "ArabicName", "Arabic", "NameAR", "ArName", "TitleAr", "DisplayNameAr", "DisplayName", "Name" }, new[] { "NationalityEn", "NameEn", "EnglishName", "English", "DisplayNameEn" })
                    })
                    .ToList();
            });

        /// <summary>
        /// Sorted by DialCode in the database; only the code is carried into the DTO.
        /// </summary>
        public async Task<List<DialCodeDto>> GetDialCodesAsync()
            => await GetOrCreateAsync("lookup.dialcodes", async () =>
            {
                using var db = AppDbContextFactory.CreateDbContext();
                return await db.CountryDialCodes
                    .AsNoTracking()
                    .OrderBy(x => x.DialCode)
                    .Select(x => new DialCodeDto { DialCode = x.DialCode })
                    .ToListAsync();
            });

        public async Task<List<UserDto>> GetLawyersAsync()
            => await GetOrCreateAsync<UserDto>("lookup.lawyers", async () =>
            {
                // Compared ignoring case, so several entries match the same names. A role
                // qualifies if its trimmed Name is in this set or its trimmed Description (the Arabic name) equals the
                // literal below.
                var lawyerRoleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "lawyer", "Lawyer", "Lawyer.Primary", "Lawyer.Associate",
                    "PrimaryLawyer", "AssociateLawyer", "primary_lawyer", "associate_lawyer"
                };

                using var db = AppDbContextFactory.CreateDbContext();

                // All roles are read and then filtered in memory, so that trimming and the
                // case-insensitive set apply to every name.
                var roleRows = await db.Roles
                    .AsNoTracking()
                    .Select(r => new { r.Id, r.Name, r.Description })
                    .ToListAsync();

                var roleIds = roleRows
                    .Where(r =>
                        lawyerRoleNames.Contains((r.Name ?? string.Empty).Trim()) ||
                        (r.Description ?? string.Empty).Trim() == "محامي")
                    .Select(r => r.Id)
                    .Distinct()
                    .ToList();

                // With no matching role, the empty list is returned and cached for the full TTL
                // like any other result.
                if (roleIds.Count == 0) return new List<UserDto>();

                // Users come back once per matching role link, so a user holding two lawyer roles
                // appears twice.
                var userRows = await db.UserRoles
                    .AsNoTracking()
                    .Where(ur => roleIds.Contains(ur.RoleId))
                    .Select(ur => new
                    {
                        ur.User.Id,
                        ur.User.FullName,
                        ur.User.IsActive,
                        ur.User.IsSystem
                    })
                    .ToListAsync();

                // Keeps active, non-system users and collapses duplicates by Id, keeping the
                // first. For example, the two rows for a user with Lawyer.Primary and
                // Lawyer.Associate become one entry before sorting by FullName.
                return userRows
                    .Where(u => u.IsActive && !u.IsSystem)
                    .GroupBy(u => u.Id)
                    .Select(g => g.First())
                    .OrderBy(u => u.FullName)
                    .Select(u => new UserDto { Id = u.Id, FullName = u.FullName })
                    .ToList();
            });

        /// <summary>
        /// Case-insensitive lookup of a public instance property. A missing property, a non-string
        /// value or a null all yield an empty string; otherwise the result is the trimmed text.
        /// </summary>
        private static string GetStringProp(object obj, string propName)
        {
            var prop = obj.GetType().GetProperty(propName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (prop == null) return string.Empty;
            return (prop.GetValue(obj) as string)?.Trim() ?? string.Empty;
        }
    }
}
