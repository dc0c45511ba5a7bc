/*
 * Manages the price variants of a product, each holding a label and three positive prices with at
 * most two decimal places. Each write first checks the ManageProducts permission, then loads the
 * owning product through RequireProductAsync and checks its restaurant before touching any
 * variant. Single create and update go through ValidateAsync, which includes a database duplicate
 * check. ReplaceAllAsync validates a whole list in memory and then swaps out all of the product's
 * variants inside one transaction.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class ProductPriceVariantService : IProductPriceVariantService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public ProductPriceVariantService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// A missing product throws instead of returning an empty list.
    /// </summary>
    public async Task<IEnumerable<ProductPriceVariant>> GetByProductIdAsync(Guid productId)
    {
        var product = await _context.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId);
        if (product == null)
            throw new InvalidOperationException("Product was not found.");
        _authorization.RequireRestaurant(product.RestaurantId);

        // Only active variants are returned, ordered by SortOrder and then by Label.
        return await _context.ProductPriceVariants
            .AsNoTracking()
            .Where(v => v.ProductId == productId && v.IsActive)
            .OrderBy(v => v.SortOrder)
            .ThenBy(v => v.Label)
            .ToListAsync();
    }

    public async Task<ProductPriceVariant> CreateAsync(ProductPriceVariant variant)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);
        // Access is decided by the restaurant of the product the variant will belong to.
        var product = await RequireProductAsync(variant.ProductId);
        _authorization.RequireRestaurant(product.RestaurantId);
        await ValidateAsync(variant);
        variant.Label = variant.Label.Trim();
        await _context.ProductPriceVariants.AddAsync(variant);
        await _context.SaveChangesAsync();
        // The instance passed in is returned, now with its label trimmed and its values added to
        // the context.
        return variant;
    }

    public async Task UpdateAsync(ProductPriceVariant variant)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);
        // The row is loaded with tracking so that the copies below are saved.
        var existing = await _context.ProductPriceVariants.FirstOrDefaultAsync(v => v.Id == variant.Id);
        if (existing == null)
            throw new InvalidOperationException("Price variant was not found.");
        // Authorization uses the stored variant's product, not the incoming ProductId; the next
        // check then refuses any change of product.
        var variantProduct = await RequireProductAsync(existing.ProductId);
        _authorization.RequireRestaurant(variantProduct.RestaurantId);
        if (existing.ProductId != variant.ProductId)
            throw new InvalidOperationException("A price variant cannot be moved to another product.");

        // ValidateAsync skips this variant's own Id, so keeping the same label is allowed.
        await ValidateAsync(variant);
        existing.Label = variant.Label.Trim();
        existing.RestaurantPrice = variant.RestaurantPrice;
        existing.TakeAwayPrice = variant.TakeAwayPrice;
        existing.DeliveryPrice = variant.DeliveryPrice;
        existing.SortOrder = variant.SortOrder;
        existing.IsActive = variant.IsActive;
        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);
        var variant = await _context.ProductPriceVariants.FirstOrDefaultAsync(v => v.Id == id);
        if (variant == null)
            throw new InvalidOperationException("Price variant was not found.");
        var product = await RequireProductAsync(variant.ProductId);
        _authorization.RequireRestaurant(product.RestaurantId);
        // The variant row is removed outright, unlike category delete, which only sets flags.
        _context.ProductPriceVariants.Remove(variant);
        await _context.SaveChangesAsync();
    }

    public async Task ReplaceAllAsync(Guid productId,
        IReadOnlyCollection<ProductPriceVariant> variants)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);
        var product = await RequireProductAsync(productId);
        _authorization.RequireRestaurant(product.RestaurantId);

        // An empty list is refused, so a successful replace always leaves the product with at
        // least one variant.
        if (variants.Count == 0)
            throw new InvalidOperationException("At least one size or unit price is required.");

        // Each variant is copied into a new instance. An empty Id gets a fresh Guid, ProductId is
        // forced to productId, SortOrder comes from list position (first 0, second 1), and
        // IsActive is forced true, so the incoming SortOrder and IsActive are ignored.
        var prepared = variants.Select((variant, index) =>
            new ProductPriceVariant
            {
                Id = variant.Id == Guid.Empty ? Guid.NewGuid() : variant.Id,
                ProductId = productId,
                Label = variant.Label.Trim(),
                RestaurantPrice = variant.RestaurantPrice,
                TakeAwayPrice = variant.TakeAwayPrice,
                DeliveryPrice = variant.DeliveryPrice,
                SortOrder = index,
                IsActive = true
            }).ToList();

        // These are the same rules as ValidateAsync, but run in memory. No database duplicate
        // query is needed because all existing rows are removed below.
        foreach (var variant in prepared)
        {
            if (string.IsNullOrWhiteSpace(variant.Label))
                throw new InvalidOperationException("Size or unit is required.");

            if (variant.Label.Length > 100)
                throw new InvalidOperationException("Size or unit cannot exceed 100 characters.");

            if (variant.RestaurantPrice <= 0)
                throw new InvalidOperationException(
                    "Restaurant price must be greater than zero.");

            if (variant.TakeAwayPrice <= 0)
                throw new InvalidOperationException(
                    "Take Away price must be greater than zero.");

            if (variant.DeliveryPrice <= 0)
                throw new InvalidOperationException(
                    "Delivery price must be greater than zero.");

            // Rounding to two places changes any value with more decimals. For example, 4.505
            // rounds to 4.50, differs from the original, and is rejected, while 4.50 passes.
            if (decimal.Round(variant.RestaurantPrice, 2,
                MidpointRounding.ToEven) != variant.RestaurantPrice)
                throw new InvalidOperationException(
                    "Restaurant price cannot have more than two decimal places.");

            if (decimal.Round(variant.TakeAwayPrice, 2,
                MidpointRounding.ToEven) != variant.TakeAwayPrice)
                throw new InvalidOperationException(
                    "Take Away price cannot have more than two decimal places.");

            if (decimal.Round(variant.DeliveryPrice, 2,
                MidpointRounding.ToEven) != variant.DeliveryPrice)
                throw new InvalidOperationException(
                    "Delivery price cannot have more than two decimal places.");
        }

        // Labels are compared after trimming and ignoring case, so "Large" and "large " collide,
        // and the first duplicated label is reported.
        var duplicateLabel = prepared.GroupBy(v => v.Label,
            StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);

        if (duplicateLabel != null)
            throw new InvalidOperationException(
                $"Size or unit '{duplicateLabel.Key}' is duplicated.");

        // The removal and the insert form one unit. If a save fails, disposing the transaction
        // without a commit rolls back the removal.
        await using var transaction =
            await _context.Database.BeginTransactionAsync();

        // All of the product's variants are loaded, inactive ones included, so every one is
        // replaced.
        var existing = await _context.ProductPriceVariants
            .Where(v => v.ProductId == productId)
            .ToListAsync();

        _context.ProductPriceVariants.RemoveRange(existing);
        // Saving the deletions first detaches the removed rows, so prepared variants that reuse an
        // existing Id do not clash with them in the change tracker.
        await _context.SaveChangesAsync();

        await _context.ProductPriceVariants.AddRangeAsync(prepared);
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// The product is loaded without tracking because callers only read its RestaurantId.
    /// </summary>
    private async Task<Product> RequireProductAsync(Guid productId)
    {
        var product = await _context.Products.AsNoTracking().FirstOrDefaultAsync(p => p.Id == productId);
        if (product == null)
            throw new InvalidOperationException("Product was not found.");
        return product;
    }

    private async Task ValidateAsync(ProductPriceVariant variant)
    {
        if (variant.ProductId == Guid.Empty)
            throw new InvalidOperationException("Product is required.");

        if (string.IsNullOrWhiteSpace(variant.Label))
            throw new InvalidOperationException("Size or unit is required.");

        // The length is measured on the trimmed label, matching what create and update store.
        if (variant.Label.Trim().Length > 100)
            throw new InvalidOperationException("Size or unit cannot exceed 100 characters.");

        if (variant.RestaurantPrice <= 0)
            throw new InvalidOperationException(
                "Restaurant price must be greater than zero.");

        if (variant.TakeAwayPrice <= 0)
            throw new InvalidOperationException(
                "Take Away price must be greater than zero.");

        if (variant.DeliveryPrice <= 0)
            throw new InvalidOperationException(
                "Delivery price must be greater than zero.");

        if (decimal.Round(variant.RestaurantPrice, 2,
            MidpointRounding.ToEven) != variant.RestaurantPrice)
            throw new InvalidOperationException(
                "Restaurant price cannot have more than two decimal places.");

        if (decimal.Round(variant.TakeAwayPrice, 2,
            MidpointRounding.ToEven) != variant.TakeAwayPrice)
            throw new InvalidOperationException(
                "Take Away price cannot have more than two decimal places.");

        if (decimal.Round(variant.DeliveryPrice, 2,
            MidpointRounding.ToEven) != variant.DeliveryPrice)
            throw new InvalidOperationException(
                "Delivery price cannot have more than two decimal places.");

        var normalizedLabel = variant.Label.Trim();

        // The comparison is case-insensitive and includes inactive variants. Excluding the
        // variant's own Id lets an update keep its label.
        bool duplicate = await _context.ProductPriceVariants
            .AnyAsync(v => v.ProductId == variant.ProductId
                           && v.Id != variant.Id
                           && v.Label.ToLower() == normalizedLabel.ToLower());

        if (duplicate)
            throw new InvalidOperationException("This size or unit already exists for the product.");
    }
}
