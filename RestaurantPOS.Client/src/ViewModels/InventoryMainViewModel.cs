/*
 * Groups four view models into one object, so a single view can bind to inventory, recipes,
 * metrics and the admin dashboard through read-only properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RestaurantPOS.Client.ViewModels
{
    public class InventoryMainViewModel : ObservableObject
    {
        public InventoryViewModel InventoryVM { get; }
        public RecipesViewModel RecipesVM { get; }
        public MetricsViewModel MetricsVM { get; }
        public AdminDashboardViewModel AdminDashboardVM { get; }

        /// <summary>
        /// Stores the passed instances unchecked, so the caller decides which instances are shared
        /// and whether any are null.
        /// </summary>
        public InventoryMainViewModel(InventoryViewModel inventoryVM, RecipesViewModel recipesVM, MetricsViewModel metricsVM, AdminDashboardViewModel adminDashboardVM)
        {
            InventoryVM = inventoryVM;
            RecipesVM = recipesVM;
            MetricsVM = metricsVM;
            AdminDashboardVM = adminDashboardVM;
        }
    }
}
