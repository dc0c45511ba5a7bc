using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.Infrastructure.Licensing;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

public partial class App : System.Windows.Application
{
    /// <summary>The root of the program's services; each screen works in a scope of its own.</summary>
    public static IServiceProvider ServiceProvider { get; private set; } = null!;

    public static IServiceScope CreateScope() => ServiceProvider.CreateScope();

    public static void RefreshActiveCurrency() => PosServices.RefreshActiveCurrency(ServiceProvider);

    /// <summary>
    /// The database (the TEST workspace's under --fiskaly-test), the services, the licence gate,
    /// the language and currency; then the first-run setup while no user exists, else the login.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var dbPath = FiskalyTestMode.Enabled ? FiskalyTestMode.Initialize() : PosServices.DefaultDatabasePath();
        ServiceProvider = PosServices.Add(new ServiceCollection(), dbPath).BuildServiceProvider();
        PosServices.PrepareDatabase(ServiceProvider);
        // The day's automatic backup; its outcome is recorded in its settings, never thrown.
        _ = AutoBackup.RunIfDueAsync(dbPath);
        LicenseService.Enforced = true;
        // The background looks for a key published for this machine and for a newer version.
        _ = LicenseSync.FetchAsync();
        _ = UpdateService.CheckAsync();
        LocalizationManager.SetLanguage(LanguagePreference.Load());
        RefreshActiveCurrency();

        bool setupRequired;
        using (var scope = CreateScope())
            setupRequired = await scope.ServiceProvider.GetRequiredService<IFirstRunSetupService>().IsSetupRequiredAsync();

        Window first = setupRequired ? new FirstRunSetupWindow() : new LoginWindow();
        MainWindow = first;
        first.Show();
    }
}
