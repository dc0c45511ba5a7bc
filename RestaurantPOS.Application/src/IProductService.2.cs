using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Unlike the category service, GetByIdAsync here returns a non-nullable Product; availability is
/// toggled by id with a flag.
/// </summary>
public interface IProductService
{
    Task<Product> GetByIdAsync(Guid id);
    Task<IEnumerable<Product>> GetByRestaurantIdAsync(Guid restaurantId);
    Task CreateAsync(Product product);
    Task UpdateAsync(Product product);
    Task DeleteAsync(Guid id);
    Task SetAvailabilityAsync(Guid id, bool isAvailable);
}
