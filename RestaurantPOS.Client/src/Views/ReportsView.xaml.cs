/*
 * Forwards row selections from three report grids to the ReportsViewModel set as DataContext. The
 * sale grid loads detail asynchronously, while the hourly and per-user grids pass their selected
 * row directly.
 */
using System;
using System.Windows.Controls;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Views
{
    public partial class ReportsView : UserControl
    {
        public ReportsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes the view model's own current selection rather than the grid's, so it relies on
        /// the binding having updated it first. Because the handler is async void, load failures
        /// are caught here and shown with the innermost exception's message.
        /// </summary>
        private async void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (DataContext is ReportsViewModel vm)
                    await vm.SeleccionarVentaAsync(vm.SeleccionActual);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "No se pudo cargar el detalle de la venta: " + ex.GetBaseException().Message,
                    "Reportes",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void Hourly_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not an HourlySalesRow, including a cleared selection, is passed
            // as null.
            if (DataContext is ReportsViewModel vm && sender is DataGrid grid)
                vm.SelectHourlyRow(grid.SelectedItem as HourlySalesRow);
        }

        private void User_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ReportsViewModel vm && sender is DataGrid grid)
                vm.SelectUserRow(grid.SelectedItem as UserSalesRow);
        }
    }
}
