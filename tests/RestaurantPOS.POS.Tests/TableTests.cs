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
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.TableAsync(1));

        await pos.Tables.MergeTablesAsync(main.Id, [second.Id]);
        var merged = await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == second.Id);
        Assert.Equal(main.Id, merged.MergedIntoTableId);
        Assert.True(merged.IsOccupied);
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Tables.MergeTablesAsync(third.Id, [second.Id]));

        await pos.Tables.UnmergeTablesAsync(main.Id);
        merged = await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == second.Id);
        Assert.Null(merged.MergedIntoTableId);
        Assert.False(merged.IsOccupied);

        // Paying the main table's order frees the whole group.
        var order = await pos.OrderAsync(OrderType.Restaurant, 6, 1, main.Id);
        await pos.Tables.MergeTablesAsync(main.Id, [second.Id, third.Id]);
        await pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Card);
        Assert.All(await pos.Db.Tables.AsNoTracking().ToListAsync(), t => Assert.False(t.IsOccupied || t.MergedIntoTableId is not null));
    }

    /// <summary>
    /// A booking holds its table from its start for its duration (the end is free again), on that
    /// table only, and no longer once cancelled.
    /// </summary>
    [Fact]
    public async Task ATableWithAReservationInTheWindowIsReportedAsConflicting()
    {
        using var pos = await PosDb.CreateAsync();
        var table = await pos.TableAsync(1);
        var other = await pos.TableAsync(2);
        var evening = DateTime.Today.AddDays(1).AddHours(19);
        var booking = await pos.Reservations.CreateAsync(new Reservation
        {
            RestaurantId = pos.RestaurantId, TableId = table.Id, CustomerName = "Berg", GuestCount = 4,
            ReservationDateTime = evening, DurationMinutes = 90,
        });

        Assert.True(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, evening.AddMinutes(89), 60));
        Assert.True(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, evening.AddMinutes(-30), 31));
        Assert.False(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, evening.AddMinutes(90), 60));
        Assert.False(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, evening.AddMinutes(-30), 30));
        Assert.False(await pos.Reservations.HasConflictAsync(pos.RestaurantId, other.Id, evening, 90));
        Assert.False(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, evening, 90, booking.Id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Reservations.CreateAsync(new Reservation
        {
            RestaurantId = pos.RestaurantId, TableId = table.Id, CustomerName = "Lind", GuestCount = 2,
            ReservationDateTime = evening.AddMinutes(60), DurationMinutes = 60,
        }));

        await pos.Reservations.CancelAsync(booking.Id);
        Assert.False(await pos.Reservations.HasConflictAsync(pos.RestaurantId, table.Id, evening, 90));
    }
}
