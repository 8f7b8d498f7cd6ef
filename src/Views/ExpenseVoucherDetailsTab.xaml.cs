/*
 * Shows one expense voucher: the constructor attaches an ExpenseVoucherDetailsViewModel, whose
 * static event handlers are attached while the tab is loaded, and LoadDetails selects the voucher
 * by setting its ExpenseId. Both skip work in the designer, so LoadDetails relies on the
 * constructor having set DataContext.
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
            // The model's static event handlers are released while the tab is off screen.
            Loaded += (_, _) => ViewModel.Activate();
            Unloaded += (_, _) => ViewModel.Deactivate();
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
