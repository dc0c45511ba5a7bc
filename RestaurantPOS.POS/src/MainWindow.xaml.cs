using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The shell after login: the main menu and the screen each of its tiles opens, one at a time.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The services of the screen shown; disposed when another screen replaces it.</summary>
    private IServiceScope? _screenScope;

    /// <summary>TEST profile only (--fiskaly-test): signs paid orders in the background.</summary>
    private readonly FiskalyTestAutoSigner? _testSigner = FiskalyTestMode.Enabled ? new FiskalyTestAutoSigner() : null;
    private readonly CancellationTokenSource _closed = new();
    private DispatcherTimer? _testTimer;

    public MainWindow()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.CurrentFlowDirection;
        UserText.Text = CurrentUserSession.User is { } user
            ? string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName
            : string.Empty;
        ShowMainMenu();

        if (_testSigner is not null && CurrentUserSession.User is { } signedIn)
        {
            FiskalyTestButton.Visibility = Visibility.Visible;
            _testTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _testTimer.Tick += async (_, _) => await ReconcileTestAsync(signedIn);
            Loaded += async (_, _) => { _testTimer.Start(); await ReconcileTestAsync(signedIn); };
        }
    }

    private async Task ReconcileTestAsync(User user)
    {
        try
        {
            FiskalyTestButton.Content = await _testSigner!.ReconcileAsync(user.Id, user.RestaurantId, _closed.Token);
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            FiskalyTestButton.Content = "TEST · Signing stopped: " + ex.Message;
        }
    }

    private void FiskalyTestButton_Click(object sender, RoutedEventArgs e) =>
        new FiskalyTestPaymentsWindow(_testSigner!.GetError) { Owner = this }.ShowDialog();

    private void ShowMainMenu()
    {
        var menu = new MainMenuView();
        menu.RestaurantRequested += (_, _) => ShowRestaurant();
        menu.TakeAwayRequested += (_, _) => ShowScreen(services => new POSView(services, OrderType.TakeAway));
        menu.DeliveryRequested += (_, _) => ShowScreen(services => new DeliveryView(services));
        menu.ReservationsRequested += (_, _) => ShowScreen(services => new ReservationsView(services));
        menu.TablesRequested += (_, _) => ShowScreen(services => new TablesView(services));
        menu.OverviewRequested += (_, _) => ShowScreen(services => new OverviewView(services));
        menu.DashboardRequested += (_, _) => ShowScreen(services => new DashboardView(services));
        menu.OrderHistoryRequested += (_, _) => ShowScreen(services => new OrderHistoryView(services));
        menu.SalesReportsRequested += (_, _) => ShowScreen(services => new SalesReportsView(services));
        menu.SettingsRequested += (_, _) => ShowScreen(services => new SettingsView(services));
        menu.ProductsRequested += (_, _) => ShowScreen(services => new ProductsView(services));
        menu.UsersRequested += (_, _) => ShowScreen(services => new UsersView(services));
        ShowScreen(_ => menu);
    }

    /// <summary>
    /// The floor plan. A table opened on it goes to its order view, whose Restaurant button brings
    /// the floor plan back.
    /// </summary>
    private void ShowRestaurant() => ShowScreen(services =>
    {
        var floor = new POSView(services, OrderType.Restaurant);
        floor.TableOpenRequested += (_, table) => ShowScreen(tableServices =>
        {
            var tableView = new TableOrderView(tableServices, table);
            tableView.RestaurantRequested += (_, _) => ShowRestaurant();
            return tableView;
        });
        return floor;
    });

    private void ShowScreen(Func<IServiceProvider, UIElement> create)
    {
        _screenScope?.Dispose();
        _screenScope = App.CreateScope();
        ScreenHost.Content = create(_screenScope.ServiceProvider);
    }

    /// <summary>Ends the session and opens the login again (also after a language or currency change).</summary>
    public void ReturnToLogin()
    {
        CurrentUserSession.User = null;
        var login = new LoginWindow();
        System.Windows.Application.Current.MainWindow = login;
        login.Show();
        Close();
    }

    private void MainMenuButton_Click(object sender, RoutedEventArgs e) => ShowMainMenu();

    private void SignOutButton_Click(object sender, RoutedEventArgs e) => ReturnToLogin();

    protected override void OnClosed(EventArgs e)
    {
        _testTimer?.Stop();
        _closed.Cancel();
        _screenScope?.Dispose();
        base.OnClosed(e);
    }
}
