/*
 * Declares zone listing, creation, update, activation and deletion. Creation and activation take a
 * restaurant id, while update and delete identify a zone by its id alone.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IDeliveryZoneService
{
    Task<List<DeliveryZone>> GetByRestaurantIdAsync(Guid restaurantId);
    Task<List<DeliveryZone>> GetAllAsync(Guid restaurantId);
    Task<DeliveryZone> CreateAsync(Guid restaurantId, string name, decimal deliveryFee);
    Task UpdateAsync(Guid zoneId, string name, decimal deliveryFee);
    Task SetActiveAsync(Guid restaurantId, Guid zoneId, bool isActive);
    Task DeleteAsync(Guid zoneId);
}
