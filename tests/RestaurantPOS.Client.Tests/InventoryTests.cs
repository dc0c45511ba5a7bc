/*
 * Tests InventoryService, the recipe editor and the inventory import against a ClientDatabase. The
 * constructor writes the fixtures: a pizza recipe of 200 flour and 80 cheese per unit, a soda
 * drawn directly from a canned-soda item, and an extra cheese that takes 30 cheese. Each test
 * saves orders or settings through that database. It then checks stock by reading it back in a
 * fresh, non-tracking context, so results show what was stored rather than tracked entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Services;
using Xunit;

namespace RestaurantPOS.Client.Tests;

public sealed class InventoryTests : IDisposable
{
    private readonly ClientDatabase _db = new();
    private readonly InventoryService _inventory;
    private readonly InventoryItem _flour = new() { Name = "Harina", UnitId = 1, CurrentStock = 1000 };
    private readonly InventoryItem _cheese = new() { Name = "Queso", UnitId = 1, CurrentStock = 500 };
    private readonly InventoryItem _sodaStock = new() { Name = "Refresco lata", UnitId = 5, CurrentStock = 24 };
    private readonly Category _category = new() { Name = "Comida" };
    private readonly Product _pizza = new() { Name = "Pizza", Price = 100, InventoryType = InventoryType.Recipe };
    private readonly Product _soda = new() { Name = "Refresco", Price = 20, InventoryType = InventoryType.Direct };
    private readonly Extra _extraCheese = new() { Name = "Extra queso", Price = 15 };

    public InventoryTests()
    {
        // The service is built from the database's provider rather than resolved from it, so this
        // class owns it and disposes it before the database.
        _inventory = ActivatorUtilities.CreateInstance<InventoryService>(_db.Services);
        // These are saved before the products so the category and stock-item ids exist for the
        // foreign keys set next.
        _db.Save(_category, _flour, _cheese, _sodaStock, _extraCheese);
        _pizza.CategoryId = _soda.CategoryId = _category.Id;
        _soda.StockInventoryItemId = _sodaStock.Id;
        // The pizza is saved before the recipe rows that reference its id. Rows typed "producto"
        // belong to a product and rows typed "extra" to an extra.
        _db.Save(_pizza);
        _db.Save(_soda,
            new RecipeDetail { Type = "producto", ReferenceId = _pizza.Id, InventoryItemId = _flour.Id, Quantity = 200 },
            new RecipeDetail { Type = "producto", ReferenceId = _pizza.Id, InventoryItemId = _cheese.Id, Quantity = 80 },
            new RecipeDetail { Type = "extra", ReferenceId = _extraCheese.Id, InventoryItemId = _cheese.Id, Quantity = 30 });
    }

    public void Dispose()
    {
        _inventory.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// Stores a paid order for user 1 with the given lines.
    /// </summary>
    private Order SaveOrder(params OrderItem[] items)
    {
        var order = new Order { UserId = 1, Status = OrderStatus.Paid };
        foreach (var item in items) order.OrderItems.Add(item);
        _db.Save(order);
        return order;
    }

    /// <summary>
    /// Reads in a fresh context without tracking, so the value comes from the database and not from
    /// a cached entity.
    /// </summary>
    private decimal Stock(InventoryItem item)
    {
        using var context = _db.NewContext();
        return context.InventoryItems.AsNoTracking().Single(value => value.Id == item.Id).CurrentStock;
    }

    [Fact]
    public void PaidSaleConsumesRecipeDirectStockAndExtrasButNotCancelledLines()
    {
        var pizzaLine = new OrderItem { ProductId = _pizza.Id, Quantity = 2, UnitPrice = 100 };
        pizzaLine.Extras.Add(new OrderItemExtra { ExtraId = _extraCheese.Id, Quantity = 1, UnitPrice = 15 });
        var order = SaveOrder(
            pizzaLine,
            new OrderItem { ProductId = _soda.Id, Quantity = 3, UnitPrice = 20 },
            new OrderItem { ProductId = _pizza.Id, Quantity = 4, UnitPrice = 100, Status = ItemStatus.Cancelled });

        // The program announces the paid sale; the inventory service is subscribed to it.
        _db.Services.GetRequiredService<ISalesEventService>().NotifySaleCompleted(order);

        // Two pizzas take 2×200 = 400 flour, leaving 600. Cheese loses 2×80 for the pizzas and 30
        // for one extra, leaving 310. Three sodas leave 21. The cancelled line of four pizzas
        // takes nothing.
        Assert.Equal(1000 - 2 * 200, Stock(_flour));
        Assert.Equal(500 - 2 * 80 - 30, Stock(_cheese));
        Assert.Equal(24 - 3, Stock(_sodaStock));
        using var context = _db.NewContext();
        var movements = context.InventoryTransactions.AsNoTracking().ToList();
        // There is one movement per consumption: pizza flour, pizza cheese, soda cans and the
        // extra's cheese. The cancelled line adds none.
        Assert.Equal(4, movements.Count);
        Assert.All(movements, movement =>
        {
            Assert.Equal(TransactionType.Sale, movement.Type);
            Assert.Equal(order.Id, movement.ReferenceId);
        });
        // The extra's movement is found by its note and carries a negative quantity.
        Assert.Equal(-30m, movements.Single(movement => movement.Note == "Venta Extra: Extra queso").Quantity);
    }

    [Fact]
    public async Task ShortageIsReportedBeforeTheSaleAcrossLinesOfTheSameIngredient()
    {
        // Each line alone fits the 1000 g of flour; together they need 1200 g.
        var order = SaveOrder(
            new OrderItem { ProductId = _pizza.Id, Quantity = 3, UnitPrice = 100 },
            new OrderItem { ProductId = _pizza.Id, Quantity = 3, UnitPrice = 100 },
            new OrderItem { ProductId = _pizza.Id, Quantity = 9, UnitPrice = 100, Status = ItemStatus.Cancelled });

        // Needs are summed per ingredient: the two active lines need 6×200 = 1200 flour against
        // 1000 in stock, and the cancelled nine are ignored.
        var message = await _inventory.ValidateOrderStockAsync(order);

        Assert.Equal("Existencia insuficiente de 'Harina'. Disponible: 1000; requerido: 1200.", message);
        // Five pizzas need exactly 1000 and pass; six need 1200 and fail; 25 sodas exceed the 24
        // cans.
        Assert.True(await _inventory.CheckStockAsync(_pizza.Id, 5));
        Assert.False(await _inventory.CheckStockAsync(_pizza.Id, 6));
        Assert.False(await _inventory.CheckStockAsync(_soda.Id, 25));
        // Validation and stock checks leave the stored stock untouched.
        Assert.Equal(1000, Stock(_flour));
    }

    [Fact]
    public async Task ValidationRefusesArchivedStockAndRecipesWithoutIngredients()
    {
        var emptyRecipe = new Product { Name = "Ensalada", Price = 50, CategoryId = _category.Id, InventoryType = InventoryType.Recipe };
        _db.Save(emptyRecipe);
        using (var context = _db.NewContext())
        {
            // The archive flag is written through a separate context, as another screen would.
            context.InventoryItems.Single(value => value.Id == _sodaStock.Id).IsArchived = true;
            context.SaveChanges();
        }

        // An archived stock item and a recipe product without ingredients are each refused with
        // their own message.
        Assert.Equal("El insumo 'Refresco lata' está archivado.",
            await _inventory.ValidateOrderStockAsync(SaveOrder(new OrderItem { ProductId = _soda.Id, Quantity = 1 })));
        Assert.Equal("El producto 'Ensalada' está configurado como receta, pero no tiene insumos.",
            await _inventory.ValidateOrderStockAsync(SaveOrder(new OrderItem { ProductId = emptyRecipe.Id, Quantity = 1 })));
    }

    [Fact]
    public void RecipeEditorShowsTheChosenExtrasStoredIngredientsWithTheirCost()
    {
        var bacon = new InventoryItem { Name = "Tocino", UnitId = 1, CurrentStock = 300, CostPerUnit = 0.25m };
        // An inactive extra is stored too; the single entry in AvailableReferences below shows it
        // is not offered.
        _db.Save(bacon, new Extra { Name = "Extra inactivo", Price = 5, IsActive = false });
        _db.Save(new RecipeDetail { Type = "extra", ReferenceId = _extraCheese.Id, InventoryItemId = bacon.Id, Quantity = 12 });
        using (var context = _db.NewContext())
        {
            context.InventoryItems.Single(value => value.Id == _cheese.Id).CostPerUnit = 0.1m;
            context.SaveChanges();
        }
        var editor = new RecipesViewModel(_db.NewContext(), new SecureAuthenticationService(_db.Services.GetRequiredService<IServiceScopeFactory>()));

        editor.SelectedRecipeType = "Extra";
        var reference = Assert.Single(editor.AvailableReferences);
        editor.SelectedReference = reference;

        Assert.Equal("Extra queso", reference.Name);
        Assert.Equal(["Queso", "Tocino"], editor.CurrentIngredients.Select(row => row.InventoryItem.Name).Order());
        // Cheese costs 30×0.1 = 3 and bacon 12×0.25 = 3, so the total is 6. Only rows for the
        // selected extra count, not the pizza's recipe.
        Assert.Equal(30 * 0.1m + 12 * 0.25m, editor.TotalCost);
        Assert.True(editor.IsRecipeConfigVisible);
        Assert.False(editor.IsProductConfigVisible);

        editor.RemoveIngredient(editor.CurrentIngredients.Single(row => row.InventoryItemId == bacon.Id));

        // Removing the bacon row leaves only the cheese's 3.
        Assert.Equal(3m, editor.TotalCost);
    }

    [Fact]
    public async Task InventoryImportReadsADecimalCommaStockAsTheDecimalItIs()
    {
        // A unique temporary name, so separate runs do not collide on one file.
        var path = Path.Combine(Path.GetTempPath(), $"inventario-{Guid.NewGuid():N}.xlsx");
        using var context = _db.NewContext();
        var service = new InventoryRecipesExcelService(context);
        await service.CreateInventoryTemplateAsync(path);
        using (var workbook = new ClosedXML.Excel.XLWorkbook(path))
        {
            var sheet = workbook.Worksheet("Inventario");
            // Stock typed as text in a sheet written with a decimal comma.
            sheet.Cell(2, 2).Value = "Sal";
            sheet.Cell(2, 3).Value = "Kilogramo";
            // The stock cell holds the text "1,5", not a number.
            sheet.Cell(2, 4).Value = "1,5";
            sheet.Cell(2, 6).Value = 20;
            workbook.Save();
        }

        var preview = await service.PreviewInventoryAsync(path);
        File.Delete(path);

        Assert.Empty(preview.Errors);
        // The comma is read as a decimal separator, so "1,5" becomes 1.5 and not 15.
        Assert.Equal(1.5m, Assert.Single(preview.Rows).Stock);
    }
}
