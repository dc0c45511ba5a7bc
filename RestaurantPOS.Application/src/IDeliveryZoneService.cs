/*
 * Manages a restaurant's delivery zones, each with a name and a delivery fee, which can be
 * created, edited, switched active or inactive, and deleted.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IDeliveryZoneService
{
    Task<List<DeliveryZone>> GetByRestaurantIdAsync(Guid restaurantId);
    Task<List<DeliveryZone>> GetAllAsync(Guid restaurantId);
    Task<DeliveryZone> CreateAsync(Guid restaurantId, string name, decimal deliveryFee);
    /// <summary>
    /// Update and delete take only the zone id, without the restaurant id that create and
    /// activation take.
    /// </summary>
    Task UpdateAsync(Guid zoneId, string name, decimal deliveryFee);
    Task SetActiveAsync(Guid restaurantId, Guid zoneId, bool isActive);
    Task DeleteAsync(Guid zoneId);
}
