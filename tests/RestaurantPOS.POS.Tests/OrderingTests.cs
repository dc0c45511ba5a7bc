using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Domain;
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
        var extras = await pos.AddOns.SaveGroupAsync(pos.RestaurantId, new AddOnGroup
        {
            Name = "Extras", MaxSelect = 2,
            Options = [new AddOnOption { Name = "Cheese", Price = 1.50m }, new AddOnOption { Name = "Bacon", Price = 2.00m }],
        });
        await pos.AddOns.SetProductGroupsAsync(pizza.Id, [extras.Id]);

        var order = new Order { RestaurantId = pos.RestaurantId, Type = OrderType.Restaurant, TableId = table.Id };
        await pos.Orders.CreateOrderWithFirstItemAsync(order, new OrderItem
        {
            ProductId = pizza.Id, Quantity = 2, AddOnOptionIds = extras.Options.Select(o => o.Id).ToList(),
        });
        await pos.Orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = cola.Id, Quantity = 1 });
        await pos.Orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = cola.Id, Quantity = 2 });

        var stored = (await pos.Orders.GetByIdAsync(order.Id))!;
        Assert.Equal(1, stored.OrderNumber);
        Assert.Equal(1, stored.TableNumber);
        Assert.True((await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == table.Id)).IsOccupied);
        var pizzaLine = stored.Items.Single(i => i.ProductId == pizza.Id);
        Assert.Equal(13.00m, pizzaLine.UnitPrice);          // 9.50 + 1.50 + 2.00
        Assert.Equal("Cheese, Bacon", pizzaLine.AddOns);
        Assert.Equal(3, stored.Items.Single(i => i.ProductId == cola.Id).Quantity);
        Assert.Equal(26.00m + 9.60m, stored.TotalAmount);

        var colaLine = stored.Items.Single(i => i.ProductId == cola.Id);
        await pos.Orders.DecreaseItemQuantityAsync(order.Id, cola.Id);
        await pos.Orders.UpdateOrderItemUnitPriceAsync(order.Id, pizzaLine.Id, 12.00m);
        await pos.Orders.ApplyDiscountAsync(order.Id, 10m);
        stored = (await pos.Orders.GetByIdAsync(order.Id))!;
        Assert.Equal(24.00m + 6.40m, stored.SubtotalAmount);
        Assert.Equal(27.36m, stored.TotalAmount);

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
        Assert.Equal(2, stored.CashPeriodOrderNumber);
        Assert.Equal("Anna Admin", stored.CreatedByName);
    }
}
