/*
 * Loads the promotions view's XAML; it has no logic of its own.
 */
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views;

public partial class PromotionsView : UserControl
{
    public PromotionsView()
    {
        InitializeComponent();
    }
}
