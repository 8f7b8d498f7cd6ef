/*
 * Validates the wizard's fields in a fixed order and stops at the first failure with a status
 * message. It then loads the case being edited or creates a new one, copies the normalized values
 * onto it and saves. Pending attachments are stored after that first save, once the case has its
 * database Id. For a new case with positive fees, a second save adds the fee to the customer's
 * oldest open payment and records an approved cash expense voucher; failures in that step are only
 * logged. Navigation back to the cases list happens in the finally block, and only after a
 * successful save.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
        public async Task SaveAsync()
        {
            // Blocks re-entry: IsBusy is set before the first await and cleared in finally, so a
            // second click during a save returns without doing anything.
            if (IsBusy)
                return;

            // Every check up to the deadline rules returns before IsBusy is set, so a failed check
            // leaves nothing locked or saved.
            if (CustomerId is null || CustomerId <= 0)
            {
                SaveStatusMessage = "اختر العميل أولاً ❗";
                return;
            }

            if (PrimaryLawyerUserId is null || PrimaryLawyerUserId <= 0)
            {
                SaveStatusMessage = "لا يمكن تحديد المحامي المالك لهذا العميل ❌";
                return;
            }

            if (SelectedCaseTypeEnum is null)
            {
                SaveStatusMessage = "اختر نوع القضية ❗";
                return;
            }

            if (SelectedCourtTypeEnum is null)
            {
                SaveStatusMessage = "اختر المحكمة/النوع ❗";
                return;
            }

            if (SelectedStatusEnum is null)
            {
                SaveStatusMessage = "اختر الحالة ❗";
                return;
            }

            // Edit rights are checked after the required fields, so a missing field is reported
            // before a missing permission.
            if (!CanEdit)
            {
                SaveStatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                return;
            }

            try
            {
                // This call works on the selected status and may change it when sessions exist.
                // Any exception it throws is discarded, and the save continues with whatever
                // status is current.
                EnsureRegisteredStatusIsNotKeptWhenSessionsExist(silent: true);
            }
            catch
            {
                // ignore
            }

            // Checked again because the call above works on this same property.
            if (SelectedStatusEnum is null)
            {
                SaveStatusMessage = "اختر الحالة ❗";
                return;
            }

            // Values are normalized once here, so the checks below and the assignments to the
            // entity use identical values.
            var normalizedCaseNumber = NormalizeCaseNumberOrNull(CaseNumber);
            var normalizedAppealCaseNumber = NormalizeCaseNumberOrNull(AppealCaseNumber);
            var normalizedSupremeCaseNumber = NormalizeCaseNumberOrNull(SupremeCaseNumber);
            var normalizedEnforcementNumber = NormalizeCaseNumberOrNull(EnforcementNumber);
            var normalizedAppealDeadline = ParseFiledOnDateTimeOrNull(AppealDeadlineText);
            var normalizedCassationDeadline = ParseFiledOnDateTimeOrNull(CassationDeadlineText);

            // Both requirements depend only on the selected status; per the rule below, Open needs
            // a case number and at least one session.
            var requiresCaseNumberForSave = RequiresCaseNumberForSave(SelectedStatusEnum.Value);
            var requiresAtLeastOneSession = RequiresAtLeastOneSessionForSave(SelectedStatusEnum.Value);

            // Strict open-case rule:
            // Once the case changes to Open, the case number becomes mandatory.
            // Before the first session is recorded, the case stays registered/unopened.
            if (requiresCaseNumberForSave && string.IsNullOrWhiteSpace(normalizedCaseNumber))
            {
                SaveStatusMessage = "إجباري: يجب إدخال رقم القضية قبل تحويل الحالة إلى مفتوحة. يمكنك إبقاء الحالة مسجلة مؤقتاً حتى إضافة أول جلسة ⚠️";
                return;
            }

            if (requiresAtLeastOneSession)
            {
                // A null SessionsVm or a null Sessions collection counts as zero sessions and
                // blocks the save.
                if (SessionsVm?.Sessions is null || SessionsVm.Sessions.Count == 0)
                {
                    SaveStatusMessage = "لا يمكن جعل الحالة مفتوحة بدون جلسة. اترك الحالة مسجلة ثم أضف أول جلسة، وسيتم تحويلها تلقائياً إلى مفتوحة بعد حفظ الجلسة الأولى ⚠️";
                    return;
                }
            }

            // The parsed deadline being null blocks the save, whether the text was empty or did
            // not parse.
            if (SelectedStatusEnum is LegalCaseStatus.AppealFiled && normalizedAppealDeadline is null)
            {
                SaveStatusMessage = "إجباري: يجب إدخال تاريخ نهاية مهلة الاستئناف حتى يبدأ عداد لوحة المتابعة ⚠️";
                return;
            }

            if (SelectedStatusEnum is LegalCaseStatus.CassationFiled && normalizedCassationDeadline is null)
            {
                SaveStatusMessage = "إجباري: يجب إدخال تاريخ نهاية مهلة الطعن حتى يبدأ عداد لوحة المتابعة ⚠️";
                return;
            }

            IsBusy = true;
            SaveStatusMessage = "جارٍ الحفظ...";

            // GetDb reports through disposeDb whether this method owns the context, and finally
            // disposes it only in that case.
            AppDbContext? db = null;
            var disposeDb = false;

            try
            {
                db = GetDb(out disposeDb);

                var isNewlyCreated = false;
                // GetValueOrDefault turns a null id into 0, which skips the lookup and takes the
                // new-case path.
                var existingCaseId = EditingLegalCaseId.GetValueOrDefault();

                var entity = existingCaseId > 0
                    ? await db.LegalCases.FindAsync(existingCaseId)
                    : null;

                // If an id was set but no row was found, the edit state and the sessions list
                // are cleared and a new case is inserted instead of failing.
                if (entity is null)
                {
                    if (existingCaseId > 0)
                        ResetEditStateForNewCase(resetSessions: true);

                    isNewlyCreated = true;
                    entity = CreateNewLegalCaseEntity(db);
                }

                // Every field is overwritten on both new and existing cases; the .Value reads are
                // safe because the checks above rejected nulls.
                entity.CaseNumber = normalizedCaseNumber;
                entity.CustomerId = CustomerId.Value;
                entity.PrimaryLawyerUserId = PrimaryLawyerUserId.Value;
                entity.PrimaryPowerOfAttorneyId = SelectedPowerOfAttorney?.Id;
                entity.CaseType = SelectedCaseTypeEnum.Value;
                entity.Court = SelectedCourtTypeEnum.Value;
                entity.Status = SelectedStatusEnum.Value;
                entity.CurrentStage = CurrentStage;
                entity.City = City ?? string.Empty;
                entity.AppealCaseNumber = normalizedAppealCaseNumber;
                entity.SupremeCaseNumber = normalizedSupremeCaseNumber;
                entity.EnforcementNumber = normalizedEnforcementNumber;
                entity.LitigationLevel = LitigationLevel;
                entity.AppealDeadline = normalizedAppealDeadline;
                entity.AppealDeadlineHijriDisplay = NormalizeTextOrNull(AppealDeadlineHijriDisplay);
                entity.CassationDeadline = normalizedCassationDeadline;
                entity.CassationDeadlineHijriDisplay = NormalizeTextOrNull(CassationDeadlineHijriDisplay);
                entity.Notes = Notes;
                entity.IsActive = IsActive;

                var filedOn = ParseFiledOnDateTimeOrNull(FiledOnText);
                // Only the date part is stored, and FiledOn becomes null when the text does not
                // parse.
                entity.FiledOn = filedOn?.Date;
                entity.FiledOnHijriDisplay = FiledOnHijriDisplay;

                // Fees that fail to parse clear the stored amount rather than keeping the previous
                // value.
                if (TryParseFeesAmount(FeesAmount, out var feesValue))
                    entity.FeesAmount = feesValue;
                else
                    entity.FeesAmount = null;

                entity.Plaintiff = Plaintiff;
                entity.Defendant = Defendant;
                entity.Description = Description;

                // For a new case, this save assigns entity.Id, which the attachments, the invoice
                // note and the voucher all need.
                await db.SaveChangesAsync();

                // The case is committed at this point, so later saves must update it.
                if (EditingLegalCaseId is null || EditingLegalCaseId <= 0)
                    EditingLegalCaseId = entity.Id;

                var attachmentsSaved = true;
                try
                {
                    await PersistPendingAttachmentsAsync(db, entity.Id);
                }
                catch (Exception exAttach)
                {
                    attachmentsSaved = false;
                    LogException("PersistPendingAttachmentsAsync error", exAttach);
                    // The unsaved rows stay queued; detached here so the fee save below does not
                    // retry them.
                    foreach (var entry in db.ChangeTracker.Entries<LegalCaseAttachment>().Where(x => x.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                }

                // ✅ حفظ أتمتة الرسوم في حساب العميل والصندوق
                if (isNewlyCreated && entity.FeesAmount.HasValue && entity.FeesAmount.Value > 0)
                {
                    // This step runs only for newly created cases, so later fee edits never touch
                    // invoices or vouchers. The case is already committed, so an error here is
                    // logged and the save still reports success.
                    try
                    {
                        var amount = entity.FeesAmount.Value;
                        // The user id comes from the provider first, then the auth context, and
                        // finally falls back to 1.
                        var userId = CurrentUserIdProvider?.Invoke() ?? _authContext?.UserId ?? 1;

                        // إيجاد فاتورة العميل المعلقة (إذا وجدت) وإضافة المبلغ عليها، أو يترك المحاسب يوازن الحساب
                        var pendingInvoice = await db.Set<PaymentTransaction>()
                            .Join(db.Set<Contract>(), pt => pt.ContractId, c => c.Id, (pt, c) => new { pt, c })
                            .Where(x => x.c.CustomerId == entity.CustomerId && x.pt.AmountDue > x.pt.AmountPaid && !x.pt.IsCanceled)
                            .OrderBy(x => x.pt.DueDate)
                            .Select(x => x.pt.Id)
                            .FirstOrDefaultAsync();

                        // The query above returns the Id of the customer's uncanceled, unpaid
                        // payment with the earliest DueDate, or 0 when none exists. For example,
                        // with AmountDue 1000, AmountPaid 400 and a fee of 500, AmountDue becomes
                        // 1500 and 1100 stays open.
                        if (pendingInvoice > 0)
                        {
                            var invoiceEntity = await db.Set<PaymentTransaction>().FindAsync(pendingInvoice);
                            if (invoiceEntity != null)
                            {
                                invoiceEntity.AmountDue += amount;
                                // The note is appended after " | " so earlier notes are kept. A
                                // case saved without a number leaves the number part empty.
                                var noteText = $"رسوم القضية رقم: {entity.CaseNumber}";
                                invoiceEntity.Notes = string.IsNullOrWhiteSpace(invoiceEntity.Notes) ? noteText : $"{invoiceEntity.Notes} | {noteText}";
                            }
                        }

                        // 👈 إضافة سند مصروف معتمد تلقائياً (ليظهر كحركة مدينة في حساب العميل وفي حركة الصندوق)
                        var cashAccount = await Services.PaymentAccountsService.GetDefaultOrFirstAsync(db, PaymentAccountType.Cash);
                        // Without a cash account, a fixed name is used and PaymentAccountId stays
                        // null.
                        var paymentMethodStr = cashAccount?.Name ?? "الصندوق";

                        // The voucher number is built from UTC time to the second. The voucher is
                        // created as Approved but not posted.
                        var expenseVoucher = new ExpenseVoucher
                        {
                            VoucherNo = $"EV-{DateTime.UtcNow:yyyyMMddHHmmss}",
                            VoucherDate = DateTime.Now,
                            Category = VoucherCategory.LegalExpense,
                            TotalAmount = amount,
                            CurrencyCode = "SAR",
                            PaymentMethod = paymentMethodStr,
                            PaidFromAccountName = paymentMethodStr,
                            PaymentAccountId = cashAccount?.Id,
                            PaymentAccountName = cashAccount?.Name,
                            Description = $"دفع رسوم قضية رقم {entity.CaseNumber} للعميل {CustomerName} - {entity.Description}",
                            CustomerId = entity.CustomerId,
                            LegalCaseId = entity.Id,
                            CreatedByUserId = userId,
                            CreatedAtUtc = DateTime.UtcNow,
                            Status = "Approved",
                            IsPosted = false
                        };

                        db.Set<ExpenseVoucher>().Add(expenseVoucher);
                        // One save commits the invoice change and the voucher together, so neither
                        // is stored without the other.
                        await db.SaveChangesAsync();
                    }
                    catch (Exception eAuto)
                    {
                        LogException("Automation Error", eAuto);
                    }
                }

                try
                {
                    // The id is set only on the first save, so later saves from this wizard update
                    // the same case instead of inserting another one.
                    if (EditingLegalCaseId is null || EditingLegalCaseId <= 0)
                        EditingLegalCaseId = entity.Id;
                }
                catch
                {
                    // ignore
                }

                SaveStatusMessage = attachmentsSaved
                    ? "تم الحفظ ✅"
                    : "تم حفظ القضية لكن تعذر حفظ المرفقات ⚠️";

                // في وضع الإضافة، نعتبر الحفظ ناجحاً بعد أول حفظ رئيسي للقضية حتى لا يؤدي تغير مستويات
                // التقاضي تلقائياً إلى عودة المستخدم إلى شاشة الإضافة.
                // الخروج إلى قائمة القضايا يتم بعد اكتمال العملية كاملة.
                _pendingGoBackToCasesListAfterSave = attachmentsSaved;
            }
            catch (DbUpdateException ex) when (IsDuplicateEmptyCaseNumberDbUpdateException(ex))
            {
                // The empty-number filter is tested before the general duplicate filter, so a
                // duplicate blank number gets its own message. Every catch clears the navigation
                // flag so the user stays on the wizard and can correct the input.
                _pendingGoBackToCasesListAfterSave = false;
                LogException("Duplicate empty/null CaseNumber DB error", ex);
                SaveStatusMessage = "تعذر حفظ القضية بدون رقم قضية لأن فهرس قاعدة البيانات الحالي ما زال يمنع تكرار القيم الفارغة أو NULL ⚠️";
                ShowFriendlyMessage(
                    "حفظ القضية",
                    "تعذر حفظ القضية بدون رقم قضية لأن فهرس قاعدة البيانات الحالي ما زال يمنع تكرار القيم الفارغة أو NULL. نحتاج تعديل الفهرس في قاعدة البيانات بالطريقة الصحيحة.",
                    image: MessageBoxImage.Warning);
                return;
            }
            catch (DbUpdateException ex) when (IsDuplicateCaseNumberDbUpdateException(ex))
            {
                _pendingGoBackToCasesListAfterSave = false;
                LogException("Duplicate CaseNumber DB error", ex);
                SaveStatusMessage = "رقم القضية مستخدم مسبقاً. أدخل رقم قضية مختلفاً ❌";
                ShowFriendlyMessage(
                    "حفظ القضية",
                    "رقم القضية مستخدم مسبقاً. أدخل رقم قضية مختلفاً ثم حاول مرة أخرى.",
                    image: MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                _pendingGoBackToCasesListAfterSave = false;
                LogException("SaveAsync error", ex);
                SaveStatusMessage = "تعذر حفظ القضية حالياً ❌";
                ShowFriendlyMessage(
                    "حفظ القضية",
                    "حدث خطأ أثناء حفظ القضية. لم يتم اعتماد التغييرات الحالية.",
                    image: MessageBoxImage.Error);
                return;
            }
            finally
            {
                // The context is disposed before navigation is requested, so nothing triggered by
                // leaving the wizard can use it.
                if (disposeDb)
                    db?.Dispose();

                IsBusy = false;

                // ✅ لا تغلق النافذة مباشرة بعد الحفظ.
                // الخروج سيتم بعد اكتمال جميع الإجراءات المرتبطة بالقضية.
                if (_pendingGoBackToCasesListAfterSave)
                {
                    // The flag is cleared before the request so the next save starts from false.
                    _pendingGoBackToCasesListAfterSave = false;
                    RequestGoBackToCasesListAfterSave();
                }
            }
        }
    }
}
