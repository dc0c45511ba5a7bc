/*
 * Stores and changes the restaurant's settings through the EF Core context. Reads return untracked
 * entities, and creation is refused once any restaurant row exists. Update, delete and the
 * preparation-time setter first load the tracked entity and run their guards, then finish with a
 * single SaveChangesAsync. An update checks permission, validates the input, refuses deactivation
 * or a currency switch while work is pending, copies normalized fields, and can then zero tax
 * rates or rescale every price by a factor.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public class RestaurantService : IRestaurantService
{
    private readonly AppDbContext _context;
    /// <summary>
    /// Permission checks run only in update, delete and the preparation-time setter; reads and
    /// creation do not consult it.
    /// </summary>
    private readonly IAuthorizationService _authorization;
    public RestaurantService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// Inactive restaurants are returned too, and null comes back for an unknown id; the entity is
    /// untracked, so edits to it are not saved by this context.
    /// </summary>
    public async Task<Restaurant?> GetByIdAsync(Guid id)
    {
        return await _context.Restaurants
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == id);
    }

    /// <summary>
    /// Only active rows are returned, sorted by name; the list is materialized before returning.
    /// </summary>
    public async Task<IEnumerable<Restaurant>> GetAllAsync()
    {
        return await _context.Restaurants
            .AsNoTracking()
            .Where(r => r.IsActive)
            .OrderBy(r => r.Name)
            .ToListAsync();
    }

    public async Task CreateAsync(Restaurant restaurant)
    {
        ValidateRestaurant(restaurant);

        // The check runs before the insert, so a second call with valid data fails here and the
        // existing row is never touched.
        if (await _context.Restaurants.AnyAsync())
            throw new InvalidOperationException("A restaurant has already been configured for this installation.");

        // Trim leaves an all-blank address or phone as an empty string, whereas NormalizeOptional
        // turns blank SMTP fields into null.
        restaurant.Name = restaurant.Name.Trim();
        restaurant.Address = restaurant.Address?.Trim();
        restaurant.Phone = restaurant.Phone?.Trim();
        restaurant.EmailFromAddress = NormalizeOptional(restaurant.EmailFromAddress);
        restaurant.SmtpHost = NormalizeOptional(restaurant.SmtpHost);
        restaurant.SmtpUsername = NormalizeOptional(restaurant.SmtpUsername);
        restaurant.CountryCode = restaurant.CountryCode.Trim().ToUpperInvariant();
        restaurant.CurrencyCode = restaurant.CurrencyCode.Trim().ToUpperInvariant();

        await _context.Restaurants.AddAsync(restaurant);
        await _context.SaveChangesAsync();
    }

    public async Task UpdateAsync(Restaurant restaurant, decimal? amountFactor = null)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        ValidateRestaurant(restaurant);
        var existingRestaurant = await _context.Restaurants.FirstOrDefaultAsync(r => r.Id == restaurant.Id);
        if (existingRestaurant == null)
            throw new InvalidOperationException("Restaurant was not found.");

        // The open-order check runs only on the active-to-inactive transition; reactivating, or
        // saving an already inactive restaurant, skips it.
        if (existingRestaurant.IsActive && !restaurant.IsActive)
            await EnsureRestaurantHasNoOpenOrdersAsync(existingRestaurant.Id);

        var normalizedCurrency = restaurant.CurrencyCode.Trim().ToUpperInvariant();
        // Stored "eur" against input " EUR " counts as unchanged, because the input is trimmed and
        // upper-cased and the comparison ignores case.
        var currencyChanged = !string.Equals(
            existingRestaurant.CurrencyCode, normalizedCurrency, StringComparison.OrdinalIgnoreCase);

        // La valuta si può cambiare solo se non esistono ordini aperti,
        // consegne attive né pagamenti successivi all'ultima chiusura di cassa.
        if (currencyChanged)
        {
            var openOrders = await _context.Orders.CountAsync(o =>
                o.RestaurantId == existingRestaurant.Id && o.Status == OrderStatus.Open);
            var activeDeliveries = await _context.DeliveryOrders.CountAsync(d =>
                d.RestaurantId == existingRestaurant.Id
                && d.Status != DeliveryStatus.Delivered
                && d.Status != DeliveryStatus.Cancelled);

            if (openOrders > 0 || activeDeliveries > 0)
            {
                // The message is a short code, and the counts travel in the exception's Data
                // dictionary, e.g. OpenOrders = 2, ActiveDeliveries = 0.
                throw new InvalidOperationException("CurrencyChange_OpenOrders")
                {
                    Data =
                    {
                        ["OpenOrders"] = openOrders,
                        ["ActiveDeliveries"] = activeDeliveries,
                    },
                };
            }

            // This is null when the restaurant has no closings at all; in that case every payment
            // it has ever taken counts below as unclosed.
            var lastClosing = await _context.CashClosings
                .Where(c => c.RestaurantId == existingRestaurant.Id)
                .OrderByDescending(c => c.PeriodEndUtc)
                .Select(c => (DateTime?)c.PeriodEndUtc)
                .FirstOrDefaultAsync();
            // Payments carry no restaurant id here, so they are scoped through the join to this
            // restaurant's orders; with a last closing ending at 18:00, a payment at 18:00 or
            // later counts.
            var unclosedPayments = await _context.Payments
                .Join(_context.Orders, p => p.OrderId, o => o.Id, (p, o) => new { p, o })
                .Where(x => x.o.RestaurantId == existingRestaurant.Id)
                .Select(x => x.p)
                .CountAsync(p => !lastClosing.HasValue || p.PaidAt >= lastClosing.Value);

            if (unclosedPayments > 0)
            {
                throw new InvalidOperationException("CurrencyChange_CloseRegister")
                {
                    Data = { ["UnclosedPayments"] = unclosedPayments },
                };
            }
        }

        // The old country must be captured here because the country code is overwritten a few
        // lines later, and the VAT check below needs both values.
        var originalCountryCode = existingRestaurant.CountryCode;
        existingRestaurant.Name = restaurant.Name.Trim();
        existingRestaurant.Address = restaurant.Address?.Trim();
        existingRestaurant.Phone = restaurant.Phone?.Trim();
        existingRestaurant.LogoPath = restaurant.LogoPath;
        // Same blank-to-null rule as NormalizeOptional, written inline.
        existingRestaurant.TaxNumber = string.IsNullOrWhiteSpace(restaurant.TaxNumber)
            ? null : restaurant.TaxNumber.Trim();
        existingRestaurant.VatId = string.IsNullOrWhiteSpace(restaurant.VatId)
            ? null : restaurant.VatId.Trim();
        existingRestaurant.EmailFromAddress = NormalizeOptional(restaurant.EmailFromAddress);
        existingRestaurant.SmtpHost = NormalizeOptional(restaurant.SmtpHost);
        existingRestaurant.SmtpPort = restaurant.SmtpPort;
        existingRestaurant.SmtpUsername = NormalizeOptional(restaurant.SmtpUsername);
        existingRestaurant.SmtpUseSsl = restaurant.SmtpUseSsl;
        existingRestaurant.CountryCode = restaurant.CountryCode.Trim().ToUpperInvariant();
        existingRestaurant.CurrencyCode = normalizedCurrency;
        existingRestaurant.ReceiptPaperSize = restaurant.ReceiptPaperSize;
        existingRestaurant.DeliveryCalculationMode = restaurant.DeliveryCalculationMode;
        existingRestaurant.IsActive = restaurant.IsActive;

        // Le aliquote si azzerano soltanto quando si passa da un paese in cui
        // si applica l'IVA a uno in cui non si applica.
        if (CurrencyInfo.VatApplies(originalCountryCode) && !CurrencyInfo.VatApplies(existingRestaurant.CountryCode))
        {
            // IgnoreQueryFilters makes products hidden by global filters lose their rate too; rows
            // already at zero are not loaded.
            var products = await _context.Products
                .IgnoreQueryFilters()
                .Where(p => p.RestaurantId == existingRestaurant.Id && p.TaxRate != 0)
                .ToListAsync();
            foreach (var product in products) product.TaxRate = 0m;
        }

        // Con un fattore di conversione prezzi, varianti e tariffe di consegna
        // vengono riscalati e arrotondati ai decimali della nuova valuta.
        if (currencyChanged && amountFactor is { } factor)
        {
            // Adjust uses this count of decimals; e.g. with 2 decimals and factor 1.95583, a price
            // of 10.00 becomes 19.5583 and rounds to 19.56, and a midpoint such as 2.345 rounds to
            // 2.35.
            var decimals = CurrencyInfo.Decimals(normalizedCurrency);
            decimal Adjust(decimal value) =>
                decimal.Round(value * factor, decimals, MidpointRounding.AwayFromZero);

            var products = await _context.Products
                .IgnoreQueryFilters()
                .Where(p => p.RestaurantId == existingRestaurant.Id)
                .ToListAsync();
            foreach (var product in products)
            {
                product.Price = Adjust(product.Price);
                product.TakeAwayPrice = Adjust(product.TakeAwayPrice);
                product.DeliveryPrice = Adjust(product.DeliveryPrice);
            }

            // Variants are found through the ids of this restaurant's products, filtered ones
            // included, since the variant query has no restaurant condition of its own.
            var productIds = products.Select(p => p.Id).ToList();

            var variants = await _context.ProductPriceVariants
                .IgnoreQueryFilters()
                .Where(v => productIds.Contains(v.ProductId))
                .ToListAsync();
            foreach (var variant in variants)
            {
                variant.RestaurantPrice = Adjust(variant.RestaurantPrice);
                variant.TakeAwayPrice = Adjust(variant.TakeAwayPrice);
                variant.DeliveryPrice = Adjust(variant.DeliveryPrice);
            }

            var zones = await _context.DeliveryZones
                .IgnoreQueryFilters()
                .Where(z => z.RestaurantId == existingRestaurant.Id)
                .ToListAsync();
            foreach (var zone in zones) zone.DeliveryFee = Adjust(zone.DeliveryFee);
        }

        // One save commits the copied fields, any tax zeroing and any rescaling together; a guard
        // that throws earlier leaves the stored data untouched.
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Deactivates rather than removing the row, under the same open-order guard an update uses for
    /// deactivation.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        var restaurant = await _context.Restaurants.FirstOrDefaultAsync(r => r.Id == id);
        if (restaurant == null)
            throw new InvalidOperationException("Restaurant was not found.");

        await EnsureRestaurantHasNoOpenOrdersAsync(restaurant.Id);

        restaurant.IsActive = false;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Only orders in Open status block; closed or cancelled orders do not.
    /// </summary>
    private async Task EnsureRestaurantHasNoOpenOrdersAsync(Guid restaurantId)
    {
        var hasOpenOrders = await _context.Orders.AnyAsync(o =>
            o.RestaurantId == restaurantId && o.Status == OrderStatus.Open);

        if (hasOpenOrders)
            throw new InvalidOperationException("The restaurant cannot be deactivated while it has open orders.");
    }

    /// <summary>
    /// Lengths are measured after trimming, so surrounding spaces do not count; a null address or
    /// phone gives a null length, which passes the comparison.
    /// </summary>
    private static void ValidateRestaurant(Restaurant restaurant)
    {
        if (restaurant == null)
            throw new ArgumentNullException(nameof(restaurant));

        if (string.IsNullOrWhiteSpace(restaurant.Name))
            throw new InvalidOperationException("Restaurant name is required.");

        if (restaurant.Name.Trim().Length > 200)
            throw new InvalidOperationException("Restaurant name cannot exceed 200 characters.");

        if (restaurant.Address?.Trim().Length > 500)
            throw new InvalidOperationException("Restaurant address cannot exceed 500 characters.");

        if (restaurant.Phone?.Trim().Length > 50)
            throw new InvalidOperationException("Restaurant phone cannot exceed 50 characters.");

        // Only the trimmed length is checked; " it " passes, and upper-casing happens later in
        // create and update.
        if (string.IsNullOrWhiteSpace(restaurant.CountryCode) || restaurant.CountryCode.Trim().Length != 2)
            throw new InvalidOperationException("Country code must contain exactly 2 characters.");

        if (string.IsNullOrWhiteSpace(restaurant.CurrencyCode) || restaurant.CurrencyCode.Trim().Length != 3)
            throw new InvalidOperationException("Currency code must contain exactly 3 characters.");

        // Setting any one of these four fields makes the whole SMTP block required; SmtpUseSsl
        // alone does not.
        var smtpRequired = !string.IsNullOrWhiteSpace(restaurant.EmailFromAddress)
            || !string.IsNullOrWhiteSpace(restaurant.SmtpHost)
            || restaurant.SmtpPort is not null
            || !string.IsNullOrWhiteSpace(restaurant.SmtpUsername);
        if (smtpRequired)
        {
            if (string.IsNullOrWhiteSpace(restaurant.EmailFromAddress))
                throw new InvalidOperationException("SMTP from email address is required.");
            if (restaurant.EmailFromAddress.Trim().Length > 320)
                throw new InvalidOperationException("SMTP from email address cannot exceed 320 characters.");
            if (string.IsNullOrWhiteSpace(restaurant.SmtpHost))
                throw new InvalidOperationException("SMTP host is required.");
            if (restaurant.SmtpHost.Trim().Length > 255)
                throw new InvalidOperationException("SMTP host cannot exceed 255 characters.");
            // Port 0 or 70000 fails, and so does a missing port once any other SMTP field is set.
            if (restaurant.SmtpPort is null || restaurant.SmtpPort < 1 || restaurant.SmtpPort > 65535)
                throw new InvalidOperationException("SMTP port must be between 1 and 65535.");
            if (restaurant.SmtpUsername?.Trim().Length > 320)
                throw new InvalidOperationException("SMTP username cannot exceed 320 characters.");
        }

        // This rejects enum values cast from integers outside the defined members.
        if (!Enum.IsDefined(restaurant.ReceiptPaperSize))
            throw new InvalidOperationException("Receipt paper size is invalid.");
    }

    /// <summary>
    /// Turns whitespace-only input into null so that empty settings are never stored as blanks.
    /// </summary>
    /// <summary>Minutes until take-away food is ready, as set at the till (5 to 120).</summary>
    public async Task SetPrepMinutesAsync(Guid restaurantId, int minutes)
    {
        // Unlike the settings methods, this needs only OperateOrders, plus access to this specific
        // restaurant; the range is inclusive, so 5 and 120 are accepted and 4 is not.
        _authorization.RequirePermission(AppPermission.OperateOrders);
        _authorization.RequireRestaurant(restaurantId);
        if (minutes is < 5 or > 120)
            throw new InvalidOperationException("The preparation time must be between 5 and 120 minutes.");
        var restaurant = await _context.Restaurants.FirstOrDefaultAsync(r => r.Id == restaurantId)
            ?? throw new InvalidOperationException("Restaurant not found.");
        restaurant.PrepMinutes = minutes;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Non-blank values are kept trimmed, e.g. " smtp.host " becomes "smtp.host".
    /// </summary>
    private static string? NormalizeOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
