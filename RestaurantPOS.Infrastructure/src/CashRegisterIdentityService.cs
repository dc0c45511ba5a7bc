/*
 * Looks up, creates and auto-generates a restaurant's active cash register identity.
 * GetByRestaurantAsync returns the oldest active identity. EnsureAsync returns that identity, or
 * creates one with a generated serial number if none exists. CreateAsync registers an identity
 * from caller-supplied values after normalizing them and checking that the restaurant is active
 * and has no active identity yet.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using System.Globalization;
namespace RestaurantPOS.Infrastructure;
public sealed class CashRegisterIdentityService : ICashRegisterIdentityService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;
    public CashRegisterIdentityService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }
    public async Task<CashRegisterIdentity?> GetByRestaurantAsync(Guid restaurantId)
    {
        ValidateRestaurantId(restaurantId);
        _authorization.RequireRestaurant(restaurantId);
        // Ordering by creation time keeps the result stable when more than one active identity
        // exists: the oldest one wins.
        return await _context.CashRegisterIdentities
            .AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.IsActive)
            .OrderBy(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync();
    }
    public async Task<CashRegisterIdentity> EnsureAsync(Guid restaurantId)
    {
        // Reuses the lookup, so the empty-id and restaurant-access checks apply here as well.
        var existing = await GetByRestaurantAsync(restaurantId);
        if (existing is not null)
            return existing;
        var exists = await _context.Restaurants.AnyAsync(x => x.Id == restaurantId && x.IsActive);
        if (!exists)
            throw new InvalidOperationException("Restaurant was not found.");
        var identity = new CashRegisterIdentity
        {
            RestaurantId = restaurantId,
            SerialNumber = $"MELDEVIK-{DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}-{Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()}",
            SoftwareBrand = "Meldevik.18.21",
            SoftwareVersion = "1.0.0",
            IsActive = true,
            CreatedAtUtc = DateTime.UtcNow
        };
        await _context.CashRegisterIdentities.AddAsync(identity);
        await _context.SaveChangesAsync();
        return identity;
    }
    public async Task<CashRegisterIdentity> CreateAsync(Guid restaurantId, string serialNumber, string softwareBrand, string softwareVersion)
    {
        _authorization.RequirePermission(AppPermission.CashClosingCreate);
        ValidateRestaurantId(restaurantId);
        _authorization.RequireRestaurant(restaurantId);
        serialNumber = NormalizeRequired(serialNumber, "Cash register serial number", 70);
        // Checked on the trimmed value, which NormalizeRequired has already limited to 70
        // characters.
        if (serialNumber.Contains('/') || serialNumber.Contains('_'))
            throw new InvalidOperationException("Cash register serial number cannot contain '/' or '_'.");
        softwareBrand = NormalizeRequired(softwareBrand, "Software brand", 200);
        softwareVersion = NormalizeRequired(softwareVersion, "Software version", 100);
        var restaurantExists = await _context.Restaurants.AnyAsync(x => x.Id == restaurantId && x.IsActive);
        if (!restaurantExists)
            throw new InvalidOperationException("Restaurant was not found.");
        // Only one active identity is allowed per restaurant, so a new one can be created only
        // when none is active.
        var hasActive = await _context.CashRegisterIdentities.AnyAsync(x => x.RestaurantId == restaurantId && x.IsActive);
        if (hasActive)
            throw new InvalidOperationException("An active cash register identity already exists for this restaurant.");
        // Serial uniqueness is checked within this restaurant, across both active and inactive
        // identities.
        var duplicate = await _context.CashRegisterIdentities.AnyAsync(x => x.RestaurantId == restaurantId && x.SerialNumber == serialNumber);
        if (duplicate)
            throw new InvalidOperationException("The cash register serial number already exists.");

        var identity = new CashRegisterIdentity
        {
            RestaurantId = restaurantId,
            SerialNumber = serialNumber,
            SoftwareBrand = softwareBrand,
            SoftwareVersion = softwareVersion,
            IsActive = true,
            CreatedAtUtc = DateTime.UtcNow
        };
        await _context.CashRegisterIdentities.AddAsync(identity);
        await _context.SaveChangesAsync();
        return identity;
    }
    private static void ValidateRestaurantId(Guid restaurantId)
    {
        if (restaurantId == Guid.Empty)
            throw new ArgumentException("Restaurant is required.", nameof(restaurantId));
    }
    private static string NormalizeRequired(string value, string fieldName, int maxLength)
    {
        // Null, empty and whitespace-only values are rejected. The length limit applies to the
        // trimmed value, so "  AB  " with a limit of 2 passes as "AB".
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"{fieldName} is required.");
        var normalized = value.Trim();
        if (normalized.Length > maxLength)
            throw new InvalidOperationException($"{fieldName} cannot exceed {maxLength} characters.");
        return normalized;
    }
}
