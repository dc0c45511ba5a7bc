/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;
namespace RestaurantPOS.Client.Views
{
    public partial class CounterOrdersView : UserControl
    {
        public CounterOrdersView()
        {
            InitializeComponent();
        }
    }
}
