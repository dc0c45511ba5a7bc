/*
 * Reads refund data for one cash register with raw SQL over the EF Core context's connection
 * string, not through its entity sets. Each loader first awaits the refund service's schema check,
 * then opens its own connection, runs one parameterised query and maps rows by position into
 * records. One loader returns each refund with its tender split; the other totals refunded
 * quantity and amount per product name.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Cash;

/// <summary>
/// TransferAmount holds 0 when the stored value is null, and HasUnknownTransferAttribution flags
/// that case when the order also had a transfer payment.
/// </summary>
public sealed record CashRefundRecord(
    int OrderId, RefundKind Kind, decimal Amount, decimal CashAmount, decimal CardAmount,
    decimal TransferAmount, bool HasUnknownTransferAttribution, string Reason, DateTime CreatedAt);

public sealed record CashRefundProductRecord(string ProductName, int Quantity, decimal Amount);

public static class CashRefundQueryService
{
    public static async Task<List<CashRefundRecord>> LoadForCashRegisterAsync(
        RestaurantDbContext context, IRefundService refundService, int cashRegisterId)
    {
        // The refund schema must be in place before the raw SQL query below can reference it.
        await refundService.EnsureSchemaAsync();

        string? connectionString = context.Database.GetConnectionString();
        // With no connection string an empty list is returned, after the schema check has already
        // run.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return [];
        }

        List<CashRefundRecord> refunds = [];
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // The computed bit is 1 only for a refund with null TransferAmount, a positive Amount, and
        // an order with any transfer payment above zero; a refund of 50 with null TransferAmount
        // on an order paid 20 by transfer is flagged.
        command.CommandText = """
            SELECT r.OrderId, r.Kind, r.Amount, r.CashAmount, r.CardAmount, r.TransferAmount,
                   CASE WHEN r.TransferAmount IS NULL AND r.Amount > 0
                             AND EXISTS(SELECT 1 FROM dbo.Payments p WHERE p.OrderId = r.OrderId AND p.TransferAmount > 0)
                        THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END,
                   r.Reason, r.CreatedAt
            FROM dbo.Refunds r WHERE r.CashRegisterId = @cashRegisterId
            """;
        command.Parameters.AddWithValue("@cashRegisterId", cashRegisterId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Columns are read by ordinal and must match the SELECT order; only TransferAmount is
            // null-checked.
            refunds.Add(new CashRefundRecord(
                reader.GetInt32(0), (RefundKind)reader.GetInt32(1), reader.GetDecimal(2), reader.GetDecimal(3), reader.GetDecimal(4),
                reader.IsDBNull(5) ? 0m : reader.GetDecimal(5), reader.GetBoolean(6), reader.GetString(7), reader.GetDateTime(8)));
        }

        return refunds;
    }

    public static async Task<List<CashRefundProductRecord>> LoadProductSummaryAsync(
        RestaurantDbContext context, IRefundService refundService, int cashRegisterId)
    {
        await refundService.EnsureSchemaAsync();

        string? connectionString = context.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            return [];
        }

        List<CashRefundProductRecord> rows = [];
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // Grouping is by product name alone, so refunded items of the same name with quantities 2
        // and 1 return as one row with quantity 3.
        command.CommandText = """
            SELECT ri.ProductName, SUM(ri.Quantity), SUM(ri.Amount)
            FROM dbo.RefundItems ri
            INNER JOIN dbo.Refunds r ON r.Id = ri.RefundId
            WHERE r.CashRegisterId = @cashRegisterId
            GROUP BY ri.ProductName
            """;
        command.Parameters.AddWithValue("@cashRegisterId", cashRegisterId);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            rows.Add(new CashRefundProductRecord(reader.GetString(0), reader.GetInt32(1), reader.GetDecimal(2)));
        }

        return rows;
    }
}
