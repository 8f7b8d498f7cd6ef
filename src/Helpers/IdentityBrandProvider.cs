/*
 * Finds the office logo as raw bytes, first in the database and then in a configured file. It
 * looks up an attachment entity type by name at runtime and opens its set through reflection. The
 * set is sorted newest first by whichever timestamp or Id properties exist, then filtered to rows
 * whose flag or text fields mention a logo. Loaded rows are ranked in memory so logo-like rows
 * come first, and each row is probed for a byte array, a file path and a Base64 string, in that
 * order. Every step swallows its own failures, so any error falls back to the configured path and,
 * at worst, null.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;

using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Configuration;

namespace IxreNor.Helpers
{
    public static class IdentityBrandProvider
    {
        /// <summary>
        /// Returns the first non-empty bytes found and never checks that they are PNG or even an
        /// image. The context is disposed when the try block ends, after the rows have been loaded
        /// and probed, so every reflection read runs on objects already in memory.
        /// </summary>
        public static async Task<byte[]?> GetOfficeLogoPngBytesAsync()
        {
            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                // Tries the assembly-qualified name first, then scans every loaded assembly with a
                // case-insensitive lookup. If neither finds the type, the database is skipped and
                // only the configured path is used.
                var entityType = System.Type.GetType("IxreNor.Entities.IdentityAttachment, IxreNor")
                                ?? AppDomain.CurrentDomain.GetAssemblies()
                                    .Select(a => a.GetType("IxreNor.Entities.IdentityAttachment", throwOnError: false, ignoreCase: true))
                                    .FirstOrDefault(t => t != null);

                if (entityType != null)
                {
                    var queryable = CreateSetAsQueryable(db, entityType);
                    // Null means neither Set approach produced a query for the type, so the
                    // database route is abandoned.
                    if (queryable == null)
                        return await TryFromConfigPathAsync().ConfigureAwait(false);

                    var orderedQuery = OrderByLatestFirst(queryable, entityType);

                    List<object> rows;
                    try
                    {
                        // The filtered query keeps at most 20 rows. If it throws
                        // InvalidOperationException, for example when EF Core cannot translate the
                        // built predicate, the newest 50 unfiltered rows are loaded instead and
                        // ranking happens only in memory.
                        rows = await QueryTake(WhereLooksLikeLogo(orderedQuery, entityType), 20).ToListAsync().ConfigureAwait(false);
                    }
                    catch (InvalidOperationException)
                    {
                        rows = await QueryTake(orderedQuery, 50).ToListAsync().ConfigureAwait(false);
                    }

                    // For each row, bytes are tried first, then the file path, then Base64. A row
                    // whose path points to a missing file still falls through to its Base64 field
                    // before the next row is tried.
                    foreach (var row in PrioritizeLikelyLogos(rows))
                    {
                        var bytes = TryExtractBytes(row);
                        if (bytes is { Length: > 0 })
                            return bytes;

                        var filePath = TryExtractFilePath(row);
                        var fileBytes = ReadFileIfExists(filePath);
                        if (fileBytes is { Length: > 0 })
                            return fileBytes;

                        var b64 = TryExtractBase64(row);
                        var fromB64 = DecodeBase64Safe(b64);
                        if (fromB64 is { Length: > 0 })
                            return fromB64;
                    }
                }
            }
            catch
            {
            }

            // Reached when no entity type exists, when no row yields bytes, or when anything above
            // throws.
            return await TryFromConfigPathAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the file at ConfigStore.EffectiveOfficeLogoPath, and a blank path, a missing file
        /// or a read error all give null. The read itself is synchronous, and the result is only
        /// wrapped in a completed task.
        /// </summary>
        private static async Task<byte[]?> TryFromConfigPathAsync()
        {
            try
            {
                var path = ConfigStore.EffectiveOfficeLogoPath;
                var bytes = ReadFileIfExists(path);
                if (bytes is { Length: > 0 })
                    return await Task.FromResult(bytes).ConfigureAwait(false);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// First invokes a non-generic DbContext.Set(Type) when that overload exists, then falls
        /// back to the public parameterless generic Set&lt;T&gt;() closed over entityType. Either
        /// result is exposed as IQueryable&lt;object&gt;, so callers can keep composing the query
        /// without knowing T. Null means both attempts failed or threw.
        /// </summary>
        private static IQueryable<object>? CreateSetAsQueryable(DbContext db, Type entityType)
        {
            try
            {
                var setByType = typeof(DbContext).GetMethod("Set", new[] { typeof(Type) });
                if (setByType != null)
                {
                    var nonGenericSet = setByType.Invoke(db, new object[] { entityType }) as IQueryable;
                    if (nonGenericSet != null) return nonGenericSet.Cast<object>();
                }

                var setGeneric = typeof(DbContext)
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "Set" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

                if (setGeneric != null)
                {
                    var gm = setGeneric.MakeGenericMethod(entityType);
                    if (gm.Invoke(db, null) is IQueryable genericSet) return genericSet.Cast<object>();
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Builds one predicate in the shape x =&gt; x.IsLogo == true || (x.Category != null
        /// &amp;&amp; (x.Category.Contains("logo") || x.Category.Contains(Arabic term))) || and so
        /// on. It covers whichever listed properties exist with the right type, so the filter runs
        /// inside the query. If no property qualifies, or building fails, the query is returned
        /// unfiltered.
        /// </summary>
        private static IQueryable<object> WhereLooksLikeLogo(IQueryable<object> query, Type t)
        {
            try
            {
                var param = Expression.Parameter(t, "x");
                Expression? body = null;

                var isLogo = t.GetProperty("IsLogo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (isLogo != null && isLogo.PropertyType == typeof(bool))
                {
                    var prop = Expression.Property(param, isLogo);
                    var eq = Expression.Equal(prop, Expression.Constant(true));
                    body = Or(body, eq);
                }

                var names = new[] { "Category", "Type", "Kind", "Name", "Title", "FileName" };
                foreach (var pn in names)
                {
                    var p = t.GetProperty(pn, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    // Only string-typed properties take part, so a property of another type, such
                    // as an enum named Type, is skipped.
                    if (p == null || p.PropertyType != typeof(string)) continue;

                    var strProp = Expression.Property(param, p);
                    // The null test is joined with AndAlso, so Contains is never evaluated on a
                    // null value when the predicate runs in memory.
                    var notNull = Expression.NotEqual(strProp, Expression.Constant(null, typeof(string)));

                    // This single-argument overload passes no comparison option, so case handling
                    // is left to the query provider. LooksLikeLogoRow, by contrast, compares
                    // case-insensitively.
                    var mi = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) })!;
                    var containsLogo = Expression.Call(strProp, mi, Expression.Constant("logo"));
                    var containsAr = Expression.Call(strProp, mi, Expression.Constant("شعار"));

                    var either = Expression.OrElse(containsLogo, containsAr);
                    var cond = Expression.AndAlso(notNull, either);

                    body = Or(body, cond);
                }

                if (body == null) return query;

                var lambda = Expression.Lambda(body, param);
                return ApplyWhere(query, t, lambda);
            }
            catch
            {
                return query;
            }
        }

        /// <summary>
        /// Sorts descending by UpdatedAt, ModifiedAt, CreatedAt and Id, using only the ones the
        /// type has. For a type with just CreatedAt and Id, the result is
        /// OrderByDescending(CreatedAt).ThenByDescending(Id). A type with none of them comes back
        /// cast but unsorted, and any failure returns the original query.
        /// </summary>
        private static IQueryable<object> OrderByLatestFirst(IQueryable<object> query, Type entityType)
        {
            try
            {
                var order = new[]
                {
                    (Name: "UpdatedAt", Desc: true),
                    (Name: "ModifiedAt", Desc: true),
                    (Name: "CreatedAt", Desc: true),
                    (Name: "Id", Desc: true),
                };

                // The key lambdas take a parameter of the entity type, so the query must be typed
                // by that entity before ordering.
                var typed = ConvertToEntityQueryable(query, entityType);

                bool applied = false;
                foreach (var (name, desc) in order)
                {
                    var p = entityType.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p == null) continue;

                    typed = ApplyOrder(typed, entityType, p, first: !applied, desc: desc);
                    applied = true;
                }

                return typed.Cast<object>();
            }
            catch
            {
                return query;
            }
        }

        /// <summary>
        /// Invokes Queryable.Take&lt;object&gt; through reflection, using the first two-parameter
        /// overload found, so the row limit becomes part of the composed query.
        /// </summary>
        private static IQueryable<object> QueryTake(IQueryable<object> query, int count)
        {
            var takeMethod = typeof(Queryable).GetMethods().First(m => m.Name == "Take" && m.GetParameters().Length == 2);
            var gmTake = takeMethod.MakeGenericMethod(typeof(object));
            return (IQueryable<object>)gmTake.Invoke(null, new object[] { query, count })!;
        }

        /// <summary>
        /// Casts back to the entity type because the predicate's parameter has that type, applies
        /// Queryable.Where, and then exposes the result as IQueryable&lt;object&gt; again.
        /// </summary>
        private static IQueryable<object> ApplyWhere(IQueryable<object> source, Type entityType, LambdaExpression predicate)
        {
            var typed = ConvertToEntityQueryable(source, entityType);

            var whereMethod = typeof(Queryable).GetMethods().First(m => m.Name == "Where" && m.GetParameters().Length == 2);
            var gm = whereMethod.MakeGenericMethod(entityType);

            var result = (IQueryable)gm.Invoke(null, new object?[] { typed, predicate })!;
            return result.Cast<object>();
        }

        /// <summary>
        /// Returns the source unchanged when the first generic argument of its runtime type is
        /// already entityType. Otherwise it wraps the source in Queryable.Cast to the entity type,
        /// so typed Where and OrderBy calls can bind.
        /// </summary>
        private static IQueryable ConvertToEntityQueryable(IQueryable<object> source, Type entityType)
        {
            if (source.GetType().IsGenericType && source.GetType().GetGenericArguments()[0] == entityType)
                return source;

            var castMethod = typeof(Queryable).GetMethods().First(m => m.Name == "Cast" && m.GetParameters().Length == 1);
            var gm = castMethod.MakeGenericMethod(entityType);
            return (IQueryable)gm.Invoke(null, new object[] { source })!;
        }

        private static IQueryable ApplyOrder(IQueryable source, Type entityType, PropertyInfo keyProp, bool first, bool desc)
        {
            var p = Expression.Parameter(entityType, "x");
            var keyExpr = Expression.Lambda(Expression.Property(p, keyProp), p);

            // A sort starts fresh for the first key, or whenever the source is not yet an
            // IOrderedQueryable, because the ThenBy overloads accept only ordered sources. Later
            // keys use ThenBy, so earlier keys stay primary.
            var startNew = first || source is not IOrderedQueryable;

            var methodName =
                startNew
                    ? (desc ? "OrderByDescending" : "OrderBy")
                    : (desc ? "ThenByDescending" : "ThenBy");

            var generic = typeof(Queryable).GetMethods()
                .Where(m => m.Name == methodName && m.GetParameters().Length == 2)
                .Single();

            // The generic method is closed over both the entity type and the key property's own
            // type, which lets DateTime and int keys alike bind.
            var gm = generic.MakeGenericMethod(entityType, keyProp.PropertyType);
            return (IQueryable)gm.Invoke(null, new object[] { source, keyExpr })!;
        }

        /// <summary>
        /// Combines predicates with short-circuit OrElse, and starts from the right-hand predicate
        /// alone when nothing has been combined yet.
        /// </summary>
        private static Expression Or(Expression? left, Expression right)
            => left == null ? right : Expression.OrElse(left, right);

        /// <summary>
        /// Yields the rows LooksLikeLogoRow accepts first and the rest afterwards, with each group
        /// keeping the newest-first order from the query. The input is listed once so both passes
        /// see the same rows, and null input yields nothing.
        /// </summary>
        private static IEnumerable<object> PrioritizeLikelyLogos(IEnumerable<object>? rows)
        {
            var list = (rows ?? Enumerable.Empty<object>()).ToList();

            foreach (var r in list.Where(LooksLikeLogoRow))
                yield return r;

            foreach (var r in list.Where(r => !LooksLikeLogoRow(r)))
                yield return r;
        }

        /// <summary>
        /// Checks in memory, case-insensitively, for a true IsLogo or a logo mention in the
        /// filter's text fields plus Notes and ContentType. This also ranks the rows fetched by the
        /// unfiltered fallback. Reflection errors count as not a logo.
        /// </summary>
        private static bool LooksLikeLogoRow(object row)
        {
            if (row == null) return false;

            try
            {
                var t = row.GetType();

                var isLogo = t.GetProperty("IsLogo", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (isLogo?.PropertyType == typeof(bool))
                {
                    var v = isLogo.GetValue(row);
                    if (v is bool b && b) return true;
                }

                var names = new[] { "Category", "Type", "Kind", "Name", "Title", "FileName", "Notes", "ContentType" };
                foreach (var pn in names)
                {
                    var p = t.GetProperty(pn, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p?.PropertyType != typeof(string)) continue;

                    var s = p.GetValue(row) as string;
                    if (string.IsNullOrWhiteSpace(s)) continue;

                    if (s.Contains("logo", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("شعار", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns the first non-empty byte[] among the candidate names, in list order. An empty
        /// array is skipped like null, so the next candidate is tried.
        /// </summary>
        private static byte[]? TryExtractBytes(object row)
        {
            try
            {
                var t = row.GetType();

                var candidates = new[] { "Content", "Bytes", "Data", "Blob", "FileBytes", "ImageBytes", "LogoBytes" };

                foreach (var n in candidates)
                {
                    var p = t.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null && p.PropertyType == typeof(byte[]))
                    {
                        var v = p.GetValue(row) as byte[];
                        if (v is { Length: > 0 }) return v;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the first non-blank string among the path candidates. Whether that file exists
        /// is checked later by ReadFileIfExists.
        /// </summary>
        private static string? TryExtractFilePath(object row)
        {
            try
            {
                var t = row.GetType();
                var candidates = new[] { "FilePath", "Path", "LogoPath", "ImagePath", "PhysicalPath" };

                foreach (var n in candidates)
                {
                    var p = t.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null && p.PropertyType == typeof(string))
                    {
                        var s = p.GetValue(row) as string;
                        if (!string.IsNullOrWhiteSpace(s)) return s;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the first non-blank string among the Base64 candidates. Decoding and data-URI
        /// handling happen in DecodeBase64Safe.
        /// </summary>
        private static string? TryExtractBase64(object row)
        {
            try
            {
                var t = row.GetType();
                var candidates = new[] { "Base64", "ContentBase64", "DataBase64" };

                foreach (var n in candidates)
                {
                    var p = t.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p != null && p.PropertyType == typeof(string))
                    {
                        var s = p.GetValue(row) as string;
                        if (!string.IsNullOrWhiteSpace(s)) return s;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// A blank path, a missing file or any read error, such as denied access, gives null
        /// instead of throwing.
        /// </summary>
        private static byte[]? ReadFileIfExists(string? path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    return File.ReadAllBytes(path);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Accepts plain Base64 or a data URI. For data:image/png;base64,PAYLOAD, the text before
        /// the first comma contains base64, so only PAYLOAD is decoded. A comma at index 0, or a
        /// prefix without base64, leaves the string whole. Malformed input makes
        /// Convert.FromBase64String throw, which yields null.
        /// </summary>
        private static byte[]? DecodeBase64Safe(string? base64)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(base64)) return null;

                var comma = base64.IndexOf(',');
                if (comma > 0 && base64[..comma].Contains("base64", StringComparison.OrdinalIgnoreCase))
                    base64 = base64[(comma + 1)..];

                return Convert.FromBase64String(base64);
            }
            catch { }

            return null;
        }
    }
}
