/*
 * Builds kitchen display board rows from order items loaded with their product, extras, order and
 * table. Both loaders share LoadAsync, which applies the status filter, ordering and cap in the
 * database query. It then materializes the rows, projects them with ToDto and applies the kitchen,
 * bar or custom-area selection in memory.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public sealed class KdsBoardOrderItemDto
{
    public int orderItemId { get; init; }
    public int orderId { get; init; }
    public string tableName { get; init; } = string.Empty;
    public string productName { get; init; } = string.Empty;
    public int quantity { get; init; }
    public string observations { get; init; }
    public string createdAt { get; init; } = string.Empty;
    public int state { get; init; }
    public int area { get; init; }
    public bool isCustom { get; init; }
    public string customAreaName { get; init; }
    public List<KdsBoardExtraDto> extras { get; init; } = new();
}

public sealed class KdsBoardExtraDto
{
    public string name { get; init; } = string.Empty;
    public int quantity { get; init; }
    public decimal unitPrice { get; init; }
}

public static class KdsBoardQueryService
{
    public static Task<List<KdsBoardOrderItemDto>> LoadActiveAsync(RestaurantDbContext database, string role, string customArea)
        => LoadAsync(database, includeActive: true, role, customArea);

    public static Task<List<KdsBoardOrderItemDto>> LoadHistoryAsync(RestaurantDbContext database, string role, string customArea)
        => LoadAsync(database, includeActive: false, role, customArea);

    private static async Task<List<KdsBoardOrderItemDto>> LoadAsync(
        RestaurantDbContext database,
        bool includeActive,
        string role,
        string customArea)
    {
        var query = database.OrderItems
            .Include(item => item.Product)
            .Include(item => item.Extras).ThenInclude(extra => extra.Extra)
            .Include(item => item.Order).ThenInclude(order => order.Table)
            .AsQueryable();

        // Active boards take Pending, InPreparation and Ready items, but an item on the
        // TAKEAWAY_INTERNAL table is held back until its order is Paid or its SendState is Sent.
        // Items with no table or another table pass that check. History takes Ready or Served.
        query = includeActive
                                ? query.Where(item => (item.Status == ItemStatus.Pending
                                                || item.Status == ItemStatus.InPreparation
                                                || item.Status == ItemStatus.Ready)
                                                && (item.Order.Table == null || item.Order.Table.Name != "TAKEAWAY_INTERNAL" || item.Order.Status == OrderStatus.Paid || item.SendState == SendState.Sent))
                                : query.Where(item => item.Status == ItemStatus.Ready || item.Status == ItemStatus.Served);

        // Active lists run oldest first with no cap. History runs newest first and keeps the 50
        // latest rows across all areas before the board filter below, so one board's history can
        // hold fewer than 50.
        query = includeActive
            ? query.OrderBy(item => item.CreatedAt)
            : query.OrderByDescending(item => item.CreatedAt).Take(50);

        var rows = (await query.ToListAsync()).Select(ToDto);

        var normalizedRole = role?.Trim().ToLowerInvariant();

        // Role takes precedence over customArea. Kitchen or bar keeps its own area plus Both and
        // drops custom-area products, and any other role with a blank customArea keeps every row.
        if (normalizedRole == "kitchen")
            rows = rows.Where(item => (item.area == (int)KitchenArea.Kitchen || item.area == (int)KitchenArea.Both) && !item.isCustom);
        else if (normalizedRole == "bar")
            rows = rows.Where(item => (item.area == (int)KitchenArea.Bar || item.area == (int)KitchenArea.Both) && !item.isCustom);
        else if (!string.IsNullOrWhiteSpace(customArea))
        {
            // For example, 'Pastry+Station' becomes 'Pastry Station' and matches a product area of
            // ' pastry station ' once trimmed and compared without regard to case.
            var normalizedArea = customArea.Trim().Replace("+", " ");
            rows = rows.Where(item => item.isCustom &&
                                      string.Equals(item.customAreaName?.Trim(), normalizedArea, StringComparison.OrdinalIgnoreCase));
        }

        return rows.ToList();
    }

    /// <summary>
    /// The internal takeaway table gets a fixed label, compared without regard to case, and other
    /// orders use OrderLocationDisplay. isCustom is true for a non-blank CustomAreaName. Null
    /// extras give an empty list, and a missing Extra gives an empty name.
    /// </summary>
    private static KdsBoardOrderItemDto ToDto(Core.Models.OrderItem item)
    {
        return new KdsBoardOrderItemDto
        {
            orderItemId = item.Id,
            orderId = item.OrderId,
            tableName = item.Order.Table != null && string.Equals(item.Order.Table.Name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase)
                ? "PARA LLEVAR"
                : OrderLocationDisplay.Get(item.Order),
            productName = item.Product.Name,
            quantity = item.Quantity,
            observations = item.Notes,
            createdAt = item.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss"),
            state = (int)item.Status,
            area = KitchenAreaHelper.GetAreaCode(item.Product),
            isCustom = !string.IsNullOrWhiteSpace(item.Product.CustomAreaName),
            customAreaName = item.Product.CustomAreaName,
            extras = (item.Extras ?? new List<Core.Models.OrderItemExtra>()).Select(extra => new KdsBoardExtraDto
            {
                name = extra.Extra?.Name ?? string.Empty,
                quantity = extra.Quantity,
                unitPrice = extra.UnitPrice
            }).ToList()
        };
    }
}
