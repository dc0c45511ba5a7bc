/*
 * Settings record for one station: its mode, connection strings, local node URL, last-used server
 * details, sync and validation timestamps, and installation id.
 */
namespace RestaurantPOS.Client.Helpers;

public sealed class StationSettings
{
    public StationMode Mode { get; set; }
    /// <summary>
    /// An empty value makes SqlConnectivityService fall back to the RESTAURANTPOS_CONN environment
    /// variable.
    /// </summary>
    public string ConnectionString { get; set; } = string.Empty;
    public string LayoutConnectionString { get; set; } = string.Empty;
    public string LocalNodeBaseUrl { get; set; } = "http://127.0.0.1:5090";
    public string LastServerHost { get; set; } = string.Empty;
    public string LastDatabaseName { get; set; } = string.Empty;
    public DateTime? LastValidatedAt { get; set; }
    public DateTime? LastLicenseSyncAt { get; set; }
    public DateTime? LastAnonymousTelemetryAt { get; set; }
    public string InstallationId { get; set; } = string.Empty;
}
