using System.Windows.Controls;

namespace RestaurantPOS.Client.Views
{
    /// <summary>
    /// The administrative summary ("Inicio" and the inventory screen's "CONTROL ADMIN" tab), bound
    /// to AdminDashboardViewModel; its callers load the view model.
    /// </summary>
    public partial class AdminDashboardView : UserControl
    {
        public AdminDashboardView()
        {
            InitializeComponent();
        }
    }
}
