/*
 * Registers a restaurant's cash register identity and returns its active one. CreateAsync checks
 * permission and restaurant access and trims the three text fields. It then refuses if the
 * restaurant is missing or inactive, already has an active identity, or has already used the
 * serial number. Only after those checks does it save a new identity marked active.
 * GetByRestaurantAsync returns the earliest-created active identity, or null when there is none.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Registers and reads the cash register identity of a restaurant. A
/// restaurant has at most one active identity, and serial numbers are unique
/// per restaurant.
/// </summary>
public sealed class CashRegisterIdentityService : ICashRegisterIdentityService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public CashRegisterIdentityService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <inheritdoc />
    public async Task<CashRegisterIdentity?> GetByRestaurantAsync(Guid restaurantId)
    {
        // Ordering by CreatedAtUtc means the earliest-created active identity is returned if more
        // than one is active.
        ValidateRestaurantId(restaurantId);
        _authorization.RequireRestaurant(restaurantId);

        return await _context.CashRegisterIdentities.AsNoTracking()
            .Where(x => x.RestaurantId == restaurantId && x.IsActive)
            .OrderBy(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync();
    }

    /// <inheritdoc />
    public async Task<CashRegisterIdentity> CreateAsync(
        Guid restaurantId, string serialNumber, string softwareBrand, string softwareVersion)
    {
        _authorization.RequirePermission(AppPermission.CloseCashRegister);
        ValidateRestaurantId(restaurantId);
        _authorization.RequireRestaurant(restaurantId);

        // The serial is trimmed first, so the 70-character limit and the '/' and '_' check both
        // apply to the trimmed value.
        serialNumber = NormalizeRequired(serialNumber, "Cash register serial number", 70);

        if (serialNumber.Contains('/') || serialNumber.Contains('_'))
            throw new InvalidOperationException(
                "Cash register serial number cannot contain '/' or '_'.");

        softwareBrand = NormalizeRequired(softwareBrand, "Software brand", 200);
        softwareVersion = NormalizeRequired(softwareVersion, "Software version", 100);

        var restaurantExists = await _context.Restaurants
            .AnyAsync(x => x.Id == restaurantId && x.IsActive);

        if (!restaurantExists)
            throw new InvalidOperationException("Restaurant was not found.");

        // This check runs before the serial check, so a second registration fails on the
        // active-identity rule even when its serial is new.
        var hasActiveIdentity = await _context.CashRegisterIdentities
            .AnyAsync(x => x.RestaurantId == restaurantId && x.IsActive);

        if (hasActiveIdentity)
            throw new InvalidOperationException(
                "An active cash register identity already exists for this restaurant.");

        // The serial is compared against all of the restaurant's identities, inactive ones
        // included, so a deactivated register's serial cannot be registered again.
        var duplicateSerial = await _context.CashRegisterIdentities
            .AnyAsync(x => x.RestaurantId == restaurantId && x.SerialNumber == serialNumber);

        if (duplicateSerial)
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

    /// <summary>
    /// Null or whitespace-only input throws InvalidOperationException. The length limit is checked
    /// after trimming, so "  ABC  " becomes "ABC" with length 3.
    /// </summary>
    private static string NormalizeRequired(string? value, string fieldName, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException($"{fieldName} is required.");

        var normalized = value.Trim();

        if (normalized.Length > maxLength)
            throw new InvalidOperationException(
                $"{fieldName} cannot exceed {maxLength} characters.");

        return normalized;
    }
}
