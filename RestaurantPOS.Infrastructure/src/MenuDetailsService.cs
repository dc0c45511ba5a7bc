/*
 * Saves product descriptions, ingredients, allergen, additive and label fields, product pictures
 * and a restaurant's menu and receipt display flags. Product edits go through
 * EditableProductAsync, which checks the settings permission and the product's restaurant.
 * Pictures live in separate ProductImage rows, and SetImageAsync keeps Product.HasImage in step
 * with them. Reads check only the restaurant, while writes also need ManageSettings.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>Persists product details, product pictures, and menu display settings.</summary>
public sealed class MenuDetailsService : IMenuDetailsService
{
    /// <summary>
    /// An array of exactly this many bytes is still accepted by SetImageAsync.
    /// </summary>
    public const int MaxImageBytes = 1_500_000;

    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;
    public MenuDetailsService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// The permission is checked before the lookup and the restaurant after it, because the
    /// restaurant is known only from the loaded product. The product is tracked, so callers'
    /// changes are written by SaveChangesAsync, and an unknown id throws.
    /// </summary>
    private async Task<Product> EditableProductAsync(Guid productId)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        var product = await _context.Products.SingleOrDefaultAsync(p => p.Id == productId)
            ?? throw new InvalidOperationException("Product was not found.");
        _authorization.RequireRestaurant(product.RestaurantId);
        return product;
    }

    /// <summary>
    /// Blank input becomes null, and other input is trimmed and cut to max characters, e.g. "
    /// pasta  " with max 3 gives "pas".
    /// </summary>
    private static string? Text(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        return value.Length <= max ? value : value[..max];
    }

    public async Task SaveDetailsAsync(Guid productId, ProductDetails details)
    {
        var product = await EditableProductAsync(productId);
        product.Description = Text(details.Description, 500);
        product.Ingredients = Text(details.Ingredients, 1000);
        // Each field is parsed against its own MenuLabels list and joined back, so what is stored
        // is whatever MenuLabels produces from the input.
        product.Allergens = MenuLabels.Join(MenuLabels.Parse(details.Allergens, MenuLabels.Allergens), MenuLabels.Allergens);
        product.Additives = MenuLabels.Join(MenuLabels.Parse(details.Additives, MenuLabels.Additives), MenuLabels.Additives);
        product.Labels = MenuLabels.Join(MenuLabels.Parse(details.Labels, MenuLabels.Labels), MenuLabels.Labels);
        await _context.SaveChangesAsync();
    }

    public async Task<byte[]?> GetImageAsync(Guid productId)
    {
        // Projecting to Guid? turns an unknown product into null, so the method returns null
        // without an authorization check; a product without an image row also gives null.
        var restaurantId = await _context.Products.AsNoTracking().Where(p => p.Id == productId)
            .Select(p => (Guid?)p.RestaurantId).FirstOrDefaultAsync();
        if (restaurantId is null) return null;
        _authorization.RequireRestaurant(restaurantId.Value);
        return await _context.ProductImages.AsNoTracking().Where(i => i.ProductId == productId)
            .Select(i => i.Data).FirstOrDefaultAsync();
    }

    public async Task<IReadOnlyDictionary<Guid, byte[]>> GetImagesAsync(Guid restaurantId)
    {
        _authorization.RequireRestaurant(restaurantId);
        // Only images of this restaurant's products that are not deleted are returned, keyed by
        // product id. ToDictionaryAsync throws if one product has two image rows.
        return await _context.ProductImages.AsNoTracking()
            .Join(_context.Products.AsNoTracking(), image => image.ProductId, product => product.Id, (image, product) => new { image, product })
            .Where(x => x.product.RestaurantId == restaurantId && !x.product.IsDeleted)
            .Select(x => x.image).ToDictionaryAsync(i => i.ProductId, i => i.Data);
    }

    public async Task SetImageAsync(Guid productId, byte[]? jpeg)
    {
        var product = await EditableProductAsync(productId);
        // The size check runs after authorization and the product lookup.
        if (jpeg is not null && jpeg.Length > MaxImageBytes)
            throw new InvalidOperationException("The picture is too large.");
        var image = await _context.ProductImages.SingleOrDefaultAsync(i => i.ProductId == productId);
        // A null or empty array both clear the picture and reset HasImage.
        if (jpeg is null || jpeg.Length == 0)
        {
            if (image is not null) _context.ProductImages.Remove(image);
            product.HasImage = false;
        }
        else
        {
            if (image is null) await _context.ProductImages.AddAsync(new ProductImage { ProductId = productId, Data = jpeg });
            else { image.Data = jpeg; image.UpdatedAtUtc = DateTime.UtcNow; }
            product.HasImage = true;
        }
        // One save commits the image row and the HasImage flag together.
        await _context.SaveChangesAsync();
    }

    public async Task<MenuDisplaySettings> GetDisplayAsync(Guid restaurantId)
    {
        _authorization.RequireRestaurant(restaurantId);
        // SingleAsync throws if the restaurant id does not exist.
        var r = await _context.Restaurants.AsNoTracking().SingleAsync(x => x.Id == restaurantId);
        return new(r.MenuShowImages, r.MenuShowLabels, r.ReceiptShowAllergens, r.ReceiptShowAdditives);
    }

    public async Task SaveDisplayAsync(Guid restaurantId, MenuDisplaySettings settings)
    {
        // Unlike GetDisplayAsync, saving also requires the ManageSettings permission.
        _authorization.RequirePermission(AppPermission.ManageSettings);
        _authorization.RequireRestaurant(restaurantId);
        var r = await _context.Restaurants.SingleAsync(x => x.Id == restaurantId);
        r.MenuShowImages = settings.ShowImages;
        r.MenuShowLabels = settings.ShowLabels;
        r.ReceiptShowAllergens = settings.ReceiptAllergens;
        r.ReceiptShowAdditives = settings.ReceiptAdditives;
        await _context.SaveChangesAsync();
    }
}
