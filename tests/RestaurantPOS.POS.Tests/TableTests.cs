/*
 * Drives table merging through the services that PosDb sets up. A main table absorbs others, which
 * then point at it and count as occupied. Unmerging releases them, and paying an order placed on
 * the main table frees the whole group. Reads use AsNoTracking so they show the saved rows.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class TableTests
{
    [Fact]
    public async Task TablesAreMergedUnderTheMainTableAndUnmergedOrFreedByPayment()
    {
        using var pos = await PosDb.CreateAsync();
        var main = await pos.TableAsync(1);
        var second = await pos.TableAsync(2);
        var third = await pos.TableAsync(3);
        // Asking for table 1 a second time throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.TableAsync(1));

        await pos.Tables.MergeTablesAsync(main.Id, [second.Id]);
        var merged = await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == second.Id);
        Assert.Equal(main.Id, merged.MergedIntoTableId);
        Assert.True(merged.IsOccupied);
        // A table already merged under one main table cannot be merged under another.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Tables.MergeTablesAsync(third.Id, [second.Id]));

        await pos.Tables.UnmergeTablesAsync(main.Id);
        merged = await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == second.Id);
        Assert.Null(merged.MergedIntoTableId);
        Assert.False(merged.IsOccupied);

        // Paying the main table's order frees the whole group.
        var order = await pos.OrderAsync(OrderType.Restaurant, 6, 1, main.Id);
        // Three tables this time, merged after the order exists on the main table.
        await pos.Tables.MergeTablesAsync(main.Id, [second.Id, third.Id]);
        await pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Card);
        Assert.All(await pos.Db.Tables.AsNoTracking().ToListAsync(), t => Assert.False(t.IsOccupied || t.MergedIntoTableId is not null));
    }
}
