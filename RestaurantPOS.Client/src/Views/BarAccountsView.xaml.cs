using System.Windows.Controls;

namespace RestaurantPOS.Client.Views
{
    /// <summary>
    /// The open bar accounts ("Cuentas de bar"), bound to BarAccountsViewModel; NavigationViewFactory
    /// loads the view model before showing it.
    /// </summary>
    public partial class BarAccountsView : UserControl
    {
        public BarAccountsView()
        {
            InitializeComponent();
        }
    }
}
