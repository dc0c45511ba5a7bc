using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IProductService
{
    /// <summary>
    /// Returns null when no product has this id, so check before use.
    /// </summary>
    Task<Product?> GetByIdAsync(Guid id);
    Task<IEnumerable<Product>> GetByRestaurantIdAsync(Guid restaurantId);
    Task CreateAsync(Product product);
    Task UpdateAsync(Product product);
    Task DeleteAsync(Guid id);

    /// <summary>Toggles whether an item is available on the ordering screen.</summary>
    Task SetAvailabilityAsync(Guid id, bool isAvailable);
}
