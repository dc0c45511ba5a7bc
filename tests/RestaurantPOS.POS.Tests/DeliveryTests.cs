using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class DeliveryTests
{
    [Fact]
    public async Task ADeliveryIsPaidAtTheDoorAndTheDriversCashIsSettled()
    {
        using var pos = await PosDb.CreateAsync();
        var customer = await pos.Customers.SaveAsync(new Customer
        {
            RestaurantId = pos.RestaurantId, FullName = "Jan Kowalski", Phone = "+49 170 1234", Street = "Hauptstr.", HouseNumber = "5", PostalCode = "10115", City = "Berlin",
        });
        var driver = await pos.Drivers.SaveAsync(new DeliveryDriver { RestaurantId = pos.RestaurantId, Name = "Dora" });
        var order = await pos.OrderAsync(OrderType.Delivery, 6);                         // 9.50
        var delivery = await pos.Deliveries.CreateAsync(order.Id, customer.Id, 2.50m, 30, DeliveryPaymentType.PayOnDelivery, DeliveryPaymentProvider.Cash);
        Assert.Equal("Hauptstr.", delivery.Street);

        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, delivery.Id, DeliveryStatus.OutForDelivery));
        await pos.Deliveries.AssignDriverAsync(pos.RestaurantId, delivery.Id, driver.Id);
        await pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, delivery.Id, DeliveryStatus.OutForDelivery);
        var payment = await pos.Deliveries.CompletePayOnDeliveryAsync(pos.RestaurantId, delivery.Id, 15.00m);

        Assert.Equal(12.00m, payment.Amount);
        Assert.Equal(3.00m, payment.ChangeAmount);
        Assert.True((await pos.Deliveries.GetByIdAsync(pos.RestaurantId, delivery.Id))!.AwaitsCash);
        var today = DateOnly.FromDateTime(DateTime.Now);
        var day = (await pos.Drivers.GetDayAsync(pos.RestaurantId, today)).Single(d => d.DriverId == driver.Id);
        Assert.Equal((1, 12.00m, 12.00m), (day.DeliveredCount, day.Cash, day.StillToHandIn));

        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Drivers.SettleAsync(pos.RestaurantId, driver.Id, today, 10.00m, null));
        var settlement = await pos.Drivers.SettleAsync(pos.RestaurantId, driver.Id, today, 10.00m, "2.00 short");
        Assert.Equal(-2.00m, settlement.Difference);
        Assert.False((await pos.Deliveries.GetByIdAsync(pos.RestaurantId, delivery.Id))!.AwaitsCash);
        day = (await pos.Drivers.GetDayAsync(pos.RestaurantId, today)).Single(d => d.DriverId == driver.Id);
        Assert.Equal(2.00m, day.StillToHandIn);
    }

    [Fact]
    public async Task CustomersAreFoundByTheirPhoneDigitsAndEarnLoyaltyPoints()
    {
        using var pos = await PosDb.CreateAsync();
        var customer = await pos.Customers.SaveAsync(new Customer { RestaurantId = pos.RestaurantId, FullName = "Jan Kowalski", Phone = "+49 170 1234" });
        // The same digits written otherwise are the same customer, whose details are updated.
        var again = await pos.Customers.SaveAsync(new Customer { RestaurantId = pos.RestaurantId, FullName = "Jan Kowalski", Phone = "49-170-1234", City = "Berlin" });
        Assert.Equal((customer.Id, "Berlin"), (again.Id, again.City));
        Assert.Equal(customer.Id, (await pos.Customers.FindByPhoneAsync(pos.RestaurantId, "(49) 1701234"))!.Id);
        Assert.Single(await pos.Customers.SearchByPhoneAsync(pos.RestaurantId, "kow jan"));

        await pos.Customers.SetLoyaltyRuleAsync(pos.RestaurantId, 5m);
        for (var i = 0; i < 2; i++)
        {
            var order = await pos.OrderAsync(OrderType.Delivery, 6);                     // 9.50 + 1.00 fee
            var delivery = await pos.Deliveries.CreateAsync(order.Id, customer.Id, 1.00m, 30, DeliveryPaymentType.PaidOnline, DeliveryPaymentProvider.PayPal);
            if (i == 0) await pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Card);
            else await pos.Deliveries.CancelAsync(pos.RestaurantId, delivery.Id);
        }

        var stats = (await pos.Customers.GetStatsAsync(pos.RestaurantId, customer.Id))!;
        Assert.Equal((1, 10.50m, 2), (stats.PaidOrders, stats.TotalSpent, stats.PointsAvailable));
        Assert.Equal(2, stats.Latest.Count);
        await pos.Customers.UseLoyaltyPointsAsync(pos.RestaurantId, customer.Id, 2);
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Customers.UseLoyaltyPointsAsync(pos.RestaurantId, customer.Id, 1));
    }

    [Fact]
    public async Task ZonesHaveUniqueNamesAndOnlyActiveOnesAreOffered()
    {
        using var pos = await PosDb.CreateAsync();
        var north = await pos.Zones.CreateAsync(pos.RestaurantId, " North ", 2.50m);
        await pos.Zones.CreateAsync(pos.RestaurantId, "South", 3.00m);
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Zones.CreateAsync(pos.RestaurantId, "north", 1m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Zones.CreateAsync(pos.RestaurantId, "East", -1m));

        await pos.Zones.UpdateAsync(north.Id, "North", 2.75m);
        await pos.Zones.SetActiveAsync(pos.RestaurantId, north.Id, false);

        Assert.Equal(["South"], (await pos.Zones.GetByRestaurantIdAsync(pos.RestaurantId)).Select(z => z.Name));
        var all = await pos.Zones.GetAllAsync(pos.RestaurantId);
        Assert.Equal((2, 2.75m), (all.Count, all[0].DeliveryFee));
        await pos.Zones.DeleteAsync(north.Id);
        Assert.Single(await pos.Zones.GetAllAsync(pos.RestaurantId));
    }
}
