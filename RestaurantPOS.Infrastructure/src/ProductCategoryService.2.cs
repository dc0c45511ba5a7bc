/*
 * Manages product categories for restaurants through the EF Core context, checking access with the
 * authorization service before reading or changing rows. Reads use no-tracking queries. Create and
 * update run a shared validation before saving: a name is required, it may be at most 100
 * characters after trimming, the restaurant must be active, and the name must be unique per
 * restaurant, ignoring case. Delete only sets flags: it marks the category deleted, and also marks
 * its products deleted and their price variants inactive.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;


namespace RestaurantPOS.Infrastructure;


public class ProductCategoryService
    : IProductCategoryService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public ProductCategoryService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// A missing id returns null before any restaurant check, because the restaurant is only known
    /// once the row is loaded.
    /// </summary>
    public async Task<ProductCategory?> GetByIdAsync(
        Guid id)
    {
        var category = await _context.ProductCategories
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);

        if (category == null)
            return null;

        _authorization.RequireRestaurant(category.RestaurantId);
        return category;
    }

    public async Task<IEnumerable<ProductCategory>> GetByRestaurantIdAsync(
        Guid restaurantId)
    {
        _authorization.RequireRestaurant(restaurantId);

        // Categories come out ordered by SortOrder, and ties are broken alphabetically by Name.
        return await _context.ProductCategories
               .AsNoTracking()
               .Where(x => x.RestaurantId == restaurantId)
               .OrderBy(x => x.SortOrder)
               .ThenBy(x => x.Name)
            .ToListAsync();
    }

    public async Task CreateAsync(
        ProductCategory category)
    {
        ArgumentNullException.ThrowIfNull(category);
        _authorization.RequirePermission(AppPermission.ManageProducts);
        _authorization.RequireRestaurant(category.RestaurantId);

        // Validation runs on the untrimmed name, but ValidateAsync trims it for the length and
        // duplicate checks, so "  Bar " is treated as "Bar".
        await ValidateAsync(category);

        category.Name =
            category.Name.Trim();

        // Names recognised as drinks force ExcludeFromKitchen on, and other names keep the
        // caller's value. Only create does this; update copies the caller's flag as given.
        if (KitchenTicketFilter.IsDrinksCategory(category.Name))
            category.ExcludeFromKitchen = true;

        await _context.ProductCategories
                      .AddAsync(category);

        await _context.SaveChangesAsync();
    }

    public async Task UpdateAsync(
        ProductCategory category)
    {
        ArgumentNullException.ThrowIfNull(category);
        _authorization.RequirePermission(AppPermission.ManageProducts);
        _authorization.RequireRestaurant(category.RestaurantId);

        await ValidateAsync(category);

        // The row is loaded with tracking so that the property assignments below are written by
        // SaveChangesAsync.
        var existing =
            await _context.ProductCategories
                .FirstOrDefaultAsync(
                    x => x.Id == category.Id);

        if (existing == null)
            throw new InvalidOperationException("Category was not found.");
        // The restaurant is checked on the stored row as well as the incoming one, so an id from
        // another restaurant is refused even when the caller supplies its own restaurant id.
        _authorization.RequireRestaurant(existing.RestaurantId);
        if (existing.RestaurantId != category.RestaurantId)
            throw new InvalidOperationException("A category cannot be moved to another restaurant.");

        existing.Name =
            category.Name.Trim();

        existing.ExcludeFromKitchen =
            category.ExcludeFromKitchen;

        existing.SortOrder =
            category.SortOrder;

        existing.IsActive =
            category.IsActive;

        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(
        Guid id)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);
        var category = await _context.ProductCategories
            .FirstOrDefaultAsync(x => x.Id == id);
        if (category == null)
            throw new InvalidOperationException("Category was not found.");
        _authorization.RequireRestaurant(category.RestaurantId);

        // Products are matched either by CategoryId or, when CategoryId is null, by category name
        // compared in lower case. For example, a product with Category "drinks" and no CategoryId
        // is matched by the category "Drinks".
        var products = await _context.Products
            .Where(p => p.RestaurantId == category.RestaurantId
                        && (p.CategoryId == id || (p.CategoryId == null
                             && p.Category.ToLower() == category.Name.ToLower())))
            .ToListAsync();
        // These product ids drive the variant query. When no products match, the list is empty and
        // no variants load.
        var ids = products.Select(p => p.Id).ToList();
        var variants =
            await _context.ProductPriceVariants
                 .Where(v => ids.Contains(v.ProductId))
                 .ToListAsync();
        foreach (var product in products)
        {
            product.IsDeleted = true;
            product.IsAvailable = false;
        }
        foreach (var variant in variants)
            variant.IsActive = false;
        category.IsDeleted = true;
        category.IsActive = false;
        // A single save writes the category, product and variant flags together.
        await _context.SaveChangesAsync();
    }

    private async Task ValidateAsync(
        ProductCategory category)
    {
        if (string.IsNullOrWhiteSpace(category.Name))
            throw new InvalidOperationException(
                "Category name is required.");
        var normalizedName = category.Name.Trim();
        if (normalizedName.Length > 100)
            throw new InvalidOperationException(
                 "Category name cannot exceed 100 characters.");
        // An empty restaurant id is rejected before any database query runs.
        if (category.RestaurantId == Guid.Empty)
            throw new InvalidOperationException(
                "Restaurant is required.");
        if (!await _context.Restaurants.AnyAsync(
                r => r.Id == category.RestaurantId
                     && r.IsActive))
            throw new InvalidOperationException(
                "Restaurant was not found.");

        // Excluding the category's own Id lets an update keep its current name without counting as
        // a duplicate.
        var exists =
            await _context.ProductCategories
                .AnyAsync(x =>
                    x.RestaurantId == category.RestaurantId &&
                    x.Id != category.Id &&
                    x.Name.ToLower()
                        == normalizedName.ToLower());

        if (exists)
            throw new InvalidOperationException(
                "A category with this name already exists.");
    }
}
