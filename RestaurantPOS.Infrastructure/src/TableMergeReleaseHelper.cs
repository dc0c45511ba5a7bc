using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Frees a table together with everything it is merged with.
///
/// A merge marks its child tables <c>IsOccupied = true</c> and points their
/// <c>MergedIntoTableId</c> at the surviving table, so the floor plan paints
/// them red under the table that actually holds the bill. Releasing only the
/// table on the ticket would leave those children red and linked forever.
///
/// The release goes to the database as one <c>ExecuteUpdate</c>, which names
/// both columns explicitly on the rows it selects.
///
/// <para>
/// Only assignments, so calling this on a table that is not merged is a
/// no-op: its partners all point at it, and a row is only altered when its
/// value actually changes.
/// </para>
///
/// <para>
/// <c>ExecuteUpdate</c> bypasses the change tracker, so tracked copies of
/// these rows would hold stale values. They are detached, so a later save
/// does not write those stale values back.
/// </para>
/// </summary>
internal static class TableMergeReleaseHelper
{
    /// <summary>
    /// Throws InvalidOperationException if the table is not in this restaurant or vanishes before
    /// the update.
    /// </summary>
    public static async Task ReleaseAsync(AppDbContext context, Guid tableId, Guid restaurantId)
    {
        // Freeing a table frees the tables merged into it as well — otherwise a
        // table that is still "merged into" another one would stay linked to a
        // table that is free again, and the plan would keep painting it red.
        var ordered = await context.Tables.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == tableId && t.RestaurantId == restaurantId);

        if (ordered is null)
            throw new InvalidOperationException("The order table was not found.");

        // A merged child releases its whole group from the main table. A main or unmerged table
        // uses its own id.
        var mainTableId = ordered.MergedIntoTableId ?? ordered.Id;

        // A single statement on the main table and all its children; tables of other restaurants
        // are never touched.
        var affected = await context.Tables
            .Where(t => t.RestaurantId == restaurantId
                        && (t.Id == mainTableId || t.MergedIntoTableId == mainTableId))
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(t => t.IsOccupied, false)
                .SetProperty(t => t.MergedIntoTableId, (Guid?)null));

        // The ordered table checked out above and still existed, so a zero
        // here means its rows were removed between then and now — the
        // release cannot take place.
        if (affected < 1)
            throw new InvalidOperationException("The order table was not found.");

        // Copied to a list first because detaching changes the tracker's entries. Every tracked
        // Table is detached, so callers must query tables again after this.
        foreach (var entry in context.ChangeTracker.Entries<Table>().ToList())
            entry.State = EntityState.Detached;
    }
}
