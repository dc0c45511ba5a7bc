/*
 * Previews and applies bulk price changes to a restaurant's products and their active price
 * variants. Both entry points check the ManageRestaurants permission and restaurant access, then
 * LoadAsync validates the request and loads products (optionally filtered by category), their
 * active variants and the category names, and Rows turns these into change rows. Preview reads
 * untracked entities and just returns the rows. Apply writes each row into the matching product or
 * variant column through Set, copies the first variant's prices back onto each product, then saves
 * once. Add computes one destination's new price by percent, amount or fixed value, rounds and
 * clamps it, and records a row only when the value changes.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>EF based <see cref="IPriceChangeService"/>.</summary>
public sealed partial class PriceChangeService : IPriceChangeService
{
    /// <summary>Upper bound for any generated price.</summary>
    private static readonly decimal MaxPrice = 100000000m;

    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public PriceChangeService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PriceChangeRow>> PreviewAsync(Guid restaurantId, PriceChangeRequest request)
    {
        // Both checks run before LoadAsync, so validation and queries happen only for callers who
        // pass them.
        _authorization.RequirePermission(AppPermission.ManageRestaurants);
        _authorization.RequireRestaurant(restaurantId);

        // With tracking off the entities are not attached, so a later SaveChangesAsync on the same
        // context cannot persist anything read here.
        var (products, variants, categories) = await LoadAsync(restaurantId, request, tracking: false);
        return Rows(products, variants, categories, request);
    }

    /// <inheritdoc />
    public async Task<int> ApplyAsync(Guid restaurantId, PriceChangeRequest request)
    {
        _authorization.RequirePermission(AppPermission.ManageRestaurants);
        _authorization.RequireRestaurant(restaurantId);

        // Tracked loading is required because the setters below only edit the loaded entities, and
        // SaveChangesAsync picks those edits up.
        var (products, variants, categories) = await LoadAsync(restaurantId, request, tracking: true);
        var rows = Rows(products, variants, categories, request);
        if (rows.Count == 0)
        {
            // Nothing changed, so no save is issued.
            return 0;
        }

        foreach (PriceChangeRow row in rows)
        {
            // A row with a VariantId targets that variant; a row without one targets the product's
            // own price columns.
            if (row.VariantId is Guid variantId)
            {
                // Single throws if no loaded variant has this id, or if more than one does.
                ProductPriceVariant variant = variants.Single(v => v.Id == variantId);
                Set(row.Target, row.NewPrice, p => variant.RestaurantPrice = p,
                    p => variant.TakeAwayPrice = p, p => variant.DeliveryPrice = p);
                continue;
            }

            Product product = products.Single(p => p.Id == row.ProductId);
            Set(row.Target, row.NewPrice, p => product.Price = p, p => product.TakeAwayPrice = p, p => product.DeliveryPrice = p);
        }

        // Keep each product's headline price in sync with its first active variant, so the
        // menu, lookups and reports do not drift away from what a cashier is charged.
        foreach (Product product in products)
        {
            // The first variant is chosen by SortOrder, then Label, not by price; a product with
            // no active variant keeps the prices written in the loop above.
            ProductPriceVariant? cheapest = variants
                .Where(v => v.ProductId == product.Id)
                .OrderBy(v => v.SortOrder).ThenBy(v => v.Label)
                .FirstOrDefault();
            if (cheapest is not null)
            {
                product.Price = cheapest.RestaurantPrice;
                product.TakeAwayPrice = cheapest.TakeAwayPrice;
                product.DeliveryPrice = cheapest.DeliveryPrice;
            }
        }

        // One save commits both the row writes and the product resync together.
        await _context.SaveChangesAsync();
        // The count is of rows, and each row is one destination, so a product changed in three
        // columns counts three.
        return rows.Count;
    }

    /// <summary>Writes a new price into the chosen destination column.</summary>
    private static void Set(PriceTargets target, decimal price,
        Action<decimal> restaurant, Action<decimal> takeAway, Action<decimal> delivery)
    {
        // Comparison uses ==, so the target must be exactly one flag; a combined value matches no
        // branch and writes nothing.
        if (target == PriceTargets.Restaurant)
        {
            restaurant(price);
        }

        if (target == PriceTargets.TakeAway)
        {
            takeAway(price);
        }

        if (target == PriceTargets.Delivery)
        {
            delivery(price);
        }
    }

    /// <summary>Loads the products and variants a request can touch.</summary>
    private async Task<(List<Product> Products, List<ProductPriceVariant> Variants, Dictionary<Guid, string> Categories)> LoadAsync(
        Guid restaurantId, PriceChangeRequest request, bool tracking)
    {
        // Validation runs first, so a bad request throws before any query.
        Validate(request);

        IQueryable<Product> products = _context.Products.Where(p => p.RestaurantId == restaurantId && !p.IsDeleted);
        // A null or empty CategoryIds means every category; when filtering, products without a
        // CategoryId are left out.
        if (request.CategoryIds is { Count: > 0 } ids)
        {
            products = products.Where(p => p.CategoryId != null && ids.Contains(p.CategoryId.Value));
        }

        if (!tracking)
        {
            products = products.AsNoTracking();
        }

        // Product ids are materialized so the variant query can use them in a Contains filter.
        List<Product> loaded = await products.ToListAsync();
        var productIds = loaded.Select(p => p.Id).ToList();

        // Inactive variants are neither repriced nor considered for the headline sync in
        // ApplyAsync.
        IQueryable<ProductPriceVariant> variants = _context.ProductPriceVariants
            .Where(v => productIds.Contains(v.ProductId) && v.IsActive);
        List<ProductPriceVariant> loadedVariants = tracking
            ? await variants.ToListAsync()
            : await variants.AsNoTracking().ToListAsync();

        // Category names for the preview.
        Dictionary<Guid, string> categories = await _context.ProductCategories
            .AsNoTracking()
            .Where(c => c.RestaurantId == restaurantId)
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        return (loaded, loadedVariants, categories);
    }

    /// <summary>Rejects requests that would write nonsense into the price list.</summary>
    private static void Validate(PriceChangeRequest request)
    {
        // Targets is treated as flags; at least one of the three price bits must be set, and any
        // other bits are ignored.
        if ((request.Targets & (PriceTargets.Restaurant | PriceTargets.TakeAway | PriceTargets.Delivery)) == 0)
        {
            throw new InvalidOperationException("Choose at least one price (restaurant, pick-up or delivery).");
        }

        // Rejects numeric values cast into PriceChangeMode that name no member.
        if (!Enum.IsDefined<PriceChangeMode>(request.Mode))
        {
            throw new InvalidOperationException("Unknown kind of change.");
        }

        // Zero means round to cents; a positive step rounds to multiples of it, up to 1000.
        if (request.RoundTo is < 0 or > 1000)
        {
            throw new InvalidOperationException("The rounding step is not valid.");
        }

        // The lower bound is exclusive because -100 gives a factor of 0, wiping the price.
        if (request.Mode == PriceChangeMode.Percent && request.Value is <= -100 or > 1000)
        {
            throw new InvalidOperationException("The percentage must be between -99 and 1000.");
        }

        if (request.Mode == PriceChangeMode.Amount && Math.Abs(request.Value) > MaxPrice)
        {
            throw new InvalidOperationException("The amount is not valid.");
        }

        // SetTo may be zero, which sets the price to nothing; negative prices are refused.
        if (request.Mode == PriceChangeMode.SetTo && (request.Value < 0 || request.Value > MaxPrice))
        {
            throw new InvalidOperationException("The amount is not valid.");
        }

        // A zero Percent or Amount would change nothing, so only SetTo may carry zero.
        if (request.Value == 0 && request.Mode != PriceChangeMode.SetTo)
        {
            throw new InvalidOperationException("Enter a change other than zero.");
        }
    }

    /// <summary>Computes the new value of one destination from the request.</summary>
    private static void Add(
        List<PriceChangeRow> rows, Guid productId, Guid? variantId, string name, string label, string category,
        PriceTargets target, decimal old, PriceChangeRequest request)
    {
        // A destination without a price is only changed by SetTo.
        if (old == 0m && request.Mode != PriceChangeMode.SetTo)
        {
            // Such a destination produces no row at all.
            return;
        }

        // Example: old 12.40 with Percent 10 gives 13.64.
        decimal next = request.Mode switch
        {
            PriceChangeMode.Percent => old * (1m + request.Value / 100m),
            PriceChangeMode.Amount => old + request.Value,
            _ => request.Value
        };

        // Example: next 13.64 with RoundTo 0.5 gives 13.64 / 0.5 = 27.28, rounded to 27, times 0.5
        // = 13.50; with RoundTo 0 it stays 13.64.
        decimal rounded = request.RoundTo > 0m
            ? Math.Round(next / request.RoundTo, MidpointRounding.AwayFromZero) * request.RoundTo
            : Math.Round(next, 2, MidpointRounding.AwayFromZero);

        // Rounding to two decimals again trims steps with more decimals, and the clamp turns
        // results like 12.40 with Amount -20 (giving -7.60) into 0.
        decimal clamped = Math.Clamp(Math.Round(rounded, 2), 0m, MaxPrice);
        // Unchanged prices produce no row, so ApplyAsync only counts and writes real changes.
        if (clamped != old)
        {
            rows.Add(new PriceChangeRow(productId, variantId, name, label, category, target, old, clamped));
        }
    }

    /// <summary>
    /// Any target other than Restaurant or TakeAway reads the delivery price.
    /// </summary>
    private static decimal Price(Product p, PriceTargets t) => t switch
    {
        PriceTargets.Restaurant => p.Price,
        PriceTargets.TakeAway => p.TakeAwayPrice,
        _ => p.DeliveryPrice
    };

    private static decimal Price(ProductPriceVariant v, PriceTargets t) => t switch
    {
        PriceTargets.Restaurant => v.RestaurantPrice,
        PriceTargets.TakeAway => v.TakeAwayPrice,
        _ => v.DeliveryPrice
    };
}
