/*
 * Declares restaurant lookup and create, update and delete operations; SetPrepMinutesAsync throws
 * NotSupportedException unless an implementation overrides it.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IRestaurantService
{
    Task<Restaurant?> GetByIdAsync(Guid id);
    Task<IEnumerable<Restaurant>> GetAllAsync();
    Task CreateAsync(Restaurant restaurant);
    Task UpdateAsync(Restaurant restaurant, decimal? amountFactor = null);
    Task DeleteAsync(Guid id);

    Task SetPrepMinutesAsync(Guid restaurantId, int minutes) => throw new NotSupportedException();
}
