/*
 * Manages price variants of a product. Besides single-variant create, update and delete,
 * ReplaceAllAsync swaps in a whole collection for one product id.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IProductPriceVariantService
{
    Task<IEnumerable<ProductPriceVariant>> GetByProductIdAsync(Guid productId);

    Task<ProductPriceVariant> CreateAsync(ProductPriceVariant variant);

    Task UpdateAsync(ProductPriceVariant variant);

    Task DeleteAsync(Guid id);

    Task ReplaceAllAsync(
        Guid productId,
        IReadOnlyCollection<ProductPriceVariant> variants);
}
