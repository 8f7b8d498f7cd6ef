/*
 * Deletes case attachments, loads the customer pick list and chooses a customer, filters powers of
 * attorney by customer and expiry, and opens the session editor for a litigation level, then
 * refreshes the case. Attachments still waiting to be saved are only dropped from memory, while
 * saved ones are deleted through the database context. Pending ids (_pendingSelectCustomerId,
 * _pendingSelectPowerId) carry a wanted selection across asynchronous loads and are consumed once
 * the list they belong to has been rebuilt. After the session dialog closes with a save, the code
 * reloads the sessions, works out the case status, rebuilds the status items and history, and asks
 * the dashboard for a light refresh. IsBusy keeps attachment deletion and session opening from
 * overlapping other work, and _isLoadingCase is raised while case properties are written back.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Runs as async void, so the outer catch must absorb every failure, including a failed
        /// save, and reset IsBusy; the status line then reports the failure and the row stays in the
        /// list.
        /// </summary>
        private async void DeleteAttachment(AttachmentItem? a)
        {
            // Returns silently while another busy operation is running, so a second click cannot
            // start a parallel delete on the same context.
            if (IsBusy) return;

            try
            {
                // The argument is passed through ResolveAttachment first, and a null result ends
                // the call without any status message.
                a = ResolveAttachment(a);
                if (a == null) return;

                if (!CanEdit)
                {
                    SaveStatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                    return;
                }

                // مرفق غير محفوظ بعد (معاينة فقط): احذفه من القائمة فورًا وبدون نداءات
                var attachmentId = a.AttachmentId ?? 0;
                // A null AttachmentId is mapped to 0, so both a preview row with no id and a row
                // with a non-positive id take this local-only path and never touch the database.
                if (attachmentId <= 0)
                {
                    try
                    {
                        // Removing the matching pending upload drops its bytes so the next case
                        // save will not write the file; if no upload matches the token, nothing is
                        // removed.
                        var pending = FindPendingAttachmentByToken(a.PendingToken);
                        if (pending != null) _pendingAttachmentUploads.Remove(pending);
                    }
                    catch { }

                    try { _attachments.Remove(a); } catch { }
                    // The selection is compared by reference, so the selection is cleared only
                    // when the removed row object itself is selected.
                    if (ReferenceEquals(SelectedAttachment, a)) SelectedAttachment = null;

                    SaveStatusMessage = "تم حذف المرفق من القائمة ✅";
                    return;
                }

                // IsBusy is raised only for the database path, and the inner finally lowers it
                // again even on early return or exception.
                IsBusy = true;

                AppDbContext? db = null;
                var shouldDispose = false;
                try
                {
                    // GetDb reports through shouldDispose whether this method owns the context,
                    // and only an owned context is disposed in the finally.
                    db = GetDb(out shouldDispose);

                    var e = await db.Set<LegalCaseAttachment>().FirstOrDefaultAsync(x => x.Id == attachmentId);
                    // A row already missing from the database counts as deleted: only the list
                    // entry is removed, with the same message as the local path.
                    if (e == null)
                    {
                        // إذا غير موجود في قاعدة البيانات فقط شيله من القائمة
                        try { _attachments.Remove(a); } catch { }
                        if (ReferenceEquals(SelectedAttachment, a)) SelectedAttachment = null;

                        SaveStatusMessage = "تم حذف المرفق من القائمة ✅";
                        return;
                    }

                    db.Set<LegalCaseAttachment>().Remove(e);
                    // The list entry is removed only after SaveChangesAsync completes, so if the
                    // save throws, the row stays visible and matches the database.
                    await db.SaveChangesAsync();

                    try { _attachments.Remove(a); } catch { }
                    if (ReferenceEquals(SelectedAttachment, a)) SelectedAttachment = null;

                    SaveStatusMessage = "تم حذف المرفق ✅";
                }
                finally
                {
                    if (shouldDispose) db?.Dispose();
                    IsBusy = false;
                }
            }
            catch
            {
                // Last-resort reset of IsBusy, itself wrapped because the property setter may
                // raise change notifications into UI handlers.
                try { IsBusy = false; } catch { }
                try { SaveStatusMessage = "تعذر حذف المرفق ❌"; } catch { }
            }
        }
               /// <summary>
               /// Selects at once when the id is already in _customers; otherwise the id is parked
               /// in _pendingSelectCustomerId, and a later call replaces any id parked earlier.
               /// </summary>
               private void TrySelectCustomerFromId(int customerId)
        {
            var match = _customers.FirstOrDefault(x => x.Id == customerId);
            if (match != null)
            {
                SelectedCustomer = match;
                return;
            }

            // العملاء تُحمّل عادةً بالخلفية، فلو ما وجدناه الآن نحفظ المعرف ونحاول بعد التحميل
            _pendingSelectCustomerId = customerId;
        }

        // ======================================================
        // ✅ تحميل العملاء (Sync)
        // ======================================================
        private async Task TryInitCustomersAsync()
        {
            // Reloads _customers and then settles SelectedCustomer in this order: the parked id,
            // the existing selection, the first row, and finally the own-customer pick chain. Any
            // failure is shown in a message box instead of being thrown to the caller.
            try
            {
                using var db = GetDb(out var shouldDispose);

                // =========================
                // ✅ GLOBAL / OFFICE SCOPE
                // =========================
                var canSeeAll = CanSeeAll;

                // Both branches keep customers whose IsActive is null or true and who have a
                // non-empty name. Users with CanSeeAll get up to 10000 rows; other users get up to
                // 5000 rows from their own scope, ordered by Id.
                CustomerLookupItem[] list;

                if (canSeeAll)
                {
                    // The display text is built in the query. For example, Id 12 with a ministry
                    // number "A1" and Name "X" yields "#12", then the labelled "A1", then "X",
                    // joined by " | ". The primary lawyer's name is read from Users by
                    // PrimaryLawyerUserId.
                    list = await db.Customers
                        .AsNoTracking()
                        .Where(c =>
                                (c.IsActive == null || c.IsActive == true) &&   // ✅ العملاء السابقون ما ينعرضون بقائمة اختيار العملاء
                            (
                                c.Name != null && c.Name != ""
                            ))
                        .OrderBy(c => c.Id)
                        .Select(c => new CustomerLookupItem
                        {
                            Id = c.Id,
                            Display =
                                $"#{c.Id}" +
                                (c.MinistryNumber != null ? $" | م.و: {c.MinistryNumber}" : "") +
                                $" | {c.Name}",
                            PrimaryLawyerName = db.Users
                                .Where(u => u.Id == c.PrimaryLawyerUserId)
                                .Select(u => u.FullName)
                                .FirstOrDefault(),
                            PrimaryLawyerUserId = c.PrimaryLawyerUserId,
                            CreatedByUserId = c.CreatedByUserId
                        })
                        .Take(10000)
                        .ToArrayAsync();
                }
                else
                {
                    // The scope rule for user 7 keeps customers whose primary lawyer is 7, and
                    // those with no primary lawyer that were created by 7. It drops a customer
                    // created by 7 whose primary lawyer is 9.
                    list = await db.Customers
                        .AsNoTracking()
                        .Where(c =>
                                (c.IsActive == null || c.IsActive == true) &&   // ✅ العملاء السابقون ما ينعرضون بقائمة اختيار العملاء
                            (
                                c.Name != null && c.Name != ""
                            ))
                        // ✅ يظهر للمحامي عملاؤه فقط
                        .Where(c =>
                            c.PrimaryLawyerUserId == CurrentUserIdOrZero ||
                            (c.PrimaryLawyerUserId == null && c.CreatedByUserId == CurrentUserIdOrZero)
                        )
                        .OrderBy(c => c.Id)
                        .Select(c => new CustomerLookupItem
                        {
                            Id = c.Id,
                            Display =
                                $"#{c.Id}" +
                                (c.MinistryNumber != null ? $" | م.و: {c.MinistryNumber}" : "") +
                                $" | {c.Name}",
                            PrimaryLawyerName = db.Users
                                .Where(u => u.Id == c.PrimaryLawyerUserId)
                                .Select(u => u.FullName)
                                .FirstOrDefault(),
                            PrimaryLawyerUserId = c.PrimaryLawyerUserId,
                            CreatedByUserId = c.CreatedByUserId
                        })
                        .Take(5000)
                        .ToArrayAsync();
                }

                // ✅ تحديث القائمة
                _customers.Clear();
                // The collection is cleared and refilled in place, so bindings to the same
                // instance stay attached; the two notifications below then tell views bound
                // through the property names to re-read.
                foreach (var item in list)
                    _customers.Add(item);

                OnPropertyChanged(nameof(Customers));
                OnPropertyChanged(nameof(CustomersView));



                // ✅ اختيار عميل معيّن لو طُلب
                if (_pendingSelectCustomerId.HasValue)
                {
                    // The parked id wins if it is present. If it is missing, the first row is
                    // taken only when nothing is selected yet. The parked id is cleared either
                    // way, so a stale id is never retried on a later load.
                    var wanted = _pendingSelectCustomerId.Value;
                    var match = _customers.FirstOrDefault(x => x.Id == wanted);
                    if (match != null)
                        SelectedCustomer = match;
                    else if (SelectedCustomer == null)
                        SelectedCustomer = _customers.FirstOrDefault();

                    _pendingSelectCustomerId = null;
                }
                else if (SelectedCustomer == null)
                {
                    // With no parked id, an existing selection is kept, and an empty selection
                    // gets the first customer, or null when the list is empty.
                    SelectedCustomer = _customers.FirstOrDefault();
                }

                // ✅ بعد تحميل العملاء: حدّث معلومات المحامي الرئيسي فقط (بدون أي مطابقات أخرى)
                if (!_disposed)
                {
                    // Started without awaiting, so the customer load finishes without waiting for
                    // the lawyer display, and any fault in that task is not observed here.
                    _ = RefreshPrimaryLawyerDisplayAsync();

                    // ✅ إذا ما فيه اختيار حالياً (مثل إضافة قضية جديدة) اختر العميل المعروض في الإضافة
                    try
                    {
                        // Runs only when the steps above still left no selection, trying the
                        // current user's own customers, then the lookup's customer, then the first
                        // visible row.
                        if (SelectedCustomer == null)
                        {
                            int? pick = null;

                            // 1) عملاء المستخدم الحالي
                            var u = TryGetCurrentUserFromSession();
                            if (u != null && u.Id > 0)
                            {
                                // Rows where the session user is the primary lawyer are preferred
                                // over rows with no primary lawyer that the user created.
                                var mine = _customers.FirstOrDefault(c => c.PrimaryLawyerUserId == u.Id)
                                           ?? _customers.FirstOrDefault(c => c.PrimaryLawyerUserId == null && c.CreatedByUserId == u.Id);

                                if (mine != null) pick = mine.Id;
                            }

                            // 2) المحامي المعروض حالياً في صفحة الإضافة
                            if (pick == null)
                            {
                                int legalUserId = 0;
                                // A throwing ReadCurrentUserId counts as user 0, which skips the
                                // LookupInfo step.
                                try { legalUserId = ReadCurrentUserId(); } catch { legalUserId = 0; }

                                if (legalUserId > 0)
                                {
                                    var legalInfo = LookupInfo;
                                    // LookupInfo's customer is used only when it belongs to the
                                    // same user and has a positive CustomerId that is also present
                                    // in the loaded list.
                                    if (legalInfo != null && legalInfo.UserId == legalUserId)
                                    {
                                        if (legalInfo.CustomerId.HasValue && legalInfo.CustomerId.Value > 0)
                                        {
                                            var c = _customers.FirstOrDefault(x => x.Id == legalInfo.CustomerId.Value);
                                            if (c != null) pick = c.Id;
                                        }
                                    }
                                }
                            }

                            // 3) لو بقي فاضي: خذ أول عميل معروض
                            if (pick == null)
                            {
                                // The first row is read through CustomersView rather than
                                // _customers, so any sorting or filtering on the view decides
                                // which customer counts as first.
                                var firstVisible = CustomersView?.Cast<object>().OfType<CustomerLookupItem>().FirstOrDefault();
                                if (firstVisible != null) pick = firstVisible.Id;
                            }

                            if (pick != null)
                            {
                                // The chosen id is looked up again in _customers, so
                                // SelectedCustomer always receives the list's own instance.
                                var c = _customers.FirstOrDefault(x => x.Id == pick.Value);
                                if (c != null) SelectedCustomer = c;
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
}
            catch (Exception ex)
            {
                try
                {
                    // Shows the exception type and message. A failure to show the box is
                    // swallowed, so the load never throws to its caller.
                    MessageBox.Show(
                        $"خطأ أثناء تحميل العملاء:\n{ex.GetType().Name}: {ex.Message}",
                        "قائمة العملاء",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                catch { }
            }
        }


        /// <summary>
        /// Ignores customerId and only refreshes the primary-lawyer display.
        /// </summary>
        private async Task TryLoadCoLawyersDisplayAsync(int customerId)
        {
            // ✅ المحامي الرئيسي يُحدّد فقط من بداية القضية وبداية مكتب القضية
            await RefreshPrimaryLawyerDisplayAsync();
        }


        /// <summary>
        /// A null ValidPowersProvider yields null items, and an exception from the provider is
        /// treated the same way. Both go through SetValidPowers(null), which empties the list and
        /// clears the selection.
        /// </summary>
        public void RefreshValidPowers()
        {
            try
            {
                var items = ValidPowersProvider?.Invoke();
                SetValidPowers(items);
            }
            catch
            {
                SetValidPowers(null);
            }
        }

        /// <summary>
        /// Rebuilds _validPowersOfAttorney for the current customer and then reselects a power by
        /// id, because the rebuilt list may hold new instances that a bound selector would not
        /// match by reference.
        /// </summary>
        public void SetValidPowers(IEnumerable<PowerOfAttorneyPickItem>? items)
        {
            // ✅ إذا عندنا تحديد مؤجل (مثلاً عند الفتح للتعديل) نحتفظ به لإصلاح الاختيار بعد التحميل
            var targetId = 0;
            // The target id prefers a parked id over the current selection. For example, with no
            // parked id and a selected power with Id 5, the target is 5; with parked id 8, the
            // target is 8 whatever is selected.
            if (_pendingSelectPowerId.HasValue && _pendingSelectPowerId.Value > 0) targetId = _pendingSelectPowerId.Value;
            else if (_selectedPowerOfAttorney != null && _selectedPowerOfAttorney.Id > 0) targetId = _selectedPowerOfAttorney.Id;

            // The list is cleared before the customer check, so with no customer or no items the
            // selector shows nothing.
            _validPowersOfAttorney.Clear();

            // ✅ إذا ما فيه عميل محدد: لا نعرض أي وكالات (فقط عند اختيار العميل)
            var cid = CustomerId ?? SelectedCustomer?.Id;
            // CustomerId takes precedence over SelectedCustomer. The early returns here and below
            // leave _pendingSelectPowerId untouched, so a parked id survives until a customer and
            // items are available.
            if (cid == null || cid.Value <= 0)
            {
                // بدون عميل: نترك الاختيار فارغ
                SelectedPowerOfAttorney = null;
                return;
            }

            if (items == null)
            {
                SelectedPowerOfAttorney = null;
                return;
            }

            var today = DateOnly.FromDateTime(DateTime.Today);

            foreach (var it in items)
            {
                if (it == null) continue;

                // ✅ فلترة صارمة حسب CustomerId
                try
                {
                    // Items with no positive CustomerId are always dropped, even when they would
                    // otherwise match.
                    if (it.CustomerId == null || it.CustomerId.Value <= 0) continue;
                    if (it.CustomerId.Value != cid.Value) continue;
                }
                catch
                {
                    continue;
                }

                // ✅ إظهار الوكالات المنتهية فقط إذا كانت مرتبطة بالقضية التي يتم تعديلها الآن
                try
                {
                    // A power expiring today is still valid; one dated before today is dropped
                    // unless its Id equals _editingCasePowerIdAllowExpired, which lets only the
                    // edited case's own expired power through.
                    if (it.ExpiresOn != null && it.ExpiresOn.Value < today)
                    {
                        var allowExpired = _editingCasePowerIdAllowExpired ?? 0;
                        if (allowExpired <= 0 || allowExpired != it.Id) continue;
                    }
                }
                catch
                {
                }

                try
                {
                    // The flag is written onto the provider's object itself and drives
                    // DisplayWithStatus, so the same instance shows the expired suffix wherever it
                    // is bound.
                    it.IsExpired = (it.ExpiresOn != null && it.ExpiresOn.Value < today);
                }
                catch { }

                _validPowersOfAttorney.Add(it);
            }
            // ✅ اختيار الوكالة: بعد إعادة بناء قائمة الوكالات، لازم نعيد ربط العنصر المطابق بالـ ID
            try
            {
                if (targetId > 0)
                {
                    var match = _validPowersOfAttorney.FirstOrDefault(x => x != null && x.Id == targetId);
                    if (match == null)
                    {
                        // ✅ حالة عند الفتح للتعديل: الوكالة ربما أصبحت منتهية ويجب أن تظهر عند الموكل المرتبط (ولا نتأثر بتاريخ اليوم)
                        try
                        {
                            // When the target is missing from the filtered list, it is loaded by
                            // id regardless of expiry. A loaded power with no positive customer is
                            // stamped with the current customer so it passes later customer
                            // checks.
                            var fixedMatch = TryLoadPowerByIdEvenIfExpired(targetId);
                            if (fixedMatch != null)
                            {
                                try
                                {
                                    if (fixedMatch.CustomerId == null || fixedMatch.CustomerId.Value <= 0)
                                        fixedMatch.CustomerId = cid.Value;
                                }
                                catch { }

                                _validPowersOfAttorney.Add(fixedMatch);
                                match = fixedMatch;
                            }
                        }
                        catch { }
                    }

                    // Assigned even when match is null, which clears a selection whose power no
                    // longer exists for this customer.
                    SelectedPowerOfAttorney = match; // قد يبقى null إذا لم توجد فعلاً
                    // ✅ تحديث حالة (منتهية) للوكالة المختارة مباشرة
                    try
                    {
                        // The expired state is recomputed from ExpiresOn against today instead of
                        // reading IsExpired, so a power added through the fallback gets the right
                        // state as well.
                        if (SelectedPowerOfAttorney != null && SelectedPowerOfAttorney.ExpiresOn != null)
                        {
                            var todayNow = DateOnly.FromDateTime(DateTime.Today);
                            IsSelectedPowerExpired = (SelectedPowerOfAttorney.ExpiresOn.Value < todayNow);
                        }
                        else
                        {
                            IsSelectedPowerExpired = false;
                        }
                    }
                    catch
                    {
                        IsSelectedPowerExpired = false;
                    }
                }
                else
                {
                    SelectedPowerOfAttorney = null;
                    IsSelectedPowerExpired = false;
                }

                // The parked id is consumed only after a full rebuild with a customer and items;
                // an exception in the reselect block skips this line and leaves it parked.
                _pendingSelectPowerId = null;
            }
            catch
            {
                // ignore
            }
        }

        // ============================
        // ✅ Helpers: Display + Options
        // ============================

        private static string GetCaseTypeDisplay(LegalCaseType t)
        {
            // ✅ الأولوية للترجمة من ملف الموارد حسب لغة الواجهة (Translate)
            try
            {
                // The resource key is the enum name, for example LegalCaseType_Criminal, read for
                // CurrentUICulture. A blank or missing entry falls back to the built-in Arabic
                // names, and enum values not in that table fall back to their ToString().
                var key = $"LegalCaseType_{t}";
                var translated = IxreNor.Resources.Strings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
                if (!string.IsNullOrWhiteSpace(translated))
                    return translated;
            }
            catch { }

            // 🔁 Fallback إن لم يوجد Resource
            try
            {
                return t switch
                {
                    LegalCaseType.Unknown => "غير محدد",
                    LegalCaseType.PersonalStatus => "أحوال شخصية",
                    LegalCaseType.Criminal => "جزائية",
                    LegalCaseType.Commercial => "تجارية",
                    LegalCaseType.Labor => "عمالية",
                    LegalCaseType.Civil => "حقوقية",
                    LegalCaseType.Specialized => "متخصصة",
                    LegalCaseType.Administrative => "إدارية",
                    _ => t.ToString()
                };
            }
            catch { return t.ToString(); }
        }

        private static string GetCourtTypeDisplay(LegalCourtType t)
        {
            // ✅ الأولوية للترجمة من ملف الموارد حسب لغة الواجهة (Translate)
            try
            {
                // Same lookup as the case type, using keys such as LegalCourtType_LaborCourt, with
                // a built-in Arabic fallback table for court types.
                var key = $"LegalCourtType_{t}";
                var translated = IxreNor.Resources.Strings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
                if (!string.IsNullOrWhiteSpace(translated))
                    return translated;
            }
            catch { }

            // 🔁 Fallback إن لم يوجد Resource
            try
            {
                return t switch
                {
                    LegalCourtType.Unknown => "غير محددة",
                    LegalCourtType.GeneralCourt => "المحكمة العامة",
                    LegalCourtType.PersonalStatusCourt => "محكمة الأحوال الشخصية",
                    LegalCourtType.CriminalCourt => "المحكمة الجزائية",
                    LegalCourtType.CommercialCourt => "المحكمة التجارية",
                    LegalCourtType.LaborCourt => "المحكمة العمالية",
                    LegalCourtType.EnforcementCourt => "محكمة التنفيذ",
                    LegalCourtType.BoardOfGrievances => "ديوان المظالم",
                    LegalCourtType.CourtOfAppeal => "محكمة الاستئناف",
                    LegalCourtType.SupremeCourt => "المحكمة العليا",
                    _ => t.ToString()
                };
            }
            catch { return t.ToString(); }
        }

        private static string GetStatusDisplay(LegalCaseStatus s)
        {
            // ✅ الأولوية للترجمة من ملف الموارد حسب لغة الواجهة (Translate)
            try
            {
                // Unlike case and court types, status has no built-in table, so a missing resource
                // shows the raw enum name.
                var key = $"LegalCaseStatus_{s}";
                var translated = IxreNor.Resources.Strings.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
                if (!string.IsNullOrWhiteSpace(translated))
                    return translated;
            }
            catch { }

            // 🔁 Fallback
            return s.ToString();
        }

        /// <summary>
        /// Reads the saved session id from the closed window's view model. EditingSessionId is
        /// tried first, then a "SessionId" property found by reflection: an int above 0 is returned
        /// directly, and other values go through Convert.ToInt32 (a long 15 gives 15). A null value
        /// converts to 0 and is rejected, and a non-numeric value throws and is ignored.
        /// </summary>
        private static int? TryGetSavedSessionIdFromWindow(Window window)
        {
            try
            {
                var vm = window?.DataContext as LegalCaseSessionWindowViewModel;
                if (vm == null) return null;

                if (vm.EditingSessionId.HasValue && vm.EditingSessionId.Value > 0)
                    return vm.EditingSessionId.Value;

                try
                {
                    var p = vm.GetType().GetProperty("SessionId");
                    if (p != null)
                    {
                        var val = p.GetValue(vm);
                        if (val is int id && id > 0) return id;

                        try
                        {
                            var idInt = Convert.ToInt32(val, CultureInfo.InvariantCulture);
                            if (idInt > 0) return idInt;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null and other input is trimmed, so "  " gives
        /// null and " 12 " gives "12".
        /// </summary>
        private static string? NormalizeWorkflowCaseNumber(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// The level is normalized first. Appeal and Supreme use their own number when present and
        /// otherwise fall back to the first-instance number, so an appeal with a blank
        /// AppealCaseNumber and CaseNumber "100" resolves to "100". Every other level uses
        /// CaseNumber.
        /// </summary>
        private string? ResolveWorkflowCaseNumber(LitigationLevel litigationLevel)
        {
            var normalizedLevel = LegalCaseSession.NormalizeSessionLitigationLevel(litigationLevel);

            var firstInstanceNumber = NormalizeWorkflowCaseNumber(CaseNumber);
            var appealNumber = NormalizeWorkflowCaseNumber(AppealCaseNumber);
            var supremeNumber = NormalizeWorkflowCaseNumber(SupremeCaseNumber);

            return normalizedLevel switch
            {
                LitigationLevel.Appeal => !string.IsNullOrWhiteSpace(appealNumber) ? appealNumber : firstInstanceNumber,
                LitigationLevel.Supreme => !string.IsNullOrWhiteSpace(supremeNumber) ? supremeNumber : firstInstanceNumber,
                _ => firstInstanceNumber
            };
        }

        /// <summary>
        /// The draft uses EditingLegalCaseId, or 0 when there is none, today's date, in-person
        /// attendance and Scheduled status. It is marked FirstSession when the loaded sessions have none
        /// at this level yet and Pleading otherwise, and it snapshots the level, the resolved number
        /// and the trimmed description.
        /// </summary>
        private LegalCaseSession BuildWorkflowSessionDraft(LitigationLevel litigationLevel)
        {
            var normalizedLevel = LegalCaseSession.NormalizeSessionLitigationLevel(litigationLevel);

            return new LegalCaseSession
            {
                LegalCaseId = EditingLegalCaseId ?? 0,

                SessionDate = DateTime.Today,

                AttendanceMode = LegalCaseSessionAttendanceMode.InPerson,
                NextAttendanceMode = LegalCaseSessionAttendanceMode.InPerson,

                SessionType = HasSessionsForCurrentCase(normalizedLevel)
                    ? LegalCaseSessionType.Pleading
                    : LegalCaseSessionType.FirstSession,

                SessionStatus = LegalCaseSessionStatus.Scheduled,
                LitigationLevelSnapshot = normalizedLevel,
                CaseNumberSnapshot = ResolveWorkflowCaseNumber(normalizedLevel),
                CaseSubjectSnapshot = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim()
            };
        }
        /// <summary>
        /// The draft constructor is used only when no positive sessionId is given; otherwise the
        /// window opens the existing session by id, and the draft is ignored. Any failure becomes a
        /// result with Changed false and no saved id.
        /// </summary>
        private async Task<LegalCaseSessionsViewModel.SessionEditorOpenResult> OpenSessionEditorDialogAsync(
            int legalCaseId,
            int? sessionId,
            LegalCaseSession? draftSession)
        {
            try
            {
                Window? owner = null;
                try
                {
                    // The main window becomes the owner when it is available, so the dialog is
                    // modal over it; a null owner still opens the dialog, just without an owner.
                    owner = System.Windows.Application.Current?.MainWindow;
                }
                catch
                {
                    owner = null;
                }

                var win = (draftSession != null && (!sessionId.HasValue || sessionId.Value <= 0))
                    ? new IxreNor.Views.LegalCaseSessionWindow(legalCaseId, draftSession)
                    : new IxreNor.Views.LegalCaseSessionWindow(legalCaseId, sessionId);

                try
                {
                    if (owner != null)
                        win.Owner = owner;
                }
                catch { }

                int? savedSessionId = null;

                bool? dlg;
                try
                {
                    // ShowDialog blocks until the window closes, and only then is the saved id
                    // read from the window's view model.
                    dlg = win.ShowDialog();

                    // ✅ بعد الإغلاق: إذا اشتغل زر "حفظ وإضافة جلسة جديدة" رح يرجع SessionId>0
                    savedSessionId = TryGetSavedSessionIdFromWindow(win);
                }
                catch
                {
                    // If ShowDialog throws, the window is shown modeless instead, and the result
                    // reports no change and no saved id, so no refresh runs.
                    try { win.Show(); } catch { }
                    dlg = false;
                    savedSessionId = null;
                }

                // Refreshes run only when the dialog returns true. Each refresh is wrapped on its
                // own, so a failed case refresh does not stop the dashboard refresh.
                if (dlg == true)
                {
                    // ✅ تحديث عرض القضية نفسها بعد الحفظ
                    try
                    {
                        await RefreshCurrentCaseAfterSessionSaveAsync(legalCaseId, savedSessionId);
                    }
                    catch
                    {
                        // ignore
                    }

                    // ✅ تحديث Dashboard أيضاً كاحتياط حتى لا تختفي الجلسة إذا كانت النافذة مفتوحة من التبويب ذاته
                    try
                    {
                        await RefreshDashboardAfterSessionUpdateAsync();
                    }
                    catch
                    {
                        // ignore
                    }
                }
                // Changed mirrors a true dialog result, and SavedSessionId may be set even when
                // Changed is false, because it is read whatever the result.
                return new LegalCaseSessionsViewModel.SessionEditorOpenResult
                {
                    Changed = dlg == true,
                    SavedSessionId = savedSessionId
                };
            }
            catch
            {
                return new LegalCaseSessionsViewModel.SessionEditorOpenResult
                {
                    Changed = false,
                    SavedSessionId = null
                };
            }
        }
        /// <summary>
        /// Refuses to open while busy, for an unsaved case, without edit rights, or for an Appeal
        /// or Supreme level whose case number is blank; each refusal sets a status message. The
        /// dialog result is discarded because the refreshes already run inside
        /// OpenSessionEditorDialogAsync.
        /// </summary>
        private async Task OpenWorkflowSessionEditorAsync(LitigationLevel litigationLevel)
        {
            try
            {
                if (IsBusy) return;

                if (EditingLegalCaseId == null || EditingLegalCaseId.Value <= 0)
                {
                    SaveStatusMessage = "احفظ القضية أولًا ثم أضف جلسة لهذه المرحلة.";
                    return;
                }

                if (!CanEdit)
                {
                    SaveStatusMessage = "ليس لديك صلاحية إضافة جلسة لهذه القضية ❌";
                    return;
                }

                // Normalizing before the number checks makes any level that normalizes to Appeal
                // or Supreme also require its number.
                var normalizedLevel = LegalCaseSession.NormalizeSessionLitigationLevel(litigationLevel);

                if (normalizedLevel == LitigationLevel.Appeal &&
                    string.IsNullOrWhiteSpace(AppealCaseNumber))
                {
                    SaveStatusMessage = "أدخل رقم قضية الاستئناف أولًا ثم أضف جلسة الاستئناف.";
                    return;
                }

                if (normalizedLevel == LitigationLevel.Supreme &&
                    string.IsNullOrWhiteSpace(SupremeCaseNumber))
                {
                    SaveStatusMessage = "أدخل رقم الطعن بالمحكمة العليا أولًا ثم أضف جلسة النقض.";
                    return;
                }
                var legalCaseId = EditingLegalCaseId.Value;
                var draft = BuildWorkflowSessionDraft(normalizedLevel);
                await OpenSessionEditorDialogAsync(legalCaseId, null, draft);
            }
            catch
            {
                SaveStatusMessage = "تعذر فتح نافذة الجلسة لهذه المرحلة ❌";
            }
        }

        /// <summary>
        /// Reloads the sessions, then reads the case with no tracking and writes its status and
        /// active flag back to the wizard. Every step swallows its own failure, so a partial
        /// refresh never throws to the dialog code.
        /// </summary>
        private async Task RefreshCurrentCaseAfterSessionSaveAsync(int legalCaseId, int? savedSessionId)
        {
            AppDbContext? db = null;
            var shouldDispose = false;
            try
            {
                if (legalCaseId <= 0) return;
                // Stops when the wizard is editing a different case; with no editing id it
                // proceeds.
                if (EditingLegalCaseId.HasValue && EditingLegalCaseId.Value > 0 && EditingLegalCaseId.Value != legalCaseId) return;

                try
                {
                    // With a positive saved id, the sessions list is reloaded with that session
                    // selected; otherwise it is reloaded with no selection.
                    if (savedSessionId.HasValue && savedSessionId.Value > 0)
                        await SessionsVm.LoadSessionsAndSelectSessionAsync(legalCaseId, savedSessionId.Value);
                    else
                        await SessionsVm.LoadSessionsAsync(legalCaseId);
                }
                catch
                {
                    // ignore
                }

                db = GetDb(out shouldDispose);

                var legalCase = await db.LegalCases
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == legalCaseId);

                if (legalCase == null) return;

                // Starts from the status stored on the case row and may be overridden by the saved
                // session below.
                var resolvedStatus = legalCase.Status;


                // ✅ إذا كانت الجلسة المحفوظة تحدد حالة نهائية على القضية، نتبع هذا الاختيار
                // حتى لو كان LegalCase.Status مازال في الحالة القديمة داخل قاعدة البيانات.
                try
                {
                    if (savedSessionId.HasValue && savedSessionId.Value > 0)
                    {
                        var savedSession = await db.LegalCaseSessions
                            .AsNoTracking()
                            .FirstOrDefaultAsync(x => x.Id == savedSessionId.Value && x.LegalCaseId == legalCaseId);

                        // Only a Completed or Canceled session with a CaseStatusAfterSession value
                        // overrides the stored status. For example, a stored Status A and a
                        // completed session carrying B resolve to B, while a Scheduled session
                        // carrying B leaves A.
                        if (savedSession != null
                            && savedSession.CaseStatusAfterSession != null
                            && (savedSession.SessionStatus == LegalCaseSessionStatus.Completed
                                || savedSession.SessionStatus == LegalCaseSessionStatus.Canceled))
                        {
                            resolvedStatus = savedSession.CaseStatusAfterSession.Value;
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                // The previous flag value is restored in the finally instead of false, so a
                // refresh nested inside another load does not end that outer load's guard early.
                var previousIsLoadingCase = _isLoadingCase;
                _isLoadingCase = true;
                try
                {
                    // ✅ إعادة بناء قائمة الحالات لأن ربما الحالة الجديدة أصبحت Enforcement بعد الحفظ
                    try
                    {
                        // The case and court type selections are captured before rebuilding the
                        // status items and written back after, so the rebuild does not leave them
                        // changed.
                        var oldCaseType = SelectedCaseTypeEnum;
                        var oldCourtType = SelectedCourtTypeEnum;

                        RebuildStatusItemsCore(resolvedStatus);

                        SelectedCaseTypeEnum = oldCaseType;
                        SelectedCourtTypeEnum = oldCourtType;
                    }
                    catch
                    {
                        // ignore
                    }

                    // Set after the rebuild, so the resolved status is already present among the
                    // status items.
                    SelectedStatusEnum = resolvedStatus;
                    IsActive = legalCase.IsActive;

                    // ✅ حماية UI بعد إرجاع الحالة من الجلسة: إذا القضية عندها جلسات لا تترك
                    // حالة تسجيل القضية ظاهرة.
                    try
                    {
                        // Runs after the status is assigned, so the registered status is not left
                        // showing when the case has sessions.
                        EnsureRegisteredStatusIsNotKeptWhenSessionsExist(silent: false);
                    }
                    catch
                    {
                        // ignore
                    }

                    try
                    {
                        // Uses the same context as the case read; it is disposed only in the outer
                        // finally, after this call completes.
                        await LoadStatusHistoryAsync(db, legalCaseId);
                    }
                    catch { }

                    try { UpdateNextSessionAlert(); } catch { }

                    try
                    {
                        // Raised by hand because these visibility properties depend on the status
                        // and sessions just refreshed, not on a setter that was called.
                        OnPropertyChanged(nameof(ShowSessionsSection));
                        OnPropertyChanged(nameof(ShowAppealFields));
                        OnPropertyChanged(nameof(ShowSupremeFields));
                        OnPropertyChanged(nameof(ShowEnforcementFields));
                    }
                    catch
                    {
                        // ignore
                    }
                }
                finally
                {
                    _isLoadingCase = previousIsLoadingCase;
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                if (shouldDispose) db?.Dispose();
            }
        }
        /// <summary>
        /// Compares normalized levels on both sides, so sessions stored under any level that
        /// normalizes to the requested one count. A null, empty or failing sessions list gives
        /// false, which makes the draft a First session.
        /// </summary>
        private bool HasSessionsForCurrentCase(LitigationLevel litigationLevel)
        {
            try
            {
                if (SessionsVm == null || SessionsVm.Sessions == null || SessionsVm.Sessions.Count == 0)
                    return false;

                var normalizedLevel = LegalCaseSession.NormalizeSessionLitigationLevel(litigationLevel);

                return SessionsVm.Sessions
                    .Where(x => x != null)
                    .Any(x =>
                        LegalCaseSession.NormalizeSessionLitigationLevel(x.LitigationLevelSnapshot) == normalizedLevel);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the dashboard view model on the dispatcher at Background priority: it uses
        /// MainWindow when it is a MainWindow, otherwise the first open MainWindow, then the
        /// element named DashboardView and its DataContext. Any miss ends the method quietly.
        /// </summary>
        private static async Task RefreshDashboardAfterSessionUpdateAsync()
        {
            try
            {
                DashboardViewModel? dashboardVm = null;

                // نأخذ DataContext الخاص بتبويب الداشبورد من الشباك الرئيسي
                try
                {
                    if (System.Windows.Application.Current != null &&
                        System.Windows.Application.Current.Dispatcher != null)
                    {
                        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                var main = System.Windows.Application.Current.MainWindow as IxreNor.Views.MainWindow
                                           ?? System.Windows.Application.Current.Windows
                                               .OfType<IxreNor.Views.MainWindow>()
                                               .FirstOrDefault();

                                if (main == null) return;

                                var dashView = main.FindName("DashboardView") as IxreNor.Views.DashboardTab;
                                if (dashView == null) return;

                                dashboardVm = dashView.DataContext as DashboardViewModel;
                            }
                            catch
                            {
                                // ignore
                            }
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
                catch
                {
                    // ignore
                }

                if (dashboardVm == null)
                    return;

                // ✅ تحديث خفيف فقط للجلسات بدل إعادة تحميل كل الداشبورد من الصفر
                try
                {
                    // Looks up a parameterless RefreshSessionsOnlyAsync, public or not. When the
                    // call returns a Task, that Task is awaited and the full refresh is skipped.
                    var method = dashboardVm.GetType().GetMethod(
                        "RefreshSessionsOnlyAsync",
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);

                    if (method != null && method.GetParameters().Length == 0)
                    {
                        var task = method.Invoke(dashboardVm, Array.Empty<object>()) as System.Threading.Tasks.Task;
                        if (task != null)
                        {
                            await task;
                            return;
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                // بديل آمن لو الميثود غير موجودة لأي سبب
                try
                {
                    // A full RefreshAsync runs when the light method is missing, takes parameters,
                    // returns no Task or throws.
                    await dashboardVm.RefreshAsync();
                }
                catch
                {
                    // ignore
                }
            }
            catch
            {
                // ignore
            }
        }
public event Action? RequestBackToCasesList;
        // =========================
        // ✅ الرجوع إلى قائمة القضايا وتصفير النموذج
        // =========================
        private void GoBackToListAndReset()
        {
            // Delegates to ExecuteGoBackToCasesList and swallows its failures, so a failed reset
            // never reaches the caller.
            try
            {
                ExecuteGoBackToCasesList();
            }
            catch
            {
                // ignore
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, so equal values return false and raise nothing. The
        /// property name comes from CallerMemberName, and unlike OnPropertyChanged, exceptions
        /// thrown by handlers are not caught here.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        private void OnPropertyChanged(string name)
        {
            // Every handler exception is swallowed, so a faulty binding handler cannot break the
            // loading code that raises these notifications.
            try { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); } catch { }
        }
        /// <summary>
        /// Flat row projected in the customer query. PrimaryLawyerUserId and CreatedByUserId back
        /// the own-customer pick after loading, and Display is the text built in the query.
        /// </summary>
        public sealed class CustomerLookupItem
        {
            public int Id { get; set; }
            public string Display { get; set; } = string.Empty;
            public string? PrimaryLawyerName { get; set; }
            public int? PrimaryLawyerUserId { get; set; }
            public int CreatedByUserId { get; set; }
        }
        public sealed class CityLookupItem
        {
            public int Id { get; set; }
            public string? Name { get; set; }
        }

        /// <summary>
        /// DisplayWithStatus appends the expired suffix only when IsExpired is set and Display is
        /// not blank; a null Display shows as an empty string.
        /// </summary>
        public sealed class PowerOfAttorneyPickItem
        {
            public int Id { get; set; }
            public string? Display { get; set; }
            public DateOnly? ExpiresOn { get; set; }
            public int? CustomerId { get; set; }
            public bool IsExpired { get; set; }
            public string DisplayWithStatus => IsExpired && !string.IsNullOrWhiteSpace(Display) ? (Display + " (منتهي)") : (Display ?? string.Empty);
        }

        /// <summary>
        /// Only FileName raises PropertyChanged; the other properties change silently, so a binding
        /// to them sees a new value only when the row is rebuilt.
        /// </summary>
        public sealed class AttachmentItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            private string? _fileName;
            public int? AttachmentId { get; set; }
            public string? FileName
            {
                get => _fileName;
                set
                {
                    if (Equals(_fileName, value)) return;
                    _fileName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
                }
            }
            public string? ContentType { get; set; }
            public long SizeBytes { get; set; }
            public string? SizeDisplay { get; set; }
            public DateTime CreatedAt { get; set; }
            public string? FullPath { get; set; }

            // ✅ مرفق محلي معلّق (معاينة قبل الحفظ) لا يحتوي AttachmentId
            public bool IsPending { get; set; }
            /// <summary>
            /// Matches PendingAttachmentUpload.Token for rows that are not saved yet, and is the
            /// key the delete path uses to drop the held bytes.
            /// </summary>
            public string? PendingToken { get; set; }
        }

        /// <summary>
        /// ملف مرفق تم اختياره من الواجهة لكن لم يُحفظ بعد.
        /// يعتمد على التوكن لربط عنصر القائمة (AttachmentItem) بالبيانات (Bytes).
        /// </summary>
        private sealed class PendingAttachmentUpload
        {
            /// <summary>
            /// Each instance gets a new GUID in "N" format, 32 hex digits with no hyphens, so
            /// tokens stay distinct between uploads.
            /// </summary>
            public string Token { get; set; } = Guid.NewGuid().ToString("N");
            public string? FileName { get; set; }
            public string? ContentType { get; set; }
            public long SizeBytes { get; set; }
            /// <summary>
            /// Starts as an empty array rather than null, so code reading Bytes on a fresh instance
            /// sees length 0.
            /// </summary>
            public byte[] Bytes { get; set; } = Array.Empty<byte>();
            public DateTime CreatedAtLocal { get; set; }
            public DateTime CreatedAtUtc { get; set; }
            public string? FullPath { get; set; }
        }

        /// <summary>
        /// عنصر سجل تغيير حالة القضية (ليُعرض داخل Expander).
        /// </summary>
        public sealed class StatusHistoryRow
        {
            /// <summary>
            /// Each value is paired with a display string, so the raw value and its formatted text
            /// are carried side by side for the history view.
            /// </summary>
            public DateTime? ChangedAt { get; set; }
            public string? ChangedAtDisplay { get; set; }

            public LegalCaseStatus? Status { get; set; }
            public string? StatusDisplay { get; set; }

            public int? ChangedByUserId { get; set; }
            public string? ChangedByDisplay { get; set; }

            public string? Note { get; set; }
        }

        // ✅ لعرض الكمبو باللغتين (قيمة + عرض)
        public sealed class OptionItem<T>
        {
            /// <summary>
            /// Initialized with default! to quiet nullability checks, so Value stays at the type's
            /// default until it is assigned.
            /// </summary>
            public T Value { get; set; } = default!;
            public string Display { get; set; } = string.Empty;
        }

    }
}
