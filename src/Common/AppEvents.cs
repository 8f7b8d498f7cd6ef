/*
 * Provides an application-wide static publish/subscribe hub: payload classes describe a newly
 * created record, and AppEvents pairs, per area, a typed event for one creation with a
 * parameterless event for any change. Publishers call the matching Raise method, which snapshots
 * the delegate and calls each subscriber in turn, swallowing exceptions so one failing handler
 * cannot stop the rest or reach the publisher. Handlers run synchronously on the caller's thread,
 * except PaymentAccountsChanged, which is marshalled onto the WPF dispatcher. Because the events
 * are static, a subscriber stays referenced until it unsubscribes.
 */
using System.Windows;
using System.Windows.Threading;

namespace IxreNor.Common
{
    /// <summary>
    /// Init-only properties fix the payload once built, so every subscriber receives the same
    /// values.
    /// </summary>
    public sealed class ReceiptCreatedEvent
    {
        public int ReceiptVoucherId { get; init; }
        public int CustomerId { get; init; }
        /// <summary>
        /// ContractId and PaymentTransactionId are nullable, so a receipt can be announced without
        /// a contract or payment link.
        /// </summary>
        public int? ContractId { get; init; }
        public int? PaymentTransactionId { get; init; }
        public string ReceiptNumber { get; init; } = string.Empty;
        public string InvoiceNumber { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        /// <summary>
        /// Both timestamps are named as UTC, but nothing here checks DateTime.Kind; the publisher
        /// decides what is stored.
        /// </summary>
        public DateTime ReceivedAtUtc { get; init; }
        public DateTime CreatedAtUtc { get; init; }
    }

    public sealed class ExpenseVoucherCreatedEvent
    {
        public int ExpenseVoucherId { get; init; }
        public string VoucherNo { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public DateTime VoucherDate { get; init; }
    }

    public sealed class OpenExpenseVouchersRequestedEvent
    {
        public string AutoKey { get; init; } = string.Empty; // مثال: "receipt", "payment"... حسب حاجتك
    }

    public sealed class UserCreatedEvent
    {
        public int UserId { get; init; }
        public string Username { get; init; } = string.Empty;
        public string FullName { get; init; } = string.Empty;
        public string Phone { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public DateTime CreatedAtUtc { get; init; }
    }

    public sealed class CustomerCreatedEvent
    {
        public int CustomerId { get; init; }
        public string Name { get; init; } = string.Empty;
        public DateTime CreatedAtUtc { get; init; }
    }

    public sealed class EmployeeCreatedEvent
    {
        public int EmployeeId { get; init; }
        public string FullName { get; init; } = string.Empty;
        public string Phone { get; init; } = string.Empty;
        public string JobTitle { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        public DateTime CreatedAtUtc { get; init; }
    }

    public static class AppEvents
    {
        // ---- Receipt Vouchers ----
        public static event Action<ReceiptCreatedEvent>? ReceiptCreated;
        public static event Action? ReceiptsChanged;

        // ---- Expense Vouchers ----
        public static event Action<ExpenseVoucherCreatedEvent>? ExpenseVoucherCreated;
        public static event Action? ExpenseVouchersChanged;

        // طلب فتح شاشة سندات الصرف
        public static event Action<OpenExpenseVouchersRequestedEvent>? OpenExpenseVouchersRequested;

        public static event Action<UserCreatedEvent>? UserCreated;
        public static event Action? UsersChanged;

        public static event Action<CustomerCreatedEvent>? CustomerCreated;
        public static event Action? CustomersChanged;

        /// <summary>تغيّر أي بيانات تعتمد على حسابات بنكية (سندات / حوالات محفوظة).</summary>
        public static event Action? PaymentAccountsChanged;

        public static event Action<EmployeeCreatedEvent>? EmployeeCreated;
        public static event Action? EmployeesChanged;
        
        public static event Action? PowersOfAttorneyChanged;
        public static event Action? GovernmentTransactionsChanged;

        /// <summary>
        /// The null check comes before the subscriber check, so a null payload throws even when
        /// nobody is listening.
        /// </summary>
        public static void RaiseReceiptCreated(ReceiptCreatedEvent evt)
        {
            if (evt is null) throw new ArgumentNullException(nameof(evt));
            // Copying the event into a local means a handler unsubscribing on another thread
            // cannot turn the value null between the check and the loop.
            var handler = ReceiptCreated;
            if (handler == null) return;

            // Invoking each delegate from GetInvocationList separately, rather than the multicast
            // delegate once, lets the loop continue after a handler throws; the empty catch
            // neither logs nor rethrows.
            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action<ReceiptCreatedEvent>)d)(evt); }
                catch { }
            }
        }

        /// <summary>
        /// Same null check, snapshot and isolated invocation as RaiseReceiptCreated.
        /// </summary>
        public static void RaiseExpenseVoucherCreated(ExpenseVoucherCreatedEvent evt)
        {
            if (evt is null) throw new ArgumentNullException(nameof(evt));
            var handler = ExpenseVoucherCreated;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action<ExpenseVoucherCreatedEvent>)d)(evt); }
                catch { }
            }
        }

        /// <summary>
        /// Same pattern again; the request payload is handed unchanged to each subscriber.
        /// </summary>
        public static void RaiseOpenExpenseVouchersRequested(OpenExpenseVouchersRequestedEvent evt)
        {
            if (evt is null) throw new ArgumentNullException(nameof(evt));
            var handler = OpenExpenseVouchersRequested;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action<OpenExpenseVouchersRequestedEvent>)d)(evt); }
                catch { }
            }
        }

        /// <summary>
        /// Same null check, snapshot and isolated invocation as the other typed raisers.
        /// </summary>
        public static void RaiseUserCreated(UserCreatedEvent evt)
        {
            if (evt is null) throw new ArgumentNullException(nameof(evt));
            var handler = UserCreated;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action<UserCreatedEvent>)d)(evt); }
                catch { }
            }
        }

        /// <summary>
        /// Parameterless variant with no payload to check; like the other parameterless raisers
        /// except RaisePaymentAccountsChanged, it runs handlers on the calling thread.
        /// </summary>
        public static void RaiseExpenseVouchersChanged()
        {
            var handler = ExpenseVouchersChanged;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch { }
            }
        }

        public static void RaiseReceiptsChanged()
        {
            var handler = ReceiptsChanged;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch { }
            }
        }

        public static void RaiseGovernmentTransactionsChanged()
        {
            var handler = GovernmentTransactionsChanged;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch { }
            }
        }

        public static void RaiseUsersChanged()
        {
            var handler = UsersChanged;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch { }
            }
        }

        public static void RaiseCustomerCreated(CustomerCreatedEvent evt)
        {
            if (evt is null) throw new ArgumentNullException(nameof(evt));
            var handler = CustomerCreated;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action<CustomerCreatedEvent>)d)(evt); }
                catch { }
            }
        }

        public static void RaiseCustomersChanged()
        {
            var handler = CustomersChanged;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch { }
            }
        }

        public static void RaisePaymentAccountsChanged()
        {
            // Unlike the other raisers, this routes through the dispatcher helper, so handlers run
            // on the UI thread whenever Application.Current exists.
            RaiseNoArgsOnUiThread(PaymentAccountsChanged);
        }

        /// <summary>
        /// نفّذ الحدث على thread الواجهة.
        /// </summary>
        private static void RaiseNoArgsOnUiThread(Action? handler)
        {
            // The handler arrives as a value captured at raise time, so subscribers added after
            // the call but before the dispatcher runs it are not invoked.
            if (handler == null) return;

            // Application.Current is null outside a running WPF application, and then the handlers
            // simply run on the calling thread.
            var dispatcher = Application.Current?.Dispatcher;

            // CheckAccess is false only off the UI thread; the call is then queued with
            // BeginInvoke and re-enters this method on the UI thread, where it passes the check
            // and runs the loop, while the raiser returns without waiting.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(
                    new Action(() => RaiseNoArgsOnUiThread(handler)),
                    DispatcherPriority.Normal);
                return;
            }

            // Each subscriber runs separately, so an exception from one is dropped and the next
            // still runs.
            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch { }
            }
        }

        /// <summary>
        /// Same null check, snapshot and isolated invocation as the other typed raisers.
        /// </summary>
        public static void RaiseEmployeeCreated(EmployeeCreatedEvent evt)
        {
            if (evt is null) throw new ArgumentNullException(nameof(evt));
            var handler = EmployeeCreated;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action<EmployeeCreatedEvent>)d)(evt); }
                catch { }
            }
        }

        /// <summary>
        /// Parameterless raiser; handlers run synchronously on the calling thread.
        /// </summary>
        public static void RaiseEmployeesChanged()
        {
            var handler = EmployeesChanged;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch { }
            }
        }

        /// <summary>
        /// Same parameterless pattern as RaiseEmployeesChanged.
        /// </summary>
        public static void RaisePowersOfAttorneyChanged()
        {
            var handler = PowersOfAttorneyChanged;
            if (handler == null) return;

            foreach (var d in handler.GetInvocationList())
            {
                try { ((Action)d)(); }
                catch { }
            }
        }
    }
}
