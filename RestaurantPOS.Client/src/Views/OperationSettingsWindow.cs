/*
 * Code-behind for a window that loads its XAML content and closes itself from its close-button
 * click handler.
 */
using System.Windows;

namespace RestaurantPOS.Client.Views;

public partial class OperationSettingsWindow : System.Windows.Window
{
    public OperationSettingsWindow()
    {
        this.InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => this.Close();
}
