/*
 * Declares operations on a product's price variants, read and written one at a time or replaced as
 * a full set.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IProductPriceVariantService
{
    Task<IEnumerable<ProductPriceVariant>> GetByProductIdAsync(Guid productId);
    Task<ProductPriceVariant> CreateAsync(ProductPriceVariant variant);
    Task UpdateAsync(ProductPriceVariant variant);
    Task DeleteAsync(Guid id);
    /// <summary>
    /// Takes the product's complete list of variants in one call.
    /// </summary>
    Task ReplaceAllAsync(Guid productId, IReadOnlyCollection<ProductPriceVariant> variants);
}
