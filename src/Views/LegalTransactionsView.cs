/*
 * Hosts the legal-cases list screen. It creates its own LegalTransactionsViewModel as the
 * DataContext and, once the control has loaded, starts a forced search without awaiting it.
 * Failures while building the view model are swallowed, so the control still appears.
 */
using System.Windows;
using System.Windows.Controls;
using IxreNor.ViewModels;

using IxreNor.Services;

namespace IxreNor.Views
{
	public partial class LegalTransactionsView : UserControl
	{
		public LegalTransactionsView()
		{
			InitializeComponent();

			try
			{
				var vm = new LegalTransactionsViewModel();
				DataContext = vm;

				Loaded += async (_, __) =>
				{
					try
					{
						// Trigger initial load (do it from Loaded to warm bindings first)
						_ = vm.RunSearchAsync(true);
					}
					catch
					{
						// ignore
					}
				};
			}
			catch
			{
				// ignore
			}
		}

		private void Case_SelectedChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				if (DataContext is not IxreNor.ViewModels.LegalTransactionsViewModel vm)
					return;
			}
			catch
			{
				// ignore
			}
		}
	}
}
