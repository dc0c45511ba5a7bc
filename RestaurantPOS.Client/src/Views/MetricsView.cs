/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views;

public partial class MetricsView : UserControl
{
    public MetricsView()
    {
        this.InitializeComponent();
    }
}
