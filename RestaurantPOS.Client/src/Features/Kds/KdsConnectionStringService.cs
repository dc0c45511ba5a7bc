using System.Data.Common;
using Microsoft.Win32;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.Features.Kds;

/// <summary>
/// Resolves database connection strings for the embedded KDS server.
///
/// Resolution order for the restaurant DB:
///   1) StationSettingsService station-level setting (ConnectionString)
///   2) Environment variable: RESTAURANTPOS_CONN
///   3) Registry: HKCU\Software\RestaurantPOS\RESTAURANTPOS_CONN
///   4) Fallback: Server=.\SQLEXPRESS ...
///
/// Resolution order for the layout DB:
///   1) StationSettingsService station-level setting (LayoutConnectionString)
///   2) Environment variable: RESTAURANTPOS_LAYOUT_CONN
///   3) Derived from the restaurant connection by switching Database to RestaurantPOS_Layout.
/// </summary>
public static class KdsConnectionStringService
{
    /// <summary>
    /// Restaurant (Orders/KDS) database — the one the KDS server runs against.
    /// </summary>
    public static string ResolveRestaurantConnection()
    {
        // 1) Station-level setting
        try
        {
            // Any failure reading station settings is swallowed so resolution falls through to the
            // environment and registry.
            var stationService = new StationSettingsService();
            var settings = stationService.GetSettings();
            if (!string.IsNullOrWhiteSpace(settings.ConnectionString))
                return settings.ConnectionString;
        }
        catch { }

        // 2 + 3) Use the SQL Server connection selected by the local POS
        //        runtime configuration (env + HKCU).
        string? envVal = Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN");
        // The registry is read even when the environment value is set; the environment value still
        // wins.
        string? regVal = TryReadRegistry("RESTAURANTPOS_CONN");

        // A whitespace-only value counts as unset at every step, so an empty variable never yields
        // an empty connection string.
        return string.IsNullOrWhiteSpace(envVal)
            ? (string.IsNullOrWhiteSpace(regVal)
                ? "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true;Encrypt=False"
                : regVal)
            : envVal;
    }

    /// <summary>
    /// Layout database. Derived by swapping Database to RestaurantPOS_Layout
    /// when an explicit layout connection string is not configured, so both
    /// databases stay on the same server instance by default.
    /// </summary>
    public static string ResolveLayoutConnection(string restaurantConnection)
    {
        // 1) Station-level explicit layout connection string setting.
        try
        {
            var stationService = new StationSettingsService();
            var settings = stationService.GetSettings();
            if (!string.IsNullOrWhiteSpace(settings.LayoutConnectionString))
                return settings.LayoutConnectionString;
        }
        catch { }

        // 2) Explicit environment override — lets the installer/operator point
        //    the layout DB somewhere else (e.g. a different server) if needed.
        string? layoutEnvVal = Environment.GetEnvironmentVariable("RESTAURANTPOS_LAYOUT_CONN");
        // This override only applies when no station layout setting is present.
        if (!string.IsNullOrWhiteSpace(layoutEnvVal))
            return layoutEnvVal;

        // 3) Default: swap the Database keyword on the restaurant connection.
        try
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = restaurantConnection };

            // Whichever of the two keywords already exists is replaced, so the result never
            // carries both Database and Initial Catalog.
            if (builder.ContainsKey("Database"))
                builder["Database"] = "RestaurantPOS_Layout";
            else if (builder.ContainsKey("Initial Catalog"))
                builder["Initial Catalog"] = "RestaurantPOS_Layout";
            else
                builder["Database"] = "RestaurantPOS_Layout";

            // Server, security and other keywords are kept as given, so the layout database sits
            // on the same instance as the restaurant one.
            return builder.ConnectionString;
        }
        catch
        {
            // Reached when the restaurant connection string cannot be parsed; the server from that
            // string is not kept.
            return "Server=.\\SQLEXPRESS;Database=RestaurantPOS_Layout;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true;Encrypt=False";
        }
    }

    /// <summary>
    /// Returns null when the key or value is missing, when the value is not a string, or when
    /// access fails.
    /// </summary>
    private static string? TryReadRegistry(string name)
    {
        try
        {
            // Opened read-only under the current user, so a service running under another account
            // sees that account's hive.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\RestaurantPOS", false);
            return key?.GetValue(name) as string;
        }
        catch { return null; }
    }
}
