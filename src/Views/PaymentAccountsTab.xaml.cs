/*
 * Code-behind for the payment accounts tab; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace IxreNor.Views
{
    public partial class PaymentAccountsTab : UserControl
    {
        public PaymentAccountsTab()
        {
            InitializeComponent();
        }
    }
}
