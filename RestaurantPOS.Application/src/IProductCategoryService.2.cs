/*
 * Category create, read, update and delete. Lookup by id is nullable, and listing is by
 * restaurant.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IProductCategoryService
{
    Task<ProductCategory?> GetByIdAsync(Guid id);

    Task<IEnumerable<ProductCategory>> GetByRestaurantIdAsync(Guid restaurantId);

    Task CreateAsync(ProductCategory category);

    Task UpdateAsync(ProductCategory category);

    Task DeleteAsync(Guid id);
}
