/*
 * Asks the SalesTablesViewModel in DataContext to load its tables each time the view raises
 * Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Views
{
    public partial class SalesTablesView : UserControl
    {
        public SalesTablesView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // DataContext must already be a SalesTablesViewModel when Loaded fires; otherwise
            // nothing loads.
            if (DataContext is SalesTablesViewModel vm)
            {
                await vm.LoadTablesAsync();
            }
        }
    }
}
