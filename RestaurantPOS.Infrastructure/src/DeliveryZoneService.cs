/*
 * Lists, creates, edits, switches on or off and deletes the delivery zones of a restaurant through
 * the EF Core context, and every public method calls the authorization service before it saves
 * anything. Reads run untracked. Every change except creation loads the tracked zone through
 * GetTrackedAsync, which checks ManageSettings and then the zone's own restaurant. Creation and
 * edits then pass name and fee through ApplyAsync, and each change ends with one SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Delivery zones and their fees, per restaurant. Reading needs access to the restaurant;
/// changes need ManageSettings too. Names are unique per restaurant, ignoring case.
/// </summary>
public sealed class DeliveryZoneService : IDeliveryZoneService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;

    public DeliveryZoneService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>The active zones, to choose from when taking a delivery.</summary>
    public async Task<List<DeliveryZone>> GetByRestaurantIdAsync(Guid restaurantId)
    {
        _authorization.RequireRestaurant(restaurantId);
        return await _context.DeliveryZones.AsNoTracking()
            .Where(z => z.RestaurantId == restaurantId && z.IsActive)
            .OrderBy(z => z.Name)
            .ToListAsync();
    }

    /// <summary>Every zone, switched off ones too, for the delivery settings.</summary>
    public async Task<List<DeliveryZone>> GetAllAsync(Guid restaurantId)
    {
        // Unlike GetByRestaurantIdAsync, this does not filter on IsActive, so zones that are
        // switched off are listed too.
        _authorization.RequireRestaurant(restaurantId);
        return await _context.DeliveryZones.AsNoTracking()
            .Where(z => z.RestaurantId == restaurantId)
            .OrderBy(z => z.Name)
            .ToListAsync();
    }

    public async Task<DeliveryZone> CreateAsync(Guid restaurantId, string name, decimal deliveryFee)
    {
        _authorization.RequirePermission(AppPermission.ManageSettings);
        _authorization.RequireRestaurant(restaurantId);
        // RestaurantId is set before ApplyAsync because the duplicate-name query filters on
        // zone.RestaurantId.
        var zone = new DeliveryZone { RestaurantId = restaurantId, IsActive = true };
        // Validation runs before Add, so a rejected name or fee leaves nothing pending in the
        // context.
        await ApplyAsync(zone, name, deliveryFee);
        _context.DeliveryZones.Add(zone);
        await _context.SaveChangesAsync();
        return zone;
    }

    public async Task UpdateAsync(Guid zoneId, string name, decimal deliveryFee)
    {
        var zone = await GetTrackedAsync(zoneId);
        await ApplyAsync(zone, name, deliveryFee);
        await _context.SaveChangesAsync();
    }

    public async Task SetActiveAsync(Guid restaurantId, Guid zoneId, bool isActive)
    {
        var zone = await GetTrackedAsync(zoneId);
        // A zone of another restaurant gets the same message as a missing one.
        if (zone.RestaurantId != restaurantId)
            throw new InvalidOperationException("Delivery zone was not found.");
        zone.IsActive = isActive;
        await _context.SaveChangesAsync();
    }

    /// <summary>Deliveries keep the zone's name, so a zone can go without losing their record.</summary>
    public async Task DeleteAsync(Guid zoneId)
    {
        _context.DeliveryZones.Remove(await GetTrackedAsync(zoneId));
        await _context.SaveChangesAsync();
    }

    private async Task<DeliveryZone> GetTrackedAsync(Guid zoneId)
    {
        // The permission check comes before the lookup, so without ManageSettings every id fails
        // the same way.
        _authorization.RequirePermission(AppPermission.ManageSettings);
        var zone = await _context.DeliveryZones.FirstOrDefaultAsync(z => z.Id == zoneId)
            ?? throw new InvalidOperationException("Delivery zone was not found.");
        // The restaurant check uses the stored zone's RestaurantId, not a value from the caller.
        _authorization.RequireRestaurant(zone.RestaurantId);
        return zone;
    }

    private async Task ApplyAsync(DeliveryZone zone, string name, decimal deliveryFee)
    {
        // A null name becomes empty, and surrounding spaces are dropped: " Centro " is stored as
        // "Centro".
        name = (name ?? "").Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("The zone name is required.");
        // A fee of zero is accepted.
        if (deliveryFee < 0)
            throw new InvalidOperationException("Delivery fee cannot be negative.");
        var lower = name.ToLower();
        // Both sides are lowered, so "Centro" and "CENTRO" collide. The z.Id != zone.Id test lets
        // a zone keep its own name on update.
        if (await _context.DeliveryZones.AnyAsync(z =>
                z.RestaurantId == zone.RestaurantId && z.Id != zone.Id && z.Name.ToLower() == lower))
            throw new InvalidOperationException("A delivery zone with this name already exists.");
        zone.Name = name;
        zone.DeliveryFee = MoneyRounding.Round(deliveryFee);
    }
}
