/*
 * Dialog for picking an active waiter. The selection lives in the supplied SelectWaiterViewModel,
 * and SelectedWaiter reads it back after the dialog closes.
 */
using System.Windows;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Views;

public partial class SelectWaiterWindow : Window
{
    public User? SelectedWaiter => (DataContext as SelectWaiterViewModel)?.Seleccionado;

    public SelectWaiterWindow(SelectWaiterViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        // Without a selection, the dialog stays open and shows a warning.
        if ((DataContext as SelectWaiterViewModel)?.Seleccionado == null)
        {
            MessageBox.Show("Seleccione un mesero activo.", "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }
}
