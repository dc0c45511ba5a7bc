/*
 * Exercises the catalogue services against a fresh PosDb per test, which, unless setUp is false,
 * already holds a restaurant with the starter menu. Categories, products and price variants are
 * created through their services and checked for trimmed, case-insensitive uniqueness. Price
 * changes are previewed and then applied with the same request. The starter menu is loaded into an
 * empty restaurant in two languages. Menu details, images and display settings are saved and read
 * back through new MenuDetailsService instances, so the checks see stored values and not the
 * objects the test passed in.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class CatalogueTests
{
    [Fact]
    public async Task CategoriesProductsAndVariantsKeepTheirNamesAndNumbersUnique()
    {
        using var pos = await PosDb.CreateAsync();
        // The padded " Soups " lets the next call with "SOUPS" show that names are compared
        // trimmed and regardless of case.
        var soups = new ProductCategory { RestaurantId = pos.RestaurantId, Name = " Soups ", SortOrder = 9 };
        await pos.Categories.CreateAsync(soups);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pos.Categories.CreateAsync(new ProductCategory { RestaurantId = pos.RestaurantId, Name = "SOUPS" }));
        var drinks = new ProductCategory { RestaurantId = pos.RestaurantId, Name = "drinks" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Categories.CreateAsync(drinks));  // starter menu has it

        // The local factory makes the two refused products below differ from lentil soup only in
        // name or number; CategoryId is read from soups after CreateAsync has given it an Id.
        Product Soup(string name, int? number) => new()
        {
            RestaurantId = pos.RestaurantId, Name = name, ProductNumber = number, Category = "Soups", CategoryId = soups.Id,
            Price = 4.50m, TakeAwayPrice = 4.50m, DeliveryPrice = 5.00m, TaxRate = 7m, IsAvailable = true,
        };
        var lentil = Soup("Lentil soup", 30);
        await pos.Products.CreateAsync(lentil);
        // A name repeated in another case is refused even with a new number, and a new name with
        // the used number 30 is refused too, so both must be unique.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Products.CreateAsync(Soup("lentil SOUP", 31)));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Products.CreateAsync(Soup("Tomato soup", 30)));

        await pos.Variants.ReplaceAllAsync(lentil.Id,
        [
            new ProductPriceVariant { Label = "Small", RestaurantPrice = 4.50m, TakeAwayPrice = 4.00m, DeliveryPrice = 5.00m },
            new ProductPriceVariant { Label = "Large ", RestaurantPrice = 6.50m, TakeAwayPrice = 6.00m, DeliveryPrice = 7.00m },
        ]);
        // The duplicate labels "A" and "a" make the whole replacement fail, and the read-back
        // still finds Small and Large, with "Large " trimmed, so a refused replacement keeps the
        // earlier set.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Variants.ReplaceAllAsync(lentil.Id,
            [new ProductPriceVariant { Label = "A", RestaurantPrice = 1m, TakeAwayPrice = 1m, DeliveryPrice = 1m },
             new ProductPriceVariant { Label = "a", RestaurantPrice = 1m, TakeAwayPrice = 1m, DeliveryPrice = 1m }]));
        var variants = (await pos.Variants.GetByProductIdAsync(lentil.Id)).ToList();
        Assert.Equal(["Small", "Large"], variants.Select(v => v.Label));

        // An order takes the variant's price for its order type.
        var order = new Order { RestaurantId = pos.RestaurantId, Type = OrderType.TakeAway };
        // The order uses variants[1], Large, whose take-away price of 6.00 becomes the total
        // instead of the product's own 4.50.
        await pos.Orders.CreateOrderWithFirstItemAsync(order, new OrderItem { ProductId = lentil.Id, ProductPriceVariantId = variants[1].Id, Quantity = 1 });
        Assert.Equal(6.00m, (await pos.Orders.GetByIdAsync(order.Id))!.TotalAmount);

        // Deleting the category takes its products and variants off sale.
        await pos.Categories.DeleteAsync(soups.Id);
        // AsNoTracking makes the flags come from the database and not from the lentil instance
        // this context already tracks.
        Assert.True((await pos.Db.Products.AsNoTracking().SingleAsync(p => p.Id == lentil.Id)).IsDeleted);
        Assert.All(await pos.Db.ProductPriceVariants.AsNoTracking().Where(v => v.ProductId == lentil.Id).ToListAsync(), v => Assert.False(v.IsActive));
    }

    [Fact]
    public async Task APriceChangeIsPreviewedThenAppliedAsPreviewed()
    {
        using var pos = await PosDb.CreateAsync();
        var pizza = await pos.ProductAsync(6);
        // The arguments are the pizza category, the take-away and delivery targets combined as
        // flags, a 10 percent change and a 0.50 rounding step.
        var request = new PriceChangeRequest([pizza.CategoryId!.Value], PriceTargets.TakeAway | PriceTargets.Delivery, PriceChangeMode.Percent, 10m, 0.50m);

        var preview = await pos.PriceChanges.PreviewAsync(pos.RestaurantId, request);
        Assert.Equal(10, preview.Count);                                        // 5 pizzas x 2 prices
        var margherita = preview.Single(r => r.ProductId == pizza.Id && r.Target == PriceTargets.TakeAway);
        Assert.Equal((9.50m, 10.50m), (margherita.OldPrice, margherita.NewPrice)); // 10.45 to the next 0.50

        // ApplyAsync reports how many prices it wrote, the same 10 that the preview listed.
        Assert.Equal(10, await pos.PriceChanges.ApplyAsync(pos.RestaurantId, request));
        var stored = await pos.ProductAsync(6);
        // The restaurant price was not targeted and stays 9.50, while both targeted prices go from
        // 9.50 to 10.50.
        Assert.Equal((9.50m, 10.50m, 10.50m), (stored.Price, stored.TakeAwayPrice, stored.DeliveryPrice));
        // A change of -100 percent is refused during the preview, before anything could be
        // applied.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pos.PriceChanges.PreviewAsync(pos.RestaurantId, request with { Mode = PriceChangeMode.Percent, Value = -100m }));
    }

    [Fact]
    public async Task APercentChangeOnOneCategoryReachesItsVariantsAndAProductMovedIntoItRoundedAsMoneyRounding()
    {
        using var pos = await PosDb.CreateAsync();
        // The lasagne gets two sizes before the change so that its variants are in the category's
        // scope.
        var pasta = (await pos.Categories.GetByRestaurantIdAsync(pos.RestaurantId)).Single(c => c.Name == "Pasta");
        var lasagne = await pos.ProductAsync(24);
        await pos.Variants.ReplaceAllAsync(lasagne.Id,
        [
            new ProductPriceVariant { Label = "Small", RestaurantPrice = 8.30m, TakeAwayPrice = 8.10m, DeliveryPrice = 8.50m },
            new ProductPriceVariant { Label = "Large", RestaurantPrice = 12.90m, TakeAwayPrice = 12.70m, DeliveryPrice = 13.10m },
        ]);
        // The Products screen moves garlic bread from the starters into pasta and gives it a barcode.
        var garlicBread = await pos.ProductAsync(5);
        (garlicBread.Category, garlicBread.CategoryId, garlicBread.Barcode) = (pasta.Name, pasta.Id, "4006381333931");
        // The move goes through UpdateAsync, so the price change below has to find garlic bread by
        // its new CategoryId.
        await pos.Products.UpdateAsync(garlicBread);
        Assert.Equal((pasta.Id, "4006381333931"), ((await pos.ProductAsync(5)).CategoryId, (await pos.ProductAsync(5)).Barcode));

        // A rounding step of 0 leaves plain MoneyRounding, as the row check below expects.
        var request = new PriceChangeRequest([pasta.Id], PriceTargets.Restaurant | PriceTargets.TakeAway, PriceChangeMode.Percent, 5m, 0m);
        var preview = await pos.PriceChanges.PreviewAsync(pos.RestaurantId, request);
        Assert.Equal(14, preview.Count);                                          // (4 pasta + 2 lasagne sizes + garlic bread) x 2 prices
        // For example, the small lasagne's restaurant price of 8.30 × 1.05 = 8.715 becomes 8.72.
        Assert.All(preview, row => Assert.Equal(MoneyRounding.Round(row.OldPrice * 1.05m), row.NewPrice));
        // A product with variants is priced only through its variants, so the lasagne's own price
        // gets no row.
        Assert.Null(preview.FirstOrDefault(r => r.ProductId == lasagne.Id && r.VariantId is null));
        var penne = await pos.ProductAsync(22);
        Assert.Equal(11.03m, preview.Single(r => r.ProductId == penne.Id && r.Target == PriceTargets.Restaurant).NewPrice); // 11.025 away from zero

        Assert.Equal(14, await pos.PriceChanges.ApplyAsync(pos.RestaurantId, request));
        var sizes = (await pos.Variants.GetByProductIdAsync(lasagne.Id)).ToList();
        // Take-away prices go 8.10 × 1.05 = 8.505 → 8.51 and 12.70 × 1.05 = 13.335 → 13.34, and
        // the untargeted delivery prices stay 8.50 and 13.10.
        Assert.Equal([(8.72m, 8.51m, 8.50m), (13.55m, 13.34m, 13.10m)], sizes.Select(v => (v.RestaurantPrice, v.TakeAwayPrice, v.DeliveryPrice)));
        var stored = await pos.ProductAsync(24);
        Assert.Equal((8.72m, 8.51m), (stored.Price, stored.TakeAwayPrice));          // the headline follows the first size
        // 4.73 comes from 4.50 × 1.05 = 4.725, rounded away from zero.
        Assert.Equal(4.73m, (await pos.ProductAsync(5)).Price);
        Assert.Equal(9.50m, (await pos.ProductAsync(6)).Price);                       // pizza untouched
    }

    [Fact]
    public async Task TheStarterMenuLoadsOnceIntoAnEmptyRestaurantAndIsTranslatedNotCopiedInAnotherLanguage()
    {
        // With setUp false the database is empty, so the restaurant is added by hand.
        using var pos = await PosDb.CreateAsync(setUp: false);
        var restaurant = new Restaurant { Name = "Zum Hirschen", CountryCode = "DE", CurrencyCode = "EUR" };
        pos.Db.Restaurants.Add(restaurant);
        await pos.Db.SaveChangesAsync();

        // The first call adds 25 products; the second adds nothing, so a restaurant that already
        // has the menu is not filled twice.
        Assert.Equal((25, 0), StarterMenu.AddOrTranslate(pos.Scope(), restaurant));
        Assert.Equal((0, 0), StarterMenu.AddOrTranslate(pos.Scope(), restaurant));
        var products = await pos.Scope().Products.ToListAsync();
        // The product numbers are exactly 1 to 25, with no gap and no repeat.
        Assert.Equal(Enumerable.Range(1, 25), products.Select(p => p.ProductNumber!.Value).Order());
        var cola = products.Single(p => p.Name == "Cola 0.33 l");
        Assert.Equal((3.20m, 19m, 7m), (cola.Price, cola.TaxRate, products.Single(p => p.ProductNumber == 6).TaxRate));
        Assert.True((await pos.Scope().ProductCategories.SingleAsync(c => c.Id == cola.CategoryId)).ExcludeFromKitchen);

        // Language is static and shared, so it is set back to "en" in finally, where the other
        // tests expect English names.
        StarterMenu.Language = "de";
        try
        {
            // In German nothing is added: the same category and product rows, with the same Ids,
            // take translated names and the count stays 25.
            Assert.Equal(0, StarterMenu.AddOrTranslate(pos.Scope(), restaurant).Added);
            var drinks = await pos.Scope().ProductCategories.SingleAsync(c => c.Id == cola.CategoryId);
            Assert.Equal(("Getränke", "Cola 0,33 l", 25), (drinks.Name, (await pos.Scope().Products.SingleAsync(p => p.Id == cola.Id)).Name, await pos.Scope().Products.CountAsync()));
        }
        finally
        {
            StarterMenu.Language = "en";
        }
    }

    [Fact]
    public async Task MenuDetailsWithAllergensAndAPictureComeBackForTheMenuDisplay()
    {
        using var pos = await PosDb.CreateAsync();
        var menu = new MenuDetailsService(pos.Scope(), pos.Auth);
        var margherita = await pos.ProductAsync(6);
        // The inputs are untidy on purpose: a padded description, blank ingredients, allergens
        // with a separator, a repeat and an unknown code, and a label list with an unknown entry.
        await menu.SaveDetailsAsync(margherita.Id, new ProductDetails(" Tomato, mozzarella ", "  ", "g; a x a", "2", "vegetarian, unknown"));
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3];
        await menu.SetImageAsync(margherita.Id, jpeg);
        await menu.SaveDisplayAsync(pos.RestaurantId, new MenuDisplaySettings(ShowImages: true, ShowLabels: true, ReceiptAllergens: true, ReceiptAdditives: false));

        var stored = await pos.ProductAsync(6);
        // Stored forms: the description trimmed, blank ingredients as null, allergens reduced to
        // upper-case "A,G" without the unknown x or the repeat, the unknown label dropped, and
        // HasImage set by SetImageAsync.
        Assert.Equal(("Tomato, mozzarella", null, "A,G", "2", "vegetarian", true),
            (stored.Description, stored.Ingredients, stored.Allergens, stored.Additives, stored.Labels, stored.HasImage));
        Assert.Equal(jpeg, (await new MenuDetailsService(pos.Scope(), pos.Auth).GetImagesAsync(pos.RestaurantId))[margherita.Id]);
        Assert.Equal(new MenuDisplaySettings(true, true, true, false), await new MenuDetailsService(pos.Scope(), pos.Auth).GetDisplayAsync(pos.RestaurantId));

        // One byte over MaxImageBytes is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => menu.SetImageAsync(margherita.Id, new byte[MenuDetailsService.MaxImageBytes + 1]));
        // Null removes the image, which clears HasImage and leaves GetImagesAsync empty.
        await menu.SetImageAsync(margherita.Id, null);
        Assert.False((await pos.ProductAsync(6)).HasImage);
        Assert.Empty(await new MenuDetailsService(pos.Scope(), pos.Auth).GetImagesAsync(pos.RestaurantId));
    }
}
