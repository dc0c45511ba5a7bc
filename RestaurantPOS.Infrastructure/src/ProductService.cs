/*
 * Manages a restaurant's menu products through Entity Framework: reads, creation, edits, soft
 * deletion and availability toggling. Every write calls the ManageProducts permission check first
 * and the restaurant check on the product's RestaurantId before changing anything, while reads
 * call the restaurant check on what they query or load. Create and update share one pipeline: the
 * restaurant's country tax policy may zero the tax rate, ValidateProductAsync checks fields and
 * database uniqueness and may fill in the take-away price, and only then are name and category
 * trimmed and saved. Reads are untracked, while writes change tracked entities and persist them
 * with a single SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class ProductService : IProductService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public ProductService(
        AppDbContext context,
        IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    public async Task<Product?> GetByIdAsync(Guid id)
    {
        // The product is loaded untracked and with no restaurant filter, so the restaurant check
        // runs afterwards on the product's own RestaurantId; an unknown id returns null and skips
        // the check.
        var product = await _context.Products
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id);

        if (product is not null)
        {
            _authorization.RequireRestaurant(product.RestaurantId);
        }

        return product;
    }

    public async Task<IEnumerable<Product>> GetByRestaurantIdAsync(Guid restaurantId)
    {
        _authorization.RequireRestaurant(restaurantId);

        // The results are sorted by name and untracked, so any changes a caller makes to them are
        // not saved by this context.
        return await _context.Products
            .AsNoTracking()
            .Where(p => p.RestaurantId == restaurantId)
            .OrderBy(p => p.Name)
            .ToListAsync();
    }

    public async Task CreateAsync(Product product)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);
        _authorization.RequireRestaurant(product.RestaurantId);

        // Order matters here: the country policy may overwrite TaxRate before ValidateProductAsync
        // range-checks it, and validation may fill TakeAwayPrice from Price, so both changes end
        // up in the saved entity.
        await ApplyCountryTaxPolicyAsync(product);
        await ValidateProductAsync(product);

        // Trimming happens after validation, which already measured trimmed lengths and compared
        // the trimmed name for duplicates, so the stored values match what was checked.
        product.Name = product.Name.Trim();
        product.Category = product.Category?.Trim() ?? string.Empty;

        await _context.Products.AddAsync(product);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Only the restaurant's country code is read. If the restaurant or its code is missing, the
    /// rate is left as sent, and for a missing restaurant ValidateProductAsync then throws. When
    /// VatApplies returns false for the country, any rate the caller sent is replaced with 0, so a
    /// sent 19.00 is saved as 0.
    /// </summary>
    private async Task ApplyCountryTaxPolicyAsync(Product product)
    {
        var countryCode = await _context.Restaurants
            .AsNoTracking()
            .Where(r => r.Id == product.RestaurantId)
            .Select(r => r.CountryCode)
            .FirstOrDefaultAsync();

        if (countryCode is not null && !CurrencyInfo.VatApplies(countryCode))
        {
            product.TaxRate = 0;
        }
    }

    public async Task UpdateAsync(Product product)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);
        _authorization.RequireRestaurant(product.RestaurantId);

        // Validation runs on the incoming object before the stored row is loaded. Its duplicate
        // checks exclude product.Id, so a product that keeps its name or number does not clash
        // with itself.
        await ApplyCountryTaxPolicyAsync(product);
        await ValidateProductAsync(product);

        var existing = await _context.Products
            .FirstOrDefaultAsync(p => p.Id == product.Id);

        if (existing is null)
        {
            throw new InvalidOperationException(
                "Product was not found.");
        }

        // The checks above used the incoming RestaurantId, so comparing it with the stored one
        // keeps a product tied to the restaurant it was created in.
        if (existing.RestaurantId != product.RestaurantId)
        {
            throw new InvalidOperationException(
                "A product cannot be moved to another restaurant.");
        }

        // Fields are copied one by one onto the tracked entity, so only these columns change; Id,
        // RestaurantId and IsDeleted keep their stored values.
        existing.Name = product.Name.Trim();
        existing.ProductNumber = product.ProductNumber;
        existing.Price = product.Price;
        existing.TakeAwayPrice = product.TakeAwayPrice;
        existing.DeliveryPrice = product.DeliveryPrice;
        existing.TaxRate = product.TaxRate;
        existing.Category = product.Category?.Trim() ?? string.Empty;
        existing.CategoryId = product.CategoryId;
        existing.Barcode = product.Barcode;
        existing.IsAvailable = product.IsAvailable;

        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);

        // SingleOrDefaultAsync gives null when nothing matches, and that null becomes the
        // not-found error. The restaurant check can only run after loading, because it needs the
        // product's RestaurantId.
        var product = await _context.Products
            .SingleOrDefaultAsync(p => p.Id == id)
            ?? throw new InvalidOperationException("Product was not found.");

        _authorization.RequireRestaurant(product.RestaurantId);

        var variants = await _context.ProductPriceVariants
            .Where(v => v.ProductId == id)
            .ToListAsync();

        // Deletion is soft: the row stays but is marked deleted and unavailable, and every price
        // variant of the product is deactivated, all in the one SaveChangesAsync call below.
        product.IsDeleted = true;
        product.IsAvailable = false;
        foreach (var variant in variants)
        {
            variant.IsActive = false;
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Hides (or shows again) a product without deleting it; only its
    /// <c>IsAvailable</c> flag changes.
    /// </summary>
    public async Task SetAvailabilityAsync(Guid id, bool isAvailable)
    {
        _authorization.RequirePermission(AppPermission.ManageProducts);

        var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == id);
        if (product is null)
        {
            throw new InvalidOperationException("Product was not found.");
        }

        _authorization.RequireRestaurant(product.RestaurantId);

        // Only making a product available needs an active restaurant; a product can be hidden
        // whether its restaurant is active or not.
        if (isAvailable)
        {
            var restaurantActive = await _context.Restaurants
                .AnyAsync(r => r.Id == product.RestaurantId && r.IsActive);

            if (!restaurantActive)
            {
                throw new InvalidOperationException(
                    "A product cannot be reactivated for an inactive restaurant.");
            }
        }

        product.IsAvailable = isAvailable;

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Throws InvalidOperationException at the first rule that fails, and may modify the product by
    /// replacing a zero take-away price with Price. The field checks run before the database
    /// lookups.
    /// </summary>
    private async Task ValidateProductAsync(Product product)
    {
        if (product is null)
        {
            throw new ArgumentNullException(nameof(product));
        }

        if (string.IsNullOrWhiteSpace(product.Name))
        {
            throw new InvalidOperationException(
                "Product name is required.");
        }

        if (product.Name.Trim().Length > 200)
        {
            throw new InvalidOperationException(
                "Product name cannot exceed 200 characters.");
        }

        // Category may be null here; CreateAsync and UpdateAsync store a null category as an empty
        // one, since the column is required.
        if (product.Category?.Trim().Length > 100)
        {
            throw new InvalidOperationException(
                "Product category cannot exceed 100 characters.");
        }

        if (product.Price <= 0)
        {
            throw new InvalidOperationException(
                "Product price must be greater than zero.");
        }

        // Zero means not set: with Price 12.50 and TakeAwayPrice 0, the take-away price becomes
        // 12.50. A negative take-away price is left for the next check to reject.
        if (product.TakeAwayPrice == 0)
        {
            product.TakeAwayPrice = product.Price;
        }

        if (product.TakeAwayPrice <= 0)
        {
            throw new InvalidOperationException(
                "Take Away price must be greater than zero.");
        }

        // Rounding to two places and comparing with the original rejects extra precision. For
        // example, 4.555 rounds to 4.56, which differs, so it fails, while 4.50 is unchanged and
        // passes.
        if (decimal.Round(product.TakeAwayPrice, 2, MidpointRounding.ToEven)
            != product.TakeAwayPrice)
        {
            throw new InvalidOperationException(
                "Take Away price cannot have more than two decimal places.");
        }

        if (decimal.Round(
                product.Price,
                2,
                MidpointRounding.ToEven)
            != product.Price)
        {
            throw new InvalidOperationException(
                "Product price cannot have more than two decimal places.");
        }

        // Rates from 0 up to, but not including, 100 are accepted, so 99.99 passes and 100 is
        // rejected.
        if (product.TaxRate < 0 || product.TaxRate >= 100)
        {
            throw new InvalidOperationException(
                "Product tax rate must be between 0 and 100.");
        }

        if (decimal.Round(
                product.TaxRate,
                2,
                MidpointRounding.ToEven)
            != product.TaxRate)
        {
            throw new InvalidOperationException(
                "Product tax rate cannot have more than two decimal places.");
        }

        if (product.RestaurantId == Guid.Empty)
        {
            throw new InvalidOperationException("Restaurant is required.");
        }

        // The restaurant must exist and be active; an inactive restaurant gets the same not-found
        // error.
        var restaurantExists = await _context.Restaurants
            .AnyAsync(
            r => r.Id == product.RestaurantId
                 && r.IsActive);

        if (!restaurantExists)
        {
            throw new InvalidOperationException("Restaurant was not found.");
        }

        // ProductNumber is optional. When set, it must be positive and unique among the
        // restaurant's other products; the product's own Id is excluded, so an update that keeps
        // its number passes.
        if (product.ProductNumber.HasValue
            && product.ProductNumber.Value <= 0)
        {
            throw new InvalidOperationException(
                "Product number must be greater than zero.");
        }

        if (product.ProductNumber.HasValue)
        {
            var productNumberExists = await _context.Products
                .AnyAsync(
                    p =>
                    p.RestaurantId == product.RestaurantId
                    && p.Id != product.Id
                    && p.ProductNumber == product.ProductNumber);

            if (productNumberExists)
            {
                throw new InvalidOperationException(
                    "A product with this number already exists.");
            }
        }

        var normalizedName = product.Name.Trim();

        // Names are compared case-insensitively against the trimmed incoming name, so "Pizza "
        // clashes with a stored "pizza" in the same restaurant, while other restaurants may reuse
        // the name.
        var duplicateName = await _context.Products
            .AnyAsync(
                p =>
                p.RestaurantId == product.RestaurantId
                && p.Id != product.Id
                && p.Name.ToLower() == normalizedName.ToLower());

        if (duplicateName)
        {
            throw new InvalidOperationException(
                "A product with this name already exists.");
        }
    }
}
