/*
 * Drives till work through the Client's checkout, cash register and offline outbox services over a
 * test database whose service container also holds the till services. Each test starts from a
 * fresh fixture: a terminal, a category, a can stock item holding 24, a plain burger at 100 and a
 * soda at 20 that draws on the cans. The tests cover a whole shift closed with cash, mixed
 * payments and drawer movements, a sale refused with no open shift, manual discounts after an
 * automatic promotion, a split bill, and an offline sale queued and later synced. Refund splitting
 * is checked directly on its policy. Dispose removes the settings and outbox files a test may
 * write, so nothing carries into the next test.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// Till work through the Client's sales and cash services, joined as the sales screen joins them.
/// The tests share the per-user settings files, so they run one at a time.
/// </summary>
[Collection("Client app data")]
public sealed class SalesTests : IDisposable
{
    /// <summary>
    /// AddTillServices lets _db.Services resolve the terminal context, outbox, inventory, drawer
    /// and event services that Checkout and the offline test ask for.
    /// </summary>
    private readonly ClientDatabase _db = new(ClientDatabase.AddTillServices);
    private readonly Terminal _terminal = new() { Code = "CAJA1", Name = "Caja 1" };
    private readonly Category _category = new() { Name = "Comida" };
    /// <summary>
    /// The stock checks start from these 24 cans: 24 − 5 = 19 after the shift test and 24 − 2 = 22
    /// after the offline sync.
    /// </summary>
    private readonly InventoryItem _cans = new() { Name = "Refresco lata", UnitId = 5, CurrentStock = 24 };
    private Product _burger = null!;
    private Product _soda = null!;

    public SalesTests()
    {
        // These are saved first so their Ids exist before the products below refer to the category
        // and the cans.
        _db.Save(_terminal, _category, _cans);
        _burger = new Product { Name = "Hamburguesa", Price = 100, CategoryId = _category.Id };
        // A Direct product tied to the cans item; the tests expect one can to leave stock for each
        // soda sold.
        _soda = new Product { Name = "Refresco", Price = 20, CategoryId = _category.Id, InventoryType = InventoryType.Direct, StockInventoryItemId = _cans.Id };
        _db.Save(_burger, _soda);
    }

    /// <summary>The program's folder in the per-user ApplicationData the test run was given.</summary>
    private static string ProgramFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");

    public void Dispose()
    {
        _db.Dispose();
        // payment-settings.json is written by the open-shift test and offline_outbox.json by the
        // offline test; leaving either in place would turn on the open-shift rule or leave queued
        // sales for later tests.
        foreach (var file in new[] { "payment-settings.json", "offline_outbox.json" })
        {
            var path = Path.Combine(ProgramFolder, file);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    [Fact]
    public async Task ShiftWithCashAndMixedSalesAndMovementsClosesWithExpectedCashTotalsAndDifference()
    {
        using var context = _db.NewContext();
        var cash = new CashRegisterOperationsService(context);
        // The register opens with 500, which the expected-cash sum below starts from.
        var register = await cash.OpenShiftAsync(_terminal, 1, 500m);
        var checkout = Checkout(context);
        var first = SavedOrder((_burger, 1));
        // Burger 100 plus 5 sodas at 20 each gives an order total of 200.
        var second = SavedOrder((_burger, 1), (_soda, 5));

        // 150 received against 100 owed gives 50 in change, which the result message is checked
        // for.
        var cashSale = await checkout.FinalizePaymentAsync(Payment(first, "Efectivo", 100m, cash: 100m, received: 150m));
        // The 200 is split into 80 cash and 120 card, and the voucher folio is kept on the payment
        // as ReferenceFolio.
        var mixedSale = await checkout.FinalizePaymentAsync(Payment(second, "Mixto", 200m, cash: 80m, received: 80m, card: 120m, folio: "VOUCHER-7731"));
        await cash.RegisterMovementAsync(register, _terminal, CashDrawerMovementType.Deposit, 50m, "Cambio", 1);
        await cash.RegisterMovementAsync(register, _terminal, CashDrawerMovementType.Withdrawal, 30m, "Proveedor", 1);

        Assert.True(cashSale.Success, cashSale.Message);
        Assert.Contains("50", cashSale.Message);
        Assert.True(mixedSale.Success, mixedSale.Message);
        // Filtering on the register's Id shows that both payments were tied to the shift opened
        // above.
        var payments = await context.Payments.AsNoTracking().Where(p => p.CashRegisterId == register.Id).ToListAsync();
        Assert.Equal(2, payments.Count);
        Assert.Equal("VOUCHER-7731", payments.Single(p => p.OrderId == second.Id).ReferenceFolio);
        var movements = await CashMovementQueryService.LoadForCashCutAsync(context, register.Id);
        // Expected cash is 500 opening + 180 cash (100 + 80) + 50 deposit − 30 withdrawal = 700;
        // the 120 card amount is left out.
        var expected = CashCutCalculationService.CalculateExpectedCash(
            register.OpeningBalance,
            payments.Sum(p => p.CashAmount),
            movements.Where(m => m.Type == CashDrawerMovementType.Deposit).Sum(m => m.Amount),
            movements.Where(m => m.Type == CashDrawerMovementType.Withdrawal).Sum(m => m.Amount));
        Assert.Equal(700m, expected);

        // The counted 690 against the expected 700 gives a difference of −10. The cut stores the
        // summed amounts and the Ids of the shift's payments.
        await cash.CloseShiftAsync(new CashShiftCloseRequest(
            register.Id, _terminal, 1, 690m,
            payments.Sum(p => p.CashAmount), payments.Sum(p => p.CardAmount), payments.Sum(p => p.TransferAmount),
            payments.Sum(p => p.Amount), expected, CashCutCalculationService.CalculateDifference(690m, expected),
            "Corte de turno", payments.Select(p => p.Id).ToList()));

        var cut = Assert.Single(await CashHistoryQueryService.LoadAsync(context, new CashHistoryFilter(_terminal.Id, _terminal.Code, null, null, null)));
        // Sold 300 = 100 + 200, cash 180, card 120, no transfer, expected 700, counted 690,
        // difference −10.
        Assert.Equal((300m, 180m, 120m, 0m, 700m, 690m, -10m),
            (cut.TotalSold, cut.TotalCash, cut.TotalCard, cut.TotalTransfer, cut.TotalExpected, cut.ClosingBalance, cut.Difference));
        Assert.All(await context.Orders.AsNoTracking().ToListAsync(), order => Assert.Equal(OrderStatus.Paid, order.Status));
        // The five sodas in the mixed sale took 24 cans down to 19.
        Assert.Equal(19m, (await context.InventoryItems.AsNoTracking().SingleAsync(i => i.Id == _cans.Id)).CurrentStock);
    }

    [Fact]
    public async Task CheckoutIsRefusedWhileTheTerminalHasNoOpenShift()
    {
        // The program folder may not exist yet in this run's ApplicationData, so it is created
        // before the settings file is written.
        Directory.CreateDirectory(ProgramFolder);
        await File.WriteAllTextAsync(Path.Combine(ProgramFolder, "payment-settings.json"), """{ "RequireOpenShiftForSales": true }""");
        using var context = _db.NewContext();
        var order = SavedOrder((_burger, 1));

        var result = await Checkout(context).FinalizePaymentAsync(Payment(order, "Efectivo", 100m, cash: 100m, received: 100m));

        Assert.False(result.Success);
        Assert.Contains("turno", result.Message);
        // A separate context reads the database itself rather than entities the checkout's context
        // may have changed in memory.
        using var check = _db.NewContext();
        Assert.Equal(OrderStatus.Open, (await check.Orders.SingleAsync()).Status);
        Assert.Empty(check.Payments);
    }

    [Fact]
    public async Task PercentAndFixedDiscountsApplyAfterTheAutomatic3x2Promotion()
    {
        // The promotion is stored because the catalog service reads it through the context, not
        // from the order.
        _db.Save(new Promotion
        {
            Name = "3x2 refrescos",
            Type = PromotionType.QuantityBased,
            IsActive = true,
            IsAutomatic = true,
            BuyQuantity = 3,
            PayQuantity = 2,
            ApplicableProductIds = _soda.Id.ToString()
        });
        var order = new Order { UserId = 1 };
        order.OrderItems.Add(new OrderItem { ProductId = _soda.Id, Quantity = 4, UnitPrice = 20 });
        order.OrderItems.Add(new OrderItem { ProductId = _burger.Id, Quantity = 1, UnitPrice = 100 });
        // The cancelled burger is left out of the subtotal: 4 × 20 + 100 = 180, not 280.
        order.OrderItems.Add(new OrderItem { ProductId = _burger.Id, Quantity = 1, UnitPrice = 100, Status = ItemStatus.Cancelled });
        using var context = _db.NewContext();
        var pricing = new OrderPricingService();

        var subtotal = pricing.CalculateSubtotal(order.OrderItems);
        var promotions = await new PromotionRuleService(new PromotionCatalogService(context)).CalculateAsync(order);
        // With one 3x2 group among the 4 sodas, one soda is free: 180 − 20 = 160.
        var afterPromotions = subtotal - promotions.TotalDiscount;

        Assert.Equal(180m, subtotal);
        Assert.Equal(20m, promotions.TotalDiscount);
        Assert.Equal([_soda.Id], promotions.PromotedProductIds);
        Assert.Equal(16m, pricing.CalculateManualDiscount(afterPromotions, OrderDiscountType.Percent, 10m));
        Assert.Equal(25m, pricing.CalculateManualDiscount(afterPromotions, OrderDiscountType.FixedAmount, 25m));
        // The percent is taken after the promotion (10% of 160 = 16). A fixed 25 comes off whole,
        // and a fixed 500 is capped at the 160 that is left.
        Assert.Equal(160m, pricing.CalculateManualDiscount(afterPromotions, OrderDiscountType.FixedAmount, 500m));
    }

    [Fact]
    public async Task SplitBillPaidInEqualPartsLeavesNothingDueAndFreesTheTable()
    {
        var table = new Table { Name = "Mesa 4", Status = TableStatus.Occupied };
        _db.Save(table);
        using var context = _db.NewContext();
        var order = SavedOrder((_burger, 1));
        order.TableId = table.Id;
        await context.SaveChangesAsync();
        // The order and table are loaded through the checkout's own context, so the payments
        // change tracked instances.
        var tracked = await context.Orders.SingleAsync(o => o.Id == order.Id);
        var trackedTable = await context.Tables.SingleAsync(t => t.Id == table.Id);
        var checkout = Checkout(context);

        var parts = new List<SalesSplitAmountPaymentResult>();
        // The last part carries the extra cent, so the three parts add up to exactly 100.
        foreach (var amount in new[] { 33.33m, 33.33m, 33.34m })
            parts.Add(await checkout.RegisterSplitAmountPaymentAsync(new SalesSplitAmountPaymentRequest(
                tracked, trackedTable, _terminal, 1, amount, "Efectivo", amount, amount, 0m, 0m, string.Empty,
                false, 0, string.Empty, string.Empty, 58, PrintCutMode.SinCorte, DateTime.Now, PrintTicket: false)));
        // Once the bill is settled, a further 1 is refused instead of being booked as an
        // overpayment.
        var overpay = await checkout.RegisterSplitAmountPaymentAsync(new SalesSplitAmountPaymentRequest(
            tracked, trackedTable, _terminal, 1, 1m, "Efectivo", 1m, 1m, 0m, 0m, string.Empty,
            false, 0, string.Empty, string.Empty, 58, PrintCutMode.SinCorte, DateTime.Now, PrintTicket: false));

        // Remaining after each part: 100 − 33.33 = 66.67, then 33.34, then 0, and only the third
        // part settles the bill.
        Assert.Equal([66.67m, 33.34m, 0m], parts.Select(p => p.RemainingAmount));
        Assert.Equal([false, false, true], parts.Select(p => p.IsSettled));
        Assert.False(overpay.Success);
        using var check = _db.NewContext();
        Assert.Equal(OrderStatus.Paid, (await check.Orders.SingleAsync()).Status);
        Assert.Equal(100m, await check.Payments.SumAsync(p => p.Amount));
        Assert.Equal(TableStatus.Free, (await check.Tables.SingleAsync(t => t.Id == table.Id)).Status);
    }

    [Fact]
    public async Task SaleWhileTheServerIsUnreachableGoesToTheOutboxAndIsSentWhenItIsBack()
    {
        // Nothing listens on port 1 of this machine: the SQL server the station points at is down.
        var unreachable = "Server=127.0.0.1,1;Database=RestaurantPOS;User Id=pos;Password=pos;Connect Timeout=2;Encrypt=False";
        var previous = Environment.GetEnvironmentVariable("RESTAURANTPOS_CONN");
        // The station is pointed at the dead server, and finally puts the old value back so later
        // tests see the machine's own setting.
        Environment.SetEnvironmentVariable("RESTAURANTPOS_CONN", unreachable);
        try
        {
            var order = SavedOrder((_soda, 2));
            // A client station; its file goes again at once, the service keeps what it loaded.
            var station = _db.Services.GetRequiredService<StationSettingsService>();
            station.SaveSettings(new StationSettings { Mode = StationMode.Client });
            File.Delete(Path.Combine(ProgramFolder, "station.json"));
            var outbox = _db.Services.GetRequiredService<OfflineOutboxService>();
            // Checking that the server is unreachable first shows the sale below really ran
            // offline.
            Assert.False(await new SqlConnectivityService(station).IsServerReachableAsync(CancellationToken.None));

            // The station's context, as the program builds it for a client station.
            using var offline = new RestaurantDbContext(new DbContextOptionsBuilder<RestaurantDbContext>()
                .UseSqlServer(unreachable, sql => sql.EnableRetryOnFailure(2, TimeSpan.FromSeconds(1), null))
                .Options);
            // Two sodas at 20 make 40, paid in cash from 50 received.
            var result = await Checkout(offline).FinalizePaymentAsync(Payment(order, "Efectivo", 40m, cash: 40m, received: 50m));

            Assert.True(result.Success, result.Message);
            Assert.True(result.WasOffline);
            // Exactly one sale is queued under the terminal's code, carrying the server order Id,
            // the total and the cash part.
            var queued = Assert.Single(outbox.GetPendingSales(_terminal.Code));
            Assert.Equal((order.Id, 40m, 40m), (queued.Sale.ServerOrderId, queued.Sale.Total, queued.Sale.CashAmount));
            // While the sale is only in the outbox, the server copy of the order stays open and
            // has no payment.
            using (var server = _db.NewContext())
            {
                Assert.Equal(OrderStatus.Open, (await server.Orders.SingleAsync()).Status);
                Assert.Empty(server.Payments);
            }

            // The sync goes through the test database's services, which can be reached, and
            // reports one sale sent.
            Assert.Equal(1, await outbox.TrySyncPendingAsync(_db.Services, CancellationToken.None));

            Assert.Equal(0, outbox.GetPendingCount(_terminal.Code));
            using var synced = _db.NewContext();
            Assert.Equal(OrderStatus.Paid, (await synced.Orders.SingleAsync()).Status);
            var payment = await synced.Payments.SingleAsync();
            // The payment keeps the queued OperationId, which ties it back to the outbox entry it
            // came from.
            Assert.Equal((queued.OperationId, 40m, "Efectivo"), (payment.OperationId!.Value, payment.Amount, payment.PaymentMethod));
            // Stock drops only when the sale reaches the server: 24 − 2 = 22.
            Assert.Equal(22m, (await synced.InventoryItems.SingleAsync(i => i.Id == _cans.Id)).CurrentStock);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RESTAURANTPOS_CONN", previous);
        }
    }

    [Fact]
    public void PartialRefundReturnsCashFirstInProportionAndNeverMoreThanEachMethodPaid()
    {
        // Arguments are refund, sale total, then cash, card and transfer paid. Refunding 10 of 30
        // is one third of each: 3.33, 5 and 1.67, which add up to 10.
        var partial = RefundTenderAllocationPolicy.Allocate(10m, 30m, 10m, 15m, 5m);
        var full = RefundTenderAllocationPolicy.Allocate(30m, 30m, 10m, 15m, 5m);

        Assert.Equal(new RefundTenderAllocation(3.33m, 5m, 1.67m), partial);
        Assert.Equal(new RefundTenderAllocation(10m, 15m, 5m), full);
        // A refund above the sale total is refused, as is a tender split (10 + 10 + 5 = 25) that
        // does not add up to the 30 total.
        Assert.Throws<ArgumentOutOfRangeException>(() => RefundTenderAllocationPolicy.Allocate(31m, 30m, 10m, 15m, 5m));
        Assert.Throws<ArgumentException>(() => RefundTenderAllocationPolicy.Allocate(10m, 30m, 10m, 10m, 5m));
    }

    /// <summary>The checkout service as the sales screen builds it over its own context.</summary>
    private SalesCheckoutService Checkout(RestaurantDbContext context)
    {
        // Shared services come from _db.Services, while payment persistence is built over the
        // given context, so the offline test's unreachable context receives the payment writes.
        var services = _db.Services;
        return new SalesCheckoutService(
            context,
            services.GetRequiredService<TerminalContext>(),
            services.GetRequiredService<OfflineOutboxService>(),
            new SalesPaymentPersistenceService(context, new CashRegisterPaymentService(context)),
            services.GetRequiredService<PaidOrderInventoryService>(),
            new SalesCashDrawerService(services.GetRequiredService<ICashDrawerService>()),
            services.GetRequiredService<ISalesEventService>(),
            new TicketPrintService(),
            new OperationSettingsService());
    }

    /// <summary>
    /// Builds an open takeaway order whose subtotal and total are the sum of price × quantity
    /// (burger + 5 sodas = 200). It is saved through _db, so the caller's context does not track
    /// it.
    /// </summary>
    private Order SavedOrder(params (Product Product, int Quantity)[] lines)
    {
        var order = new Order { UserId = 1, Status = OrderStatus.Open, ServiceMode = OrderServiceMode.Takeaway };
        foreach (var (product, quantity) in lines)
            order.OrderItems.Add(new OrderItem { ProductId = product.Id, Quantity = quantity, UnitPrice = product.Price });
        order.Subtotal = order.Total = order.OrderItems.Sum(i => i.UnitPrice * i.Quantity);
        _db.Save(order);
        return order;
    }

    /// <summary>
    /// The only request shape the checkout takes here: fixed user 1, the terminal and a ticket
    /// folio, with the drawer, the preparation send and ticket printing all turned off.
    /// </summary>
    private SalesPaymentCheckoutRequest Payment(Order order, string method, decimal total, decimal cash, decimal received,
        decimal card = 0m, decimal transfer = 0m, string? folio = null) =>
        new(order, null, _terminal, 1, true, false, total, method, cash, received, card, transfer, folio,
            AllowCashDrawer: false, order.OrderItems.ToList(), 1, "CAJA1-000001", null, string.Empty, "Ticket",
            string.Empty, 58, PrintCutMode.SinCorte, DateTime.Now, SendPreparationAfterPayment: false,
            PreparationContext: null!, PrintTicket: false);
}
