/*
 * Seeds a month of orders with recipe-based and direct-stock products and runs the inventory
 * service's sale processing on the two paid orders in the period. It then checks each
 * MetricsService query against figures worked out by hand. Open orders, orders outside the period
 * and cancelled lines are planted so that each query must leave them out. The metrics service gets
 * a fresh context, so it reads only what was saved.
 */
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Services;
using Xunit;

namespace RestaurantPOS.Client.Tests;

public sealed class MetricsTests : IDisposable
{
    /// <summary>
    /// From and To span all of May, and To ends at 23:59:59 so the last day counts in full; the
    /// April 30 order falls just before From.
    /// </summary>
    private static readonly DateTime From = new(2026, 5, 1);
    private static readonly DateTime To = new(2026, 5, 31, 23, 59, 59);
    private readonly ClientDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task SummaryCostsAlertsTopProductsAndConsumptionForPaidOrdersInThePeriod()
    {
        var category = new Category { Name = "Comida" };
        var flour = new InventoryItem { Name = "Harina", UnitId = 1, CurrentStock = 5000, MinimumStock = 200, CostPerUnit = 0.01m };
        var cheese = new InventoryItem { Name = "Queso", UnitId = 1, CurrentStock = 100, CostPerUnit = 0.05m };
        // After the sales the cans drop from 12 to 9, under their minimum of 12, which makes them
        // the only alert; flour keeps 4600 over its minimum of 200.
        var cans = new InventoryItem { Name = "Refresco lata", UnitId = 5, CurrentStock = 12, MinimumStock = 12, CostPerUnit = 8 };
        var extraCheese = new Extra { Name = "Extra queso", Price = 15 };
        _db.Save(category, flour, cheese, cans, extraCheese);
        // Pizza draws on its recipe, soda on one can per unit through StockInventoryItemId, and
        // water on neither.
        var pizza = new Product { Name = "Pizza", Price = 100, CategoryId = category.Id, InventoryType = InventoryType.Recipe };
        var soda = new Product { Name = "Refresco", Price = 20, CategoryId = category.Id, InventoryType = InventoryType.Direct, StockInventoryItemId = cans.Id };
        var water = new Product { Name = "Agua", Price = 10, CategoryId = category.Id };
        _db.Save(pizza, soda, water);
        _db.Save(
            new RecipeDetail { Type = "producto", ReferenceId = pizza.Id, InventoryItemId = flour.Id, Quantity = 200 },
            new RecipeDetail { Type = "producto", ReferenceId = pizza.Id, InventoryItemId = cheese.Id, Quantity = 10 },
            new RecipeDetail { Type = "extra", ReferenceId = extraCheese.Id, InventoryItemId = cheese.Id, Quantity = 30 });

        var pizzaLine = new OrderItem { ProductId = pizza.Id, Quantity = 2, UnitPrice = 100 };
        pizzaLine.Extras.Add(new OrderItemExtra { ExtraId = extraCheese.Id, Quantity = 1, UnitPrice = 15 });
        var first = Order(OrderStatus.Paid, new DateTime(2026, 5, 10, 13, 0, 0), 235,
            pizzaLine, Line(soda, 1));
        // The cancelled pizza line of 5 must count in no sales, cost or consumption figure.
        var second = Order(OrderStatus.Paid, new DateTime(2026, 5, 11, 21, 0, 0), 40,
            Line(soda, 2), Line(pizza, 5, ItemStatus.Cancelled));
        var open = Order(OrderStatus.Open, new DateTime(2026, 5, 12, 12, 0, 0), 200, Line(soda, 10));
        var earlier = Order(OrderStatus.Paid, new DateTime(2026, 4, 30, 23, 0, 0), 500, Line(pizza, 5));
        _db.Save(first, second, open, earlier);
        var inventory = ActivatorUtilities.CreateInstance<InventoryService>(_db.Services);
        // Only the two paid orders in range go through ProcessSaleAsync, which takes down the
        // stock that the alert and consumption queries read.
        await inventory.ProcessSaleAsync(first);
        await inventory.ProcessSaleAsync(second);

        using var context = _db.NewContext();
        var metrics = new MetricsService(context);

        var summary = await metrics.GetSummaryAsync(From, To);
        // 275 is the two in-range payments, 235 + 40; the open order's 200 and April's 500 are
        // left out.
        Assert.Equal(275m, summary.TotalSales);
        // Pizza 2 x (200 g x 0.01 + 10 g x 0.05) + extra 30 g x 0.05 + soda 3 x 8.
        Assert.Equal(2 * 2.5m + 1.5m + 3 * 8m, summary.EstimatedCost);
        Assert.Equal(275m - 30.5m, summary.EstimatedProfit);

        var costs = await metrics.GetProductCostsAsync();
        Assert.Equal(["Pizza", "Refresco"], costs.Select(cost => cost.ProductName));
        Assert.Equal(2.5m, costs[0].Cost);
        // The soda's margin is (20 - 8) / 20 = 60 percent.
        Assert.Equal(60m, costs[1].MarginPercentage);

        var alerts = await metrics.GetStockAlertsAsync();
        var alert = Assert.Single(alerts);
        Assert.Equal(("Refresco lata", 9m, "pza"), (alert.IngredientName, alert.CurrentStock, alert.Unit));

        var top = await metrics.GetTopProductsAsync(From, To);
        // Refresco comes first on 3 units sold, though Pizza earns more; pizza revenue is 2 x 100,
        // without its extra.
        Assert.Equal([("Refresco", 3, 60m), ("Pizza", 2, 200m)],
            top.Select(product => (product.ProductName, product.QuantitySold, product.Revenue)));

        // The upper bound is now plus a minute, not To, so it takes in what ProcessSaleAsync
        // recorded while the test ran. Flour is 2 x 200, and cheese is 2 x 10 plus 30 for the
        // extra.
        var consumption = await metrics.GetIngredientConsumptionAsync(From, DateTime.Now.AddMinutes(1));
        Assert.Equal([("Harina", 400m, "g"), ("Queso", 50m, "g"), ("Refresco lata", 3m, "pza")],
            consumption.Select(item => (item.IngredientName, item.ConsumedQuantity, item.Unit)));
    }

    private static OrderItem Line(Product product, int quantity, ItemStatus status = ItemStatus.Pending)
        => new() { ProductId = product.Id, Quantity = quantity, UnitPrice = product.Price, Status = status };

    /// <summary>
    /// The creation time and the single cash payment both carry the given time, so the period
    /// filters see one date per order.
    /// </summary>
    private static Order Order(OrderStatus status, DateTime paidAt, decimal amount, params OrderItem[] items)
    {
        var order = new Order { UserId = 1, Status = status, CreatedAt = paidAt };
        foreach (var item in items) order.OrderItems.Add(item);
        order.Payments.Add(new Payment { Amount = amount, CashAmount = amount, PaymentMethod = "Cash", CreatedAt = paidAt });
        return order;
    }
}
