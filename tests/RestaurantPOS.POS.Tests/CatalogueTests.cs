using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class CatalogueTests
{
    [Fact]
    public async Task CategoriesProductsAndVariantsKeepTheirNamesAndNumbersUnique()
    {
        using var pos = await PosDb.CreateAsync();
        var soups = new ProductCategory { RestaurantId = pos.RestaurantId, Name = " Soups ", SortOrder = 9 };
        await pos.Categories.CreateAsync(soups);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pos.Categories.CreateAsync(new ProductCategory { RestaurantId = pos.RestaurantId, Name = "SOUPS" }));
        var drinks = new ProductCategory { RestaurantId = pos.RestaurantId, Name = "drinks" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Categories.CreateAsync(drinks));  // starter menu has it

        Product Soup(string name, int? number) => new()
        {
            RestaurantId = pos.RestaurantId, Name = name, ProductNumber = number, Category = "Soups", CategoryId = soups.Id,
            Price = 4.50m, TakeAwayPrice = 4.50m, DeliveryPrice = 5.00m, TaxRate = 7m, IsAvailable = true,
        };
        var lentil = Soup("Lentil soup", 30);
        await pos.Products.CreateAsync(lentil);
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Products.CreateAsync(Soup("lentil SOUP", 31)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Products.CreateAsync(Soup("Tomato soup", 30)));

        await pos.Variants.ReplaceAllAsync(lentil.Id,
        [
            new ProductPriceVariant { Label = "Small", RestaurantPrice = 4.50m, TakeAwayPrice = 4.00m, DeliveryPrice = 5.00m },
            new ProductPriceVariant { Label = "Large ", RestaurantPrice = 6.50m, TakeAwayPrice = 6.00m, DeliveryPrice = 7.00m },
        ]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Variants.ReplaceAllAsync(lentil.Id,
            [new ProductPriceVariant { Label = "A", RestaurantPrice = 1m, TakeAwayPrice = 1m, DeliveryPrice = 1m },
             new ProductPriceVariant { Label = "a", RestaurantPrice = 1m, TakeAwayPrice = 1m, DeliveryPrice = 1m }]));
        var variants = (await pos.Variants.GetByProductIdAsync(lentil.Id)).ToList();
        Assert.Equal(["Small", "Large"], variants.Select(v => v.Label));

        // An order takes the variant's price for its order type.
        var order = new Order { RestaurantId = pos.RestaurantId, Type = OrderType.TakeAway };
        await pos.Orders.CreateOrderWithFirstItemAsync(order, new OrderItem { ProductId = lentil.Id, ProductPriceVariantId = variants[1].Id, Quantity = 1 });
        Assert.Equal(6.00m, (await pos.Orders.GetByIdAsync(order.Id))!.TotalAmount);

        // Deleting the category takes its products and variants off sale.
        await pos.Categories.DeleteAsync(soups.Id);
        Assert.True((await pos.Db.Products.AsNoTracking().SingleAsync(p => p.Id == lentil.Id)).IsDeleted);
        Assert.All(await pos.Db.ProductPriceVariants.AsNoTracking().Where(v => v.ProductId == lentil.Id).ToListAsync(), v => Assert.False(v.IsActive));
    }

    [Fact]
    public async Task APriceChangeIsPreviewedThenAppliedAsPreviewed()
    {
        using var pos = await PosDb.CreateAsync();
        var pizza = await pos.ProductAsync(6);
        var request = new PriceChangeRequest([pizza.CategoryId!.Value], PriceTargets.TakeAway | PriceTargets.Delivery, PriceChangeMode.Percent, 10m, 0.50m);

        var preview = await pos.PriceChanges.PreviewAsync(pos.RestaurantId, request);
        Assert.Equal(10, preview.Count);                                        // 5 pizzas x 2 prices
        var margherita = preview.Single(r => r.ProductId == pizza.Id && r.Target == PriceTargets.TakeAway);
        Assert.Equal((9.50m, 10.50m), (margherita.OldPrice, margherita.NewPrice)); // 10.45 to the next 0.50

        Assert.Equal(10, await pos.PriceChanges.ApplyAsync(pos.RestaurantId, request));
        var stored = await pos.ProductAsync(6);
        Assert.Equal((9.50m, 10.50m, 10.50m), (stored.Price, stored.TakeAwayPrice, stored.DeliveryPrice));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pos.PriceChanges.PreviewAsync(pos.RestaurantId, request with { Mode = PriceChangeMode.Percent, Value = -100m }));
    }
}
