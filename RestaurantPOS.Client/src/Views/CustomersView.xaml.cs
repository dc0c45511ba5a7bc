using System;
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Views
{
    public partial class CustomersView : UserControl
    {
        public CustomersView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Saving fires on every cell edit end, including cancelled edits, since the edit action is
        /// not checked.
        /// </summary>
        private void OnCustomersCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (DataContext is CustomersViewModel vm && e.Row.Item is Customer c)
            {
                // Defer so the new cell value is committed to c before we query and save.
                // Otherwise we often send the previous value and never pass phone/email.
                Dispatcher.BeginInvoke(
                    new Action(async () => await vm.SaveCustomerCommand.ExecuteAsync(c)));
            }
        }

        /// <summary>
        /// The row's Customer comes from the button's DataContext, not from the grid selection.
        /// </summary>
        private async void OnDeleteCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is CustomersViewModel vm && sender is Button btn && btn.DataContext is Customer cust)
            {
                await vm.DeleteCustomerCommand.ExecuteAsync(cust);
            }
        }

        private void OnEditSelectedCustomer_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not CustomersViewModel vm || vm.SelectedCustomer == null)
                return;

            var selected = vm.SelectedCustomer;
            CustomersGrid.ScrollIntoView(selected);
            CustomersGrid.SelectedItem = selected;
            // Column 1 is the edit target, so a grid with fewer than two columns only selects the
            // row.
            if (CustomersGrid.Columns.Count < 2)
                return;

            // Focus and enter edit mode explicitly so the first button click always enables editing.
            CustomersGrid.CurrentCell = new DataGridCellInfo(selected, CustomersGrid.Columns[1]);
            CustomersGrid.Focus();
            CustomersGrid.BeginEdit();
        }
    }
}
