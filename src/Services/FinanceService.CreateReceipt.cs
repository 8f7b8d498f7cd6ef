/*
 * Records a receipt voucher for a customer, optionally tied to a contract and one of its
 * installments, and applies the paid amount to installment balances. The request is checked first,
 * then the current user's rights and the customer, contract and installment are verified. Before
 * anything is written, a matching earlier voucher is looked for and returned instead. A new
 * voucher keeps snapshots of the customer name, contract number, method text and payment account
 * name. The amount goes either to the chosen installment or, when the contract carries differences
 * forward, to open installments in sequence order, and a single save stores it all.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    public sealed partial class FinanceService
    {
        /// <summary>
        /// The voucher and any installment changes are saved together by the one SaveChangesAsync
        /// call at the end, so a failure before that point writes nothing.
        /// </summary>
        public async Task<ReceiptVoucherDto> CreateReceiptAsync(CreateReceiptRequest req, CancellationToken ct = default)
        {
            // The request is checked before any database read, so an invalid request never reaches
            // the lookups below.
            ValidateCreate(req);

            // The current user is needed both for the permission checks and for the duplicate
            // filter, which matches on the creating user.
            var auth = AuthService.GetCurrentUser();
            EnsureCanCreateReceipt(auth);

            var customer = await _db.Customers.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == req.CustomerId, ct);

            // The customer is loaded without tracking because it is only read, for the ownership
            // check and the name fallback.
            if (customer == null)
                throw new InvalidOperationException("العميل غير موجود.");

            Contract? contract = null;

            if (req.ContractId.HasValue)
            {
                contract = await _db.Contracts.AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == req.ContractId.Value, ct)
                    ?? throw new InvalidOperationException("العقد غير موجود.");

                // A contract belonging to a different customer is rejected even when both records
                // exist.
                if (contract.CustomerId != req.CustomerId)
                    throw new ValidationException("العقد لا يتوافق مع العميل المحدد.");
            }

            // This customer-level check runs only after the customer is known to exist, so a
            // missing customer is reported before any permission error.
            await EnsureCreateOnCustomerAllowedAsync(auth, customer.Id, ct);

            var now = DateTime.UtcNow;

            // رقم فاتورة نظامي (اختياري) مع توحيد الشكل
            var inv = req.InvoiceNumber.Trim();

            // توحيد طريقة الدفع (ومنع طرق وهمية)
            var normalizedMethod = NormalizePaymentMethod(req.Method, req.MethodText);

            // الحساب النشط + التوافق مع الطريقة
            var acct = await PaymentAccountsService
                .RequireActiveCompatibleAccountAsync(_db, req.PaymentAccountId, normalizedMethod, ct)
                .ConfigureAwait(false);

            // نص الطريقة للسند (خارجي/نقاط شراء/...)
            var normalizedMethodText = NormalizeMethodText(req.MethodText);
            // A blank or missing method text falls back to the text MapMethodToArabic returns for
            // the normalized method, so the stored MethodText is filled from that mapping rather
            // than left blank.
            if (string.IsNullOrWhiteSpace(normalizedMethodText))
                normalizedMethodText = MapMethodToArabic(normalizedMethod);

            // لقطة اسم الحساب (حتى لا يتغير في القديم لو تعدل الحساب لاحقًا)
            var paymentAccountName = acct.Name;

            // إذا كان مرتبطًا بدفعة: نطبّق على القسط + نخزن نص القسط
            if (req.PaymentTransactionId.HasValue)
            {
                // An installment is always checked against a contract, so linking one without a
                // contract is refused here, before any duplicate lookup.
                if (!req.ContractId.HasValue)
                    throw new ValidationException("لا يمكن ربط السند بقسط دون تحديد العقد.");

                // Only vouchers created in the last 10 seconds count as repeats; for example, with
                // now at 12:00:10 the window starts at 12:00:00.
                var minCreated = now.AddSeconds(-10);

                // منع تكرار محتمل (لنفس العقد/العميل + نفس القسط + نفس المبلغ + نفس الحساب + نفس الطريقة + رقم فاتورة)
                var dup = await _db.ReceiptVouchers.AsNoTracking()
                    .Where(x => x.ContractId == req.ContractId
                             && x.CustomerId == req.CustomerId
                             && x.PaymentTransactionId == req.PaymentTransactionId
                             && x.InvoiceNumber == inv
                             && x.Amount == req.Amount
                             && (int)x.Method == (int)normalizedMethod
                             && x.PaymentAccountId == req.PaymentAccountId
                             && x.CreatedAt >= minCreated
                             && x.CreatedByUserId == auth.UserId)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefaultAsync(ct);

                if (dup != null)
                {
                    // The stored method is normalized again, so a repeat reports the method in the
                    // same form a new voucher would.
                    var m = NormalizePaymentMethod(dup.Method, dup.MethodText);
                    var disp = BuildMethodDisplay(m, dup.MethodText, dup.PaymentAccountName);

                    return new ReceiptVoucherDto
                    {
                        Id = dup.Id,
                        ReceiptNumber = dup.ReceiptNumber,

                        InvoiceNumber = dup.InvoiceNumber,
                        CustomerId = dup.CustomerId,
                        ContractId = dup.ContractId,
                        PaymentTransactionId = dup.PaymentTransactionId,

                        Amount = dup.Amount,

                        Method = m,
                        PaymentAccountId = dup.PaymentAccountId,
                        PaymentAccountName = dup.PaymentAccountName,

                        ReceivedAt = dup.ReceivedAt,
                        Notes = dup.Notes,

                        CreatedAt = dup.CreatedAt,
                        CreatedByUserId = dup.CreatedByUserId,

                        CustomerName = dup.CustomerName,
                        ContractNumber = dup.ContractNumber,

                        InstallmentText = dup.InstallmentText,
                        MethodText = disp
                    };
                }
            }
            else
            {
                // Without an installment, a duplicate is any earlier voucher with the same
                // contract, customer and invoice number and no installment, whatever its amount,
                // method, account, creator or age.
                var dup2 = await _db.ReceiptVouchers.AsNoTracking()
                    .Where(x => x.ContractId == req.ContractId
                             && x.CustomerId == req.CustomerId
                             && x.PaymentTransactionId == null
                             && x.InvoiceNumber == inv)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefaultAsync(ct);

                if (dup2 != null)
                {
                    var m = NormalizePaymentMethod(dup2.Method, dup2.MethodText);
                    var disp = BuildMethodDisplay(m, dup2.MethodText, dup2.PaymentAccountName);

                    return new ReceiptVoucherDto
                    {
                        Id = dup2.Id,
                        ReceiptNumber = dup2.ReceiptNumber,

                        InvoiceNumber = dup2.InvoiceNumber,
                        CustomerId = dup2.CustomerId,
                        ContractId = dup2.ContractId,
                        PaymentTransactionId = dup2.PaymentTransactionId,

                        Amount = dup2.Amount,

                        Method = m,
                        PaymentAccountId = dup2.PaymentAccountId,
                        PaymentAccountName = dup2.PaymentAccountName,

                        ReceivedAt = dup2.ReceivedAt,
                        Notes = dup2.Notes,

                        CreatedAt = dup2.CreatedAt,
                        CreatedByUserId = dup2.CreatedByUserId,

                        CustomerName = dup2.CustomerName,
                        ContractNumber = dup2.ContractNumber,

                        InstallmentText = dup2.InstallmentText,
                        MethodText = disp
                    };
                }
            }

            // The installment is loaded with tracking, because its AmountPaid, PaidAt and Status
            // are changed below and saved with the voucher.
            PaymentTransaction? pt = null;

            if (req.PaymentTransactionId.HasValue)
            {
                pt = await _db.PaymentTransactions
                    .FirstOrDefaultAsync(x => x.Id == req.PaymentTransactionId.Value, ct)
                    ?? throw new InvalidOperationException("القسط المحدد غير موجود.");

                // The contract is always loaded here, since an installment without a contract was
                // refused earlier, so this compares the installment's contract with the requested
                // one.
                if (contract == null || pt.ContractId != contract.Id)
                    throw new ValidationException("القسط لا يتبع هذا العقد.");

                if (pt.IsCanceled)
                    throw new ValidationException("لا يمكن ربط سند القبض بقسط ملغى.");

                // بدل رسالة التجاوز: نسمح إذا كان المقسط له مبلغ متبقٍ
                if (pt.AmountDue <= pt.AmountPaid)
                    throw new ValidationException("القسط المحدد مسدد بالكامل. حدّث الأقساط واختر قسطًا عليه مبلغ متبقٍ.");
            }

            // =========================================================
            // ✅ NEW: رقم سند إداري بشكل موحد + أسماء الحقول الموحّدة
            // =========================================================
            var rn = await GenerateNextReceiptNumberAsync(ct);

            // Names sent in the request take priority; the stored customer name and contract
            // number are used only when the request leaves them blank.
            var customerNameForReceipt = (req.CustomerName ?? string.Empty);
            var contractNumberForReceipt = (req.ContractNumber ?? string.Empty);

            if (string.IsNullOrWhiteSpace(customerNameForReceipt))
                customerNameForReceipt = customer.Name ?? string.Empty;

            if (string.IsNullOrWhiteSpace(contractNumberForReceipt) && contract != null)
                contractNumberForReceipt = contract.ContractNumber ?? string.Empty;

            var v = new ReceiptVoucher
            {
                ReceiptNumber = rn,

                InvoiceNumber = inv,
                CustomerId = req.CustomerId,
                ContractId = req.ContractId,
                PaymentTransactionId = req.PaymentTransactionId,

                Amount = req.Amount,
                Method = normalizedMethod,

                ReceivedAt = req.ReceivedAtUtc ?? now,
                Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(),

                CreatedAt = now,
                CreatedByUserId = auth?.UserId,

                CustomerName = customerNameForReceipt,
                ContractNumber = contractNumberForReceipt,

                InstallmentText = string.IsNullOrWhiteSpace(req.InstallmentText) ? null : req.InstallmentText.Trim(),
                MethodText = normalizedMethodText,
                PaymentAccountId = acct.Id,
                PaymentAccountName = paymentAccountName
            };

            // The voucher is only queued here; it gets its key and reaches the database with the
            // installment updates on save.
            _db.ReceiptVouchers.Add(v);

            // تطبيق الدفعة على القسط (مع ترحيل الفروق إن AutoCarryDifferences = true)
            if (pt != null)
            {
                var due = req.Amount;

                // ✅ NEW: ترحيل فرق الدفعات عند أول مقسط فيه فرق (يعتمد على اسم خاصية موحد)
                bool autoCarry = false;
                try
                {
                    // The flag is read by property name through reflection; if the property is
                    // missing or not a bool, or the read throws, carrying forward stays off.
                    var autoCarryProperty = contract?.GetType().GetProperty("AutoCarryDifferences");
                    if (autoCarryProperty != null && autoCarryProperty.PropertyType == typeof(bool))
                        autoCarry = (bool)(autoCarryProperty.GetValue(contract) ?? false);
                }
                catch { }

                if (autoCarry)
                {
                    var cid = contract!.Id;

                    // Only open installments of the contract are loaded: not canceled, with
                    // AmountDue above AmountPaid. They are tracked, so their new balances are
                    // saved.
                    var unpaid = await _db.PaymentTransactions
                        .Where(x => x.ContractId == cid && !x.IsCanceled && x.AmountDue > x.AmountPaid)
                        .OrderBy(x => x.DueDate).ThenBy(x => x.SequenceNo)
                        .ToListAsync(ct);

                    if (unpaid.Count > 0)
                    {
                        // This re-sort orders by sequence number first, so the amount goes to the
                        // lowest-numbered open installment first, whichever installment was
                        // chosen.
                        unpaid = unpaid.OrderBy(x => x.SequenceNo).ThenBy(x => x.DueDate).ThenBy(x => x.SequenceNo).ToList();

                        foreach (var r in unpaid)
                        {
                            // Once the amount is used up, the rest of the installments are left as
                            // they are. For example, 500 spread over open balances of 300 and 400
                            // pays off the first and leaves 200 on the second.
                            if (due <= 0) break;

                            var need = r.AmountDue - r.AmountPaid;
                            if (need <= 0) continue;

                            var apply = Math.Min(due, need);
                            if (apply <= 0) continue;

                            r.AmountPaid += apply;

                            // PaidAt is set once, when an installment with a positive amount due
                            // is fully paid, and is never overwritten. An installment with a zero
                            // amount due never gets it here.
                            if (r.AmountDue > 0 && r.AmountPaid >= r.AmountDue)
                                if (!r.PaidAt.HasValue) r.PaidAt = now;

                            // Status is recomputed only for installments that received part of the
                            // amount.
                            r.Status = ComputeStatus(r, now);
                            due -= apply;
                        }
                    }
                }
                else
                {
                    // Without carrying forward, only the chosen installment is changed. For
                    // example, 500 against a remaining 200 brings AmountPaid up to AmountDue, and
                    // the other 300 stays only on the voucher.
                    var remaining = pt.AmountDue - pt.AmountPaid;
                    if (remaining > 0)
                    {
                        var apply = Math.Min(due, remaining);
                        if (apply > 0)
                        {
                            pt.AmountPaid += apply;

                            if (pt.AmountDue > 0 && pt.AmountPaid >= pt.AmountDue)
                                if (!pt.PaidAt.HasValue) pt.PaidAt = now;

                            due -= apply;
                        }
                    }

                    // Status is recomputed even when nothing was applied, so the installment's
                    // state reflects the current time.
                    pt.Status = ComputeStatus(pt, now);
                }
            }

            // One save writes the new voucher and every changed installment.
            await _db.SaveChangesAsync(ct);

            // The new voucher returns its stored MethodText, while a returned duplicate carries
            // the text built by BuildMethodDisplay.
            return new ReceiptVoucherDto
            {
                Id = v.Id,
                ReceiptNumber = v.ReceiptNumber,
                InvoiceNumber = v.InvoiceNumber,
                CustomerId = v.CustomerId,
                ContractId = v.ContractId,
                PaymentTransactionId = v.PaymentTransactionId,
                Amount = v.Amount,
                Method = v.Method,
                PaymentAccountId = v.PaymentAccountId,
                PaymentAccountName = v.PaymentAccountName,
                ReceivedAt = v.ReceivedAt,
                Notes = v.Notes,
                CreatedAt = v.CreatedAt,
                CreatedByUserId = v.CreatedByUserId,

                CustomerName = v.CustomerName,
                ContractNumber = v.ContractNumber,
                InstallmentText = v.InstallmentText,
                MethodText = v.MethodText
            };
        }
    }
}
