using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The shell after login: the main menu and the screen each of its tiles opens, one at a time.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The services of the screen shown; disposed when another screen replaces it.</summary>
    private IServiceScope? _screenScope;

    public MainWindow()
    {
        InitializeComponent();
        FlowDirection = LocalizationManager.CurrentFlowDirection;
        UserText.Text = CurrentUserSession.User is { } user
            ? string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName
            : string.Empty;
        ShowMainMenu();
    }

    private void ShowMainMenu()
    {
        var menu = new MainMenuView();
        menu.TablesRequested += (_, _) => ShowScreen(services => new TablesView(services));
        menu.OverviewRequested += (_, _) => ShowScreen(services => new OverviewView(services));
        menu.DashboardRequested += (_, _) => ShowScreen(services => new DashboardView(services));
        menu.OrderHistoryRequested += (_, _) => ShowScreen(services => new OrderHistoryView(services));
        menu.SettingsRequested += (_, _) => ShowScreen(services => new SettingsView(services));
        menu.ProductsRequested += (_, _) => ShowScreen(services => new ProductsView(services));
        menu.UsersRequested += (_, _) => ShowScreen(services => new UsersView(services));
        ShowScreen(_ => menu);
    }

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
        _screenScope?.Dispose();
        base.OnClosed(e);
    }
}
