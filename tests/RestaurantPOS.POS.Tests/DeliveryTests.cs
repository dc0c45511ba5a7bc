/*
 * Covers deliveries through the customer, driver, zone and delivery services: a delivery is
 * created for an order and a customer, moved through its statuses, paid at the door, and the
 * driver's cash is then settled or collected. The customer tests check phone matching on digits
 * and loyalty points; the zone tests check unique names and the active flag. One test points the
 * geocoding and routing URLs at a local server through environment variables and builds the real
 * container with PosServices.Add to get a route. Another sends the confirmation mail to a local
 * SMTP server with a password from SmtpCredentialStore. Environment variables, the current culture
 * and the stored password are reset in finally blocks.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.Stubs;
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
        // The fee is 2.50 and the time 30 minutes, paid in cash at the door; the customer's street
        // is copied onto the delivery.
        var delivery = await pos.Deliveries.CreateAsync(order.Id, customer.Id, 2.50m, 30, DeliveryPaymentType.PayOnDelivery, DeliveryPaymentProvider.Cash);
        Assert.Equal("Hauptstr.", delivery.Street);

        // Going out for delivery without an assigned driver is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, delivery.Id, DeliveryStatus.OutForDelivery));
        await pos.Deliveries.AssignDriverAsync(pos.RestaurantId, delivery.Id, driver.Id);
        await pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, delivery.Id, DeliveryStatus.OutForDelivery);
        // 15.00 is handed over for 9.50 + 2.50 = 12.00, which leaves 3.00 change.
        var payment = await pos.Deliveries.CompletePayOnDeliveryAsync(pos.RestaurantId, delivery.Id, 15.00m);

        Assert.Equal(12.00m, payment.Amount);
        Assert.Equal(3.00m, payment.ChangeAmount);
        // AwaitsCash stays true until the driver's money is settled.
        Assert.True((await pos.Deliveries.GetByIdAsync(pos.RestaurantId, delivery.Id))!.AwaitsCash);
        var today = DateOnly.FromDateTime(DateTime.Now);
        var day = (await pos.Drivers.GetDayAsync(pos.RestaurantId, today)).Single(d => d.DriverId == driver.Id);
        Assert.Equal((1, 12.00m, 12.00m), (day.DeliveredCount, day.Cash, day.StillToHandIn));

        // Handing in 10.00 of 12.00 is refused without a note; with a note the 2.00 shortfall is
        // stored as a difference of −2.00.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Drivers.SettleAsync(pos.RestaurantId, driver.Id, today, 10.00m, null));
        var settlement = await pos.Drivers.SettleAsync(pos.RestaurantId, driver.Id, today, 10.00m, "2.00 short");
        Assert.Equal(-2.00m, settlement.Difference);
        // Settling clears AwaitsCash even though money is short, and the driver's day still shows
        // 2.00 outstanding.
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
        // Both phones reduce to the digits 491701234, so SaveAsync updates the first customer and
        // adds its city instead of adding a customer.
        Assert.Equal((customer.Id, "Berlin"), (again.Id, again.City));
        // The lookup drops brackets and spaces in the same way.
        Assert.Equal(customer.Id, (await pos.Customers.FindByPhoneAsync(pos.RestaurantId, "(49) 1701234"))!.Id);
        // The search also matches parts of the name given in another order.
        Assert.Single(await pos.Customers.SearchByPhoneAsync(pos.RestaurantId, "kow jan"));

        await pos.Customers.SetLoyaltyRuleAsync(pos.RestaurantId, 5m);
        for (var i = 0; i < 2; i++)
        {
            // Two orders paid online, each 9.50 + 1.00: the first is paid by card, the second is
            // cancelled.
            var order = await pos.OrderAsync(OrderType.Delivery, 6);                     // 9.50 + 1.00 fee
            var delivery = await pos.Deliveries.CreateAsync(order.Id, customer.Id, 1.00m, 30, DeliveryPaymentType.PaidOnline, DeliveryPaymentProvider.PayPal);
            if (i == 0) await pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Card);
            else await pos.Deliveries.CancelAsync(pos.RestaurantId, delivery.Id);
        }

        var stats = (await pos.Customers.GetStatsAsync(pos.RestaurantId, customer.Id))!;
        // Only the paid 10.50 counts; 10.50 / 5 = 2.1 matches the 2 points expected, while both
        // orders appear in Latest.
        Assert.Equal((1, 10.50m, 2), (stats.PaidOrders, stats.TotalSpent, stats.PointsAvailable));
        Assert.Equal(2, stats.Latest.Count);
        await pos.Customers.UseLoyaltyPointsAsync(pos.RestaurantId, customer.Id, 2);
        // The two points used leave none, so asking for one more is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Customers.UseLoyaltyPointsAsync(pos.RestaurantId, customer.Id, 1));
    }

    [Fact]
    public async Task ZonesHaveUniqueNamesAndOnlyActiveOnesAreOffered()
    {
        using var pos = await PosDb.CreateAsync();
        var north = await pos.Zones.CreateAsync(pos.RestaurantId, " North ", 2.50m);
        await pos.Zones.CreateAsync(pos.RestaurantId, "South", 3.00m);
        // " North " is stored trimmed, so "north" clashes regardless of case; a negative fee is
        // refused as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Zones.CreateAsync(pos.RestaurantId, "north", 1m));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Zones.CreateAsync(pos.RestaurantId, "East", -1m));

        await pos.Zones.UpdateAsync(north.Id, "North", 2.75m);
        await pos.Zones.SetActiveAsync(pos.RestaurantId, north.Id, false);

        // Deactivating hides the zone here, while GetAllAsync below still returns it with its
        // updated 2.75 fee.
        Assert.Equal(["South"], (await pos.Zones.GetByRestaurantIdAsync(pos.RestaurantId)).Select(z => z.Name));
        var all = await pos.Zones.GetAllAsync(pos.RestaurantId);
        Assert.Equal((2, 2.75m), (all.Count, all[0].DeliveryFee));
        await pos.Zones.DeleteAsync(north.Id);
        // Deleting removes the zone from GetAllAsync too.
        Assert.Single(await pos.Zones.GetAllAsync(pos.RestaurantId));
    }

    /// <summary>
    /// Saves the same customer with a full address; only the phone and the optional email change.
    /// </summary>
    private static Task<Customer> CustomerAsync(PosDb pos, string phone, string? email = null) => pos.Customers.SaveAsync(new Customer
    {
        RestaurantId = pos.RestaurantId, FullName = "Jan Kowalski", Phone = phone, Email = email, Street = "Hauptstr.", HouseNumber = "5", PostalCode = "10115", City = "Berlin",
    });

    [Fact]
    public async Task AZoneDeliveryTakesTheZonesFeeAndARouteComesFromTheGeocoderAndRouteServerTheProgramIsPointedAt()
    {
        using var pos = await PosDb.CreateAsync();
        var customer = await CustomerAsync(pos, "+49 170 1234");
        var north = await pos.Zones.CreateAsync(pos.RestaurantId, "North", 2.50m);

        // Zone mode: the delivery needs a zone, and carries the fee the chosen zone gives.
        var first = await pos.OrderAsync(OrderType.Delivery, 6);
        // Zone mode without a zone is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Deliveries.CreateAsync(
            first.Id, customer.Id, 0m, 30, DeliveryPaymentType.PayOnDelivery, DeliveryPaymentProvider.Cash, DeliveryCalculationMode.Zone));
        var zone = (await pos.Zones.GetByRestaurantIdAsync(pos.RestaurantId)).Single();
        // The fee, zone Id and zone name come from the active zone and are kept on the delivery.
        var byZone = await pos.Deliveries.CreateAsync(first.Id, customer.Id, zone.DeliveryFee, 30,
            DeliveryPaymentType.PayOnDelivery, DeliveryPaymentProvider.Cash, DeliveryCalculationMode.Zone, zone.Id, zone.Name);
        Assert.Equal((2.50m, north.Id, "North"), (byZone.DeliveryFee, byZone.DeliveryZoneId!.Value, byZone.DeliveryZoneName));

        // Route mode: the route between the restaurant's and the customer's address, as the
        // Delivery screen writes them, from the stand-in the settings point at.
        const string restaurantAddress = "Alexanderplatz 1, 10178 Berlin";
        // These are the coordinates the local server answers with; the customer's key is lower
        // case without punctuation, and the test expects the typed address to be found under it.
        var places = new Dictionary<string, (double Lat, double Lon)>
        {
            [restaurantAddress] = (52.5219, 13.4132),
            ["hauptstr 5 10115 berlin"] = (52.5323, 13.3846),
        };
        await using var geo = new GeoRoutingStandIn(places);
        await geo.StartAsync();
        // The URLs are set before the container is built, so the route service reads them, and
        // cleared in finally, so later tests do not see them.
        Environment.SetEnvironmentVariable("RESTAURANTPOS_GEOCODING_URL", geo.BaseUrl);
        Environment.SetEnvironmentVariable("RESTAURANTPOS_ROUTING_URL", geo.BaseUrl);
        try
        {
            // The real registrations from PosServices.Add, with their own database file apart from
            // pos.
            using var services = PosServices.Add(new ServiceCollection(), "route-test.db").BuildServiceProvider();
            using var scope = services.CreateScope();
            var routes = scope.ServiceProvider.GetRequiredService<IDeliveryRouteService>();

            var route = await routes.GetRouteAsync(restaurantAddress, "Hauptstr. 5, 10115 Berlin");
            // The expected distance comes from the server's own RoadMeters for the two points:
            // kilometres are meters / 1000 and minutes are kilometres / TownSpeed × 60, compared
            // to 6 decimals.
            var meters = GeoRoutingStandIn.RoadMeters(places[restaurantAddress], places["hauptstr 5 10115 berlin"]);
            Assert.NotNull(route);
            Assert.Equal(meters / 1000, route.DistanceKilometers, 6);
            Assert.Equal(meters / 1000 / GeoRoutingStandIn.TownSpeed * 60, route.DrivingMinutes, 6);
            // The restaurant's latitude and the customer's longitude are handed back as geocoded.
            Assert.Equal((52.5219, 13.3846), (route.RestaurantLatitude, route.CustomerLongitude));
            // An address the server cannot find yields null and no exception.
            Assert.Null(await routes.GetRouteAsync(restaurantAddress, "Nowhere 1, 99999 Atlantis"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("RESTAURANTPOS_GEOCODING_URL", null);
            Environment.SetEnvironmentVariable("RESTAURANTPOS_ROUTING_URL", null);
        }

        // In route mode the fee is the one typed in; zone values passed along are dropped.
        var second = await pos.OrderAsync(OrderType.Delivery, 6);
        // The fee 3.456 is stored as 3.46, and the zone Id and name passed in come back null.
        var byRoute = await pos.Deliveries.CreateAsync(second.Id, customer.Id, 3.456m, 25,
            DeliveryPaymentType.PayOnDelivery, DeliveryPaymentProvider.Card, DeliveryCalculationMode.Route, zone.Id, zone.Name);
        Assert.Equal((3.46m, DeliveryCalculationMode.Route, (Guid?)null, (string?)null),
            (byRoute.DeliveryFee, byRoute.DeliveryCalculationMode, byRoute.DeliveryZoneId, byRoute.DeliveryZoneName));
    }

    [Fact]
    public async Task TheBoardTakesDeliveriesFromTheKitchenToTheDoorAndKeepsTheCashOneUntilTheDriverHandsItIn()
    {
        using var pos = await PosDb.CreateAsync();
        var customer = await CustomerAsync(pos, "030 555");
        var driver = await pos.Drivers.SaveAsync(new DeliveryDriver { RestaurantId = pos.RestaurantId, Name = "Dora" });
        var cashOrder = await pos.OrderAsync(OrderType.Delivery, 6);                      // 9.50 + 2.50
        // 2 × 3.20 = 6.40, plus the 1.00 fee makes 7.40.
        var cardOrder = await pos.OrderAsync(OrderType.Delivery, 11, 2);                  // 6.40 + 1.00
        var cash = await pos.Deliveries.CreateAsync(cashOrder.Id, customer.Id, 2.50m, 30, DeliveryPaymentType.PayOnDelivery, DeliveryPaymentProvider.Cash);
        var card = await pos.Deliveries.CreateAsync(cardOrder.Id, customer.Id, 1.00m, 30, DeliveryPaymentType.PayOnDelivery, DeliveryPaymentProvider.Card);

        // Each delivery goes through Preparing and Ready, gets the driver, then goes
        // OutForDelivery.
        foreach (var delivery in new[] { cash, card })
        {
            await pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, delivery.Id, DeliveryStatus.Preparing);
            await pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, delivery.Id, DeliveryStatus.Ready);
            await pos.Deliveries.AssignDriverAsync(pos.RestaurantId, delivery.Id, driver.Id);
            await pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, delivery.Id, DeliveryStatus.OutForDelivery);
        }
        var today = DateOnly.FromDateTime(DateTime.Now);
        var day = (await pos.Drivers.GetDayAsync(pos.RestaurantId, today)).Single();
        // Two deliveries on the road, worth 12.00 + 7.40 = 19.40.
        Assert.Equal((2, 19.40m), (day.OnTheRoadCount, day.OnTheRoadValue));

        // "Delivered" on the board books the payment at the door for the exact amount.
        await pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, cash.Id, DeliveryStatus.Delivered);
        await pos.Deliveries.UpdateStatusAsync(pos.RestaurantId, card.Id, DeliveryStatus.Delivered);
        // Each order's single payment takes the method of its provider and the full amount
        // including the fee.
        Assert.Equal([(PaymentMethod.Cash, 12.00m), (PaymentMethod.Card, 7.40m)],
            new[] { cashOrder, cardOrder }.Select(o => pos.Db.Payments.AsNoTracking().Single(p => p.OrderId == o.Id)).Select(p => (p.Method, p.Amount)));
        day = (await pos.Drivers.GetDayAsync(pos.RestaurantId, today)).Single();
        // Cash 12.00 and card 7.40 make the 19.40 delivered; only the cash is still to hand in.
        Assert.Equal((2, 19.40m, 12.00m, 7.40m, 12.00m), (day.DeliveredCount, day.DeliveredTotal, day.Cash, day.Card, day.StillToHandIn));

        // The cash delivery stays on the board until its money is in; the card one is done.
        Assert.Equal([cash.Id], (await pos.Deliveries.GetActiveAsync(pos.RestaurantId)).Select(d => d.Id));
        // Collecting a card delivery is refused, as there is no cash to collect.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Drivers.CollectAsync(pos.RestaurantId, card.Id));
        // Collecting takes in the full expected 12.00 for the one delivery, which takes it off the
        // board and brings StillToHandIn to 0.
        var collected = await pos.Drivers.CollectAsync(pos.RestaurantId, cash.Id);
        Assert.Equal((12.00m, 12.00m, 1), (collected.ExpectedCash, collected.HandedIn, collected.Deliveries));
        Assert.Empty(await pos.Deliveries.GetActiveAsync(pos.RestaurantId));
        Assert.Equal(0m, (await pos.Drivers.GetDayAsync(pos.RestaurantId, today)).Single().StillToHandIn);
    }

    [Fact]
    public async Task TheDeliveryConfirmationReachesTheCustomerThroughTheRestaurantsSmtpServerWithItsLinesAndTotal()
    {
        using var pos = await PosDb.CreateAsync();
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture makes the mail print amounts with a decimal point; the previous
        // culture is put back in finally.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var passwords = new SmtpCredentialStore();
        await using var smtp = new LocalSmtpServer("pizza@example.test", "mail-secret");
        try
        {
            var restaurant = (await pos.Restaurants.GetByIdAsync(pos.RestaurantId))!;
            restaurant.EmailFromAddress = "pizza@example.test";
            restaurant.SmtpHost = "127.0.0.1";
            restaurant.SmtpPort = smtp.Port;
            restaurant.SmtpUsername = "pizza@example.test";
            restaurant.SmtpUseSsl = false;
            // The settings are saved and reloaded, so the mail uses the stored values.
            await pos.Restaurants.UpdateAsync(restaurant);
            restaurant = (await pos.Restaurants.GetByIdAsync(pos.RestaurantId))!;

            var customer = await CustomerAsync(pos, "0170 42", "jan@example.test");
            // 2 × 9.50 = 19.00, plus cola 3.20 and fee 2.50 makes 24.70; the 30.00 paid leaves
            // 5.30 change.
            var order = await pos.OrderAsync(OrderType.Delivery, 6, 2);                    // 19.00
            await pos.Orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = (await pos.ProductAsync(11)).Id, Quantity = 1 });
            var delivery = await pos.Deliveries.CreateAsync(order.Id, customer.Id, 2.50m, 40, DeliveryPaymentType.PayOnDelivery, DeliveryPaymentProvider.Cash);
            var payment = await pos.Deliveries.CompletePayOnDeliveryAsync(pos.RestaurantId, delivery.Id, 30m);
            order = (await pos.Orders.GetByIdAsync(order.Id))!;
            delivery = (await pos.Deliveries.GetByIdAsync(pos.RestaurantId, delivery.Id))!;
            var mail = new SmtpDeliveryNotificationService(passwords);

            // Without the password in the store nothing is sent.
            var refused = await mail.SendConfirmationAsync(delivery, order, payment, restaurant);
            // The refusal comes back as a result with a message, not as an exception.
            Assert.Equal((false, "The SMTP password is not configured."), (refused.Succeeded, refused.ErrorMessage));
            // The password is stored under the restaurant Id and deleted again in finally.
            await passwords.SavePasswordAsync(pos.RestaurantId, "mail-secret");
            var sent = await mail.SendConfirmationAsync(delivery, order, payment, restaurant);

            Assert.True(sent.Succeeded, sent.ErrorMessage);
            // The local server holds exactly one message, so the refused attempt sent nothing.
            var message = Assert.Single(smtp.Messages);
            Assert.Equal("jan@example.test", message.To.Mailboxes.Single().Address);
            Assert.Equal($"Delivery Order Confirmation #{order.OrderNumber}", message.Subject);
            Assert.Contains("2 x #6 Pizza Margherita @ 9.50 EUR = 19.00 EUR", message.TextBody);
            Assert.Contains("1 x #11 Cola 0.33 l @ 3.20 EUR = 3.20 EUR", message.TextBody);
            Assert.Contains("Delivery Fee: 2.50 EUR", message.TextBody);
            Assert.Contains("Total: 24.70 EUR", message.TextBody);
            Assert.Contains("Change: 5.30 EUR", message.TextBody);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            await passwords.DeletePasswordAsync(pos.RestaurantId);
        }
    }

    [Fact]
    public async Task ABlankPhoneLookupFindsNoCustomerWithoutFailing()
    {
        using var pos = await PosDb.CreateAsync();
        await CustomerAsync(pos, "+49 170 1234");
        // Input with no digits, blank or only separators, returns null instead of matching any
        // customer.
        Assert.Null(await pos.Customers.FindByPhoneAsync(pos.RestaurantId, "  "));
        Assert.Null(await pos.Customers.FindByPhoneAsync(pos.RestaurantId, "- / -"));
        // A blank search returns an empty list and does not throw.
        Assert.Empty(await pos.Customers.SearchByPhoneAsync(pos.RestaurantId, " "));
    }
}
