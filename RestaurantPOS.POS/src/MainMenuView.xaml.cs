/*
 * A tile menu that does no navigation of its own. Each tile's click handler only raises a matching
 * event that carries no data, with this view as sender and EventArgs.Empty as the arguments, so
 * whatever hosts the view must subscribe and decide what to show. The handlers are attached by the
 * XAML that InitializeComponent loads. The null-conditional invoke makes a click with no
 * subscriber do nothing instead of throwing a NullReferenceException.
 */
using System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

public partial class MainMenuView : UserControl
{
    /// <summary>
    /// There are twelve events, one per tile; none carries data, so a subscriber can tell the tiles
    /// apart only by which event fired.
    /// </summary>
    public event EventHandler? RestaurantRequested;
    public event EventHandler? TakeAwayRequested;
    public event EventHandler? DeliveryRequested;
    public event EventHandler? OverviewRequested;
    public event EventHandler? ReservationsRequested;
    public event EventHandler? TablesRequested;
    public event EventHandler? ProductsRequested;
    public event EventHandler? DashboardRequested;
    public event EventHandler? OrderHistoryRequested;
    public event EventHandler? UsersRequested;
    public event EventHandler? SalesReportsRequested;
    public event EventHandler? SettingsRequested;

    public MainMenuView()
    {
        InitializeComponent();
        // This runs after InitializeComponent, so the view handed to DeliveryText already has its
        // XAML content and named elements built.
        DeliveryText.Configure(this);
    }

    #region Restaurant (wired)

    /// <summary>
    /// Every handler below follows this one-line pattern, and the sender and routed event arguments
    /// from the click are dropped rather than passed on.
    /// </summary>
    private void RestaurantTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => RestaurantRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Take Away (wired)

    private void TakeAwayTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => TakeAwayRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Delivery (wired)

    private void DeliveryTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => DeliveryRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Overview (wired)

    private void OverviewTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => OverviewRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Reservations (wired)

    private void ReservationsTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => ReservationsRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Tables (wired)

    private void TablesTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => TablesRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Products (wired)

    private void ProductsTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => ProductsRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Dashboard (wired)

    private void DashboardTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => DashboardRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Order History (wired)

    private void OrderHistoryTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => OrderHistoryRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Users (wired)

    private void UsersTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => UsersRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Sales Reports (wired)

    private void SalesReportsTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => SalesReportsRequested?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Settings (wired)

    /// <summary>
    /// Adding a tile takes a new event and a handler of this same form, because no shared handler
    /// maps tiles to events.
    /// </summary>
    private void SettingsTile_Click(object sender, System.Windows.RoutedEventArgs e)
        => SettingsRequested?.Invoke(this, EventArgs.Empty);

    #endregion
}
