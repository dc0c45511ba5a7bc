/*
 * Builds a cash cut's sales summary from a set of order ids. It loads their non-cancelled items
 * with products and extras, totals them per product and per extra, and returns one sorted list.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Cash;

public sealed record CashCutProductRecord(string Name, int Quantity, decimal Amount);

public static class CashCutProductQueryService
{
    public static async Task<List<CashCutProductRecord>> LoadSalesSummaryAsync(
        RestaurantDbContext context,
        IEnumerable<int> orderIds)
    {
        // Duplicate ids are dropped. An empty set returns an empty list without querying the
        // database.
        var ids = orderIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return [];
        }

        // Cancelled items are filtered out here, so their extras are never counted either.
        var items = await context.OrderItems
            .AsNoTracking()
            .Include(item => item.Product)
            .Include(item => item.Extras)
                .ThenInclude(extra => extra.Extra)
            .Where(item => ids.Contains(item.OrderId) && item.Status != ItemStatus.Cancelled)
            .ToListAsync();

        // Rows group by display name, so products sharing a name merge. Amount sums UnitPrice ×
        // Quantity, e.g. 3 items at 25 give 75.
        var productRows = items
            .GroupBy(item => item.Product?.Name ?? $"Producto #{item.ProductId}")
            .Select(group => new CashCutProductRecord(
                group.Key,
                group.Sum(item => item.Quantity),
                group.Sum(item => item.UnitPrice * item.Quantity)));

        // Extra quantities are summed as stored, not multiplied by their item's quantity. The "+ "
        // prefix marks them as add-ons.
        var extraRows = items
            .SelectMany(item => item.Extras ?? Enumerable.Empty<OrderItemExtra>())
            .GroupBy(extra => extra.Extra?.Name ?? $"Adicional #{extra.ExtraId}")
            .Select(group => new CashCutProductRecord(
                $"+ {group.Key}",
                group.Sum(extra => extra.Quantity),
                group.Sum(extra => extra.UnitPrice * extra.Quantity)));

        // Highest amount comes first, and ties are ordered by name.
        return productRows
            .Concat(extraRows)
            .OrderByDescending(row => row.Amount)
            .ThenBy(row => row.Name)
            .ToList();
    }
}
