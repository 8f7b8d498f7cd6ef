/*
 * Makes sure the details tab always has its own ReceiptVoucherDetailsViewModel and lets callers
 * choose which receipt it shows. The model is created in the constructor, and again on load or on
 * a data-context change whenever the data context is of another type; LoadDetails makes sure the
 * model exists and then passes it the receipt id.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class ReceiptVoucherDetailsTab : UserControl
    {
        private bool _settingDataContext;

        /// <summary>
        /// Null whenever the data context is not a details model, so callers must check it.
        /// </summary>
        private ReceiptVoucherDetailsViewModel? ViewModel => DataContext as ReceiptVoucherDetailsViewModel;

        public ReceiptVoucherDetailsTab()
        {
            InitializeComponent();

            // In the designer the constructor stops here, so no handlers are attached and no model
            // is created.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            this.Loaded += ReceiptVoucherDetailsTab_Loaded;
            this.Unloaded += ReceiptVoucherDetailsTab_Unloaded;
            this.DataContextChanged += ReceiptVoucherDetailsTab_DataContextChanged;
            // The model's static event handler is released while the tab is off screen.
            this.Loaded += (_, _) => ViewModel?.Activate();
            this.Unloaded += (_, _) => ViewModel?.Deactivate();

            // Ensure DataContext exists when tab is constructed
            EnsureReceiptVoucherDetailsVm();
        }

        private void ReceiptVoucherDetailsTab_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureReceiptVoucherDetailsVm();
            }
            catch { }
        }

        private void ReceiptVoucherDetailsTab_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The tab detaches its own handlers on its first unload; after that only
                // LoadDetails still puts a model in place.
                Loaded -= ReceiptVoucherDetailsTab_Loaded;
                Unloaded -= ReceiptVoucherDetailsTab_Unloaded;
                DataContextChanged -= ReceiptVoucherDetailsTab_DataContextChanged;
            }
            catch { }
        }

        private void ReceiptVoucherDetailsTab_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                EnsureReceiptVoucherDetailsVm();
            }
            catch { }
        }
/// <summary>
/// Replaces a data context of any other type, including null or an inherited one, with a new model;
/// the flag makes the change event raised by that assignment return without acting.
/// </summary>
private void EnsureReceiptVoucherDetailsVm()
{
    if (_settingDataContext)
        return;

    if (this.DataContext is ReceiptVoucherDetailsViewModel)
        return;

    try
    {
        _settingDataContext = true;

        // Remove any dynamic bindings to DataContext before replacing
        BindingOperations.ClearBinding(this, DataContextProperty);

        this.DataContext = new ReceiptVoucherDetailsViewModel();
    }
    finally
    {
        _settingDataContext = false;
    }
}


        public void LoadDetails(int voucherId)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // Making sure of the model first means a call made before the tab loads, or after its
            // handlers were removed, still reaches a model.
            EnsureReceiptVoucherDetailsVm();

            if (ViewModel == null)
                return;

            ViewModel.ReceiptId = voucherId;
        }
    }
}
