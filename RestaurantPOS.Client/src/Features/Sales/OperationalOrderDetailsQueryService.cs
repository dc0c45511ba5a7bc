/*
 * Looks up optional delivery and contact details for an order by trying each candidate SQL Server
 * connection string in turn and returning the first row found. GetCandidates yields the
 * RESTAURANTPOS_CONN environment variable first, then two local defaults. Read opens each
 * candidate with a short timeout, adds missing columns to OrderOperationalDetails when that table
 * exists, and reads the row for the order. A failed connection or a missing row moves on to the
 * next candidate, and Empty is returned when no candidate yields data.
 */
using Microsoft.Data.SqlClient;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Cadenas de conexión candidatas para los datos operativos de pedidos. Mantiene compatibilidad con bases antiguas.
/// </summary>
public static class OperationalConnectionStringProvider
{
    public static IEnumerable<string> GetCandidates()
    {
        // Comparison ignores case, so an environment value equal to a default string is yielded
        // only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in new[]
        {
            Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN"),
            "Server=.\\SQLEXPRESS;Database=RestaurantPOS;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=true",
            "Server=(localdb)\\MSSQLLocalDB;Database=RestaurantPOS_Prod;Trusted_Connection=True;MultipleActiveResultSets=true"
        })
        {
            // A null or blank environment variable is skipped; values are yielded lazily, so Read
            // stops enumerating as soon as it returns a row.
            if (!string.IsNullOrWhiteSpace(value) && seen.Add(value)) yield return value;
        }
    }
}

public sealed record OperationalOrderDetails(string CustomerName, string Phone, string DeliveryAddress, string DeliveryDriver, string Notes)
{
    /// <summary>
    /// Returned for invalid ids and when no data is found; record equality lets callers compare a
    /// result with Empty.
    /// </summary>
    public static readonly OperationalOrderDetails Empty = new(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
}

public static class OperationalOrderDetailsQueryService
{
    public static OperationalOrderDetails Read(int? orderId)
    {
        // Null, zero and negative ids return Empty without touching any database.
        if (!orderId.HasValue || orderId.Value <= 0) return OperationalOrderDetails.Empty;
        foreach (var candidate in OperationalConnectionStringProvider.GetCandidates())
        {
            try
            {
                // A two-second timeout with retries off makes an unreachable candidate fail fast
                // before the next one is tried.
                var builder = new SqlConnectionStringBuilder(candidate)
                {
                    ConnectTimeout = 2,
                    ConnectRetryCount = 0,
                    ConnectRetryInterval = 1
                };
                // The configured connection string keeps its own encryption settings; only the local defaults are relaxed.
                if (!string.Equals(candidate, Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN"), StringComparison.OrdinalIgnoreCase))
                {
                    builder.Encrypt = SqlConnectionEncryptOption.Optional;
                    builder.TrustServerCertificate = true;
                }
                using var connection = new SqlConnection(builder.ConnectionString);
                connection.Open();
                using var command = connection.CreateCommand();
                // Each ALTER runs only when its column is absent, and the SELECT goes through
                // sp_executesql so it is compiled after those columns may have been added; TOP 1
                // limits the result to one row.
                command.CommandText = @"
IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NOT NULL
BEGIN
    IF COL_LENGTH('dbo.OrderOperationalDetails','Phone') IS NULL ALTER TABLE dbo.OrderOperationalDetails ADD Phone nvarchar(40) NOT NULL DEFAULT('');
    IF COL_LENGTH('dbo.OrderOperationalDetails','DeliveryAddress') IS NULL ALTER TABLE dbo.OrderOperationalDetails ADD DeliveryAddress nvarchar(250) NOT NULL DEFAULT('');
    IF COL_LENGTH('dbo.OrderOperationalDetails','DeliveryDriver') IS NULL ALTER TABLE dbo.OrderOperationalDetails ADD DeliveryDriver nvarchar(120) NOT NULL DEFAULT('');
    EXEC sp_executesql N'SELECT TOP 1 COALESCE(NULLIF(CustomerName,''''),''''), COALESCE(Phone,''''), COALESCE(DeliveryAddress,''''), COALESCE(DeliveryDriver,''''), COALESCE(Notes,'''') FROM dbo.OrderOperationalDetails WHERE OrderId = @orderId;', N'@orderId int', @orderId = @orderId;
END";
                // Bound once here and forwarded into the inner sp_executesql call as its @orderId.
                command.Parameters.AddWithValue("@orderId", orderId.Value);
                using var reader = command.ExecuteReader();
                // Columns are read by position in SELECT order: customer name, phone, address,
                // driver, notes.
                if (reader.Read()) return new OperationalOrderDetails(
                    reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    reader.IsDBNull(4) ? string.Empty : reader.GetString(4));
            }
            catch
            {
                // Registro operativo opcional; no bloquea la consulta del pedido.
            }
        }
        // Reached when every candidate failed, had no such table, or had no row for the order.
        return OperationalOrderDetails.Empty;
    }
}
