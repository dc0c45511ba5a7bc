/*
 * Manages a restaurant's product categories: lookup, listing, creation, update and soft deletion.
 * Every operation checks restaurant access, and writes also require ManageRestaurants. Create and
 * Update share ValidateAsync, which checks name, length, an active restaurant and case-insensitive
 * uniqueness, and both store the trimmed name. Delete soft-deletes the category together with its
 * products, matched by id or by category text, and deactivates their variants in a single save.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class ProductCategoryService : IProductCategoryService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public ProductCategoryService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    public async Task<ProductCategory?> GetByIdAsync(Guid id)
    {
        // Access can only be checked after loading, since the restaurant id comes from the row; a
        // missing category returns null without any check.
        var category = await _context.ProductCategories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (category is null)
        {
            return null;
        }

        _authorization.RequireRestaurant(category.RestaurantId);
        return category;
    }

    public async Task<IEnumerable<ProductCategory>> GetByRestaurantIdAsync(Guid restaurantId)
    {
        _authorization.RequireRestaurant(restaurantId);
        return await _context.ProductCategories.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId)
            .OrderBy(x => x.SortOrder).ThenBy(x => x.Name)
            .ToListAsync();
    }

    public async Task CreateAsync(ProductCategory category)
    {
        ArgumentNullException.ThrowIfNull(category);
        _authorization.RequirePermission(AppPermission.ManageRestaurants);
        _authorization.RequireRestaurant(category.RestaurantId);
        await ValidateAsync(category);
        // Trimming happens after validation, which already checked the trimmed length.
        category.Name = category.Name.Trim();
        // Drinks never go to the kitchen.
        if (RestaurantPOS.Application.KitchenTicketFilter.IsDrinksCategory(category.Name))
        {
            category.ExcludeFromKitchen = true;
        }

        await _context.ProductCategories.AddAsync(category);
        await _context.SaveChangesAsync();
    }

    public async Task UpdateAsync(ProductCategory category)
    {
        ArgumentNullException.ThrowIfNull(category);
        _authorization.RequirePermission(AppPermission.ManageRestaurants);
        _authorization.RequireRestaurant(category.RestaurantId);
        await ValidateAsync(category);

        // Loaded with tracking so the field assignments below are saved.
        var existing = await _context.ProductCategories.FirstOrDefaultAsync(x => x.Id == category.Id)
            ?? throw new InvalidOperationException("Category was not found.");
        // Access is checked against the stored category as well as the supplied RestaurantId, and
        // the move check keeps the two equal.
        _authorization.RequireRestaurant(existing.RestaurantId);
        if (existing.RestaurantId != category.RestaurantId)
        {
            throw new InvalidOperationException("A category cannot be moved to another restaurant.");
        }

        // Only these four fields are copied; every other stored field stays as it was.
        existing.Name = category.Name.Trim();
        existing.ExcludeFromKitchen = category.ExcludeFromKitchen;
        existing.SortOrder = category.SortOrder;
        existing.IsActive = category.IsActive;
        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        _authorization.RequirePermission(AppPermission.ManageRestaurants);
        var category = await _context.ProductCategories.FirstOrDefaultAsync(x => x.Id == id)
            ?? throw new InvalidOperationException("Category was not found.");
        _authorization.RequireRestaurant(category.RestaurantId);

        // Products without a CategoryId are matched by comparing their Category text with the
        // category name, ignoring case; products already deleted are matched again.
        var products = await _context.Products.Where(p =>
            p.RestaurantId == category.RestaurantId &&
            (p.CategoryId == id || (p.CategoryId == null && p.Category.ToLower() == category.Name.ToLower())))
            .ToListAsync();
        var ids = products.Select(p => p.Id).ToList();
        // All variants of the matched products are loaded, whether active or not, and all are
        // deactivated.
        var variants = await _context.ProductPriceVariants.Where(v => ids.Contains(v.ProductId)).ToListAsync();
        // Rows are only flagged, not removed, so existing references to them stay valid.
        foreach (var product in products) { product.IsDeleted = true; product.IsAvailable = false; }
        foreach (var variant in variants) { variant.IsActive = false; }
        category.IsDeleted = true;
        category.IsActive = false;
        await _context.SaveChangesAsync();
    }

    private async Task ValidateAsync(ProductCategory category)
    {
        if (string.IsNullOrWhiteSpace(category.Name))
        {
            throw new InvalidOperationException("Category name is required.");
        }

        var normalizedName = category.Name.Trim();
        if (normalizedName.Length > 100)
        {
            throw new InvalidOperationException("Category name cannot exceed 100 characters.");
        }
        if (category.RestaurantId == Guid.Empty)
        {
            throw new InvalidOperationException("Restaurant is required.");
        }
        // The restaurant must exist and be active, so categories cannot be added to or edited
        // under an inactive restaurant.
        if (!await _context.Restaurants.AnyAsync(r => r.Id == category.RestaurantId && r.IsActive))
        {
            throw new InvalidOperationException("Restaurant was not found.");
        }
        // Excluding the category's own id lets Update keep its name; no IsDeleted filter is
        // applied, so a soft-deleted category's name still counts as taken.
        if (await _context.ProductCategories.AnyAsync(x =>
            x.RestaurantId == category.RestaurantId &&
            x.Id != category.Id &&
            x.Name.ToLower() == normalizedName.ToLower()))
        {
            throw new InvalidOperationException("A category with this name already exists.");
        }
    }
}
