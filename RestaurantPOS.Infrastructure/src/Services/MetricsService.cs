/*
 * Builds the restaurant's reporting figures from the database: unit cost and margin per product,
 * sales against estimated ingredient cost for a period, ingredient consumption, low-stock alerts
 * and best sellers. Every query reads without change tracking through the one injected context.
 * The summary reuses the product cost list, matching it to order items by product name, and prices
 * extras from recipe lines typed "extra". Period bounds are inclusive at both ends, and
 * order-based figures test payment times rather than order times.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Infrastructure.Services;

public class MetricsService : IMetricsService
{
    private readonly RestaurantDbContext _context;

    public MetricsService(RestaurantDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Recipe products cost the sum of quantity times item unit cost over their "producto" recipe
    /// lines, so 0.2 at 10 plus 1 at 1.5 gives 3.5. Direct products take the unit cost of their
    /// linked stock item.
    /// </summary>
    public async Task<List<ProductCostMetric>> GetProductCostsAsync()
    {
        var products = await _context.Products
            .AsNoTracking()
            .Where(p => p.IsActive)
            .ToListAsync();

        // All product recipe lines are loaded once and filtered in memory per product, so recipe
        // products need no query of their own.
        var recipeDetails = await _context.RecipeDetails
            .AsNoTracking()
            .Include(rd => rd.InventoryItem)
            .Where(rd => rd.Type == "producto")
            .ToListAsync();

        var result = new List<ProductCostMetric>();

        foreach (var prod in products)
        {
            decimal cost = 0;
            if (prod.InventoryType == InventoryType.Recipe)
            {
                cost = recipeDetails
                    .Where(rd => rd.ReferenceId == prod.Id)
                    .Sum(i => i.Quantity * (i.InventoryItem?.CostPerUnit ?? 0));
            }
            else if (prod.InventoryType == InventoryType.Direct)
            {
                if (prod.StockInventoryItemId.HasValue)
                {
                    // Each direct product with a linked item costs one more query; an item that is
                    // not found leaves the cost at zero.
                    var item = await _context.InventoryItems
                        .AsNoTracking()
                        .FirstOrDefaultAsync(i => i.Id == prod.StockInventoryItemId.Value);
                    cost = item?.CostPerUnit ?? 0;
                }
            }

            // Products that come out at zero cost, such as ones with no recipe lines, no linked
            // item or another inventory type, are left out of the list and so add no cost to the
            // summary either.
            if (cost > 0)
            {
                result.Add(new ProductCostMetric
                {
                    ProductName = prod.Name,
                    Price = prod.Price,
                    Cost = cost
                });
            }
        }

        // Highest margin comes first.
        return result.OrderByDescending(x => x.MarginPercentage).ToList();
    }

    /// <summary>
    /// Sales count only payments inside the period on paid orders, while cost counts every
    /// non-cancelled item of any paid order with at least one payment inside the period.
    /// </summary>
    public async Task<MetricsSummary> GetSummaryAsync(DateTime startDate, DateTime endDate)
    {
        // 1. Sales from Payments
        var totalSales = await _context.Payments
            .AsNoTracking()
            .Where(p => p.CreatedAt >= startDate && p.CreatedAt <= endDate)
            .Where(p => p.Order.Status == OrderStatus.Paid)
            .SumAsync(p => p.Amount);

        // 2. Costs from Orders
        var orders = await _context.Orders
            .AsNoTracking()
            .Include(o => o.Payments)
            .Include(o => o.OrderItems)
                .ThenInclude(oi => oi.Product)
            .Include(o => o.OrderItems)
                .ThenInclude(oi => oi.Extras)
                    .ThenInclude(e => e.Extra)
            .Where(o => o.Status == OrderStatus.Paid && o.Payments.Any(p => p.CreatedAt >= startDate && p.CreatedAt <= endDate))
            .ToListAsync();

        var productCosts = await GetProductCostsAsync();
        // The lookup is keyed by product name, so two costed active products sharing a name make
        // ToDictionary throw.
        var costDict = productCosts.ToDictionary(p => p.ProductName, p => p.Cost);

        var extraRecipeDetails = await _context.RecipeDetails
            .AsNoTracking()
            .Include(rd => rd.InventoryItem)
            .Where(rd => rd.Type == "extra")
            .ToListAsync();

        // Each extra's cost is the sum of its recipe lines; extras without recipe lines get no
        // entry and add nothing.
        var extraCostDict = extraRecipeDetails
            .GroupBy(rd => rd.ReferenceId)
            .ToDictionary(g => g.Key, g => g.Sum(rd => rd.Quantity * (rd.InventoryItem?.CostPerUnit ?? 0)));

        decimal totalEstimatedCost = 0;
        foreach (var o in orders)
        {
            // Cancelled items carry neither product nor extras cost.
            foreach (var item in o.OrderItems.Where(i => i.Status != ItemStatus.Cancelled))
            {
                // Items whose product is missing, inactive or uncosted add no product cost.
                if (item.Product != null && costDict.TryGetValue(item.Product.Name, out var pCost))
                {
                    totalEstimatedCost += pCost * item.Quantity;
                }

                if (item.Extras != null)
                {
                    foreach (var ex in item.Extras)
                    {
                        if (extraCostDict.TryGetValue(ex.ExtraId, out var xCost))
                        {
                            // The extra's cost is multiplied by the extra's own Quantity, so an
                            // extra at 0.5 with quantity 2 adds 1.0.
                            totalEstimatedCost += xCost * ex.Quantity;
                        }
                    }
                }
            }
        }

        // Profit is a plain difference and goes negative when estimated cost exceeds sales.
        return new MetricsSummary
        {
            TotalSales = totalSales,
            EstimatedCost = totalEstimatedCost,
            EstimatedProfit = totalSales - totalEstimatedCost
        };
    }

    public async Task<List<IngredientConsumptionMetric>> GetIngredientConsumptionAsync(DateTime startDate, DateTime endDate)
    {
        var transactions = await _context.InventoryTransactions
            .AsNoTracking()
            .Include(t => t.InventoryItem)
            .ThenInclude(i => i.Unit)
            .Where(t => t.Date >= startDate && t.Date <= endDate && t.Type == TransactionType.Sale)
            .ToListAsync();

        // Sale transactions hold consumption as negative quantities, so negating the sum turns -2
        // and -1.5 into 3.5 consumed; groups that net to zero or less are dropped. A missing unit
        // groups under an empty abbreviation.
        var consumption = transactions
            .GroupBy(t => new { t.InventoryItemId, t.InventoryItem.Name, Unit = t.InventoryItem.Unit?.Abbreviation ?? "" })
            .Select(g => new IngredientConsumptionMetric
            {
                IngredientName = g.Key.Name,
                Unit = g.Key.Unit,
                ConsumedQuantity = g.Sum(t => -t.Quantity)
            })
            .Where(m => m.ConsumedQuantity > 0)
            .OrderByDescending(m => m.ConsumedQuantity)
            .ToList();

        return consumption;
    }

    public async Task<List<StockAlertMetric>> GetStockAlertsAsync()
    {
        // Stock equal to the minimum counts as low, and items whose minimum is zero or less never
        // alert. The scarcest items come first.
        var lowStock = await _context.InventoryItems
            .AsNoTracking()
            .Include(i => i.Unit)
            .Where(i => i.CurrentStock <= i.MinimumStock && i.MinimumStock > 0)
            .ToListAsync();

        return lowStock
            .Select(i => new StockAlertMetric
            {
                IngredientName = i.Name,
                CurrentStock = i.CurrentStock,
                MinimumStock = i.MinimumStock,
                Unit = i.Unit?.Abbreviation ?? ""
            })
            .OrderBy(a => a.CurrentStock)
            .ToList();
    }

    public async Task<List<TopProductMetric>> GetTopProductsAsync(DateTime startDate, DateTime endDate)
    {
        // Uses the same paid-order and payment-period filter as the summary and skips cancelled
        // items.
        var orderItems = await _context.OrderItems
            .AsNoTracking()
            .Include(oi => oi.Product)
            .Include(oi => oi.Order)
            .Where(oi => oi.Order.Status == OrderStatus.Paid && oi.Status != ItemStatus.Cancelled)
            .Where(oi => oi.Order.Payments.Any(p => p.CreatedAt >= startDate && p.CreatedAt <= endDate))
            .ToListAsync();

        // Revenue uses each item's recorded UnitPrice rather than the product's current price.
        // Items without a product are dropped, and only the ten highest quantities are returned.
        return orderItems
            .Where(oi => oi.Product != null)
            .GroupBy(oi => oi.Product!.Name)
            .Select(g => new TopProductMetric
            {
                ProductName = g.Key,
                QuantitySold = g.Sum(oi => oi.Quantity),
                Revenue = g.Sum(oi => oi.Quantity * oi.UnitPrice)
            })
            .OrderByDescending(m => m.QuantitySold)
            .Take(10)
            .ToList();
    }
}
