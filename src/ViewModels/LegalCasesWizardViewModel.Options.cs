/*
 * Builds the status, case type and court type option lists that the case wizard binds to, and
 * supplies the parsing, messaging, navigation and lookup helpers that its save flow calls. The
 * status list depends on whether the current case already has sessions. Without sessions, only
 * statuses that pass IsStatusAllowedWithoutSessions are offered; with sessions, Open comes first
 * and Registered is dropped. The go-back helpers share one version counter, so a delayed return to
 * the case list runs only if no newer request or cancellation has moved it on. City lookups open a
 * context through GetDb, query the typed City set first, and otherwise fall back to a reflection
 * query over whichever entity type looks like a city table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Threading;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Refills the shared _statusItems collection in place, walking the enum in declaration
        /// order, so that order becomes display order except where Open is forced to the top.
        /// selectedStatusToPreserve is added back when the filters dropped it, so an existing
        /// choice does not vanish from the list. For example, a case with no sessions whose status
        /// fails IsStatusAllowedWithoutSessions still shows that status, after the allowed ones.
        /// </summary>
        private void RebuildStatusItemsCore(LegalCaseStatus? selectedStatusToPreserve)
        {
            _statusItems.Clear();

            // Two rule sets apply. Before any session exists, the list is filtered by
            // IsStatusAllowedWithoutSessions; once sessions exist, every status except Unknown and
            // Registered is offered.
            if (!HasSessionsForCurrentCase())
            {
                foreach (var status in Enum.GetValues(typeof(LegalCaseStatus)).Cast<LegalCaseStatus>())
                {
                    // Unknown is skipped in both branches, so it can never be picked from the list.
                    if (status == LegalCaseStatus.Unknown)
                        continue;

                    if (!IsStatusAllowedWithoutSessions(status))
                        continue;

                    AddStatusItemIfMissing(status);
                }

                // In this branch any non-Unknown selection is kept, even one the allowance filter
                // rejected; the null check on x only guards the lambda.
                if (selectedStatusToPreserve != null &&
                    selectedStatusToPreserve.Value != LegalCaseStatus.Unknown &&
                    !_statusItems.Any(x => x != null && x.Value.Equals(selectedStatusToPreserve.Value)))
                {
                    AddStatusItemIfMissing(selectedStatusToPreserve.Value);
                }
                // Returning here stops the sessions-present rules below from also adding their
                // statuses.
                return;
            }

            // Open is added before the loop so it heads the list once sessions exist, and the loop
            // skips it to avoid a second entry.
            AddStatusItemIfMissing(LegalCaseStatus.Open);

            foreach (var status in Enum.GetValues(typeof(LegalCaseStatus)).Cast<LegalCaseStatus>())
            {
                if (status == LegalCaseStatus.Unknown)
                    continue;

                // Registered is never offered once the case has sessions; RebuildStatusItemsOnly
                // moves a Registered selection to Open in that situation.
                if (status == LegalCaseStatus.Registered)
                    continue;

                if (status == LegalCaseStatus.Open)
                    continue;

                AddStatusItemIfMissing(status);
            }

            // Unlike the branch above, Registered is not preserved here, so a case that gains
            // sessions loses Registered from its choices even when it was selected.
            if (selectedStatusToPreserve != null &&
                selectedStatusToPreserve.Value != LegalCaseStatus.Unknown &&
                selectedStatusToPreserve.Value != LegalCaseStatus.Registered &&
                !_statusItems.Any(x => x != null && x.Value.Equals(selectedStatusToPreserve.Value)))
            {
                AddStatusItemIfMissing(selectedStatusToPreserve.Value);
            }
        }

        // [مهم] هذه الدالة مخصصة فقط لحظة ظهور/تحديث الحالات
        // الهدف: لا نبني قائمة النوع والمحكمة من جديد، ونحتفظ بالقيم المختارة الحالية
        private void RebuildStatusItemsOnly()
        {
            try
            {
                // The three selections are captured before the rebuild so they can be written back
                // afterwards, whatever the rebuild does to the bound lists.
                var currentCaseType = SelectedCaseTypeEnum;
                var currentCourtType = SelectedCourtTypeEnum;
                var currentStatus = SelectedStatusEnum;

                // Passing the current status keeps it in the rebuilt list, except Registered when
                // sessions exist.
                RebuildStatusItemsCore(currentStatus);

                // [مهم] جعل النوع والمحكمة مستقلين عن الحالة
                SelectedCaseTypeEnum = currentCaseType;
                SelectedCourtTypeEnum = currentCourtType;

                // When no status was selected, nothing is reassigned, so a null selection stays
                // null.
                if (currentStatus != null)
                {
                    // Registered is missing from the list once sessions exist, so the selection
                    // moves to Open. In every other case the earlier status is written back, and
                    // it is still present because the core re-added it.
                    if (currentStatus == LegalCaseStatus.Registered && HasSessionsForCurrentCase())
                    {
                        SelectedStatusEnum = LegalCaseStatus.Open;
                    }
                    else
                    {
                        SelectedStatusEnum = currentStatus;
                    }
                }
            }
            catch
            {
                // [مهم] لا نطيح شاشة الجلسات إذا فشل تحديث خيارات الحالة
            }
        }

        /// <summary>
        /// Rebuilds all three lists. The status list goes through the shared core and keeps the
        /// current selection. The case type and court type lists are regenerated from every value
        /// of their enums with no filtering, unlike the status list.
        /// </summary>
        private void BuildOptionsLists()
        {
            RebuildStatusItemsCore(SelectedStatusEnum);

            _caseTypeOptions.Clear();
            foreach (var t in Enum.GetValues(typeof(LegalCaseType)).Cast<LegalCaseType>())
                _caseTypeOptions.Add(new OptionItem<LegalCaseType> { Value = t, Display = GetCaseTypeDisplay(t) });

            _courtTypeOptions.Clear();
            foreach (var c in Enum.GetValues(typeof(LegalCourtType)).Cast<LegalCourtType>())
                _courtTypeOptions.Add(new OptionItem<LegalCourtType> { Value = c, Display = GetCourtTypeDisplay(c) });
        }

        // [مهم] الحفاظ على قيمة الحالة الحالية، بدون قيمة افتراضية عند تحميل قضية
        private void ApplyDefaultStatusIfNeeded()
        {
            try
            {
                // An existing case (positive id) keeps whatever status it loaded, even null. A
                // missing id or one of 0 or less counts as a new case.
                if (EditingLegalCaseId != null && EditingLegalCaseId.Value > 0)
                    return;

                if (SelectedStatusEnum != null)
                    return;

                // A new case without a status starts as Registered. If sessions already exist,
                // RebuildStatusItemsOnly later turns that into Open.
                SelectedStatusEnum = LegalCaseStatus.Registered;
            }
            catch
            {
                // ignore
            }
        }

        // ======================================
        // Helpers
        // ======================================
        private AppDbContext GetDb(out bool shouldDispose)
        {
            // Both branches set shouldDispose to true, so the caller owns and disposes every
            // context returned here, including one from DbProvider.
            if (DbProvider != null)
            {
                shouldDispose = true;
                return DbProvider();
            }
            shouldDispose = true;
            return AppDbContextFactory.CreateDbContext();
        }

        /// <summary>
        /// Reads a property by name through reflection. A null object, a missing or ambiguous
        /// property, or a throwing getter all give null, so callers cannot tell a null value from a
        /// failed lookup.
        /// </summary>
        private static object? TryGetPropValue(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;
                var t = obj.GetType();
                var p = t.GetProperty(propName);
                if (p == null) return null;
                return p.GetValue(obj);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a property by name and returns false instead of throwing. A value whose type
        /// already fits is assigned directly. Otherwise Convert.ChangeType targets the underlying
        /// type of a nullable property, so a string "5" converts with the invariant culture to int
        /// 5 and can fill an int? property.
        /// </summary>
        private static bool TrySetPropValue(object obj, string propName, object? value)
        {
            try
            {
                if (obj == null) return false;
                var t = obj.GetType();
                var p = t.GetProperty(propName);
                if (p == null) return false;
                if (!p.CanWrite) return false;

                if (value == null)
                {
                    p.SetValue(obj, null);
                    return true;
                }

                // Unwrapping Nullable<T> lets both the assignability check and the conversion work
                // against T, which Convert.ChangeType requires.
                var propType = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;

                if (propType.IsAssignableFrom(value.GetType()))
                {
                    p.SetValue(obj, value);
                    return true;
                }

                try
                {
                    var converted = Convert.ChangeType(value, propType, CultureInfo.InvariantCulture);
                    p.SetValue(obj, converted);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first candidate property, in the order given, that yields non-blank text.
        /// Non-string values are formatted with the invariant culture, so an int 7 becomes "7" and
        /// a blank string moves on to the next name.
        /// </summary>
        private static string? TryGetStringProp(object obj, params string[] propNames)
        {
            foreach (var n in propNames)
            {
                var v = TryGetPropValue(obj, n);
                if (v == null) continue;

                if (v is string s)
                {
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                    continue;
                }

                try
                {
                    var str = Convert.ToString(v, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(str)) return str;
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// The first candidate that can be read as an int wins. Other types go through
        /// Convert.ToInt32, so a long 12 gives 12. A non-numeric string throws inside the try and
        /// moves on to the next name; null comes back only when every name fails.
        /// </summary>
        private static int? TryGetIntProp(object obj, params string[] propNames)
        {
            foreach (var n in propNames)
            {
                var v = TryGetPropValue(obj, n);
                if (v == null) continue;

                if (v is int i) return i;

                var ni = v as int?;
                if (ni.HasValue) return ni.Value;

                try
                {
                    return Convert.ToInt32(v, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Accepts DateOnly and DateTime values directly and drops any time of day. Any other value
        /// is parsed from its invariant text, first as a date and then as a date-time. A value that
        /// parses neither way moves on to the next name.
        /// </summary>
        private static DateOnly? TryGetDateOnlyProp(object obj, params string[] propNames)
        {
            try
            {
                foreach (var n in propNames)
                {
                    var v = TryGetPropValue(obj, n);
                    if (v == null) continue;

                    if (v is DateOnly d)
                        return d;

                    if (v is DateTime dt)
                        return DateOnly.FromDateTime(dt.Date);

                    var nd = v as DateOnly?;
                    if (nd.HasValue)
                        return nd.Value;

                    var ndt = v as DateTime?;
                    if (ndt != null) return DateOnly.FromDateTime(ndt.Value.Date);

                    try
                    {
                        var str = Convert.ToString(v, CultureInfo.InvariantCulture);
                        if (string.IsNullOrWhiteSpace(str)) continue;

                        if (DateOnly.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
                            return parsed;

                        if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsedDt))
                            return DateOnly.FromDateTime(parsedDt.Date);
                    }
                    catch { }
                }
            }
            catch
            {
            }

            return null;
        }

        // [مهم] تحويل تاريخ التقديم من نص الواجهة إلى DateTime نظيف
        // الهدف: يدعم التنسيقات الشائعة المتوقعة داخل شاشة التقاضي من دون تعقيد إضافي
        private static DateTime? ParseFiledOnDateTimeOrNull(string? text)
        {
            // Blank or null text means no filing date, not a parse error.
            if (string.IsNullOrWhiteSpace(text))
                return null;

            // Trimming matters because the exact ISO parse below uses DateTimeStyles.None, which
            // rejects surrounding whitespace.
            text = text.Trim();

            // The exact year-month-day pattern is tried first, so ISO text keeps the same meaning
            // whatever the user's culture. After that, the current culture's order is tried, then
            // the invariant one. Each result is cut to midnight through .Date.
            if (DateTime.TryParseExact(
                text,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var isoDate))
            {
                return isoDate.Date;
            }

            if (DateTime.TryParse(
                text,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var localized))
            {
                return localized.Date;
            }

            if (DateTime.TryParse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var invariant))
            {
                return invariant.Date;
            }

            return null;
        }

        /// <summary>
        /// Returns the trimmed text or null, so whitespace-only input is stored as no number; "
        /// A-15  " becomes "A-15".
        /// </summary>
        private static string? NormalizeCaseNumberOrNull(string? text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                    return null;

                var trimmed = text.Trim();

                return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only Open requires a case number at save time; every other status can be saved without
        /// one.
        /// </summary>
        private static bool RequiresCaseNumberForSave(LegalCaseStatus status)
        {
            return status == LegalCaseStatus.Open;
        }

        /// <summary>
        /// Only Open requires at least one session at save time, which mirrors the case-number rule
        /// above.
        /// </summary>
        private static bool RequiresAtLeastOneSessionForSave(LegalCaseStatus status)
        {
            return status == LegalCaseStatus.Open;
        }

        private static void LogException(string scope, Exception ex)
        {
            try
            {
                // [مهم] تم تعطيل السجل من طرف LegalCasesWizardViewModel بالكامل
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows the message right-aligned with right-to-left reading for Arabic text. If that call
        /// throws, a plain box with the same text is shown, and a second failure is swallowed so a
        /// message never breaks the calling flow.
        /// </summary>
        private static void ShowFriendlyMessage(string title, string message, MessageBoxImage image)
        {
            try
            {
                MessageBox.Show(
                    message,
                    title,
                    MessageBoxButton.OK,
                    image,
                    MessageBoxResult.OK,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
            catch
            {
                try
                {
                    MessageBox.Show(message, title, MessageBoxButton.OK, image);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each call bumps the shared counter and returns the new value as a ticket. A later
        /// request or CancelPendingGoBackToCasesList moves the counter on and invalidates older
        /// tickets. For example, with the counter at 4 a request receives 5; a cancel then makes it
        /// 6, so IsGoBackToCasesListRequestStillValid(5) returns false.
        /// </summary>
        private int CreateGoBackToCasesListRequestVersion()
        {
            try
            {
                return Interlocked.Increment(ref _goBackToCasesListRequestVersion);
            }
            catch
            {
                _goBackToCasesListRequestVersion++;
                return _goBackToCasesListRequestVersion;
            }
        }

        private void CancelPendingGoBackToCasesList()
        {
            // Clearing the flag stops future post-save returns. The increment below also
            // invalidates any ticket already handed out, so a delayed return that is already
            // scheduled is dropped too.
            _pendingGoBackToCasesListAfterSave = false;

            try
            {
                Interlocked.Increment(ref _goBackToCasesListRequestVersion);
            }
            catch
            {
                _goBackToCasesListRequestVersion++;
            }
        }

        private bool IsGoBackToCasesListRequestStillValid(int requestVersion)
        {
            try
            {
                // Volatile.Read makes sure the latest value written by Interlocked.Increment is
                // seen, even if the check runs on a different thread.
                return Volatile.Read(ref _goBackToCasesListRequestVersion) == requestVersion;
            }
            catch
            {
                return _goBackToCasesListRequestVersion == requestVersion;
            }
        }

        /// <summary>
        /// Parses with the current culture first so the user's local separators work, then with the
        /// invariant culture so dot-decimal text still parses under a culture that uses a comma.
        /// NumberStyles.Number allows a sign, thousands separators and a decimal point, but not a
        /// currency symbol. value is 0 whenever false is returned.
        /// </summary>
        private static bool TryParseFeesAmount(string? text, out decimal value)
        {
            value = 0m;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            var trimmed = text.Trim();

            if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out value))
                return true;

            if (decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                return true;

            return false;
        }

        /// <summary>
        /// Installs a default only when no provider was set, so a provider assigned earlier always
        /// wins. The default loads powers for the current customer and turns any failure into an
        /// empty array.
        /// </summary>
        private void EnsureDefaultValidPowersProvider()
        {
            // افتراضي داخل المعالج يحمّل تلقائيًا التوكيلات الخاصة بالموكل الحالي

            if (ValidPowersProvider != null)
                return;

            ValidPowersProvider = () =>
            {
                try
                {
                    return LoadValidPowersForCurrentCustomer();
                }
                catch
                {
                    return Array.Empty<PowerOfAttorneyPickItem>();
                }
            };
        }

        /// <summary>
        /// Installs a default only when no cities provider was set, and any error from LoadCities
        /// becomes an empty list.
        /// </summary>
        private void EnsureDefaultCitiesProvider()
        {
            if (CitiesProvider != null)
                return;

            CitiesProvider = () =>
            {
                try
                {
                    return LoadCities();
                }
                catch
                {
                    return Array.Empty<CityLookupItem>();
                }
            };
        }

        /// <summary>
        /// Uses two strategies. The first is a typed query over active City rows ordered by NameAr,
        /// falling back to NameEn and then a numbered placeholder when names are blank. If that
        /// query throws or returns nothing, a reflection path finds a city-like entity type, tries
        /// to filter it on IsActive, loads every row, and reads the id and name through candidate
        /// property names. Any failure yields an empty array, and the finally block disposes the
        /// context GetDb created.
        /// </summary>
        private IEnumerable<CityLookupItem> LoadCities()
        {
            AppDbContext? db = null;
            bool shouldDispose = false;

            try
            {
                db = GetDb(out shouldDispose);

                // كل عنصر يمثل مدينة محكمة فقط
                try
                {
                    var directCities = db.Set<City>()
                        .AsNoTracking()
                        .Where(x => x.IsActive)
                        .OrderBy(x => x.NameAr)
                        .Select(x => new CityLookupItem
                        {
                            Id = x.Id,
                            Name = !string.IsNullOrWhiteSpace(x.NameAr)
                                ? x.NameAr
                                : (!string.IsNullOrWhiteSpace(x.NameEn)
                                    ? x.NameEn
                                    : $"مدينة #{x.Id}")
                        })
                        .ToList();

                    // An empty typed result also falls through to the reflection path, not only an
                    // exception.
                    if (directCities != null && directCities.Count > 0)
                        return directCities;
                }
                catch
                {
                }

                // Which entity type is used depends entirely on the name matching in
                // FindCitiesEntityType.
                var cityEntityType = FindCitiesEntityType(db);
                if (cityEntityType == null || cityEntityType.ClrType == null)
                    return Array.Empty<CityLookupItem>();

                // InvokeDbSetByType returns the set as an object, so the query below has to be
                // assembled through reflection.
                var set = InvokeDbSetByType(db, cityEntityType.ClrType) as IQueryable;
                if (set == null)
                    return Array.Empty<CityLookupItem>();

                // Apply IsActive filter if the property exists
                try
                {
                    // Builds e => EF.Property<bool>(e, "IsActive") == true at runtime, because the
                    // entity type is known only as a Type. If building or applying it throws, the
                    // set stays unfiltered.
                    var entityParam = Expression.Parameter(cityEntityType.ClrType, "e");
                    // Picks the generic two-parameter EF.Property overload and closes it over
                    // bool.
                    var isActiveMethod = typeof(EF).GetMethods(BindingFlags.Public | BindingFlags.Static)
                        .First(m => m.Name == "Property" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
                        .MakeGenericMethod(typeof(bool));
                    var isActiveProp = Expression.Call(isActiveMethod, entityParam, Expression.Constant("IsActive"));
                    var whereExpr = Expression.Equal(isActiveProp, Expression.Constant(true));
                    var whereLambda = Expression.Lambda(whereExpr, entityParam);

                    var whereMethod = typeof(Queryable).GetMethods()
                        .FirstOrDefault(m => m.Name == "Where" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);
                    if (whereMethod != null && cityEntityType.FindProperty("IsActive") != null)
                    {
                        var filtered = whereMethod
                            .MakeGenericMethod(cityEntityType.ClrType)
                            .Invoke(null, new object[] { set, whereLambda }) as IQueryable;
                        if (filtered != null) set = filtered;
                    }
                }
                catch { }

                // Casting to the entity's own type turns the non-generic IQueryable into
                // IQueryable<T>, so that Enumerable.ToList<T> can run it.
                var castMethod = typeof(Queryable)
                    .GetMethods()
                    .FirstOrDefault(m => m.Name == "Cast" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);

                if (castMethod == null)
                    return Array.Empty<CityLookupItem>();

                var generic = castMethod.MakeGenericMethod(cityEntityType.ClrType);
                var q = generic.Invoke(null, new object[] { set }) as IQueryable;

                if (q == null)
                    return Array.Empty<CityLookupItem>();

                var toListMethod = typeof(Enumerable)
                    .GetMethods()
                    .FirstOrDefault(m => m.Name == "ToList" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);

                if (toListMethod == null)
                    return Array.Empty<CityLookupItem>();

                var listGeneric = toListMethod.MakeGenericMethod(cityEntityType.ClrType);
                // ToList runs the query here while the context is still open, so the loop below
                // works on loaded entities, not a live query.
                var listObj = listGeneric.Invoke(null, new object[] { q }) as System.Collections.IEnumerable;

                if (listObj == null)
                    return Array.Empty<CityLookupItem>();

                var lookupItems = new List<CityLookupItem>();

                foreach (var entity in listObj)
                {
                    if (entity == null)
                        continue;

                    // The id is tried through common property names first, then through
                    // the single-name fallbacks. A result of 0 or less drops the row, so an entity without a
                    // usable key never reaches the list.
                    var id =
                        TryGetIntProp(entity, "Id", "CityId", "CitiesCourtsId", "CourtCityId") ??
                        TryGetIntPropEfProperty(entity, "Id") ??
                        TryGetIntPropEfProperty(entity, "CityId") ??
                        0;

                    if (id <= 0)
                        continue;

                    // Arabic-style names are preferred, then generic names, and finally a numbered
                    // placeholder built from the id, so every kept row has a display name.
                    var name =
                        TryGetStringProp(entity, "NameAr", "ArabicName", "ArName", "CityNameAr", "Name", "CityName") ??
                        TryGetStringPropEfProperty(entity, "NameAr") ??
                        TryGetStringPropEfProperty(entity, "ArabicName") ??
                        TryGetStringPropEfProperty(entity, "ArName") ??
                        TryGetStringPropEfProperty(entity, "Name") ??
                        $"مدينة #{id}";

                    lookupItems.Add(new CityLookupItem
                    {
                        Id = id,
                        Name = name
                    });
                }

                // Sorted in memory with the current culture's comparer, whereas the typed path is
                // ordered by the database on NameAr.
                return lookupItems
                    .OrderBy(x => x?.Name, StringComparer.CurrentCulture)
                    .ToList();
            }
            catch
            {
                return Array.Empty<CityLookupItem>();
            }
            finally
            {
                if (shouldDispose && db != null)
                    db.Dispose();
            }
        }

        /// <summary>
        /// Scans the model's entity types in two passes. The first looks for an exact
        /// case-insensitive CLR type name match; the second looks for a case-insensitive substring
        /// match. Candidates are tried in listed order, so CitiesCourts wins over City when both
        /// exist. In the second pass a type named CourtCityMap would match on "City". null means
        /// nothing matched.
        /// </summary>
        private static IEntityType? FindCitiesEntityType(DbContext db)
        {
            try
            {
                if (db == null)
                    return null;

                string[] candidates = new[]
                {
                    "CitiesCourts",
                    "City",
                    "CitiesCourt",
                    "Cities",
                    "CourtCity",
                    "CourtCities"
                };

                var all = db.Model.GetEntityTypes().ToList();

                foreach (var c in candidates)
                {
                    var found = all.FirstOrDefault(x =>
                    {
                        try
                        {
                            var name = x.ClrType?.Name ?? string.Empty;
                            return string.Equals(name, c, StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            return false;
                        }
                    });

                    if (found != null)
                        return found;
                }

                foreach (var c in candidates)
                {
                    var found = all.FirstOrDefault(x =>
                    {
                        try
                        {
                            var name = x.ClrType?.Name ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(name))
                                return false;

                            return name.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0;
                        }
                        catch
                        {
                            return false;
                        }
                    });

                    if (found != null)
                        return found;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the property as a nullable int, then as an int, and accepts the non-nullable read
        /// only when it is positive. Every exception is caught and leads to null.
        /// </summary>
        private static int? TryGetIntPropEfProperty(object entity, string propName)
        {
            try
            {
                if (entity == null || string.IsNullOrWhiteSpace(propName))
                    return null;

                try
                {
                    var n = TryGetPropValue(entity, propName) as int?;
                    if (n != null) return n;
                }
                catch { }

                try
                {
                    var i = Convert.ToInt32(TryGetPropValue(entity, propName), CultureInfo.InvariantCulture);
                    if (i > 0)
                        return i;
                }
                catch { }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the property's string value only when it is non-blank; any exception or empty
        /// text gives null, so the caller's next fallback name is tried.
        /// </summary>
        private static string? TryGetStringPropEfProperty(object entity, string propName)
        {
            try
            {
                if (entity == null || string.IsNullOrWhiteSpace(propName))
                    return null;

                try
                {
                    var s = TryGetPropValue(entity, propName) as string;
                    if (!string.IsNullOrWhiteSpace(s))
                        return s;
                }
                catch { }

                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
