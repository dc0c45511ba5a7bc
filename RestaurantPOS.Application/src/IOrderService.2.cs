/*
 * Declares the order operations callers use: reads of one order, several by id, and a restaurant's
 * active orders or history, plus edits that create an order with its first item, then add,
 * re-quantify, reprice or remove items and cancel the order. Item edits are addressed either by
 * product id, which every implementer must supply, or by order item id. Restoring, discarding and
 * discounting an open order are also optional.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IOrderService
{
    Task<Order?> GetByIdAsync(Guid id);

    Task<IEnumerable<Order>> GetByIdsAsync(IEnumerable<Guid> ids);

    Task<IEnumerable<Order>> GetActiveOrdersByRestaurantAsync(Guid restaurantId);

    Task<IEnumerable<Order>> GetOrderHistoryByRestaurantAsync(Guid restaurantId);

    Task CreateOrderWithFirstItemAsync(Order order, OrderItem item);

    Task AddItemToOrderAsync(Guid orderId, OrderItem item);

    Task IncreaseItemQuantityAsync(Guid orderId, Guid productId);

    Task DecreaseItemQuantityAsync(Guid orderId, Guid productId);

    Task UpdateItemUnitPriceAsync(Guid orderId, Guid productId, decimal unitPrice);

    Task RemoveItemFromOrderAsync(Guid orderId, Guid productId);

    Task CancelOrderAsync(Guid orderId);

    /// <summary>
    /// These members have default bodies that throw NotSupportedException, so implementers that
    /// omit them still compile. Callers must then expect that exception from any service that does
    /// not override them.
    /// </summary>
    Task IncreaseOrderItemQuantityAsync(Guid orderId, Guid orderItemId) => throw new NotSupportedException();
    Task DecreaseOrderItemQuantityAsync(Guid orderId, Guid orderItemId) => throw new NotSupportedException();
    Task UpdateOrderItemUnitPriceAsync(Guid orderId, Guid orderItemId, decimal unitPrice) => throw new NotSupportedException();
    Task RemoveOrderItemAsync(Guid orderId, Guid orderItemId) => throw new NotSupportedException();
    Task RestoreOpenOrderAsync(Order snapshot) => throw new NotSupportedException("Restoring an open order is not supported by this order service.");
    Task DiscardOpenOrderAsync(Guid orderId) => throw new NotSupportedException("Discarding an open order is not supported by this order service.");
    Task ApplyDiscountAsync(Guid orderId, decimal discountPercentage) => throw new NotSupportedException("Discounts are not supported by this order service.");
}
