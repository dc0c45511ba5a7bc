/*
 * Round-trips the product catalogue through an Excel workbook. The test saves categories, extras,
 * an extra group, a preparation area, an inventory item, three products with their links and a
 * recipe, exports them, and builds an import preview from the same file. The preview must find
 * every product as an update, with nothing new, skipped or carrying an image. The Productos and
 * Recetas sheets are then read directly with ClosedXML to check the exported cells, and a final
 * count shows the preview added no product.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using Xunit;

namespace RestaurantPOS.Client.Tests;

public sealed class CatalogExcelTests : IDisposable
{
    private readonly ClientDatabase _db = new();
    /// <summary>
    /// A unique name in the temp folder keeps runs apart. Dispose removes the file even when the
    /// test fails before exporting, since File.Delete ignores a missing file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"catalogo-{Guid.NewGuid():N}.xlsx");

    public void Dispose()
    {
        _db.Dispose();
        File.Delete(_path);
    }

    [Fact]
    public async Task ExportedCatalogueReadsBackAsUpdatesOfTheSameProductsWithNothingNewOrSkipped()
    {
        var food = new Category { Name = "Comida" };
        var drinks = new Category { Name = "Bebidas" };
        var salsas = new ExtraGroup { Name = "Salsas", IsRequired = true, MinSelections = 1, MaxSelections = 2, DisplayOrder = 3 };
        var grill = new PreparationArea { Name = "Parrilla" };
        var flour = new InventoryItem { Name = "Harina", UnitId = 1, CurrentStock = 1000, CostPerUnit = 0.02m };
        // These are saved first so their ids exist for the subcategory, the grouped extra and the
        // products below.
        _db.Save(food, drinks, salsas, grill, flour);
        // Refrescos sits under Bebidas, which the export writes as its parent category.
        var sodas = new Category { Name = "Refrescos", ParentCategoryId = drinks.Id };
        var cheese = new Extra { Name = "Extra queso", Price = 15 };
        var bbq = new Extra { Name = "Salsa BBQ", Price = 5, ExtraGroupId = salsas.Id };
        _db.Save(sodas, cheese, bbq);
        var pizza = new Product { Name = "Pizza", Price = 120, CategoryId = food.Id, KitchenArea = KitchenArea.Kitchen, InventoryType = InventoryType.Recipe };
        // No KitchenArea is set here; its CustomAreaName matches the saved Parrilla area, and that
        // name is what the area column shows.
        var steak = new Product { Name = "Arrachera", Price = 250, CategoryId = food.Id, CustomAreaName = "Parrilla" };
        var cola = new Product { Name = "Cola", Price = 30, CategoryId = sodas.Id, KitchenArea = KitchenArea.Bar };
        _db.Save(pizza, steak, cola);
        _db.Save(
            new ProductExtra { ProductId = pizza.Id, ExtraId = cheese.Id },
            new ProductExtraGroup { ProductId = steak.Id, ExtraGroupId = salsas.Id },
            new RecipeDetail { Type = "producto", ReferenceId = pizza.Id, InventoryItemId = flour.Id, Quantity = 200 });
        using var context = _db.NewContext();
        var service = new ProductCatalogExcelService(context, _db.Services.GetRequiredService<IServiceScopeFactory>());

        await service.ExportCatalogAsync(_path);
        var preview = await service.BuildImportPreviewAsync(_path);

        Assert.True(preview.IsValid, string.Join(Environment.NewLine, preview.Errors));
        // Every exported product already exists, so the preview counts all three as updates and
        // none as creates.
        Assert.Equal((0, 3, 0), (preview.Creates, preview.Updates, preview.Images));
        Assert.Empty(preview.SkippedProducts);
        Assert.Empty(preview.SkippedRecipes);
        using var workbook = new XLWorkbook(_path);
        // Row 1 is the header. Columns 2 and 4 to 8 hold name, category, parent category, area,
        // extras and extra groups, and the rows come out in name order even though the products
        // were saved as Pizza, Arrachera, Cola.
        var products = workbook.Worksheet("Productos").RowsUsed().Skip(1)
            .Select(row => (row.Cell(2).GetString(), row.Cell(4).GetString(), row.Cell(5).GetString(), row.Cell(6).GetString(), row.Cell(7).GetString(), row.Cell(8).GetString()))
            .ToList();
        // KitchenArea Bar and Kitchen are written as Barra and Cocina; the steak's group shows
        // under extra groups, not extras.
        Assert.Equal(
            [("Arrachera", "Comida", "", "Parrilla", "", "Salsas"), ("Cola", "Refrescos", "Bebidas", "Barra", "", ""), ("Pizza", "Comida", "", "Cocina", "Extra queso", "")],
            products);
        // Row 2 is the only recipe row, right under the header.
        var recipe = workbook.Worksheet("Recetas").Row(2);
        Assert.Equal(("producto", "Pizza", "Harina", 200m), (recipe.Cell(1).GetString(), recipe.Cell(2).GetString(), recipe.Cell(3).GetString(), recipe.Cell(4).GetValue<decimal>()));
        using var check = _db.NewContext();
        // Still three products: building the preview did not add any.
        Assert.Equal(3, await check.Products.CountAsync());
    }
}
