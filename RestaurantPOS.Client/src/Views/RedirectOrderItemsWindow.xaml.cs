/*
 * Code-behind for a dialog window that only loads its XAML-defined layout.
 */
using System.Windows;

namespace RestaurantPOS.Client.Views;

public partial class RedirectOrderItemsWindow : Window
{
    public RedirectOrderItemsWindow()
    {
        InitializeComponent();
    }
}
