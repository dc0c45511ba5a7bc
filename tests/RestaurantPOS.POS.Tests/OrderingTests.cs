/*
 * Drives the order service over a freshly seeded PosDb in each test. It covers opening table and
 * take-away orders with their first item, merging lines, add-on and variant pricing, discounts,
 * the kitchen ticket filter, and the save, restore and discard cycle of a table window. The
 * Snapshot helper copies an order and its lines the way POSView keeps them on Save Table, and
 * RestoreOpenOrderAsync rolls the stored order back to that copy. Prices used throughout come from
 * the seed: product 6 costs 9.50 at a table and product 11 costs 3.20.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class OrderingTests
{
    [Fact]
    public async Task AnOrderAtATableIsOpenedWithItsFirstItemAndItsLinesChange()
    {
        using var pos = await PosDb.CreateAsync();
        var table = await pos.TableAsync(1);
        var pizza = await pos.ProductAsync(6);
        var cola = await pos.ProductAsync(11);
        // MaxSelect 2 lets both options go on one line. Linking the group to the pizza below makes
        // those options valid for it.
        var extras = await pos.AddOns.SaveGroupAsync(pos.RestaurantId, new AddOnGroup
        {
            Name = "Extras", MaxSelect = 2,
            Options = [new AddOnOption { Name = "Cheese", Price = 1.50m }, new AddOnOption { Name = "Bacon", Price = 2.00m }],
        });
        await pos.AddOns.SetProductGroupsAsync(pizza.Id, [extras.Id]);

        var order = new Order { RestaurantId = pos.RestaurantId, Type = OrderType.Restaurant, TableId = table.Id };
        // Two pizzas are ordered with both extras.
        await pos.Orders.CreateOrderWithFirstItemAsync(order, new OrderItem
        {
            ProductId = pizza.Id, Quantity = 2, AddOnOptionIds = extras.Options.Select(o => o.Id).ToList(),
        });
        // Two adds of the same product without add-ons merge into one line of quantity 3.
        await pos.Orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = cola.Id, Quantity = 1 });
        await pos.Orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = cola.Id, Quantity = 2 });

        var stored = (await pos.Orders.GetByIdAsync(order.Id))!;
        // The first order gets number 1, and the table's number is copied onto it.
        Assert.Equal(1, stored.OrderNumber);
        Assert.Equal(1, stored.TableNumber);
        Assert.True((await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == table.Id)).IsOccupied);
        var pizzaLine = stored.Items.Single(i => i.ProductId == pizza.Id);
        Assert.Equal(13.00m, pizzaLine.UnitPrice);          // 9.50 + 1.50 + 2.00
        Assert.Equal("Cheese, Bacon", pizzaLine.AddOns);
        Assert.Equal(3, stored.Items.Single(i => i.ProductId == cola.Id).Quantity);
        // 2 × 13.00 for the pizzas plus 3 × 3.20 for the colas.
        Assert.Equal(26.00m + 9.60m, stored.TotalAmount);

        var colaLine = stored.Items.Single(i => i.ProductId == cola.Id);
        // The cola line drops to 2 and the pizza price is overridden to 12.00. The 10 % discount
        // is applied last.
        await pos.Orders.DecreaseItemQuantityAsync(order.Id, cola.Id);
        await pos.Orders.UpdateOrderItemUnitPriceAsync(order.Id, pizzaLine.Id, 12.00m);
        await pos.Orders.ApplyDiscountAsync(order.Id, 10m);
        stored = (await pos.Orders.GetByIdAsync(order.Id))!;
        // 2 × 12.00 + 2 × 3.20 = 30.40, and 30.40 less 10 % gives 27.36.
        Assert.Equal(24.00m + 6.40m, stored.SubtotalAmount);
        Assert.Equal(27.36m, stored.TotalAmount);

        // Once the cola line is removed the pizza is the only line left, and removing the last
        // line of an order is refused.
        await pos.Orders.RemoveOrderItemAsync(order.Id, colaLine.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Orders.RemoveOrderItemAsync(order.Id, pizzaLine.Id));
        // A second open order at the same table is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Orders.CreateOrderWithFirstItemAsync(
            new Order { RestaurantId = pos.RestaurantId, Type = OrderType.Restaurant, TableId = table.Id },
            new OrderItem { ProductId = cola.Id, Quantity = 1 }));
    }

    [Fact]
    public async Task ATakeAwayOrderTakesTheTakeAwayPriceAndCountsInTheCashPeriod()
    {
        using var pos = await PosDb.CreateAsync();
        var pizza = await pos.ProductAsync(6);
        // Only the take-away price differs from the table price, so the order total shows which
        // price was chosen.
        await pos.Products.UpdateAsync(new Product
        {
            Id = pizza.Id, RestaurantId = pos.RestaurantId, Name = pizza.Name, Category = pizza.Category, CategoryId = pizza.CategoryId,
            ProductNumber = pizza.ProductNumber, Price = 9.50m, TakeAwayPrice = 8.50m, DeliveryPrice = 10.00m, TaxRate = 7m, IsAvailable = true,
        });

        var first = new Order { RestaurantId = pos.RestaurantId, Type = OrderType.TakeAway };
        await pos.Orders.CreateOrderWithFirstItemAsync(first, new OrderItem { ProductId = pizza.Id, Quantity = 1 });
        var second = new Order { RestaurantId = pos.RestaurantId, Type = OrderType.TakeAway };
        await pos.Orders.CreateOrderWithFirstItemAsync(second, new OrderItem { ProductId = pizza.Id, Quantity = 1 });

        var stored = (await pos.Orders.GetByIdAsync(second.Id))!;
        Assert.Equal(8.50m, stored.TotalAmount);
        // It is the second order in the current cash period, so its period number is 2.
        Assert.Equal(2, stored.CashPeriodOrderNumber);
        Assert.Equal("Anna Admin", stored.CreatedByName);
    }

    /// <summary>
    /// POSView's add-product path at a table: the variants and add-on groups it reads, the variant
    /// and options picked in its windows, the line stored with the variant's table price plus the
    /// chosen add-ons.
    /// </summary>
    [Fact]
    public async Task ATableLineWithAVariantAndAddOnsTakesTheVariantsTablePricePlusTheAddOns()
    {
        using var pos = await PosDb.CreateAsync();
        var table = await pos.TableAsync(4);
        var pizza = await pos.ProductAsync(6);
        await pos.Variants.ReplaceAllAsync(pizza.Id,
        [
            new ProductPriceVariant { Label = "Small", RestaurantPrice = 8.00m, TakeAwayPrice = 7.00m, DeliveryPrice = 9.00m },
            new ProductPriceVariant { Label = "Large", RestaurantPrice = 12.00m, TakeAwayPrice = 11.00m, DeliveryPrice = 13.00m },
        ]);
        var extras = await pos.AddOns.SaveGroupAsync(pos.RestaurantId, new AddOnGroup
        {
            Name = "Extras", MaxSelect = 2,
            Options = [new AddOnOption { Name = "Cheese", Price = 1.50m }, new AddOnOption { Name = "Olives", Price = 0.80m }],
        });
        await pos.AddOns.SetProductGroupsAsync(pizza.Id, [extras.Id]);

        IOrderService orders = pos.Orders;
        var variants = (await pos.Variants.GetByProductIdAsync(pizza.Id)).ToList();
        var large = variants.Single(v => v.Label == "Large");
        var groups = await pos.AddOns.GetForProductAsync(pizza.Id);
        var olives = groups.Single().Options.Single(o => o.Name == "Olives");
        var order = new Order { RestaurantId = pos.RestaurantId, Type = OrderType.Restaurant, TableId = table.Id };
        // The caller supplies the variant's table price as UnitPrice, and the stored line adds the
        // chosen add-ons on top of it.
        await orders.CreateOrderWithFirstItemAsync(order, new OrderItem
        {
            ProductId = pizza.Id, ProductPriceVariantId = large.Id, AddOnOptionIds = [olives.Id],
            ProductName = pizza.Name, Quantity = 1, UnitPrice = large.RestaurantPrice,
        });

        var line = (await orders.GetByIdAsync(order.Id))!.Items.Single();
        // The Large variant costs 12.00 and olives add 0.80, giving 12.80.
        Assert.Equal((12.80m, "Large", "Olives"), (line.UnitPrice, line.VariantLabel, line.AddOns));
        // Another variant of the same product is a line of its own.
        await orders.AddItemToOrderAsync(order.Id, new OrderItem
        {
            ProductId = pizza.Id, ProductPriceVariantId = variants.Single(v => v.Label == "Small").Id, AddOnOptionIds = [olives.Id], Quantity = 1,
        });
        // The Small variant costs 8.00 and olives add 0.80, giving 8.80, on a separate line next
        // to the 12.80 one.
        Assert.Equal([8.80m, 12.80m], (await orders.GetByIdAsync(order.Id))!.Items.Select(i => i.UnitPrice).Order());
    }

    /// <summary>
    /// The kitchen ticket POSView prints: the food lines only; drinks and any category the
    /// restaurant excluded from the kitchen stay off.
    /// </summary>
    [Fact]
    public async Task TheKitchenTicketHoldsTheFoodAndLeavesOutCategoriesExcludedFromTheKitchen()
    {
        using var pos = await PosDb.CreateAsync();
        var starter = await pos.ProductAsync(1);
        var starters = (await pos.Categories.GetByIdAsync(starter.CategoryId!.Value))!;
        // Marks the starters category, which holds product 1, as kept off the kitchen ticket.
        starters.ExcludeFromKitchen = true;
        await pos.Categories.UpdateAsync(starters);

        IOrderService orders = pos.Orders;
        // The helper opens the order with a single unit of product 6.
        var order = await pos.OrderAsync(OrderType.TakeAway, 6);
        // The add-on list is passed as null, and adding the item still succeeds.
        await orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = (await pos.ProductAsync(11)).Id, Quantity = 2, AddOnOptionIds = null! });
        await orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = starter.Id, Quantity = 1, AddOnOptionIds = null! });
        await orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = (await pos.ProductAsync(21)).Id, Quantity = 3, AddOnOptionIds = null! });

        IKitchenTicketService kitchen = new KitchenTicketService(pos.Scope(), pos.Auth);
        var food = await kitchen.GetFoodItemsAsync((await orders.GetByIdAsync(order.Id))!);
        // The drink (product 11) and the excluded starter drop out, leaving products 6 and 21.
        Assert.Equal([6, 21], food.Select(i => int.Parse(i.ProductNumber)).Order());
        // One unit of product 6 plus three of product 21 gives 4.
        Assert.Equal(4, food.Sum(i => i.Quantity));
    }

    /// <summary>
    /// A table window's session as POSView runs it: after Save Table, lines added later are undone
    /// on leaving and the table re-opens with the saved lines; a table order never saved is
    /// discarded on leaving and frees the table.
    /// </summary>
    [Fact]
    public async Task ASavedTableReopensWithItsSavedLinesAndAnUnsavedOneIsDiscarded()
    {
        using var pos = await PosDb.CreateAsync();
        var table = await pos.TableAsync(7);
        var other = await pos.TableAsync(8);
        var cola = await pos.ProductAsync(11);
        IOrderService orders = pos.Orders;

        // The table order opens with two pizzas, and one cola is added before the snapshot.
        var order = await pos.OrderAsync(OrderType.Restaurant, 6, 2, table.Id);
        await orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = cola.Id, Quantity = 1, AddOnOptionIds = null! });
        var saved = Snapshot((await orders.GetByIdAsync(order.Id))!);           // Save Table
        await orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = cola.Id, Quantity = 1, AddOnOptionIds = null! });
        await orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = (await pos.ProductAsync(16)).Id, Quantity = 1, AddOnOptionIds = null! });
        // Restoring drops the later cola and product 16 and puts back exactly the snapshot lines.
        await orders.RestoreOpenOrderAsync(saved);                                 // leaving the table

        var reopened = (await orders.GetActiveOrdersByRestaurantAsync(pos.RestaurantId)).Single(o => o.TableId == table.Id);
        var lines = (await orders.GetByIdAsync(reopened.Id))!.Items;
        Assert.Equal(saved.Items.Select(i => (i.Id, i.ProductId, i.Quantity, i.UnitPrice)).OrderBy(i => i.Id),
            lines.Select(i => (i.Id, i.ProductId, i.Quantity, i.UnitPrice)).OrderBy(i => i.Id));
        // 2 × 9.50 for the pizzas plus 3.20 for the one saved cola.
        Assert.Equal(2 * 9.50m + 3.20m, reopened.TotalAmount);

        var unsaved = await pos.OrderAsync(OrderType.Restaurant, 11, 1, other.Id);
        // A table order that was never saved is deleted outright, which frees its table. The
        // other, restored table stays occupied.
        await orders.DiscardOpenOrderAsync(unsaved.Id);
        Assert.Null(await orders.GetByIdAsync(unsaved.Id));
        Assert.False((await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == other.Id)).IsOccupied);
        Assert.True((await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == table.Id)).IsOccupied);
    }

    /// <summary>The copy POSView keeps of a table order when the table is saved.</summary>
    private static Order Snapshot(Order source) => new()
    {
        Id = source.Id, OrderNumber = source.OrderNumber, CreatedAt = source.CreatedAt, Status = source.Status, Type = source.Type,
        DiscountPercentage = source.DiscountPercentage, RestaurantId = source.RestaurantId, TableId = source.TableId, TableNumber = source.TableNumber,
        Items = source.Items.Select(item => new OrderItem
        {
            Id = item.Id, ProductId = item.ProductId, ProductPriceVariantId = item.ProductPriceVariantId, VariantLabel = item.VariantLabel,
            AddOns = item.AddOns, ProductNumber = item.ProductNumber, ProductName = item.ProductName, Quantity = item.Quantity,
            UnitPrice = item.UnitPrice, TaxRate = item.TaxRate, OrderId = item.OrderId,
        }).ToList(),
    };
}
