/*
 * Code-behind for the inventory screen's tab host. It loads inventory data once when the control
 * first loads. After that it reloads a tab's data whenever that tab is selected, choosing the
 * matching child view model on InventoryMainViewModel by the tab's header text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Views
{
    public partial class InventoryMainView : UserControl
    {
        /// <summary>
        /// Loaded can fire again when the control is re-added to the visual tree; this flag limits
        /// the startup load to the first time.
        /// </summary>
        private bool _initialLoadTriggered;

        public InventoryMainView()
        {
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialLoadTriggered)
            {
                return;
            }

            _initialLoadTriggered = true;

            if (DataContext is not InventoryMainViewModel vm)
            {
                return;
            }

            // Fresh data on station open.
            await vm.InventoryVM.LoadDataAsync();
        }

        private async void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that bubbles up from nested selectors such as
            // lists or combo boxes inside a tab, so only events whose source is a TabControl are
            // handled.
            var tab = e.Source as TabControl;
            if (tab == null)
            {
                return;
            }

            if (DataContext is not InventoryMainViewModel vm)
            {
                return;
            }

            if (tab.SelectedItem is not TabItem item)
            {
                return;
            }

            // Headers are compared trimmed and case-insensitively; metrics accepts both the
            // accented and unaccented spelling, and any other header does nothing.
            var tabName = (item.Header?.ToString() ?? string.Empty).Trim();
            if (string.Equals(tabName, "INVENTARIO", StringComparison.OrdinalIgnoreCase))
            {
                await vm.InventoryVM.LoadDataAsync();
            }
            else if (string.Equals(tabName, "RECETAS", StringComparison.OrdinalIgnoreCase))
            {
                vm.RecipesVM.LoadData();
            }
            else if (string.Equals(tabName, "MÉTRICAS", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(tabName, "METRICAS", StringComparison.OrdinalIgnoreCase))
            {
                // The command-based loads run only when CanExecute allows them.
                if (vm.MetricsVM.LoadMetricsCommand.CanExecute(null))
                {
                    vm.MetricsVM.LoadMetricsCommand.Execute(null);
                }
            }
            else if (string.Equals(tabName, "CONTROL ADMIN", StringComparison.OrdinalIgnoreCase))
            {
                if (vm.AdminDashboardVM.LoadCommand.CanExecute(null))
                {
                    vm.AdminDashboardVM.LoadCommand.Execute(null);
                }
            }
        }
    }
}
