/*
 * Hosts the payments tab and gives it a new PaymentsViewModel as its data context at run time,
 * while the designer gets no view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class PaymentsTab : UserControl
    {
        public PaymentsTab()
        {
            InitializeComponent();

            // Design-time: avoid instantiating (and running) the VM / services
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                DataContext = new PaymentsViewModel();
            }
        }
    }
}
