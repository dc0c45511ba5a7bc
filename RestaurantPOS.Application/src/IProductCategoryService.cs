/*
 * Declares the product category operations menu setup relies on: lookup by id or restaurant, plus
 * create, update and delete.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>Service interface for product category management.</summary>
public interface IProductCategoryService
{
    /// <summary>
    /// The nullable result means callers must handle an unknown id.
    /// </summary>
    Task<ProductCategory?> GetByIdAsync(Guid id);
    Task<IEnumerable<ProductCategory>> GetByRestaurantIdAsync(Guid restaurantId);
    Task CreateAsync(ProductCategory category);
    Task UpdateAsync(ProductCategory category);
    Task DeleteAsync(Guid id);
}
