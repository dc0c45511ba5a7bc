using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Contract for a restaurant's delivery drivers: listing, lookup by id, the active subset, saving,
/// toggling active status and deleting, each scoped by restaurant id.
/// </summary>
public interface IDeliveryDriverService
{
    Task<IEnumerable<DeliveryDriver>> GetAllAsync(Guid restaurantId, bool includeDeleted = false);
    Task<DeliveryDriver?> GetByIdAsync(Guid restaurantId, Guid driverId);
    Task<IEnumerable<DeliveryDriver>> GetActiveAsync(Guid restaurantId);
    Task<DeliveryDriver> SaveAsync(DeliveryDriver driver);
    Task SetActiveAsync(Guid restaurantId, Guid driverId, bool isActive);
    Task DeleteAsync(Guid restaurantId, Guid driverId);
}
