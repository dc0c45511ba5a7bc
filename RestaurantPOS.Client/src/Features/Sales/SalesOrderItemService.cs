/*
 * Adds, merges, requantifies, cancels and reconfigures order lines through the injected EF Core
 * context, and keeps the caller's in-memory Order in step where it returns items. A line's extras
 * are stored as totals for the whole line. Their quantities are scaled whenever the line quantity
 * changes. Adding or editing first looks for a pending line with the same product, normalized note
 * and extras, and merges into it instead of keeping a separate row. Changes are saved before each
 * successful result is returned.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

public sealed class SalesOrderItemService
{
    private readonly RestaurantDbContext _context;

    public SalesOrderItemService(RestaurantDbContext context)
    {
        _context = context;
    }

    public async Task<OrderItemMutationResult> AddOrMergeConfiguredItemAsync(
        Order currentOrder,
        Product product,
        IReadOnlyCollection<(int ExtraId, int Quantity)> selectedExtras,
        string? note,
        IReadOnlyDictionary<int, Extra> extraLookup,
        int? originTableId = null,
        CancellationToken cancellationToken = default)
    {
        var normalizedNote = NormalizeNote(note);
        // Candidate lines must be pending and unsent and come from the same origin table. Each
        // selected per-unit extra quantity is multiplied by that line's quantity so it can be
        // compared with stored totals: one cheese against a line of 3 must match a stored 3.
        var existingItem = currentOrder.OrderItems.FirstOrDefault(oi =>
            oi.Status == ItemStatus.Pending &&
            oi.SendState == SendState.Pending &&
            oi.OriginTableId == originTableId &&
            HasSameConfiguration(oi, product.Id, normalizedNote,
                selectedExtras.Select(e => (e.ExtraId, e.Quantity * oi.Quantity)).ToList()));

        if (existingItem is not null)
        {
            // The match came from the in-memory order, so the row is reloaded with its extras and
            // their Extra data before it is changed. A row no longer in the database yields a
            // failed result.
            var dbItem = await _context.OrderItems
                .Include(oi => oi.Extras)
                .ThenInclude(e => e.Extra)
                .FirstOrDefaultAsync(oi => oi.Id == existingItem.Id, cancellationToken);

            if (dbItem is null)
            {
                return new OrderItemMutationResult(false, null, false);
            }

            // Scaling from the old to the new quantity keeps extras per unit, so a line of 2 with
            // 2 extras becomes 3 with 3.
            dbItem.Quantity += 1;
            ScaleExtrasForQuantityChange(dbItem, dbItem.Quantity - 1, dbItem.Quantity);
            await _context.SaveChangesAsync(cancellationToken);

            // Copies the saved quantity and extras back onto the caller's instance. Within this
            // method the third result value is true only on this merge path.
            existingItem.Quantity = dbItem.Quantity;
            if (dbItem.Extras is not null)
            {
                existingItem.Extras = dbItem.Extras.ToList();
            }

            return new OrderItemMutationResult(true, existingItem, true);
        }

        var newItem = new OrderItem
        {
            OrderId = currentOrder.Id,
            OriginTableId = originTableId,
            ProductId = product.Id,
            Quantity = 1,
            UnitPrice = product.Price,
            Notes = normalizedNote,
            Status = ItemStatus.Pending
        };

        _context.OrderItems.Add(newItem);
        // Saving here assigns the new line's Id, which the extra rows below need as their foreign
        // key.
        await _context.SaveChangesAsync(cancellationToken);

        // Zero quantities and ids missing from extraLookup are dropped. Because the new line has
        // quantity 1, stored extra totals equal the per-unit selection. Group and price are copied
        // from the lookup now.
        var extrasToInsert = selectedExtras
            .Where(e => e.Quantity > 0 && extraLookup.ContainsKey(e.ExtraId))
            .Select(e => new OrderItemExtra
            {
                OrderItemId = newItem.Id,
                ExtraId = e.ExtraId,
                ExtraGroupId = extraLookup[e.ExtraId].ExtraGroupId,
                Quantity = e.Quantity,
                UnitPrice = extraLookup[e.ExtraId].Price
            })
            .ToList();

        if (extrasToInsert.Count > 0)
        {
            await _context.OrderItemExtras.AddRangeAsync(extrasToInsert, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);
        }

        await _context.Entry(newItem)
            .Collection(i => i.Extras)
            .Query()
            .Include(e => e.Extra)
            .LoadAsync(cancellationToken);

        // A Product already tracked by the context is reused; otherwise FindAsync queries for it.
        var localProduct = _context.Products.Local.FirstOrDefault(p => p.Id == product.Id)
            ?? await _context.Products.FindAsync(new object[] { product.Id }, cancellationToken);

        if (localProduct is not null)
        {
            newItem.Product = localProduct;
        }

        newItem.Extras = extrasToInsert;

        // The line is added only if it is not already in the order's collection, so it is never
        // listed twice.
        if (!currentOrder.OrderItems.Any(i => i.Id == newItem.Id))
        {
            currentOrder.OrderItems.Add(newItem);
        }

        return new OrderItemMutationResult(true, newItem, false);
    }

    /// <summary>
    /// Sets the line to the given quantity and rescales its extras proportionally, returning null
    /// when no row has that id.
    /// </summary>
    public async Task<OrderItem?> UpdateOrderItemQuantityAsync(int orderItemId, int quantity, CancellationToken cancellationToken = default)
    {
        var dbItem = await _context.OrderItems.FindAsync(new object[] { orderItemId }, cancellationToken);
        if (dbItem is null)
        {
            return null;
        }

        // Clamped to at least 1 so a stored zero can still serve as the scaling base. A new
        // quantity of zero or less is stored but leaves extras unchanged, because the scaler skips
        // it.
        var originalQuantity = Math.Max(dbItem.Quantity, 1);
        dbItem.Quantity = quantity;

        // FindAsync does not include navigations, so extras are loaded explicitly before scaling.
        await _context.Entry(dbItem)
            .Collection(i => i.Extras)
            .Query()
            .Include(e => e.Extra)
            .LoadAsync(cancellationToken);

        ScaleExtrasForQuantityChange(dbItem, originalQuantity, quantity);
        await _context.SaveChangesAsync(cancellationToken);
        return dbItem;
    }

    /// <summary>
    /// Marks the line cancelled. A line already sent to preparation moves to CancelPending and the
    /// returned flag reports that. An unsent line keeps its send state.
    /// </summary>
    public async Task<OrderItemCancellationResult> CancelOrderItemAsync(int orderItemId, CancellationToken cancellationToken = default)
    {
        var dbItem = await _context.OrderItems
            .Include(i => i.Product)
            .FirstOrDefaultAsync(i => i.Id == orderItemId, cancellationToken);
        if (dbItem is null)
        {
            return new OrderItemCancellationResult(false, null, false);
        }

        var wasSentToPreparation = dbItem.SendState == SendState.Sent;
        dbItem.Status = ItemStatus.Cancelled;
        if (wasSentToPreparation)
        {
            dbItem.SendState = SendState.CancelPending;
        }

        await _context.SaveChangesAsync(cancellationToken);
        return new OrderItemCancellationResult(true, dbItem, wasSentToPreparation);
    }

    /// <summary>
    /// Applies an edited note and extras set to a line. If another line in the order already has
    /// that configuration, this line's quantity and extras are folded into it and this line is
    /// deleted. Otherwise its extras are changed in place. dbItem must be tracked by this context
    /// with Extras loaded, since they are read and removed directly.
    /// </summary>
    public async Task<OrderItemMutationResult> ApplyEditedConfigurationAsync(
        Order currentOrder,
        OrderItem dbItem,
        IReadOnlyCollection<(int ExtraId, int Quantity)> selectedExtras,
        string? note,
        IReadOnlyCollection<Extra> compatibleExtras,
        CancellationToken cancellationToken = default)
    {
        var normalizedNote = NormalizeNote(note);

        // Unlike adding, the selection is compared as given, without multiplying by the other
        // line's quantity. Send state and origin table are not checked here.
        var matchingOther = currentOrder.OrderItems.FirstOrDefault(oi =>
            oi.Id != dbItem.Id &&
            HasSameConfiguration(oi, dbItem.ProductId, normalizedNote, selectedExtras));

        if (matchingOther is not null)
        {
            var dbTarget = await _context.OrderItems
                .Include(oi => oi.Extras)
                .FirstOrDefaultAsync(oi => oi.Id == matchingOther.Id, cancellationToken);

            if (dbTarget is null)
            {
                return new OrderItemMutationResult(false, null, false);
            }

            // A target of 2 plus this line of 1 gives 3. The selected extra quantities are then
            // added onto the target's matching extras, and extras the target lacks are ignored.
            dbTarget.Quantity += dbItem.Quantity;
            MergeExtraQuantities(dbTarget, selectedExtras);
            _context.OrderItemExtras.RemoveRange(dbItem.Extras);
            _context.OrderItems.Remove(dbItem);
            await _context.SaveChangesAsync(cancellationToken);
            return new OrderItemMutationResult(true, dbTarget, true);
        }

        dbItem.Notes = normalizedNote;

        var currentExtras = dbItem.Extras.ToList();
        // Zero quantities count as deselected. Duplicate extra ids make ToDictionary throw.
        var selectedDict = selectedExtras.Where(e => e.Quantity > 0).ToDictionary(e => e.ExtraId, e => e.Quantity);
        var toRemove = currentExtras.Where(e => !selectedDict.ContainsKey(e.ExtraId)).ToList();
        if (toRemove.Count > 0)
        {
            _context.OrderItemExtras.RemoveRange(toRemove);
        }

        // Only extras listed in compatibleExtras can become new rows; other new selections are
        // skipped without error.
        var kv = compatibleExtras.ToDictionary(e => e.Id, e => e);
        foreach (var selected in selectedDict)
        {
            var existing = currentExtras.FirstOrDefault(e => e.ExtraId == selected.Key);
            if (existing is not null)
            {
                // Existing extras take the selected value as is, without scaling by the line
                // quantity.
                existing.Quantity = selected.Value;
                continue;
            }

            if (kv.TryGetValue(selected.Key, out var extra))
            {
                _context.OrderItemExtras.Add(new OrderItemExtra
                {
                    OrderItemId = dbItem.Id,
                    ExtraId = selected.Key,
                    ExtraGroupId = extra.ExtraGroupId,
                    Quantity = selected.Value,
                    UnitPrice = extra.Price
                });
            }
        }

        await _context.SaveChangesAsync(cancellationToken);
        // Extras are reloaded with their Extra entities so the returned line reflects the saved
        // rows.
        await _context.Entry(dbItem)
            .Collection(i => i.Extras)
            .Query()
            .Include(e => e.Extra)
            .LoadAsync(cancellationToken);

        return new OrderItemMutationResult(true, dbItem, false);
    }

    /// <summary>
    /// Null, empty and whitespace-only notes all become an empty string, so they compare equal.
    /// Other notes are trimmed.
    /// </summary>
    private static string NormalizeNote(string? note)
    {
        return string.IsNullOrWhiteSpace(note) ? string.Empty : note.Trim();
    }

    /// <summary>
    /// True only for a pending line with the same product and normalized note that holds exactly
    /// the same extra ids with equal quantities. For example, stored {5:2} against selected {5:2,
    /// 7:1} fails the count check.
    /// </summary>
    private static bool HasSameConfiguration(
        OrderItem item,
        int productId,
        string normalizedNote,
        IReadOnlyCollection<(int ExtraId, int Quantity)> selectedExtras)
    {
        if (item.ProductId != productId || item.Status != ItemStatus.Pending)
        {
            return false;
        }

        if (NormalizeNote(item.Notes) != normalizedNote)
        {
            return false;
        }

        var currentExtras = (item.Extras ?? new List<OrderItemExtra>()).ToDictionary(e => e.ExtraId, e => e.Quantity);
        var selectedDict = selectedExtras.ToDictionary(e => e.ExtraId, e => e.Quantity);
        if (currentExtras.Count != selectedDict.Count)
        {
            return false;
        }

        foreach (var pair in selectedDict)
        {
            if (!currentExtras.TryGetValue(pair.Key, out var qty) || qty != pair.Value)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Multiplies each extra by newQuantity/originalQuantity, rounding halves away from zero and
    /// never going below 1. An extra of 3 going from 2 to 3 units gives 4.5, stored as 5. An extra
    /// of 1 going from 3 to 1 gives 0.33, raised to 1.
    /// </summary>
    private static void ScaleExtrasForQuantityChange(OrderItem item, int originalQuantity, int newQuantity)
    {
        if (item.Extras == null || item.Extras.Count == 0)
            return;

        if (originalQuantity <= 0 || newQuantity <= 0 || originalQuantity == newQuantity)
            return;

        foreach (var batchExtra in item.Extras)
        {
            var scaled = (int)Math.Round(
                (decimal)batchExtra.Quantity * ((decimal)newQuantity / originalQuantity),
                MidpointRounding.AwayFromZero);
            batchExtra.Quantity = Math.Max(1, scaled);
        }
    }

    /// <summary>
    /// Adds positive selected quantities onto target extras with the same id. The caller saves.
    /// </summary>
    private static void MergeExtraQuantities(OrderItem targetItem, IEnumerable<(int ExtraId, int Quantity)> extraQuantities)
    {
        if (targetItem.Extras == null)
            return;

        foreach (var extra in extraQuantities.Where(x => x.Quantity > 0))
        {
            var targetExtra = targetItem.Extras.FirstOrDefault(e => e.ExtraId == extra.ExtraId);
            if (targetExtra != null)
            {
                targetExtra.Quantity += extra.Quantity;
            }
        }
    }
}
