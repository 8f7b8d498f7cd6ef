/*
 * Hosts the add/edit dialog for a court hearing: every constructor aims to end with a
 * LegalCaseSessionWindowViewModel as DataContext. That view model is either passed in, built from
 * a given LegalCaseSession, or, in edit mode, built after an asynchronous no-tracking database
 * load. On Loaded and on every DataContext change, the window subscribes to the view model's
 * PropertyChanged and gives a captioned button that has no command the view model's CloseCommand.
 * When WasSaved turns true, DialogResult is set to true once. The two fields record which view
 * model is wired, so handlers are never attached twice and are detached on replacement and on
 * close.
 */
using System;
using System.Windows;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class LegalCaseSessionWindow : System.Windows.Window
    {
        /// <summary>
        /// The view model whose PropertyChanged carries the dialog-result handler, kept so it can
        /// be unsubscribed before rewiring or after close.
        /// </summary>
        private LegalCaseSessionWindowViewModel? _wiredDialogVm;
        /// <summary>
        /// The view model whose CloseCommand has already been handed to the button; only a
        /// different instance triggers another search.
        /// </summary>
        private LegalCaseSessionWindowViewModel? _wiredCloseVm;

        public LegalCaseSessionWindow()
        {
            InitializeComponent();

            try
            {
                // Wiring waits for Loaded because the visual tree that FindButtonByContent walks
                // and the main window used as Owner are needed. Every failure is swallowed, so a
                // failed step never stops the window from opening.
                Loaded += (_, __) =>
                {
                    try
                    {
                        TryAttachOwnerToMainWindow();
                        TryWireSavedDialogResultBehavior();
                        TryWireCloseBehavior();
                    }
                    catch
                    {
                    }
                };

                // Rewires when DataContext is replaced later, for example when InitEditAsync
                // assigns it after the window has already loaded.
                DataContextChanged += LegalCaseSessionWindow_OnDataContextChanged;
                Closing += LegalCaseSessionWindow_OnClosing;
                Closed += LegalCaseSessionWindow_OnClosed;
            }
            catch { }
        }

        public LegalCaseSessionWindow(object dataContext)
            : this()
        {
            try
            {
                if (dataContext == null)
                    return;

                // A supplied view model is used as is, keeping its own close action and user.
                if (dataContext is LegalCaseSessionWindowViewModel vm)
                {
                    DataContext = vm;
                    return;
                }

                if (dataContext is LegalCaseSession session)
                {
                    int legalCaseId = 0;
                    // If reading LegalCaseId throws, the case id stays 0.
                    try { legalCaseId = session.LegalCaseId; } catch { legalCaseId = 0; }
                    DataContext = CreateViewModel(legalCaseId, session);
                    return;
                }

                // Any other object becomes DataContext directly, and the wiring methods then do
                // nothing because they require the view model type.
                DataContext = dataContext;
            }
            catch { }
        }

        public LegalCaseSessionWindow(int legalCaseId, System.Nullable<int> editingSessionId = null)
            : this()
        {
            try
            {
                // Only a positive id enters edit mode; null, 0 or a negative id builds an empty
                // view model for adding. The load is not awaited, so the window can show with no
                // DataContext until it completes.
                if (editingSessionId.HasValue && editingSessionId.Value > 0)
                {
                    _ = InitEditAsync(legalCaseId, editingSessionId.Value);
                }
                else
                {
                    DataContext = CreateViewModel(legalCaseId, null);
                }
            }
            catch { }
        }

        public LegalCaseSessionWindow(int legalCaseId, LegalCaseSession session)
            : this()
        {
            try
            {
                DataContext = CreateViewModel(legalCaseId, session);
            }
            catch { }
        }

        public LegalCaseSessionWindow(LegalCaseSession session)
            : this()
        {
            try
            {
                int legalCaseId = 0;
                // A null session gives case id 0, and the view model is still built with a null
                // session.
                try { legalCaseId = session?.LegalCaseId ?? 0; } catch { legalCaseId = 0; }
                DataContext = CreateViewModel(legalCaseId, session);
            }
            catch { }
        }

        /// <summary>
        /// Passes the signed-in user, or null if GetCurrentUser throws, plus a close action that
        /// closes this window.
        /// </summary>
        private LegalCaseSessionWindowViewModel CreateViewModel(int legalCaseId, LegalCaseSession? session)
        {
            AuthContext? user = null;
            try { user = AuthService.GetCurrentUser(); }
            catch { user = null; }

            return new LegalCaseSessionWindowViewModel(
                legalCaseId: legalCaseId,
                session: session,
                authContext: user,
                closeAction: () =>
                {
                    try { Close(); } catch { }
                });
        }

        private async System.Threading.Tasks.Task InitEditAsync(int legalCaseId, int sessionId)
        {
            try
            {
                LegalCaseSession? session = null;
                try
                {
                    // A fresh context is created and disposed for this one query; AsNoTracking
                    // returns a detached entity the view model can keep after disposal.
                    using var db = AppDbContextFactory.CreateDbContext();
                    session = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(
                        Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.AsNoTracking(db.Set<LegalCaseSession>()),
                        x => x.Id == sessionId);
                }
                catch (Exception ex)
                {
                    // A failed lookup is reported and no view model is built, so the dialog
                    // cannot save as an add.
                    try { MessageBox.Show(ex.Message); } catch { }
                    return;
                }

                int caseId = legalCaseId;
                try
                {
                    // The stored case id wins. For example, loading session 7 with legalCaseId 3,
                    // where the row holds LegalCaseId 5, builds the view model for case 5. A
                    // stored 0 keeps 3.
                    if (session != null && session.LegalCaseId > 0)
                        caseId = session.LegalCaseId;
                }
                catch { }

                var vm = CreateViewModel(caseId, session);

                try
                {
                    // The await may resume off the UI thread, so DataContext is assigned through
                    // the Dispatcher; if that throws, a direct assignment is tried.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        DataContext = vm;
                    });
                }
                catch
                {
                    DataContext = vm;
                }
            }
            catch { }
        }

        private void TryAttachOwnerToMainWindow()
        {
            try
            {
                // An owner set by the caller is kept, and the main window is never made its own
                // owner.
                if (Owner != null)
                    return;
                if (Application.Current == null || Application.Current.MainWindow == null)
                    return;
                if (Application.Current.MainWindow == this)
                    return;
                Owner = Application.Current.MainWindow;
            }
            catch { }
        }

        private void LegalCaseSessionWindow_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // The replaced view model is unsubscribed and forgotten, so the rewire below
                // attaches to the new one and the old one can no longer set DialogResult.
                if (e.OldValue is LegalCaseSessionWindowViewModel vm)
                {
                    try { vm.PropertyChanged -= VmOnPropertyChanged_ForDialogResult; } catch { }
                    if (ReferenceEquals(_wiredDialogVm, vm)) _wiredDialogVm = null;
                    if (ReferenceEquals(_wiredCloseVm, vm)) _wiredCloseVm = null;
                }

                TryWireSavedDialogResultBehavior();
                TryWireCloseBehavior();
            }
            catch { }
        }

        private void LegalCaseSessionWindow_OnClosed(object? sender, System.EventArgs e)
        {
            try
            {
                // Detaching after close stops the view model from holding a handler into the
                // closed window.
                if (_wiredDialogVm != null)
                {
                    try { _wiredDialogVm.PropertyChanged -= VmOnPropertyChanged_ForDialogResult; } catch { }
                }
            }
            catch { }
            finally
            {
                _wiredDialogVm = null;
                _wiredCloseVm = null;
            }
        }

        private void TryWireCloseBehavior()
        {
            try
            {
                if (DataContext is not LegalCaseSessionWindowViewModel vm)
                    return;
                // Skips a repeat visual-tree search for the same view model on later Loaded or
                // DataContext events.
                if (ReferenceEquals(_wiredCloseVm, vm))
                    return;

                _wiredCloseVm = vm;

                try
                {
                    var closeBtn = FindButtonByContent(this, "إغلاق");
                    // A button that already has a command, such as one bound in XAML, is left
                    // untouched.
                    if (closeBtn != null && closeBtn.Command == null)
                        closeBtn.Command = vm.CloseCommand;
                }
                catch { }
            }
            catch { }
        }

        private void TryWireSavedDialogResultBehavior()
        {
            try
            {
                // Detaching first means that calling this on every Loaded or DataContext change
                // leaves at most one subscription.
                if (_wiredDialogVm != null)
                {
                    try { _wiredDialogVm.PropertyChanged -= VmOnPropertyChanged_ForDialogResult; } catch { }
                    _wiredDialogVm = null;
                }

                if (DataContext is not LegalCaseSessionWindowViewModel vm)
                    return;

                try
                {
                    vm.PropertyChanged += VmOnPropertyChanged_ForDialogResult;
                    _wiredDialogVm = vm;
                }
                catch { }
            }
            catch { }
        }

        private void VmOnPropertyChanged_ForDialogResult(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // Only a WasSaved change whose new value is true goes on to set DialogResult.
                if (!string.Equals(e.PropertyName, "WasSaved", System.StringComparison.Ordinal))
                    return;
                if (DataContext is not LegalCaseSessionWindowViewModel vm)
                    return;
                if (!vm.WasSaved)
                    return;

                // An existing DialogResult is never overwritten. Setting it closes a window shown
                // with ShowDialog, and the catch absorbs the exception WPF throws otherwise.
                if (DialogResult.HasValue)
                    return;

                try { DialogResult = true; } catch { }
            }
            catch { }
        }

        private void LegalCaseSessionWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Covers a save whose property change was missed; setting DialogResult during
                // Closing only fixes the result the caller receives.
                if (DataContext is not LegalCaseSessionWindowViewModel vm)
                    return;
                if (!vm.WasSaved)
                    return;

                if (DialogResult.HasValue)
                    return;

                try { DialogResult = true; } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches the visual tree depth-first for the first Button whose string Content, trimmed,
        /// equals contentText ignoring case. Non-string content, such as a TextBlock, never
        /// matches. Returns null when nothing matches or on any error.
        /// </summary>
        private static System.Windows.Controls.Button? FindButtonByContent(System.Windows.DependencyObject? root, string contentText)
        {
            try
            {
                if (root == null)
                    return null;

                int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                {
                    var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                    if (child is System.Windows.Controls.Button b)
                    {
                        try
                        {
                            var text = b.Content as string;
                            if (text != null && string.Equals(text.Trim(), contentText, System.StringComparison.OrdinalIgnoreCase))
                                return b;
                        }
                        catch { }
                    }

                    // Recursing into every child, including buttons that did not match, reaches
                    // buttons nested inside panels and templates.
                    var found = FindButtonByContent(child, contentText);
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
    }
}
