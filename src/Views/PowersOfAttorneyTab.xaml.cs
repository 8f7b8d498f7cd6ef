/*
 * Keeps a two-page inner tab control in step with a list view model and the wizard view model it
 * exposes. The list view model is captured from the DataContext; its open-wizard, open-list and
 * refresh events switch the inner page or run its refresh command. The wizard view model is
 * tracked separately so its back-to-list and after-saved events can be rewired whenever either
 * model is replaced, and both events return to the list page and refresh it. Entering the wizard
 * page re-binds the wizard and resets it to defaults only when it is in new mode and none of its
 * checked fields holds data. A static helper lets other screens select the main-window tab that
 * hosts this control.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class PowersOfAttorneyTab : UserControl
    {
        /// <summary>
        /// The list view model whose three request events are currently subscribed; AttachVm is the
        /// only place that changes it.
        /// </summary>
        private PowersOfAttorneyViewModel _vm;
        /// <summary>
        /// The wizard view model whose two events are currently subscribed; kept apart from
        /// _vm.WizardVm so the old instance can be unsubscribed when the wizard is replaced.
        /// </summary>
        private PowersOfAttorneyWizardViewModel _wizardVm;
        /// <summary>
        /// Loaded fires again each time the control re-enters the visual tree, so this flag keeps
        /// the inner-tab hook from being added more than once.
        /// </summary>
        private bool _didHookInnerTabs;

        public PowersOfAttorneyTab()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            DataContextChanged += OnDataContextChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // AttachVm ignores the same instance, so running it here and from DataContextChanged
            // subscribes only once.
            AttachVm(DataContext as PowersOfAttorneyViewModel);

            // Hook inner tabs selection once (ensures wizard is re-bound when we switch back to the wizard tab)
            try
            {
                if (!_didHookInnerTabs && InnerTabs != null)
                {
                    // Removing before adding means a second subscription cannot double the handler
                    // even if the flag were reset.
                    InnerTabs.SelectionChanged -= InnerTabs_SelectionChanged;
                    InnerTabs.SelectionChanged += InnerTabs_SelectionChanged;
                    _didHookInnerTabs = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// SelectionChanged is a routed event, so selection changes inside the DataGrid or wizard
        /// content bubble up here too; the OriginalSource check drops them.
        /// </summary>
        private void InnerTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (InnerTabs == null)
                    return;

                // Only react to real selection changes from the TabControl itself
                if (!ReferenceEquals(e.OriginalSource, InnerTabs))
                    return;

                // Tab 0 = list, Tab 1 = wizard
                if (InnerTabs.SelectedIndex == 1)
                {
                    // Re-bind wizard and ensure it is reset ONLY if it's a new, empty entry
                    TryAttachWizardVm(_vm?.WizardVm);
                    // Runs after the re-bind so the reset acts on the wizard instance now exposed
                    // by _vm.
                    TryResetWizardToNewEntry_IfNewMode();
                }
            }
            catch { }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Capture VM early even if Loaded already fired
            AttachVm(e.NewValue as PowersOfAttorneyViewModel);
        }

        /// <summary>
        /// Swaps the event subscriptions from the previous list view model to vm; passing null
        /// detaches everything.
        /// </summary>
        private void AttachVm(PowersOfAttorneyViewModel vm)
        {
            if (ReferenceEquals(_vm, vm))
                return;

            if (_vm != null)
            {
                _vm.RequestOpenWizardTab -= Vm_RequestOpenWizardTab;
                _vm.RequestOpenListTab -= Vm_RequestOpenListTab;
                _vm.RequestRefreshList -= Vm_RequestRefreshList;
            }

            // Detaches the old wizard before _vm changes, so its events never reach this control
            // once its owning view model is gone.
            TryAttachWizardVm(null);

            _vm = vm;

            if (_vm != null)
            {
                _vm.RequestOpenWizardTab += Vm_RequestOpenWizardTab;
                _vm.RequestOpenListTab += Vm_RequestOpenListTab;
                _vm.RequestRefreshList += Vm_RequestRefreshList;

                // A wizard instance that the list view model replaces later is picked up only when
                // the wizard page is entered or the open-wizard event fires.
                TryAttachWizardVm(_vm.WizardVm);
            }
        }

        private void Vm_RequestOpenWizardTab(object sender, System.EventArgs e)
        {
            try
            {
                if (InnerTabs != null && InnerTabs.Items.Count > 1)
                {
                    // Setting a new index raises SelectionChanged synchronously, which re-binds
                    // and may reset the wizard; if page 1 was already selected no event fires, so
                    // the attach below still runs but no reset happens.
                    InnerTabs.SelectedIndex = 1;
                    TryAttachWizardVm(_vm?.WizardVm);
                    // يتم تطبيق الاعادة حسب الوضع داخل TryResetWizardToNewEntry_IfNewMode عند الحاجة
                }
            }
            catch { }
        }

        private void Vm_RequestOpenListTab(object sender, System.EventArgs e)
        {
            try
            {
                if (InnerTabs != null && InnerTabs.Items.Count > 0)
                    InnerTabs.SelectedIndex = 0;
            }
            catch { }
        }

        private void Vm_RequestRefreshList(object sender, System.EventArgs e)
        {
            try
            {
                // Safely request refresh (no-op if command unavailable)
                TryRefreshListSafe();
            }
            catch { }
        }

        /// <summary>
        /// Does nothing for the instance already held; otherwise moves the two wizard subscriptions
        /// to wizardVm, and null just unsubscribes.
        /// </summary>
        private void TryAttachWizardVm(PowersOfAttorneyWizardViewModel wizardVm)
        {
            try
            {
                if (ReferenceEquals(_wizardVm, wizardVm))
                    return;

                if (_wizardVm != null)
                {
                    _wizardVm.RequestBackToList -= WizardVm_RequestBackToList;
                    _wizardVm.RequestAfterSaved -= WizardVm_RequestAfterSaved;
                }

                _wizardVm = wizardVm;

                if (_wizardVm != null)
                {
                    _wizardVm.RequestBackToList += WizardVm_RequestBackToList;
                    _wizardVm.RequestAfterSaved += WizardVm_RequestAfterSaved;
                }
            }
            catch { }
        }

        private void WizardVm_RequestBackToList(object sender, System.EventArgs e)
        {
            try
            {
                if (InnerTabs != null && InnerTabs.Items.Count > 0)
                    InnerTabs.SelectedIndex = 0;

                TryRefreshListSafe();
            }
            catch { }
        }

        /// <summary>
        /// Handled the same way as back-to-list: show the list page, then refresh it.
        /// </summary>
        private void WizardVm_RequestAfterSaved(object sender, int savedId)
        {
            try
            {
                if (InnerTabs != null && InnerTabs.Items.Count > 0)
                    InnerTabs.SelectedIndex = 0;

                TryRefreshListSafe();
            }
            catch { }
        }

        /// <summary>
        /// RefreshCommand?.CanExecute yields null when the command is missing, and the == true
        /// comparison turns that into a skip, as it does for a false CanExecute.
        /// </summary>
        private void TryRefreshListSafe()
        {
            try
            {
                if (_vm == null)
                    return;

                if (_vm.RefreshCommand?.CanExecute(null) == true)
                    _vm.RefreshCommand.Execute(null);
            }
            catch { }
        }

        private void TryResetWizardToNewEntry_IfNewMode()
        {
            try
            {
                if (_vm == null) return;

                var wiz = _vm.WizardVm;
                if (wiz == null) return;

                // --- الاوضاع: "تعديل" او "جديد"
                // نعتمد على HeaderTitle كما هو معرّف في الموديل:
                // جديد => HeaderTitle == "توكيل جديد"
                var header = (wiz.HeaderTitle ?? string.Empty).Trim();
                // Trimmed and compared ordinally ignoring case, so a header with surrounding
                // spaces still counts as new mode; any other header leaves the wizard untouched.
                var isNewMode = string.Equals(header, "توكيل جديد", System.StringComparison.OrdinalIgnoreCase);

                // اعادة تعيين فقط في الوضع الجديد
                if (!isNewMode) return;

                // لا تعِد الضبط إن كان المستخدم بدأ يملأ بيانات
                bool wizardIsDirty =
                    wiz.CustomerId.HasValue ||
                    !string.IsNullOrWhiteSpace(wiz.PowerNumber) ||
                    !string.IsNullOrWhiteSpace(wiz.PrincipalName) ||
                    !string.IsNullOrWhiteSpace(wiz.IssueDateText) ||
                    !string.IsNullOrWhiteSpace(wiz.ExpiryDateText) ||
                    !string.IsNullOrWhiteSpace(wiz.IssueDateHijriText) ||
                    !string.IsNullOrWhiteSpace(wiz.ExpiryDateHijriText) ||
                    !string.IsNullOrWhiteSpace(wiz.Notes);

                // Whitespace-only text counts as empty: with PrincipalName set to spaces and every
                // other checked field empty, the reset still runs.
                if (wizardIsDirty) return;

                // -------- Reset Fields to a fresh state

                // Customer + lawyer
                wiz.SelectedCustomer = null;
                wiz.CustomerId = null;
                wiz.SelectedLawyerName = string.Empty;

                // Defaults
                wiz.IsActive = true;
                wiz.Status = "ساري";

                // Text fields
                wiz.PowerNumber = null;
                wiz.PrincipalName = null;

                // Dates
                wiz.IssueDateText = null;
                wiz.ExpiryDateText = null;
                wiz.IssueDateHijriText = null;
                wiz.ExpiryDateHijriText = null;

                // Notes
                wiz.Notes = null;

                // Attachments
                try { wiz.Attachments.Clear(); } catch { }

                // Reset UI title + message
                wiz.HeaderTitle = "توكيل جديد";
                wiz.SaveStatusMessage = "جاهز للحفظ.";
                // Rewrites the header with the exact literal, dropping any spaces that the trimmed
                // comparison ignored.
                wiz.CanSave = true;
            }
            catch { }
        }

        // --- External launcher ---

        public static bool OpenPowerOfAttorneyExternally(int powerId)
        {
            try
            {
                // Returns false for a non-positive id, when no MainWindow or MainTabs control is
                // found, when no outer tab hosts this control, or on any exception; otherwise
                // selects that outer tab and returns true.
                if (powerId <= 0) return false;

                // Prefers the application's main window and falls back to the first open window of
                // type MainWindow.
                var main = Application.Current?.MainWindow as MainWindow
                           ?? Application.Current?.Windows?.OfType<MainWindow>()?.FirstOrDefault();

                if (main == null) return false;

                var tabs = main.FindName("MainTabs") as System.Windows.Controls.TabControl;
                if (tabs == null) return false;

                PowersOfAttorneyTab foundTab = null;
                TabItem foundTabItem = null;

                foreach (var item in tabs.Items)
                {
                    var ti = item as TabItem;
                    if (ti == null) continue;

                    // A direct content match is checked first; otherwise the tab content's subtree
                    // is searched.
                    if (ti.Content is PowersOfAttorneyTab powTab)
                    {
                        foundTab = powTab;
                        foundTabItem = ti;
                        break;
                    }

                    if (ti.Content is DependencyObject content)
                    {
                        var child = FindChild<PowersOfAttorneyTab>(content);
                        if (child != null)
                        {
                            foundTab = child;
                            foundTabItem = ti;
                            break;
                        }
                    }
                }

                if (foundTab == null || foundTabItem == null)
                    return false;

                tabs.SelectedItem = foundTabItem;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first TChild below parent, trying visual children
        /// before logical ones; parent itself is never returned.
        /// </summary>
        private static TChild FindChild<TChild>(DependencyObject parent) where TChild : DependencyObject
        {
            if (parent == null) return null;

            // Only Visual and Visual3D nodes can be queried through VisualTreeHelper, so other
            // nodes go straight to the logical walk.
            if (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is TChild typed)
                        return typed;

                    var deeper = FindChild<TChild>(child);
                    if (deeper != null)
                        return deeper;
                }
            }

            // The logical walk also reaches content of tab pages that have not been rendered and
            // so have no visual children yet; entries that are not DependencyObjects, such as
            // plain strings, are skipped.
            foreach (var o in LogicalTreeHelper.GetChildren(parent))
            {
                if (o is DependencyObject dobj)
                {
                    if (dobj is TChild typed)
                        return typed;

                    var deeper = FindChild<TChild>(dobj);
                    if (deeper != null)
                        return deeper;
                }
            }

            return null;
        }
    }
}
