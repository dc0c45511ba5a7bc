/*
 * Builds a dashboard snapshot from the given context through five read queries run one after
 * another: table counts by status, open orders on tables, low-stock items, and kitchen item
 * counts. Three reserved table names are kept out of the table counts and the active tables.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Dashboard;

public sealed record DashboardActiveTable(
    string TableName,
    decimal Amount,
    DateTime CreatedAt);

public sealed record DashboardMetricsSnapshot(
    int FreeTables,
    int OccupiedTables,
    int BillOpenTables,
    int StockAlerts,
    int PreparingOrders,
    int ReadyOrders,
    IReadOnlyList<DashboardActiveTable> ActiveTables);

public sealed class DashboardMetricsService
{
    public async Task<DashboardMetricsSnapshot> LoadAsync(RestaurantDbContext context)
    {
        // Grouping every row under one constant key turns the three status counts into a single
        // result row; with no matching tables the result is null.
        var counters = await context.Tables
            .AsNoTracking()
            .Where(table =>
                table.Name != "TAKEAWAY_INTERNAL"
                && table.Name != "PARA LLEVAR"
                && table.Name != "PEDIDOS_INTERNAL")
            .GroupBy(_ => 1)
            .Select(group => new
            {
                Free = group.Count(table => table.Status == TableStatus.Free),
                Occupied = group.Count(table => table.Status == TableStatus.Occupied),
                BillOpen = group.Count(table => table.Status == TableStatus.BillOpen)
            })
            .FirstOrDefaultAsync();

        // An order counts as active unless it is closed, paid or cancelled, so a table with two
        // open orders appears twice.
        var activeTables = await context.Orders
            .AsNoTracking()
            .Where(order =>
                order.Status != OrderStatus.Closed
                && order.Status != OrderStatus.Paid
                && order.Status != OrderStatus.Cancelled
                && order.Table != null
                && order.Table.Name != "TAKEAWAY_INTERNAL"
                && order.Table.Name != "PARA LLEVAR"
                && order.Table.Name != "PEDIDOS_INTERNAL")
            .Select(order => new DashboardActiveTable(
                order.Table!.Name,
                order.Total,
                order.CreatedAt))
            .ToListAsync();

        // Items with a minimum of zero never alert; with minimum 5, stock 5 alerts and stock 6
        // does not.
        var stockAlerts = await context.InventoryItems
            .CountAsync(item => item.MinimumStock > 0
                && item.CurrentStock <= item.MinimumStock);

        // These counts are of order items, not whole orders.
        var preparingOrders = await context.OrderItems
            .CountAsync(item => item.Status == ItemStatus.InPreparation);

        var readyOrders = await context.OrderItems
            .CountAsync(item => item.Status == ItemStatus.Ready);

        // A null counters row gives zero for each table count.
        return new DashboardMetricsSnapshot(
            counters?.Free ?? 0,
            counters?.Occupied ?? 0,
            counters?.BillOpen ?? 0,
            stockAlerts,
            preparingOrders,
            readyOrders,
            activeTables);
    }
}
