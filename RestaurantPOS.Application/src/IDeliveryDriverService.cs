/*
 * Defines the contract for managing a restaurant's delivery drivers, with every call scoped by
 * restaurant id: listing, saving, activating and deleting. The daily view, settlement and
 * collection members throw NotSupportedException by default unless an implementation overrides
 * them.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IDeliveryDriverService
{
    Task<IEnumerable<DeliveryDriver>> GetAllAsync(Guid restaurantId, bool includeDeleted = false);
    Task<IEnumerable<DeliveryDriver>> GetActiveAsync(Guid restaurantId);
    Task<DeliveryDriver?> GetByIdAsync(Guid restaurantId, Guid driverId);
    Task<DeliveryDriver> SaveAsync(DeliveryDriver driver);
    Task SetActiveAsync(Guid restaurantId, Guid driverId, bool isActive);
    Task DeleteAsync(Guid restaurantId, Guid driverId);

    Task<IReadOnlyList<DriverDay>> GetDayAsync(Guid restaurantId, DateOnly day)
        => throw new NotSupportedException();

    Task<DriverSettlement> SettleAsync(Guid restaurantId, Guid driverId, DateOnly day,
        decimal handedIn, string? note)
        => throw new NotSupportedException();

    /// <summary>
    /// The nullable result lets an implementation report that a delivery order has no settlement.
    /// </summary>
    Task<DriverSettlement?> CollectAsync(Guid restaurantId, Guid deliveryOrderId)
        => throw new NotSupportedException();
}
