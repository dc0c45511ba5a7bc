/*
 * Builds a kitchen-display item DTO from an order line and a preparation area name. Every item
 * starts as Pending with zero priority. The routing helpers pick the role and the custom area from
 * the area name, and each ordered extra is copied with its name, quantity and unit price.
 */
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Kds;

public static class KdsOrderItemDtoFactory
{
    /// <summary>
    /// Reads item.Product, item.Extras and each extra's Extra without null checks, so callers must
    /// load those navigations before calling.
    /// </summary>
    public static OrderItemDto CreatePending(Order order, OrderItem item, string areaName)
        => new()
        {
            OrderItemId = item.Id,
            OrderId = order.Id,
            TableName = OrderLocationDisplay.Get(order, null),
            ProductName = item.Product.Name,
            Quantity = item.Quantity,
            Observations = item.Notes,
            CreatedAt = item.CreatedAt,
            State = OrderState.Pending,
            Area = KdsPreparationRoutingService.ResolveRole(item, areaName),
            PrioritySeconds = 0,
            CustomAreaName = KdsPreparationRoutingService.ResolveCustomArea(areaName),
            Extras = item.Extras
                .Select(extra => new KdsExtraDto
                {
                    Name = extra.Extra.Name,
                    Quantity = extra.Quantity,
                    UnitPrice = extra.UnitPrice
                })
                .ToList()
        };
}
