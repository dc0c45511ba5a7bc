/*
 * Computes sales, cost, profit, ingredient-use and stock-alert figures from the restaurant
 * database. Paid orders are found through payments in an inclusive date range, and their items are
 * loaded with products and extras. Each item's cost comes from a per-item cost snapshot when one
 * exists, and otherwise from today's recipe or stock cost. Refunds created in the same range are
 * then subtracted using raw SQL over a separate connection that reuses the context's connection
 * string.
 */
using System.Text;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public sealed partial class ReliableMetricsService : IMetricsService
{
    /// <summary>
    /// Serves the Entity Framework queries and supplies the connection string for the raw SQL
    /// reads.
    /// </summary>
    private readonly RestaurantDbContext _db;
    /// <summary>
    /// Used only to ensure the schema before the summary loads items and snapshots.
    /// </summary>
    private readonly IRestaurantOperationsService _operations;

    public ReliableMetricsService(RestaurantDbContext db, IRestaurantOperationsService operations)
    {
        _db = db;
        _operations = operations;
    }

    /// <summary>
    /// Example: payments 100 and 50 with refunds of 20 give sales 130. Snapshots of 40 less a
    /// recovered cost of 5 give 35. One unsnapshotted item adds 6.5 (2 units at 3, plus one extra
    /// at 0.5), so cost is 41.5 and profit is 88.5.
    /// </summary>
    public async Task<MetricsSummary> GetSummaryAsync(DateTime startDate, DateTime endDate)
    {
        // Yields one row per payment, so an order paid in two parts adds both amounts to sales.
        var payments = await _db.Payments
            .AsNoTracking()
            .Where(p => p.CreatedAt >= startDate && p.CreatedAt <= endDate && p.Order.Status == OrderStatus.Paid)
            .Select(p => new { p.OrderId, p.Amount })
            .ToListAsync();
        // An order can have several payments, so its id is deduplicated before its items are
        // loaded.
        var paidOrderIds = payments.Select(p => p.OrderId).Distinct().ToList();
        await _operations.EnsureSchemaAsync();
        var paidOrders = await LoadSoldItemsAsync(paidOrderIds);
        // Refunds are filtered by their own creation date, not by when the refunded order was
        // paid.
        var refunds = await LoadRefundTotalsAsync(startDate, endDate);
        var historicalCosts = await LoadHistoricalCostsAsync(paidOrders.Select(item => item.Id));
        var totalSales = payments.Sum(p => p.Amount) - refunds.SalesAmount;
        var estimatedCost = historicalCosts.Values.Sum() - refunds.RecoveredCost;
        // Only items without a snapshot fall back to current costs, so snapshotted costs are never
        // counted twice.
        var unsnapshotted = paidOrders.Where(item => !historicalCosts.ContainsKey(item.Id)).ToList();
        if (unsnapshotted.Count > 0)
        {
            var costs = await LoadCostMapsAsync(
                unsnapshotted.Select(i => i.ProductId),
                unsnapshotted.SelectMany(i => i.Extras).Select(e => e.ExtraId));
            // A product or extra missing from the cost maps counts as zero cost.
            estimatedCost += unsnapshotted.Sum(item =>
                costs.Item1.GetValueOrDefault(item.ProductId) * item.Quantity +
                item.Extras.Sum(e => costs.Item2.GetValueOrDefault(e.ExtraId) * e.Quantity));
        }
        return new() { TotalSales = totalSales, EstimatedCost = estimatedCost, EstimatedProfit = totalSales - estimatedCost };
    }

    /// <summary>
    /// Returns snapshot cost keyed by order item id; items with no snapshot row are simply absent.
    /// </summary>
    private async Task<Dictionary<int, decimal>> LoadHistoricalCostsAsync(IEnumerable<int> orderItemIds)
    {
        var ids = orderItemIds.Distinct().ToList();
        // An empty id list returns at once, without opening a connection.
        if (ids.Count == 0) return [];
        await using var connection = new SqlConnection(_db.Database.GetConnectionString());
        await connection.OpenAsync();
        var costs = new Dictionary<int, decimal>();
        // Chunks of 1000 keep each command under SQL Server's limit of 2100 parameters.
        foreach (var chunk in ids.Chunk(1000))
        {
            await using var command = connection.CreateCommand();
            // Each chunk gets a new command, so the names @id0, @id1 and so on can repeat across
            // chunks.
            var names = chunk.Select((_, i) => $"@id{i}").ToList();
            command.CommandText = "SELECT OrderItemId, CostAmount FROM dbo.OrderItemCostSnapshots WHERE OrderItemId IN (" + string.Join(",", names) + ")";
            for (int i = 0; i < chunk.Length; i++) command.Parameters.AddWithValue(names[i], chunk[i]);
            // Dictionary.Add expects at most one snapshot row per order item; a repeated
            // OrderItemId throws.
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) costs.Add(Convert.ToInt32(reader.GetValue(0)), Convert.ToDecimal(reader.GetValue(1)));
        }
        return costs;
    }

    /// <summary>
    /// Lists active products by descending margin. The stable sort keeps alphabetical order among
    /// equal margins, and a product with no known cost shows a cost of 0.
    /// </summary>
    public async Task<List<ProductCostMetric>> GetProductCostsAsync()
    {
        var products = await _db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .ToListAsync();
        // An empty extra list leaves the extra map empty; only product costs are needed here.
        var costs = await LoadCostMapsAsync(products.Select(p => p.Id), []);
        return products.Select(p => new ProductCostMetric
        {
            ProductName = p.Name,
            Price = p.Price,
            Cost = costs.Item1.GetValueOrDefault(p.Id)
        }).OrderByDescending(p => p.MarginPercentage).ToList();
    }

    /// <summary>
    /// Sale movements are summed per ingredient and negated, so outgoing stock becomes a positive
    /// amount. For example, -3 and -2 give 5. Ingredients whose net total is not positive are
    /// dropped, and the rest are listed by largest consumption first.
    /// </summary>
    public async Task<List<IngredientConsumptionMetric>> GetIngredientConsumptionAsync(DateTime startDate, DateTime endDate)
    {
        var movements = await _db.InventoryTransactions.AsNoTracking()
            .Include(t => t.InventoryItem).ThenInclude(i => i.Unit)
            .Where(t => t.Date >= startDate && t.Date <= endDate && t.Type == TransactionType.Sale)
            .ToListAsync();
        // The key includes the item id, so two ingredients that share a name stay separate.
        return movements.GroupBy(t => new { t.InventoryItemId, t.InventoryItem.Name, Unit = t.InventoryItem.Unit.Abbreviation })
            .Select(g => new IngredientConsumptionMetric { IngredientName = g.Key.Name, Unit = g.Key.Unit, ConsumedQuantity = -g.Sum(t => t.Quantity) })
            .Where(x => x.ConsumedQuantity > 0)
            .OrderByDescending(x => x.ConsumedQuantity)
            .ToList();
    }

    /// <summary>
    /// Items with a minimum of zero are never flagged. An item exactly at its minimum is flagged,
    /// and the lowest stock comes first.
    /// </summary>
    public async Task<List<StockAlertMetric>> GetStockAlertsAsync()
        => await _db.InventoryItems.AsNoTracking()
            .Include(i => i.Unit)
            .Where(i => i.MinimumStock > 0 && i.CurrentStock <= i.MinimumStock)
            .OrderBy(i => i.CurrentStock)
            .Select(i => new StockAlertMetric
            {
                IngredientName = i.Name,
                CurrentStock = i.CurrentStock,
                MinimumStock = i.MinimumStock,
                Unit = i.Unit.Abbreviation
            })
            .ToListAsync();

    public async Task<List<TopProductMetric>> GetTopProductsAsync(DateTime startDate, DateTime endDate)
    {
        var paidOrderIds = await _db.Payments.AsNoTracking()
            .Where(p => p.CreatedAt >= startDate && p.CreatedAt <= endDate && p.Order.Status == OrderStatus.Paid)
            .Select(p => p.OrderId)
            .Distinct()
            .ToListAsync();
        var items = await LoadSoldItemsAsync(paidOrderIds);
        // Revenue includes the extras' prices. For example, 2 burgers at 8 with one extra at 1
        // each give 18.
        var sales = items.GroupBy(i => new { i.ProductId, i.Product.Name }).ToDictionary(g => g.Key.ProductId, g => new TopProductMetric
        {
            ProductName = g.Key.Name,
            QuantitySold = g.Sum(i => i.Quantity),
            Revenue = g.Sum(i => i.UnitPrice * i.Quantity + i.Extras.Sum(e => e.UnitPrice * e.Quantity))
        });
        foreach (var refund in await LoadRefundItemTotalsAsync(startDate, endDate))
        {
            // A product refunded in the range but not sold in it still gets an entry, with
            // negative totals.
            if (!sales.TryGetValue(refund.ProductId, out var sale))
            {
                sale = new TopProductMetric { ProductName = refund.ProductName };
                sales[refund.ProductId] = sale;
            }
            // Example: 5 sold for 50, then 2 refunded for 20, leaves 3 and 30.
            sale.QuantitySold -= refund.Quantity;
            sale.Revenue -= refund.Amount;
        }
        // Entries that net to zero on both counts are dropped, and only the top ten by quantity,
        // then revenue, are kept.
        return sales.Values
            .Where(x => x.QuantitySold != 0 || x.Revenue != 0)
            .OrderByDescending(x => x.QuantitySold)
            .ThenByDescending(x => x.Revenue)
            .Take(10)
            .ToList();
    }

    /// <summary>
    /// Returns the refunded sales amount and the cost recovered by those refunds, both for the
    /// inclusive range.
    /// </summary>
    private async Task<(decimal SalesAmount, decimal RecoveredCost)> LoadRefundTotalsAsync(DateTime startDate, DateTime endDate)
    {
        await RefundSchema.EnsureAsync(_db);
        var connectionString = _db.Database.GetConnectionString();
        // With no connection string, both refund totals are treated as zero.
        if (string.IsNullOrWhiteSpace(connectionString)) return (0, 0);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // COALESCE makes the aggregate return zeros rather than NULL when no refunds match, so
        // GetDecimal can read the row.
        command.CommandText = "SELECT COALESCE(SUM(Amount),0), COALESCE(SUM(CostAmount),0) FROM dbo.Refunds WHERE CreatedAt >= @start AND CreatedAt <= @end";
        command.Parameters.AddWithValue("@start", startDate);
        command.Parameters.AddWithValue("@end", endDate);
        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync()
            ? (reader.GetDecimal(0), reader.GetDecimal(1))
            : (0, 0);
    }

    /// <summary>
    /// Returns refunded quantity and amount per product id and stored product name for refunds
    /// created in the range.
    /// </summary>
    private async Task<List<RefundProductMetric>> LoadRefundItemTotalsAsync(DateTime startDate, DateTime endDate)
    {
        // The refund tables must exist before the query below runs.
        await RefundSchema.EnsureAsync(_db);
        var result = new List<RefundProductMetric>();
        var connectionString = _db.Database.GetConnectionString();
        if (string.IsNullOrWhiteSpace(connectionString)) return result;
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = """
                                    SELECT ri.ProductId, ri.ProductName, SUM(ri.Quantity), SUM(ri.Amount)
                                    FROM dbo.RefundItems ri INNER JOIN dbo.Refunds r ON r.Id = ri.RefundId
                                    WHERE r.CreatedAt >= @start AND r.CreatedAt <= @end
                                    GROUP BY ri.ProductId, ri.ProductName
                                    """;
        command.Parameters.AddWithValue("@start", startDate);
        command.Parameters.AddWithValue("@end", endDate);
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(new RefundProductMetric(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetDecimal(3)));
        return result;
    }

    /// <summary>
    /// One aggregated refund row: product, name as stored on the refund, total quantity and total
    /// amount.
    /// </summary>
    private sealed record RefundProductMetric(int ProductId, string ProductName, int Quantity, decimal Amount);

    /// <summary>
    /// Current unit cost per product and per extra: a recipe product costs its "producto" recipe
    /// lines at today's ingredient cost, a direct-stock product its stock item's cost per unit, an
    /// extra its "extra" recipe lines. Ids without a cost are left out of the maps.
    /// </summary>
    private async Task<(Dictionary<int, decimal>, Dictionary<int, decimal>)> LoadCostMapsAsync(
        IEnumerable<int> productIds,
        IEnumerable<int> extraIds)
    {
        var productIdList = productIds.Distinct().ToList();
        var extraIdList = extraIds.Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIdList.Contains(p.Id))
            .Select(p => new { p.Id, p.InventoryType, p.StockInventoryItemId })
            .ToListAsync();
        var details = await _db.RecipeDetails.AsNoTracking()
            .Include(d => d.InventoryItem)
            .Where(d => (d.Type == "producto" && productIdList.Contains(d.ReferenceId))
                     || (d.Type == "extra" && extraIdList.Contains(d.ReferenceId)))
            .ToListAsync();
        // Collects stock-item ids so direct-stock products can be costed in one query.
        var stockItemIds = products.Where(p => p.StockInventoryItemId.HasValue).Select(p => p.StockInventoryItemId!.Value).ToList();
        var stockCosts = await _db.InventoryItems.AsNoTracking()
            .Where(i => stockItemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => i.CostPerUnit);

        var productCosts = new Dictionary<int, decimal>();
        foreach (var product in products)
        {
            // Example: a recipe of 0.2 kg at 10 plus 2 units at 0.5 costs 3. A direct product
            // without a stock item costs 0.
            var cost = product.InventoryType switch
            {
                InventoryType.Recipe => details
                    .Where(d => d.Type == "producto" && d.ReferenceId == product.Id)
                    .Sum(d => d.Quantity * (d.InventoryItem?.CostPerUnit ?? 0m)),
                InventoryType.Direct when product.StockInventoryItemId.HasValue =>
                    stockCosts.GetValueOrDefault(product.StockInventoryItemId.Value),
                _ => 0m
            };
            // Zero costs are not stored; callers read missing ids as 0 anyway.
            if (cost > 0) productCosts[product.Id] = cost;
        }

        // Unlike products, extras whose lines sum to zero are still added to the map.
        var extraCosts = details
            .Where(d => d.Type == "extra")
            .GroupBy(d => d.ReferenceId)
            .ToDictionary(g => g.Key, g => g.Sum(d => d.Quantity * (d.InventoryItem?.CostPerUnit ?? 0m)));
        return (productCosts, extraCosts);
    }

    /// <summary>
    /// Loads items of the given orders with their product and extras, skipping fully cancelled
    /// orders but keeping partly cancelled ones.
    /// </summary>
    private async Task<List<OrderItem>> LoadSoldItemsAsync(IEnumerable<int> orderIds)
    {
        var ids = orderIds.Distinct().ToList();
        var result = new List<OrderItem>();
        // Ids are queried in batches of 1000; an empty list runs no query and returns an empty
        // list.
        foreach (var chunk in ids.Chunk(1000))
        {
            result.AddRange(await _db.OrderItems.AsNoTracking()
                .Include(i => i.Product)
                .Include(i => i.Extras).ThenInclude(e => e.Extra)
                .Where(i => chunk.Contains(i.OrderId) && i.Order.CancellationLevel != OrderCancellationLevel.Full)
                .ToListAsync());
        }
        return result;
    }
}
