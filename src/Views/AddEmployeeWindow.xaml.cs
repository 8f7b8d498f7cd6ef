/*
 * Builds the add-employee dialog: it creates the view model, whose CloseRequested callback sets
 * DialogResult and closes the window, and it waits for Loaded before restricting the phone field.
 * On the first load, and only when the view model is neither view-only nor read-only, it finds
 * PhoneTextBox by name. It first tries to hand that box to an AttachSaudiPhoneGuards method or
 * paste handler found by reflection on a fixed list of type names. If that fails, it attaches
 * local handlers that filter keystrokes, clean pastes, cap the length at 14 and strip invalid text
 * after each change. Almost every step swallows exceptions, so a failure leaves the box
 * unrestricted instead of stopping the dialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class AddEmployeeWindow : Window
    {
        /// <summary>
        /// Set on the first Loaded run, so a later Loaded event cannot attach the guards a second
        /// time.
        /// </summary>
        private bool _phoneGuardsHooked;

        public AddEmployeeWindow()
        {
            InitializeComponent();
            try
            {
                var vm = new AddEmployeeWindowViewModel();
                // ok is a nullable bool, and GetValueOrDefault turns null into false. Setting
                // DialogResult throws when the window was not opened with ShowDialog; the empty
                // catch absorbs that so Close still runs.
                vm.CloseRequested = ok =>
                {
                    try { this.DialogResult = ok.GetValueOrDefault(); } catch { }
                    try { this.Close(); } catch { }
                };
                DataContext = vm;
            }
            catch { }
            try
            {
                // Attach phone input/paste restrictions to ensure Saudi-only format.
                // Reuses existing Saudi phone guard logic when present, and otherwise uses local fallback handlers.
                this.Loaded -= AddEmployeeWindow_Loaded_AttachPhoneGuards;
                // Removing the handler before adding it keeps exactly one subscription, even if
                // this code runs more than once.
                this.Loaded += AddEmployeeWindow_Loaded_AttachPhoneGuards;
            }
            catch { }
        }

        private void AddEmployeeWindow_Loaded_AttachPhoneGuards(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_phoneGuardsHooked) return;
                _phoneGuardsHooked = true;

                // Attach only if the view is editable.
                try
                {
                    // If building the view model failed above, DataContext is not this type, so
                    // the check is skipped and the guards are attached anyway.
                    if (DataContext is AddEmployeeWindowViewModel vm)
                    {
                        if (vm.IsViewOnly || vm.IsReadOnly) return;
                    }
                }
                catch { }

                // Without a TextBox registered under this name in the window's namescope, nothing
                // is attached.
                var box = FindName("PhoneTextBox") as TextBox;
                if (box == null) return;

                // Prefer existing logic if available (example: IdentityTab.AttachSaudiPhoneGuards).
                // Uses reflection to avoid hard dependency on specific class location.
                if (TryAttachSaudiGuardsFromExistingLogic(box))
                {
                    // Returning here keeps the fallback handlers from being added on top of guards
                    // that were already attached.
                    return;
                }

                // Fallback: local, self-contained Saudi phone restrictions.
                AttachFallbackSaudiPhoneGuards(box);
            }
            catch { }
        }

        private static bool TryAttachSaudiGuardsFromExistingLogic(TextBox phoneBox)
        {
            try
            {
                // Try to locate IdentityTab in any loaded assemblies.
                // Example expected API: IdentityTab.AttachSaudiPhoneGuards(TextBox) or an instance method/event wrapper.
                string[] typeNames = new[]
                {
                    "IxreNor.Views.IdentityTab",
                    "IxreNor.Views.IdentityTabView",
                    "IxreNor.Views.IdentityTabControl",
                    "IxreNor.Helpers.SaudiPhoneGuards",
                    "IxreNor.Common.SaudiPhoneGuards",
                    "IxreNor.Infrastructure.SaudiPhoneGuards"
                };

                foreach (var tn in typeNames)
                {
                    // Each name is looked up three ways: Type.GetType, then the executing
                    // assembly, then the assembly of the running Application subclass. The first
                    // non-null result is used.
                    var t = Type.GetType(tn)
                            ?? System.Reflection.Assembly.GetExecutingAssembly().GetType(tn)
                            ?? System.Windows.Application.Current?.GetType().Assembly?.GetType(tn);
                    if (t == null) continue;

                    // 1) Static method: AttachSaudiPhoneGuards(TextBox)
                    var mi = t.GetMethod("AttachSaudiPhoneGuards", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new[] { typeof(TextBox) }, null)
                             ?? t.GetMethod("AttachSaudiPhoneGuards", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                    if (mi != null)
                    {
                        try
                        {
                            var ps = mi.GetParameters();
                            // The first lookup needs the exact (TextBox) signature, but the second
                            // matches by name alone, so this check rejects any other signature.
                            // The first method that passes ends the whole search with true.
                            if (ps.Length == 1 && ps[0].ParameterType == typeof(TextBox))
                            {
                                mi.Invoke(null, new object[] { phoneBox });
                                return true;
                            }
                        }
                        catch { }
                    }
                }

                // 2) Instance-based internal method on IdentityTab:
                // Some implementations are non-public instance methods; create a temp instance if parameterless ctor exists.
                try
                {
                    // This second phase only looks at IdentityTab, and only runs if no static
                    // method was found in the loop.
                    var identityTabType = Type.GetType("IxreNor.Views.IdentityTab")
                                          ?? System.Reflection.Assembly.GetExecutingAssembly().GetType("IxreNor.Views.IdentityTab")
                                          ?? System.Windows.Application.Current?.GetType().Assembly?.GetType("IxreNor.Views.IdentityTab");

                    if (identityTabType != null)
                    {
                        // Try instance method: AttachSaudiPhoneGuards(TextBox)
                        var miInst = identityTabType.GetMethod("AttachSaudiPhoneGuards", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(TextBox) }, null);

                        if (miInst != null)
                        {
                            object instance = null;
                            try
                            {
                                // CreateInstance needs a parameterless constructor; if it throws,
                                // the instance path is dropped and only the paste handler is
                                // tried.
                                instance = Activator.CreateInstance(identityTabType);
                            }
                            catch { instance = null; }

                            if (instance != null)
                            {
                                // If this call throws, the enclosing catch skips the paste-handler
                                // attempt, and the method returns false.
                                miInst.Invoke(instance, new object[] { phoneBox });
                                return true;
                            }
                        }

                        // Try a static paste handler if the existing class exposes one.
                        var handlerName = "OnPasteSaudiPhoneRestricted";
                        var handlerMi = identityTabType.GetMethod(handlerName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
                        if (handlerMi != null)
                        {
                            try
                            {
                                // CreateDelegate only binds a static method whose signature
                                // matches DataObjectPastingEventHandler; otherwise it throws and
                                // the catch lets the result stay false.
                                DataObject.AddPastingHandler(phoneBox, (DataObjectPastingEventHandler)Delegate.CreateDelegate(typeof(DataObjectPastingEventHandler), handlerMi));
                                return true;
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
            catch { }

            // False makes the caller attach the local fallback handlers.
            return false;
        }

        private static void AttachFallbackSaudiPhoneGuards(TextBox phoneBox)
        {
            try
            {
                // Digits only + leading '+' only (no empty input)
                phoneBox.PreviewTextInput -= PhoneBox_PreviewTextInput_Fallback;
                phoneBox.PreviewTextInput += PhoneBox_PreviewTextInput_Fallback;

                // Paste restricted: remove invalid characters, only digits and optional '+'
                DataObject.RemovePastingHandler(phoneBox, PhoneBox_OnPaste_Fallback);
                DataObject.AddPastingHandler(phoneBox, PhoneBox_OnPaste_Fallback);

                // 14 characters fits a plus sign followed by 13 digits. MaxLength only limits what
                // the user enters, not text assigned in code.
                try { phoneBox.MaxLength = 14; } catch { }

                // Also protect against non-paste manual typing of non-digits via TextChanged sanitization (last resort).
                phoneBox.TextChanged -= PhoneBox_TextChanged_Fallback;
                phoneBox.TextChanged += PhoneBox_TextChanged_Fallback;
            }
            catch { }
        }

        private static void PhoneBox_PreviewTextInput_Fallback(object sender, TextCompositionEventArgs e)
        {
            try
            {
                // An empty composition is rejected outright.
                if (string.IsNullOrEmpty(e.Text))
                {
                    e.Handled = true;
                    return;
                }

                // Allow digits always.
                // Allow '+' only if it will be a leading '+' and no '+' already exists.
                foreach (var ch in e.Text)
                {
                    if (char.IsDigit(ch)) continue;

                    // A plus sign passes only with the caret at 0 and no plus already in the text,
                    // so typing "+" before "12" works, but typing it after "1" does not. One bad
                    // character blocks the whole input string, so "1a" is rejected entirely.
                    if (ch == '+')
                    {
                        var tb = sender as TextBox;
                        if (tb != null)
                        {
                            // If '+' typed at caret 0 and textbox doesn't already contain '+', allow it.
                            if (tb.SelectionStart == 0 && (tb.Text?.IndexOf('+') ?? -1) < 0)
                                continue;
                        }
                    }

                    e.Handled = true;
                    return;
                }

                e.Handled = false;
            }
            catch
            {
                // A failure lets the input through instead of blocking typing.
                e.Handled = false;
            }
        }

        private static void PhoneBox_OnPaste_Fallback(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                // A paste with no text, even after format conversion (autoConvert is true), is
                // canceled.
                if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
                {
                    e.CancelCommand();
                    return;
                }

                var raw = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    e.CancelCommand();
                    return;
                }

                // Example: " -+12-34 5 " trims to "-+12-34 5". The dash is skipped, and the plus
                // is kept because nothing has been appended yet, giving "+12345". For "12+34" the
                // plus comes after digits, so the result is "1234".
                raw = raw.Trim();

                // Keep digits; keep '+' only if at beginning.
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < raw.Length; i++)
                {
                    char ch = raw[i];
                    if (char.IsDigit(ch))
                    {
                        sb.Append(ch);
                    }
                    else if (ch == '+' && sb.Length == 0)
                    {
                        sb.Append(ch);
                    }
                }

                var sanitized = sb.ToString();
                // A paste with nothing usable, such as "abc", is canceled rather than inserting an
                // empty string.
                if (string.IsNullOrWhiteSpace(sanitized))
                {
                    e.CancelCommand();
                    return;
                }

                var data = new DataObject();
                data.SetData(DataFormats.UnicodeText, sanitized);
                // Replacing the DataObject makes the paste insert the cleaned text at the caret
                // instead of the clipboard content. A leading plus pasted into the middle of the
                // text is then stripped by the TextChanged pass.
                e.DataObject = data;
            }
            catch
            {
                // If parsing fails, fall back to standard paste.
            }
        }

        /// <summary>
        /// Runs after every change, whatever its source, including text set through binding. It
        /// applies the same rule as the paste handler to the whole text.
        /// </summary>
        private static void PhoneBox_TextChanged_Fallback(object sender, TextChangedEventArgs e)
        {
            try
            {
                var tb = sender as TextBox;
                if (tb == null) return;

                var txt = tb.Text ?? string.Empty;
                if (txt.Length == 0) return;

                // Strip any invalid chars; keep '+' only at position 0 (if somehow appears elsewhere it will be removed).
                var chars = new System.Text.StringBuilder();
                foreach (var ch in txt)
                {
                    if (char.IsDigit(ch))
                    {
                        chars.Append(ch);
                    }
                    else if (ch == '+' && chars.Length == 0)
                    {
                        chars.Append(ch);
                    }
                }

                var sanitized = chars.ToString();
                // This equality check stops the handler from repeating forever: assigning Text
                // below raises TextChanged again, and that second pass finds nothing to change.
                if (sanitized == txt) return;

                var caretBefore = tb.CaretIndex;
                tb.Text = sanitized;

                // Best-effort caret placement.
                tb.CaretIndex = Math.Min(caretBefore, tb.Text.Length);
            }
            catch
            {
            }
        }
    }
}
