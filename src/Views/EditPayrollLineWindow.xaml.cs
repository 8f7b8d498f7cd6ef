/*
 * Dialog that shows a payroll line bound to whatever object the caller passes, and closes with
 * DialogResult true when Save is clicked.
 */
using System.Windows;

namespace IxreNor.Views
{
    public partial class EditPayrollLineWindow : Window
    {
        public EditPayrollLineWindow(object dataContext)
        {
            InitializeComponent();
            this.DataContext = dataContext;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            Close();
        }
    }
}
