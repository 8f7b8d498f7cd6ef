/*
 * Shows a modal window, built entirely in code, that collects one instalment payment: an amount, a
 * payment method and a collecting account. The methods on offer come from
 * PaymentAccountsService.GetAvailablePaymentMethods over the supplied accounts. Each time the
 * method changes, the account list is rebuilt from GetCompatibleAccounts. The OK handler checks
 * the amount against the maximum, then requires both a method and an account. Only then does it
 * set the Selected* properties and DialogResult to true, so those properties hold meaningful
 * values only after the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using IxreNor.Entities;
using IxreNor.Services;

namespace IxreNor.Views.Dialogs
{
    internal sealed class InstallmentPaymentDialog : Window
    {
        /// <summary>
        /// Upper bound for an accepted amount, the default text when no initial amount is given,
        /// and the value forced when editing is disallowed.
        /// </summary>
        private readonly decimal _maxAmount;
        private readonly bool _allowEditAmount;
        /// <summary>
        /// Never null after construction, because a null list is replaced by an empty array; the
        /// service calls therefore always receive a list.
        /// </summary>
        private readonly IReadOnlyList<PaymentAccountsService.PaymentAccountOption> _paymentAccounts;

        private TextBox _amountTextBox = null!;
        private ComboBox _methodComboBox = null!;
        private ComboBox _accountComboBox = null!;

        /// <summary>
        /// These three are assigned together, and only once every OK check has passed; until then
        /// they hold their default values.
        /// </summary>
        public decimal SelectedAmount { get; private set; }
        public PaymentMethod SelectedMethod { get; private set; }
        public PaymentAccountsService.PaymentAccountOption SelectedAccount { get; private set; }

        public InstallmentPaymentDialog(
            decimal maxAmount,
            bool allowEditAmount,
            decimal? initialAmount,
            string title,
            string message,
            IReadOnlyList<PaymentAccountsService.PaymentAccountOption> paymentAccounts)
        {
            _maxAmount = maxAmount;
            _allowEditAmount = allowEditAmount;
            _paymentAccounts = paymentAccounts ?? Array.Empty<PaymentAccountsService.PaymentAccountOption>();

            Title = title;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.ToolWindow;
            // Owning the dialog by the main window gives CenterOwner a window to center on and
            // keeps the dialog above it.
            Owner = Application.Current?.MainWindow;

            // With no initial amount the full maximum is proposed; for example, maxAmount 1500
            // shows "1,500.00" in a culture that uses comma grouping.
            BuildUi(message, initialAmount ?? maxAmount);
        }

        private void BuildUi(string message, decimal initialAmount)
        {
            var grid = new Grid { Margin = new Thickness(16) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var headerText = new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(headerText, 0);
            grid.Children.Add(headerText);

            var amountRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 0, 8),
                VerticalAlignment = VerticalAlignment.Center
            };
            amountRow.Children.Add(new TextBlock
            {
                Text = "المبلغ:",
                Width = 80,
                VerticalAlignment = VerticalAlignment.Center
            });

            _amountTextBox = new TextBox
            {
                Width = 160,
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = (Math.Truncate(initialAmount * 100m) / 100m).ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                IsReadOnly = !_allowEditAmount
            };
            amountRow.Children.Add(_amountTextBox);
            amountRow.Children.Add(new TextBlock
            {
                Text = " ريال",
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            Grid.SetRow(amountRow, 1);
            grid.Children.Add(amountRow);

            var methodRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12),
                VerticalAlignment = VerticalAlignment.Center
            };
            methodRow.Children.Add(new TextBlock
            {
                Text = "طريقة السداد:",
                Width = 80,
                VerticalAlignment = VerticalAlignment.Center
            });

            _methodComboBox = new ComboBox
            {
                Width = 200,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            foreach (var method in PaymentAccountsService.GetAvailablePaymentMethods(_paymentAccounts))
            {
                _methodComboBox.Items.Add(new ComboBoxItem
                {
                    Content = method.Display,
                    Tag = method.Value
                });
            }

            // The handler is attached before the first item is selected, so that selection already
            // calls ApplyAccountFilter; at that moment the account box does not exist yet, and the
            // null guard makes the call do nothing.
            _methodComboBox.SelectionChanged += (_, _) => ApplyAccountFilter();

            _methodComboBox.SelectedIndex = _methodComboBox.Items.Count > 0 ? 0 : -1;
            methodRow.Children.Add(_methodComboBox);
            Grid.SetRow(methodRow, 2);
            grid.Children.Add(methodRow);

            var accountRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12),
                VerticalAlignment = VerticalAlignment.Center
            };
            accountRow.Children.Add(new TextBlock
            {
                Text = "حساب التحصيل:",
                Width = 80,
                VerticalAlignment = VerticalAlignment.Center
            });

            _accountComboBox = new ComboBox
            {
                Width = 200,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            accountRow.Children.Add(_accountComboBox);
            Grid.SetRow(accountRow, 3);
            grid.Children.Add(accountRow);

            // This explicit call fills the account list for the initially selected method, because
            // the call triggered by the earlier selection returned early.
            ApplyAccountFilter();

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var okButton = new Button
            {
                Content = "موافق",
                Width = 90,
                Margin = new Thickness(4),
                IsDefault = true
            };
            okButton.Click += OkButton_Click;

            var cancelButton = new Button
            {
                Content = "إلغاء",
                Width = 90,
                Margin = new Thickness(4),
                IsCancel = true
            };

            buttonsPanel.Children.Add(okButton);
            buttonsPanel.Children.Add(cancelButton);

            Grid.SetRow(buttonsPanel, 4);
            grid.Children.Add(buttonsPanel);

            Content = grid;
        }

        private void ApplyAccountFilter()
        {
            // Reached while the UI is still being built, before the account box is created.
            if (_accountComboBox is null)
            {
                return;
            }

            var selectedMethodItem = _methodComboBox?.SelectedItem as ComboBoxItem;
            // With no method selected, for example when the account list yields no methods,
            // accounts are filtered as for Cash.
            var method = selectedMethodItem?.Tag is PaymentMethod tagValue
                ? tagValue
                : PaymentMethod.Cash;

            var compatibleAccounts = PaymentAccountsService
                .GetCompatibleAccounts(_paymentAccounts, method);

            _accountComboBox.Items.Clear();
            foreach (var account in compatibleAccounts)
            {
                // The Tag keeps the option object itself, so the OK handler reads back the exact
                // account instead of looking it up from its display text.
                _accountComboBox.Items.Add(new ComboBoxItem
                {
                    Content = account.Display,
                    Tag = account
                });
            }

            // The first compatible account is preselected; with none the index is -1, and OK then
            // refuses with the "choose an account" warning.
            _accountComboBox.SelectedIndex = compatibleAccounts.Count > 0 ? 0 : -1;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checks run in a fixed order (parse, positive, maximum, method, account), and the
                // first failure shows a warning and leaves the dialog open.
                if (!TryParseAmount(_amountTextBox.Text, out var amount))
                {
                    MessageBox.Show("الرجاء إدخال مبلغ صالح.", "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (amount <= 0)
                {
                    MessageBox.Show("المبلغ يجب أن يكون أكبر من صفر.", "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (amount > _maxAmount)
                {
                    MessageBox.Show("المبلغ المدخل أكبر من المبلغ المسموح به لهذا القسط.",
                        "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // With editing disallowed, any parsed value that is positive and within the
                // maximum is replaced by the maximum, so the whole amount is always recorded.
                if (!_allowEditAmount && amount != _maxAmount)
                {
                    amount = _maxAmount;
                }

                if (_methodComboBox.SelectedItem is not ComboBoxItem methodItem ||
                    methodItem.Tag is not PaymentMethod method)
                {
                    MessageBox.Show("الرجاء اختيار طريقة السداد.",
                        "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (_accountComboBox.SelectedItem is not ComboBoxItem accountItem ||
                    accountItem.Tag is not PaymentAccountsService.PaymentAccountOption account)
                {
                    MessageBox.Show("الرجاء اختيار حساب التحصيل.",
                        "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SelectedAmount = amount;
                SelectedAccount = account;
                SelectedMethod = method;

                // Setting DialogResult on a modal window ends ShowDialog with true; the result
                // properties above are already set at this point.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception while reading the controls is shown to the user, and the dialog
                // stays open with no result set.
                MessageBox.Show("حدث خطأ أثناء قراءة البيانات.\n" + ex.Message,
                    "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Blank or whitespace text fails at once. Otherwise the text is trimmed and parsed with
        /// NumberStyles.Number, which accepts grouping separators and a leading sign; a negative
        /// value parses here and is rejected later by the positive check.
        /// </summary>
        private static bool TryParseAmount(string? text, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();

            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            // Retried with the invariant culture, so text the current culture rejects can still be
            // read with '.' as the decimal separator.
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            return false;
        }
    }
}
