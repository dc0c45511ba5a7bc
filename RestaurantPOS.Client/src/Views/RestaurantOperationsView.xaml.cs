/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views;

public partial class RestaurantOperationsView : UserControl
{
    public RestaurantOperationsView()
    {
        InitializeComponent();
    }
}
