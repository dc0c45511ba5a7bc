/*
 * Exports the active catalog to an Excel workbook built with ClosedXML. It writes an instructions
 * section, then one sheet each for products, categories, preparation areas, extra groups, extras,
 * inventory items and recipe lines. Every table is read untracked through the shared _context, and
 * the loaded lists feed in-memory lookups. Each sheet gets a header row from AddHeaders, data from
 * row 2 down, and formatting from FormatWorksheet before the file is saved to the given path. Each
 * sheet ends with a hidden column holding the entity's GlobalId in "D" format; the recipe sheet
 * hides two.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Services;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public sealed partial class ProductCatalogExcelService
{
    public async Task ExportCatalogAsync(string path)
    {
        var categories = await _context.Categories.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync();
        var areas = await _context.PreparationAreas.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync();
        var groups = await _context.ExtraGroups.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name).ToListAsync();
        // The ExtraGroup navigation is included so the Extras sheet can print the group name
        // without extra queries.
        var extras = await _context.Extras.AsNoTracking().Include(x => x.ExtraGroup).Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync();
        // Category and its ParentCategory are loaded so the product rows can show both names.
        var products = await _context.Products.AsNoTracking().Include(x => x.Category).ThenInclude(x => x.ParentCategory).Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync();
        // Product-extra and product-group links are loaded unfiltered; each product row later
        // keeps only its own links whose target is active.
        var productExtras = await _context.ProductExtras.AsNoTracking().Include(x => x.Extra).ToListAsync();
        var productGroups = await _context.ProductExtraGroups.AsNoTracking().Include(x => x.ExtraGroup).ToListAsync();
        // Inventory items have no IsActive filter, so archived items are exported too and marked
        // in the Archivado column.
        var inventoryItems = await _context.InventoryItems.AsNoTracking().Include(x => x.Unit).OrderBy(x => x.Name).ToListAsync();
        var allRecipeDetails = await _context.RecipeDetails.AsNoTracking().Include(x => x.InventoryItem).ToListAsync();

        // Keyed by Id, these lookups both filter recipe lines and supply their reference name and
        // GlobalId.
        var productsById = products.ToDictionary(x => x.Id);
        var extrasById = extras.ToDictionary(x => x.Id);
        // && binds tighter than ||, so a line is kept when it is a product recipe pointing at an
        // exported product, or an extra recipe pointing at an exported extra; lines for inactive
        // products or extras are dropped.
        var recipeDetails = allRecipeDetails
            .Where(x => IsProductRecipeType(x.Type) && productsById.ContainsKey(x.ReferenceId) || IsExtraRecipeType(x.Type) && extrasById.ContainsKey(x.ReferenceId))
            .ToList();

        // The workbook is disposed when the method exits, after SaveAs.
        using var workbook = new XLWorkbook();
        AddInstructions(workbook);

        var products_ws = workbook.Worksheets.Add("Productos");
        AddHeaders(products_ws, ["Id", "Nombre*", "Precio*", "Categoria*", "CategoriaPadre", "Area*", "ExtrasCompatibles", "GruposCompatibles", "Activo", "Imagen", "Foto", "GlobalId"]);

        // Row 1 holds the headers, so data starts at row 2.
        var r = 2;
        foreach (var product in products)
        {
            products_ws.Cell(r, 1).Value = product.Id;
            products_ws.Cell(r, 2).Value = product.Name;
            products_ws.Cell(r, 3).Value = product.Price;
            products_ws.Cell(r, 4).Value = product.Category?.Name ?? string.Empty;
            products_ws.Cell(r, 5).Value = product.Category?.ParentCategory?.Name ?? string.Empty;
            // A non-blank CustomAreaName wins; otherwise AreaName turns the KitchenArea value into
            // a display name.
            products_ws.Cell(r, 6).Value = string.IsNullOrWhiteSpace(product.CustomAreaName) ? AreaName(product.KitchenArea) : product.CustomAreaName;
            // Names are joined with ";", e.g. "Queso;Tocino"; Extra is known non-null past the
            // filter, which skips links whose extra is missing or inactive.
            products_ws.Cell(r, 7).Value = string.Join(";", productExtras.Where(x => x.ProductId == product.Id && x.Extra?.IsActive == true).Select(x => x.Extra!.Name));
            products_ws.Cell(r, 8).Value = string.Join(";", productGroups.Where(x => x.ProductId == product.Id && x.ExtraGroup?.IsActive == true).Select(x => x.ExtraGroup!.Name));
            // Only active products were loaded, so this column is always "Si".
            products_ws.Cell(r, 9).Value = product.IsActive ? "Si" : "No";
            // Column 11 (Foto) is left empty.
            products_ws.Cell(r, 10).Value = GetExportImagePath(product.ImagePath);
            products_ws.Cell(r, 12).Value = product.GlobalId.ToString("D");
            r++;
        }
        products_ws.Column(12).Hide();
        FormatWorksheet(products_ws);

        var categories_ws = workbook.Worksheets.Add("Categorias");
        AddHeaders(categories_ws, ["Nombre*", "CategoriaPadre", "GlobalId"]);
        for (var i = 0; i < categories.Count; i++)
        {
            categories_ws.Cell(i + 2, 1).Value = categories[i].Name;
            // The parent is searched only among active categories, so a child of an inactive
            // parent exports an empty parent name.
            categories_ws.Cell(i + 2, 2).Value = categories.FirstOrDefault(x => x.Id == categories[i].ParentCategoryId)?.Name ?? string.Empty;
            categories_ws.Cell(i + 2, 3).Value = categories[i].GlobalId.ToString("D");
        }
        categories_ws.Column(3).Hide();
        FormatWorksheet(categories_ws);

        var areas_ws = workbook.Worksheets.Add("Areas");
        AddHeaders(areas_ws, ["Nombre*", "GlobalId"]);
        // Non-built-in active areas are merged with three fixed names, de-duplicated
        // case-insensitively and sorted; a custom "cocina" and the fixed "Cocina" yield one row,
        // keeping "cocina", which comes first.
        var exportedAreas = areas
            .Where(x => x.IsBuiltIn is false)
            .Select(x => x.Name)
            .Concat(new[] { "Cocina", "Barra", "Ambos" })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
        for (var i = 0; i < exportedAreas.Count; i++)
        {
            areas_ws.Cell(i + 2, 1).Value = exportedAreas[i];
            // The GlobalId is matched by case-insensitive name against all active areas, built-in
            // ones included; a fixed name with no matching active area gets an empty cell.
            areas_ws.Cell(i + 2, 2).Value = areas.FirstOrDefault(x => x.Name.Equals(exportedAreas[i], StringComparison.OrdinalIgnoreCase))?.GlobalId.ToString("D") ?? string.Empty;
        }
        areas_ws.Column(2).Hide();
        FormatWorksheet(areas_ws);

        var groups_ws = workbook.Worksheets.Add("GruposExtras");
        AddHeaders(groups_ws, ["Nombre*", "Obligatorio", "Minimo", "Maximo", "Orden", "GlobalId"]);
        for (var i = 0; i < groups.Count; i++)
        {
            var row = i + 2;
            groups_ws.Cell(row, 1).Value = groups[i].Name;
            groups_ws.Cell(row, 2).Value = groups[i].IsRequired ? "Si" : "No";
            groups_ws.Cell(row, 3).Value = groups[i].MinSelections;
            groups_ws.Cell(row, 4).Value = groups[i].MaxSelections;
            groups_ws.Cell(row, 5).Value = groups[i].DisplayOrder;
            groups_ws.Cell(row, 6).Value = groups[i].GlobalId.ToString("D");
        }
        groups_ws.Column(6).Hide();
        FormatWorksheet(groups_ws);

        var extras_ws = workbook.Worksheets.Add("Extras");
        AddHeaders(extras_ws, ["Nombre*", "Precio*", "Grupo", "GlobalId"]);
        for (var i = 0; i < extras.Count; i++)
        {
            extras_ws.Cell(i + 2, 1).Value = extras[i].Name;
            extras_ws.Cell(i + 2, 2).Value = extras[i].Price;
            extras_ws.Cell(i + 2, 3).Value = extras[i].ExtraGroup?.Name ?? string.Empty;
            extras_ws.Cell(i + 2, 4).Value = extras[i].GlobalId.ToString("D");
        }
        extras_ws.Column(4).Hide();
        FormatWorksheet(extras_ws);

        var inventory_ws = workbook.Worksheets.Add("Inventario");
        AddHeaders(inventory_ws, ["Id", "Nombre*", "Unidad*", "Stock", "Minimo", "Costo*", "Archivado", "GlobalId"]);
        for (var i = 0; i < inventoryItems.Count; i++)
        {
            var item = inventoryItems[i];
            inventory_ws.Cell(i + 2, 1).Value = item.Id;
            inventory_ws.Cell(i + 2, 2).Value = item.Name;
            // The related unit's abbreviation is used when present; otherwise the item's
            // LegacyUnit text.
            inventory_ws.Cell(i + 2, 3).Value = item.Unit?.Abbreviation ?? item.LegacyUnit;
            inventory_ws.Cell(i + 2, 4).Value = item.CurrentStock;
            inventory_ws.Cell(i + 2, 5).Value = item.MinimumStock;
            inventory_ws.Cell(i + 2, 6).Value = item.CostPerUnit;
            inventory_ws.Cell(i + 2, 7).Value = item.IsArchived ? "Si" : "No";
            inventory_ws.Cell(i + 2, 8).Value = item.GlobalId.ToString("D");
        }
        inventory_ws.Column(8).Hide();
        FormatWorksheet(inventory_ws);

        var recipes_ws = workbook.Worksheets.Add("Recetas");
        AddHeaders(recipes_ws, ["Tipo*", "Referencia*", "Insumo*", "Cantidad*", "Nota", "ReferenceGlobalId", "InventoryGlobalId", "Accion"]);
        for (var i = 0; i < recipeDetails.Count; i++)
        {
            var recipeDetail = recipeDetails[i];
            var isProductRecipe = IsProductRecipeType(recipeDetail.Type);
            // The recipe type decides which lookup names the reference; the filter above
            // guarantees a hit, but a miss would still fall back to an empty cell.
            var referenceName = isProductRecipe
                ? productsById.GetValueOrDefault(recipeDetail.ReferenceId)?.Name
                : extrasById.GetValueOrDefault(recipeDetail.ReferenceId)?.Name;
            // NormalizeRecipeType sets the text written for the type instead of the raw stored
            // value.
            recipes_ws.Cell(i + 2, 1).Value = NormalizeRecipeType(recipeDetail.Type);
            recipes_ws.Cell(i + 2, 2).Value = referenceName ?? string.Empty;
            recipes_ws.Cell(i + 2, 3).Value = recipeDetail.InventoryItem?.Name ?? string.Empty;
            recipes_ws.Cell(i + 2, 4).Value = recipeDetail.Quantity;
            // Nota is always written empty, since recipe details supply no note here.
            recipes_ws.Cell(i + 2, 5).Value = string.Empty;
            recipes_ws.Cell(i + 2, 6).Value = isProductRecipe
                ? productsById.GetValueOrDefault(recipeDetail.ReferenceId)?.GlobalId.ToString("D") ?? string.Empty
                : extrasById.GetValueOrDefault(recipeDetail.ReferenceId)?.GlobalId.ToString("D") ?? string.Empty;
            recipes_ws.Cell(i + 2, 7).Value = recipeDetail.InventoryItem?.GlobalId.ToString("D") ?? string.Empty;
            // Every exported line is marked "Guardar" in the Accion column.
            recipes_ws.Cell(i + 2, 8).Value = "Guardar";
        }
        // Both reference and inventory GlobalIds are hidden, leaving only names visible.
        recipes_ws.Column(6).Hide();
        recipes_ws.Column(7).Hide();
        FormatWorksheet(recipes_ws);
        workbook.SaveAs(path);
    }
}
