/*
 * Reports whether the station's SQL Server answers. It uses the saved connection string, or the
 * RESTAURANTPOS_CONN environment variable when that is blank. It opens a connection and runs a
 * trivial query with short timeouts, returning false on any failure instead of throwing.
 */
using Microsoft.Data.SqlClient;

namespace RestaurantPOS.Client.Helpers;

public sealed class SqlConnectivityService
{
    private readonly StationSettingsService _stationSettingsService;

    public SqlConnectivityService(StationSettingsService stationSettingsService)
    {
        _stationSettingsService = stationSettingsService;
    }

    public async Task<bool> IsServerReachableAsync(CancellationToken cancellationToken)
    {
        var connectionString = _stationSettingsService.GetSettings().ConnectionString;

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            connectionString = Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN");
        }

        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return false;
        }

        try
        {
            // Both timeouts are forced to 2 seconds so the probe fails fast. Encryption is
            // required, but the server certificate is accepted without validation.
            var builder = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = 2,
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                TrustServerCertificate = true
            };

            await using var sql = new SqlConnection(builder.ConnectionString);
            await sql.OpenAsync(cancellationToken);

            await using var cmd = sql.CreateCommand();
            cmd.CommandText = "SELECT 1";
            cmd.CommandTimeout = 2;
            await cmd.ExecuteScalarAsync(cancellationToken);

            return true;
        }
        catch
        {
            // Every exception, including cancellation through the token, becomes false.
            return false;
        }
    }
}
