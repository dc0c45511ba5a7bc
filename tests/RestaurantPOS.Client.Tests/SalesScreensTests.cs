/*
 * Drives the sales-side services and view models over a test database seeded with one terminal,
 * one category and three products. The tests add, merge, note, cancel and pay order lines; split a
 * bill between people; switch a stored combo promotion on; and list waiters. Most checks open a
 * fresh context, so they see only what was saved. The Collection attribute places these tests in
 * the "Client app data" collection, so xUnit does not run them in parallel with other tests of
 * that collection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The sales screens: the order's line work through the services SalesOrderViewModel builds over
/// its one context (the view model itself opens WPF dialogs and message boxes on every command),
/// the split bill, the promotions screen and the waiter picker.
/// </summary>
[Collection("Client app data")]
public sealed class SalesScreensTests : IDisposable
{
    private readonly ClientDatabase _db = new(ClientDatabase.AddTillServices);
    private readonly Terminal _terminal = new() { Code = "CAJA1", Name = "Caja 1" };
    private readonly Category _category = new() { Name = "Comida" };
    private readonly Product _burger = new() { Name = "Hamburguesa", Price = 100 };
    private readonly Product _fries = new() { Name = "Papas", Price = 40 };
    private readonly Product _soda = new() { Name = "Refresco", Price = 20 };

    public SalesScreensTests()
    {
        // The terminal and category are saved first so the category's Id is set before the
        // products that reference it are saved.
        _db.Save(_terminal, _category);
        foreach (var product in new[] { _burger, _fries, _soda })
            product.CategoryId = _category.Id;
        _db.Save(_burger, _fries, _soda);
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task OrderLineWithAnExtraIsMergedNotedAndPaidWhileTheCancelledLineIsLeftOut()
    {
        var cheese = new Extra { Name = "Queso extra", Price = 15, ExtraGroup = new ExtraGroup { Name = "Quesos" } };
        _db.Save(cheese);
        // Links the burger to the extra's group, which is where the catalogue finds its compatible
        // extras.
        _db.Save(new ProductExtraGroup { ProductId = _burger.Id, ExtraGroupId = cheese.ExtraGroupId!.Value });
        // The order is saved, then loaded into the context the services share, so they all work on
        // one tracked instance.
        _db.Save(new Order { UserId = 1, Status = OrderStatus.Open, ServiceMode = OrderServiceMode.Takeaway });
        using var context = _db.NewContext();
        var order = await context.Orders.SingleAsync();
        var catalog = new SalesOrderCatalogService(context, new PromotionRuleService(new PromotionCatalogService(context)));
        var lines = new SalesOrderItemService(context);

        // The burger's card: its compatible extras come from its group; the same configuration
        // added twice is one line of two.
        var compatible = await catalog.ResolveCompatibleExtrasForProductAsync(_burger.Id);
        var lookup = compatible.ToDictionary(extra => extra.Id);
        // This note differs from the second add's only in its surrounding spaces, yet the two adds
        // merge into one line of two.
        var first = await lines.AddOrMergeConfiguredItemAsync(order, _burger, [(cheese.Id, 1)], " sin cebolla ", lookup);
        var second = await lines.AddOrMergeConfiguredItemAsync(order, _burger, [(cheese.Id, 1)], "sin cebolla", lookup);
        var soda = await lines.AddOrMergeConfiguredItemAsync(order, _soda, [], null, new Dictionary<int, Extra>());
        // The note on the merged line is then replaced, and the new note is what ends up stored.
        await new OrderItemExtrasService(context).UpdateNoteAsync(first.Item!.Id, "bien cocida");
        var cancelled = await lines.CancelOrderItemAsync(soda.Item!.Id);
        // 230 = 2 x (100 + 15 for the cheese); the cancelled soda's 20 is not counted.
        var total = new OrderPricingService().CalculateSubtotal(order.OrderItems);

        // Drawer, preparation and ticket printing are switched off and only non-cancelled lines
        // are passed in; with 300 in the request against the 230 total, the message must show 70.
        var paid = await Checkout(context).FinalizePaymentAsync(new SalesPaymentCheckoutRequest(
            order, null, _terminal, 1, true, false, total, "Efectivo", total, 300m, 0m, 0m, null,
            AllowCashDrawer: false, order.OrderItems.Where(i => i.Status != ItemStatus.Cancelled).ToList(), 1, "CAJA1-000001",
            null, string.Empty, "Ticket", string.Empty, 58, PrintCutMode.SinCorte, DateTime.Now,
            SendPreparationAfterPayment: false, PreparationContext: null!, PrintTicket: false));

        Assert.Equal([cheese.Id], compatible.Select(extra => extra.Id));
        Assert.True(second.Success && second.Item == first.Item);
        Assert.True(cancelled.Success);
        Assert.False(cancelled.WasSentToPreparation);
        Assert.Equal(230m, total);
        Assert.True(paid.Success, paid.Message);
        Assert.Contains("70", paid.Message);
        using var check = _db.NewContext();
        var stored = await check.OrderItems.AsNoTracking().Include(i => i.Extras).OrderBy(i => i.Id).ToListAsync();
        // The burger line holds two cheeses, one per unit; the cancelled soda line stays stored
        // with no extras.
        Assert.Equal(
            [(_burger.Id, 2, "bien cocida", ItemStatus.Pending, 2), (_soda.Id, 1, "", ItemStatus.Cancelled, 0)],
            stored.Select(i => (i.ProductId, i.Quantity, i.Notes ?? "", i.Status, i.Extras.Sum(e => e.Quantity))));
        Assert.Equal(OrderStatus.Paid, (await check.Orders.SingleAsync()).Status);
        Assert.Equal(230m, (await check.Payments.SingleAsync()).Amount);
    }

    [Fact]
    public async Task TheSameConfiguredLineAddedAThirdTimeStillMergesIntoOneLine()
    {
        var cheese = new Extra { Name = "Queso extra", Price = 15 };
        _db.Save(cheese);
        _db.Save(new Order { UserId = 1, Status = OrderStatus.Open, ServiceMode = OrderServiceMode.Takeaway });
        using var context = _db.NewContext();
        var order = await context.Orders.SingleAsync();
        var lines = new SalesOrderItemService(context);
        // The lookup is passed in directly, so no extra group is needed here.
        var lookup = new Dictionary<int, Extra> { [cheese.Id] = cheese };

        // Each add selects one cheese per unit; the line stores them times its quantity.
        for (var i = 0; i < 3; i++)
            await lines.AddOrMergeConfiguredItemAsync(order, _burger, [(cheese.Id, 1)], null, lookup);

        using var check = _db.NewContext();
        var stored = await check.OrderItems.AsNoTracking().Include(i => i.Extras).ToListAsync();
        // One line of 3 burgers carrying 3 cheeses.
        Assert.Equal((3, 3), (Assert.Single(stored).Quantity, stored[0].Extras.Sum(e => e.Quantity)));
    }

    [Fact]
    public void SplitBillSharesExtrasAndThePromotionOverUnitsAndKeepsEachPersonsItemsWhenReopened()
    {
        var cheese = new Extra { Name = "Queso extra", Price = 15 };
        _db.Save(cheese);
        // 2 burgers with 2 cheeses (30) + a soda, less a 30 promotion on the burgers.
        var order = new Order { UserId = 1, Status = OrderStatus.Open, ServiceMode = OrderServiceMode.Table, Total = 220m };
        order.OrderItems.Add(new OrderItem { ProductId = _burger.Id, Quantity = 2, UnitPrice = 100, Extras = [new OrderItemExtra { ExtraId = cheese.Id, Quantity = 2, UnitPrice = 15 }] });
        order.OrderItems.Add(new OrderItem { ProductId = _soda.Id, Quantity = 1, UnitPrice = 20 });
        order.OrderItems.Add(new OrderItem { ProductId = _fries.Id, Quantity = 1, UnitPrice = 40, Status = ItemStatus.Cancelled });
        _db.Save(order);
        var names = new Dictionary<int, string> { [_burger.Id] = "Hamburguesa", [_soda.Id] = "Refresco" };
        // Each call builds a new screen over the same order, so a later Open shows what the
        // previous Close kept.
        SplitBillViewModel Open() => new(order, names, null, 58, promotionDiscount: 30m, promotedProductIds: [_burger.Id]);

        // Two people are added and the screen closed; it reopens with the order's units to share.
        var setup = Open();
        // Adding people and closing is enough for the next screen to open with them and with the
        // order's units to share.
        setup.AddPerson();
        setup.AddPerson();
        setup.Close();
        var split = Open();
        var burgers = split.MainList.Where(unit => unit.OriginalItem.ProductId == _burger.Id).ToList();
        // Each burger unit is moved on its own, because the order's line of two is split into
        // units.
        split.MoveItem(burgers[0], split.People[0]);
        split.MoveItem(split.MainList.Single(unit => unit.Name == "Refresco"), split.People[0]);
        split.MoveItem(burgers[1], split.People[1]);
        split.People[1].DiscountType = OrderDiscountType.Percent;
        split.People[1].DiscountValue = 10m;
        // UpdateTotal is called after the discount is set; the 10 percent is taken after the
        // promotion, (115 - 15) x 0.9 = 90.
        split.People[1].UpdateTotal();
        split.Close();
        var reopened = Open();

        // Each unit carries half of the cheeses, 100 + 15, and half of the 30 promotion.
        Assert.Equal([115m, 115m], burgers.Select(unit => unit.Price));
        Assert.Equal([15m, 15m], burgers.Select(unit => unit.PromotionDiscountAmount));
        Assert.Empty(split.MainList);
        // First person: 115 + 20 = 135, less 15 = 120.
        Assert.Equal([(135m, 15m, 120m), (115m, 15m, 90m)],
            split.People.Select(person => (person.Subtotal, person.PromotionDiscountAmount, person.Total)));
        Assert.False(reopened.IsSetupMode);
        Assert.Empty(reopened.MainList);
        Assert.Equal([["Hamburguesa", "Refresco"], ["Hamburguesa"]],
            reopened.People.Select(person => person.Items.Select(unit => unit.Name).ToArray()));
        // The reopened screen keeps each person's discount, so the totals come back as 120 and 90.
        Assert.Equal([120m, 90m], reopened.People.Select(person => person.Total));
    }

    [Fact]
    public async Task ComboStoredInactiveIsReadIntoTheEditorAndOnceSwitchedOnTheOrderPricesIt()
    {
        // Stored inactive: two groups, one of the burger and one of fries or soda, sold together
        // for 130.
        var combo = new Promotion
        {
            Name = "Combo hamburguesa",
            Type = PromotionType.Combo,
            DiscountValue = 130m,
            IsActive = false,
            IsAutomatic = true,
            ApplicableProductIds = $"{_burger.Id},{_fries.Id},{_soda.Id}",
            ApplicableProductQuantities = PromotionRuleParser.SerializeComboGroups(
            [
                new PromotionComboGroup { Quantity = 1, ProductIds = [_burger.Id] },
                new PromotionComboGroup { Quantity = 1, ProductIds = [_fries.Id, _soda.Id] }
            ])
        };
        _db.Save(combo);
        // This order is never saved; it is only priced.
        var order = new Order { UserId = 1 };
        foreach (var product in new[] { _burger, _fries, _soda })
            order.OrderItems.Add(new OrderItem { ProductId = product.Id, Quantity = 1, UnitPrice = product.Price });
        var screen = new PromotionsViewModel(_db.NewContext());
        await screen.LoadAsync();

        screen.EditPromotion(screen.Promotions.Single());
        // Prices before and after the toggle through fresh contexts, so the second figure depends
        // on ToggleActive saving the switch.
        var before = await PricedBySalesOrder(order);
        await screen.ToggleActive(screen.SelectedPromotion);
        var after = await PricedBySalesOrder(order);

        // The editor reads each serialized group back with its products ticked.
        Assert.Equal(["Hamburguesa"], screen.ComboGroups[0].Products.Where(p => p.IsSelected).Select(p => p.Product.Name));
        Assert.Equal(["Papas", "Refresco"], screen.ComboGroups[1].Products.Where(p => p.IsSelected).Select(p => p.Product.Name));
        Assert.Equal(0m, before.TotalDiscount);
        // The dearer choice of the second group goes into the combo: 100 + 40 sold for 130.
        Assert.Equal(10m, after.TotalDiscount);
        Assert.Equal("Combo hamburguesa", Assert.Single(after.AppliedPromotions).Name);
        // Fries, not soda, count as promoted, because they are the dearer choice.
        Assert.Equal([_burger.Id, _fries.Id], after.PromotedProductIds.Order());
    }

    [Fact]
    public async Task WaiterPickerListsActiveWaitersOnlyByName()
    {
        // Zoe and Ana keep the default IsActive and are listed by full name, Ana first; Beto is
        // inactive and Caja is not a waiter.
        _db.Save(
            new User { Username = "m2", FullName = "Zoe", Role = UserRole.Waiter },
            new User { Username = "m1", FullName = "Ana", Role = UserRole.Waiter },
            new User { Username = "m3", FullName = "Beto", Role = UserRole.Waiter, IsActive = false },
            new User { Username = "c1", FullName = "Caja", Role = UserRole.Cashier });
        var picker = new SelectWaiterViewModel(_db.NewContext());

        await picker.LoadAsync();

        Assert.Equal(["Ana", "Zoe"], picker.Meseros.Select(user => user.FullName));
    }

    /// <summary>The promotion figures the sales order shows, from its own catalogue service.</summary>
    private async Task<PromotionCalculationResult> PricedBySalesOrder(Order order)
    {
        // Uses a context of its own so the promotion catalogue reads what the screen saved.
        using var context = _db.NewContext();
        var catalog = new SalesOrderCatalogService(context, new PromotionRuleService(new PromotionCatalogService(context)));
        // An empty name lookup is passed, because only the figures are checked.
        return await catalog.CalculatePromotionsAsync(order, new Dictionary<int, string>());
    }

    /// <summary>The checkout service as the sales order builds it over its context.</summary>
    private SalesCheckoutService Checkout(RestaurantDbContext context)
    {
        // Container singletons are mixed with services built over the given context, so payment
        // persistence works on the same tracked order the test has loaded.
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
}
