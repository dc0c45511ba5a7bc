/*
 * Frees a table and every table merged into the same main table for one restaurant, using a single
 * bulk update. ReleaseAsync reads the table untracked, resolves its main table, and clears
 * IsOccupied and MergedIntoTableId across that group. It then detaches all tracked Table entities,
 * because the bulk update bypasses the change tracker and would otherwise leave stale copies in
 * the context.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

internal static class TableMergeReleaseHelper
{
    public static async Task ReleaseAsync(
        AppDbContext context,
        Guid tableId,
        Guid restaurantId)
    {
        var table = await context.Tables
            .AsNoTracking()
            .FirstOrDefaultAsync(
                t => t.Id == tableId && t.RestaurantId == restaurantId);

        if (table is null)
        {
            throw new InvalidOperationException("The order table was not found.");
        }

        // If B is merged into A, this resolves to A; an unmerged table is its own main, so
        // releasing any member of A's group frees A and every table pointing at A.
        var mainTableId = table.MergedIntoTableId ?? table.Id;

        var affected = await context.Tables
            .Where(t =>
                t.RestaurantId == restaurantId &&
                (t.Id == mainTableId || t.MergedIntoTableId == mainTableId))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(t => t.IsOccupied, false)
                .SetProperty(t => t.MergedIntoTableId, (Guid?)null));

        if (affected < 1)
        {
            throw new InvalidOperationException("The order table was not found.");
        }

        foreach (var entry in context.ChangeTracker.Entries<Table>().ToList())
        {
            entry.State = EntityState.Detached;
        }
    }
}
