/*
 * Tab whose constructor does nothing beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class EmployeeAffairsTab : UserControl
    {
        public EmployeeAffairsTab()
        {
            InitializeComponent();
        }
    }
}
