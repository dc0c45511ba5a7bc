/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views
{
    public partial class PedidosView : UserControl
    {
        public PedidosView()
        {
            this.InitializeComponent();
        }
    }
}
