/*
 * Shows one expense voucher: the constructor attaches an ExpenseVoucherDetailsViewModel, and
 * LoadDetails selects the voucher by setting its ExpenseId. Both skip work in the designer, so
 * LoadDetails relies on the constructor having set DataContext.
 */
using System.ComponentModel;
using System.Windows.Controls;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class ExpenseVoucherDetailsTab : UserControl
    {
        private ExpenseVoucherDetailsViewModel ViewModel => (ExpenseVoucherDetailsViewModel)DataContext;

        public ExpenseVoucherDetailsTab()
        {
            InitializeComponent();

            // Skip ViewModel creation in design mode (WPF/Blend designer)
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            DataContext = new ExpenseVoucherDetailsViewModel();
        }

        public void LoadDetails(int voucherId)
        {
            // Skip in design mode
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            ViewModel.ExpenseId = voucherId;
        }
    }
}
