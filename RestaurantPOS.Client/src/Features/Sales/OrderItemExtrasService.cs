/*
 * Toggles an extra on an order line and edits a line's note, saving each change through the shared
 * RestaurantDbContext. ToggleExtraAsync adds the extra when it is absent and removes it when
 * present, then reloads the line's extras so the returned item matches the saved state.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

public sealed class OrderItemExtrasService
{
    private readonly RestaurantDbContext _context;
    public OrderItemExtrasService(RestaurantDbContext context) { _context = context; }

    /// <summary>
    /// Returns null, saving nothing, when either the line or the extra does not exist.
    /// </summary>
    public async Task<OrderItem?> ToggleExtraAsync(int orderItemId, int extraId, CancellationToken cancellationToken = default)
    {
        var item = await _context.OrderItems
            .Include(i => i.Extras)
            .ThenInclude(e => e.Extra)
            .FirstOrDefaultAsync(i => i.Id == orderItemId, cancellationToken);
        if (item is null) return null;

        var existing = item.Extras?.FirstOrDefault(e => e.ExtraId == extraId);
        if (existing is null)
        {
            var db = await _context.Extras.AsNoTracking().FirstOrDefaultAsync(e => e.Id == extraId, cancellationToken);
            if (db is null) return null;
            // Quantity starts at 1 and the unit price is taken from the catalog at toggle time.
            var rel = new OrderItemExtra { OrderItemId = item.Id, ExtraId = db.Id, ExtraGroupId = db.ExtraGroupId, Quantity = 1, UnitPrice = db.Price };
            item.Extras ??= new List<OrderItemExtra>();
            item.Extras.Add(rel);
            _context.OrderItemExtras.Add(rel);
        }
        else _context.OrderItemExtras.Remove(existing);

        await _context.SaveChangesAsync(cancellationToken);
        // Reloading with Extra included fills the navigation on a newly added relation before the
        // item is returned.
        await _context.Entry(item).Collection(i => i.Extras!).Query().Include(e => e.Extra).LoadAsync(cancellationToken);
        return item;
    }

    /// <summary>
    /// A null note is stored as null; returns false when the line does not exist.
    /// </summary>
    public async Task<bool> UpdateNoteAsync(int orderItemId, string? note, CancellationToken cancellationToken = default)
    {
        var item = await _context.OrderItems.FirstOrDefaultAsync(i => i.Id == orderItemId, cancellationToken);
        if (item is null) return false;
        item.Notes = note;
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
