using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>The active cash register of a restaurant: its serial number and software.</summary>
public interface ICashRegisterIdentityService
{
    Task<CashRegisterIdentity?> GetByRestaurantAsync(Guid restaurantId);
    Task<CashRegisterIdentity> EnsureAsync(Guid restaurantId);
    Task<CashRegisterIdentity> CreateAsync(Guid restaurantId, string serialNumber, string softwareBrand, string softwareVersion);
}
