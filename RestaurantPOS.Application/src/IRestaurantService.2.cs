using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Restaurant create, read, update and delete. Update also takes an optional amount factor that
/// defaults to null.
/// </summary>
public interface IRestaurantService
{
    Task<Restaurant?> GetByIdAsync(Guid id);
    Task<IEnumerable<Restaurant>> GetAllAsync();
    Task CreateAsync(Restaurant restaurant);
    Task UpdateAsync(Restaurant restaurant, decimal? amountFactor = null);
    Task DeleteAsync(Guid id);
}
