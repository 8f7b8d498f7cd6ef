/*
 * Provides the dashboard's client-contact and navigation helpers, and attaches its markup elements
 * to fields and click handlers. A WhatsApp request loads one customer record read-only and reads a
 * phone string from a Mobile or Phone property by reflection. It normalizes that string to Saudi
 * international digits and passes a wa.me link with the escaped message to the operating system.
 * Contract navigation finds the main window's MainTabs control, locates the tab hosting a
 * ContractsTab by searching the visual and then the logical tree, selects that tab and asks it to
 * open the contract. The markup's named elements and click handlers are attached by the code the
 * compiler generates from DashboardTab.xaml.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using IxreNor;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.Views

{

    public partial class DashboardTab : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector

    {

        /// <summary>

        /// فتح واتساب لموكِّل (عميل) من خلال رقم الجوال المسجّل، مع رسالة مُعدّة مسبقاً.

        /// </summary>

        private async System.Threading.Tasks.Task OpenWhatsAppForCustomerAsync(int customerId, string message)

        {

            // The outer try turns any failure in the database read, the reflection lookup or
            // normalization into one error dialog, so the returned task completes normally instead
            // of faulting. Every early exit below also just shows a dialog and returns.
            try

            {

                // A fresh context is created per call. The using declaration disposes it when the
                // method returns, which is after the browser launch, not right after the query.
                using var db = AppDbContextFactory.CreateDbContext();



                // AsNoTracking is used because the record is only read, so no change tracking is
                // set up. FirstOrDefaultAsync yields null for an unknown id, which the next check
                // handles.
                var customer = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.Customers)

                    .FirstOrDefaultAsync(c => c.Id == customerId);



                // An unknown customer id ends the call with an error dialog before any phone logic
                // runs.
                if (customer == null)

                {

                    MessageBox.Show("لم يتم العثور على بيانات العميل في قاعدة البيانات.",

                        "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);

                    return;

                }



                // Reads the number by property name, so this works for any customer type that has
                // a string Mobile or Phone property. Mobile wins, and Phone is used only when
                // Mobile is missing, null or not a string (the as cast then gives null). An empty
                // but non-null Mobile still wins over Phone and is rejected by the next check. If
                // neither property exists, mobile is null.
                var mobile = customer.GetType()

                                    .GetProperty("Mobile")?.GetValue(customer) as string

                            ?? customer.GetType()

                                        .GetProperty("Phone")?.GetValue(customer) as string;



                // Null, empty or whitespace-only numbers stop here with an information dialog
                // rather than an error dialog.
                if (string.IsNullOrWhiteSpace(mobile))

                {

                    MessageBox.Show("لا يوجد رقم جوال مسجّل لهذا العميل.",

                        "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);

                    return;

                }



                // Normalization can still return an empty string. For example, "abc" has no
                // digits, and "00" becomes empty once its leading zeros are stripped.
                string normalized = NormalizeSaudiPhoneForWhatsApp(mobile);

                // Only the empty result is caught here. Digits that match no Saudi pattern, such
                // as "12345", pass through and go into the link unchanged.
                if (string.IsNullOrWhiteSpace(normalized))

                {

                    MessageBox.Show("تعذّر تنسيق رقم الجوال لهذا العميل لاستخدامه في واتساب.",

                        "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);

                    return;

                }



                string url = "https://wa.me/" + normalized + "?text=" + System.Uri.EscapeDataString(message ?? string.Empty);



                // A launch failure gets its own message about opening through the browser,
                // separate from the outer catch that covers preparing the data.
                try

                {

                    // UseShellExecute = true lets the shell open the URL with the default browser
                    // or registered handler. With it false, Process.Start would try to run the URL
                    // as an executable and throw.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo

                    { FileName = url, UseShellExecute = true });

                }

                catch (System.Exception ex)

                {

                    MessageBox.Show("تعذّر فتح واتساب عبر المتصفح:\n" + ex.Message,

                        "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);

                }

            }

            catch (System.Exception ex)

            {

                MessageBox.Show("حدث خطأ أثناء تجهيز رابط واتساب: " + ex.Message,

                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);

            }

        }



        /// <summary>

        /// تطبيع رقم الجوال السعودي إلى الصيغة المناسبة لواتساب (بدون 0 في البداية).

        /// أمثلة:

        /// 0551234567  -> 966551234567

        /// 551234567   -> 966551234567

        /// 966551234567 -> 966551234567

        /// </summary>

        private static string NormalizeSaudiPhoneForWhatsApp(string raw)

        {

            // The empty string is the "cannot format" signal that the caller checks for, and null
            // or whitespace input returns it at once.
            if (string.IsNullOrWhiteSpace(raw))

                return string.Empty;



            // نبقي الأرقام فقط

            var digits = new string(raw.Where(char.IsDigit).ToArray());



            // Text without digits, such as "--", also yields the empty signal. Traces: "+966 55
            // 123 4567" becomes "966551234567" and is kept by the 966 rule (length 12 ≥ 11).
            // "00966551234567" loses its "00" first and then matches that same rule. "0551234567"
            // (10 digits) drops the 0 and gains 966. "551234567" (9 digits) gains 966. "96655" is
            // shorter than 11 digits, so it misses the 966 rule and, like "12345", is returned as
            // bare digits.
            if (string.IsNullOrWhiteSpace(digits))

                return string.Empty;



            // إزالة صفر الدولي (00) في البداية إن وجد

            if (digits.StartsWith("00"))

                digits = digits.Substring(2);



            // لو بالفعل يبدأ بـ 966 خلاص

            if (digits.StartsWith("966") && digits.Length >= 11)

                return digits;



            // لو بدأ بـ 0 → غيّر البداية إلى 966 واحذف الصفر

            if (digits.StartsWith("0") && digits.Length == 10)

                return "966" + digits.Substring(1);



            // لو بدأ بـ 5 فقط (9 أرقام)

            if (digits.StartsWith("5") && digits.Length == 9)

                return "966" + digits;



            // غير ذلك نرجعه كما هو بعد تنظيفه

            return digits;

        }



#nullable disable
        /// <summary>
        /// A flat session row for dashboard exports. It holds ids alongside text already formatted
        /// for display, plus two follow-up flags. Because #nullable disable is in force and there
        /// are no initializers, its strings start as null, unlike the empty-string defaults in the
        /// two classes below.
        /// </summary>
        private sealed class DashboardSessionExportRow
        {
            public int SessionId { get; set; }
            public int LegalCaseId { get; set; }
            public string CaseNumber { get; set; }
            public string CustomerName { get; set; }
            public string LawyerName { get; set; }
            public string SessionTypeDisplay { get; set; }
            public string CaseStatus { get; set; }
            public string LitigationLevel { get; set; }
            public string ActionDescription { get; set; }
            public string DateDisplay { get; set; }
            public string TimeText { get; set; }
            /// <summary>
            /// The two flags are independent booleans, so nothing here stops a row from having both
            /// set.
            /// </summary>
            public bool IsRegisteredCaseFollowUp { get; set; }
            public bool IsStruckOutCaseFollowUp { get; set; }
            public string SourceSectionDisplay { get; set; }

            // حقول توافقية مع لوحات التصدير التفصيلية
            public DateTime? SessionAt { get; set; }
            /// <summary>
            /// These are nullable, so a row may carry no date value at all. SessionDate is separate
            /// text and is not derived from them in this class.
            /// </summary>
            public DateTime? StartAt { get; set; }
            public string SessionDate { get; set; }
            public string SessionTitle { get; set; }
            public string Notes { get; set; }
        }

        /// <summary>
        /// Contact details of the signed-in user. Every string defaults to empty, so a field that
        /// was never set reads as "" rather than null.
        /// </summary>
        private sealed class CurrentUserContactInfo
        {
            public int UserId { get; set; }
            public string Username { get; set; } = string.Empty;
            public string FullName { get; set; } = string.Empty;
            public string Email { get; set; } = string.Empty;
            public string Phone { get; set; } = string.Empty;
        }

        /// <summary>
        /// Pairs an end time with a reason text for snoozing a struck-out case follow-up.
        /// </summary>
        private sealed class StruckOutFollowUpSnoozeChoice
        {
            /// <summary>
            /// This is a non-nullable DateTime, so an unset value reads as DateTime.MinValue rather
            /// than null.
            /// </summary>
            public DateTime SnoozedUntil { get; set; }
            public string Reason { get; set; } = string.Empty;
        }

        /// <summary>

        /// فتح العقد في تبويب العقود داخل النافذة الرئيسية.

        /// </summary>

        private bool OpenContractInUi(int contractId, string contractNumber)

        {

            // Every failure path returns false instead of throwing, including any exception, so
            // false means only that navigation did not happen.
            try

            {

                // Ids of zero or below are rejected before any window lookup.
                if (contractId <= 0)

                    return false;

                // Prefers Application.MainWindow when it is a MainWindow, and otherwise scans the
                // open windows for the first MainWindow. With no current Application, both sides
                // yield null.
                var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow
                                 ?? System.Windows.Application.Current?.Windows?.OfType<MainWindow>().FirstOrDefault();

                if (mainWindow == null)

                    return false;

                // FindName resolves the name in the window's name scope. A missing element, or one
                // that is not a TabControl, returns false.
                if (mainWindow.FindName("MainTabs") is not TabControl mainTabs)

                    return false;

                ContractsTab contractsTab = null;

                TabItem contractsTabItem = null;

                // Tabs are checked in order and the first hit ends the loop, so a nested
                // ContractsTab in an earlier tab beats a direct one in a later tab.
                foreach (var item in mainTabs.Items)

                {

                    if (item is not TabItem tabItem)

                        continue;

                    if (tabItem.Content is ContractsTab directTab)

                    {

                        contractsTab = directTab;

                        contractsTabItem = tabItem;

                        break;

                    }

                    // Content that is not a DependencyObject, such as plain text, cannot hold a
                    // ContractsTab and is skipped.
                    if (tabItem.Content is DependencyObject content)

                    {

                        var nestedTab = FindChild<ContractsTab>(content);

                        if (nestedTab != null)

                        {

                            contractsTab = nestedTab;

                            contractsTabItem = tabItem;

                            break;

                        }

                    }

                }

                // Returns false when no tab hosts a ContractsTab.
                if (contractsTab == null || contractsTabItem == null)

                    return false;

                // The tab is selected first, so the contracts view is shown before it is asked to
                // open the contract. True is returned once OpenContractById returns without
                // throwing.
                mainTabs.SelectedItem = contractsTabItem;

                contractsTab.OpenContractById(contractId);

                return true;

            }

            catch (System.Exception)

            {

                // Any exception from the lookup, the selection or OpenContractById is absorbed
                // into false.
                return false;

            }

        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type TChild, or null; the parent
        /// itself is never tested. Visual children are walked only for Visual or Visual3D parents,
        /// since VisualTreeHelper accepts only those. The logical walk afterwards reaches children
        /// that have no visual counterpart yet, such as content whose template has not been
        /// applied.
        /// </summary>
        private static TChild FindChild<TChild>(DependencyObject parent) where TChild : DependencyObject

        {

            if (parent == null)

                return null;

            if (parent is System.Windows.Media.Visual || parent is System.Windows.Media.Media3D.Visual3D)

            {

                // An element that has not been laid out or templated may report zero visual
                // children, which leaves the logical pass to find the match.
                int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);

                for (int i = 0; i < count; i++)

                {

                    var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                    if (child is TChild match)

                        return match;

                    // Each child is tested and then fully searched before its next sibling, so the
                    // result is the first match in pre-order.
                    var nested = FindChild<TChild>(child);

                    if (nested != null)

                        return nested;

                }

            }

            // LogicalTreeHelper.GetChildren can yield objects that are not DependencyObjects, such
            // as strings, and those are skipped. A subtree reachable through both trees is
            // searched a second time here when the visual pass found nothing.
            foreach (var logicalChild in LogicalTreeHelper.GetChildren(parent))

            {

                if (logicalChild is not DependencyObject dependencyChild)

                    continue;

                if (dependencyChild is TChild match)

                    return match;

                var nested = FindChild<TChild>(dependencyChild);

                if (nested != null)

                    return nested;

            }

            // Null means neither tree below the parent holds a TChild.
            return null;

        }
    }

}
