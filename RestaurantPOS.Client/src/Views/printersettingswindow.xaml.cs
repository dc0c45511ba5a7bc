/*
 * Builds a SQL Server-backed RestaurantDbContext and a Windows printer catalog, then hands both to
 * PrinterSettingsViewModel as the window's data context. The connection string comes from the
 * station settings. Client stations fall back from the saved string to an environment variable and
 * then to a local SQL Express default. Other modes rewrite the saved or default string to force
 * Windows authentication and mandatory encryption.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Infrastructure.Data;
using Microsoft.Data.SqlClient;

namespace RestaurantPOS.Client.Views;

public partial class PrinterSettingsWindow : Window
{
    public PrinterSettingsWindow()
    {
        InitializeComponent();
        var connString = ResolveConnectionString();
        // Compatibility level 120 tells EF Core which SQL Server feature set it may target when it
        // translates queries.
        var options = new DbContextOptionsBuilder<RestaurantDbContext>()
            .UseSqlServer(connString, sqlOptions => sqlOptions.UseCompatibilityLevel(120))
            .Options;
        var db = new RestaurantDbContext(options);
        var printerCatalog = new Helpers.WindowsPrinterService();
        // The view model gets both the context and the printer service; the window keeps no
        // reference to either.
        DataContext = new PrinterSettingsViewModel(db, printerCatalog);
    }

    private static string ResolveConnectionString()
    {
        var settings = new RestaurantPOS.Client.Helpers.StationSettingsService().GetSettings();
        // In client mode the order is: the saved string, then RESTAURANTPOS_CONN, then the
        // built-in default. The first non-blank value wins and is returned unchanged.
        if (settings.Mode == RestaurantPOS.Client.Helpers.StationMode.Client)
        {
            if (!string.IsNullOrWhiteSpace(settings.ConnectionString))
                return settings.ConnectionString;
            var env = Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN");
            if (!string.IsNullOrWhiteSpace(env))
                return env;
            return "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true;Encrypt=True";
        }

        // Any other mode starts from the saved string, or the default if none is saved, and then
        // overrides its security keys below.
        var sqlExpressCs = !string.IsNullOrWhiteSpace(settings.ConnectionString)
            ? settings.ConnectionString
            : "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true";
        try
        {
            // Whatever the source string says, authentication becomes integrated, any user name
            // and password are blanked, and encryption is mandatory.
            var builder = new SqlConnectionStringBuilder(sqlExpressCs)
            {
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                TrustServerCertificate = true,
                IntegratedSecurity = true,
                UserID = string.Empty,
                Password = string.Empty,
                PersistSecurityInfo = false
            };
            return builder.ConnectionString;
        }
        catch
        {
            // If the builder cannot parse the string and throws, the default string is returned
            // instead of an exception.
            return "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true;Encrypt=True";
        }
    }
}
