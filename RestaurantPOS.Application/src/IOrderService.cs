using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Default members are reachable only through an IOrderService reference, not through the
/// implementing class, so hold services by this interface type.
/// </summary>
public interface IOrderService
{
    Task<Order?> GetByIdAsync(Guid id);
    Task<IEnumerable<Order>> GetByIdsAsync(IEnumerable<Guid> ids);
    Task<IEnumerable<Order>> GetActiveOrdersByRestaurantAsync(Guid restaurantId);
    Task<IEnumerable<Order>> GetOrderHistoryByRestaurantAsync(Guid restaurantId);

    /// <summary>
    /// Creates the order and its first item as one atomic operation: either the order exists
    /// with its line in it, or neither does. Do not add the first item afterwards.
    /// </summary>
    Task CreateOrderWithFirstItemAsync(Order order, OrderItem item);

    Task AddItemToOrderAsync(Guid orderId, OrderItem item);
    /// <summary>
    /// These four pick a line by product id alone, so with the same product on two lines they
    /// cannot say which one to change.
    /// </summary>
    Task IncreaseItemQuantityAsync(Guid orderId, Guid productId);
    Task DecreaseItemQuantityAsync(Guid orderId, Guid productId);
    Task UpdateItemUnitPriceAsync(Guid orderId, Guid productId, decimal unitPrice);
    Task RemoveItemFromOrderAsync(Guid orderId, Guid productId);
    Task CancelOrderAsync(Guid orderId);

    // Identified-by-line variants, the only safe way to edit when the same product appears on
    // the ticket more than once or carries different extras / notes. By default they throw
    // NotSupportedException, so services that cannot distinguish lines keep compiling.
    Task IncreaseOrderItemQuantityAsync(Guid orderId, Guid orderItemId) =>
        throw new NotSupportedException();
    /// <summary>
    /// Like every default here, this throws unless overridden, so a caller holding an arbitrary
    /// service must be ready for NotSupportedException.
    /// </summary>
    Task DecreaseOrderItemQuantityAsync(Guid orderId, Guid orderItemId) =>
        throw new NotSupportedException();
    Task UpdateOrderItemUnitPriceAsync(Guid orderId, Guid orderItemId, decimal unitPrice) =>
        throw new NotSupportedException();
    Task RemoveOrderItemAsync(Guid orderId, Guid orderItemId) =>
        throw new NotSupportedException();

    /// <summary>
    /// Puts an open order back exactly as it was when its snapshot was taken. Not supported
    /// unless a service overrides it.
    /// </summary>
    Task RestoreOpenOrderAsync(Order snapshot) =>
        throw new NotSupportedException("Restoring an open order is not supported by this order service.");

    /// <summary>Discards an open order. Not supported unless a service overrides it.</summary>
    Task DiscardOpenOrderAsync(Guid orderId) =>
        throw new NotSupportedException("Discarding an open order is not supported by this order service.");

    /// <summary>
    /// Sets when the food is due, and whether the order is a pre-order. Not supported unless a
    /// service overrides it.
    /// </summary>
    Task SetReadyTimeAsync(Guid orderId, DateTime? readyAtUtc, bool isPreOrder) =>
        throw new NotSupportedException("Ready times are not supported by this order service.");

    /// <summary>
    /// Applies a percentage discount to the order. Not supported unless a service overrides it.
    /// </summary>
    Task ApplyDiscountAsync(Guid orderId, decimal discountPercentage) =>
        throw new NotSupportedException("Discounts are not supported by this order service.");

    /// <summary>History for the report, one row per order, between the two UTC times.</summary>
    Task<IReadOnlyList<OrderHistoryRow>> GetHistoryRowsAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc)
        => throw new NotSupportedException();
}
