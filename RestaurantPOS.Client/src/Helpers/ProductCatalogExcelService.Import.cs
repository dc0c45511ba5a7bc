/*
 * Validates a product catalog workbook into an import preview, then applies an accepted preview to
 * the database. BuildImportPreviewAsync reads the sheets and drops product rows that repeat within
 * the file, or that would duplicate an existing product because they carry no identity. It then
 * checks each section against the file and the current data, and normalizes the recipe rows; its
 * own queries are all no-tracking reads. ImportAsync refuses an invalid preview. Inside an
 * execution strategy and a single transaction it upserts categories, areas, groups, extras,
 * inventory items and products in that order, saves, replaces recipes, records the audit and
 * commits.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Helpers;

public sealed partial class ProductCatalogExcelService
{
    public async Task<ProductCatalogImportPreview> BuildImportPreviewAsync(string path)
    {
        // The workbook is disposed when the method returns. The errors list is shared by
        // ReadWorkbook and every check below, so sheet-level and row-level problems end up in one
        // list.
        using var workbook = new XLWorkbook(path);
        var errors = new List<string>();
        var importData = ReadWorkbook(workbook, path, errors);

        // The existing catalog is projected once into memory, with the parent category name
        // flattened to an empty string for root categories. Row identities are then compared
        // against this list rather than queried per row.
        var currentProducts = await _context.Products.AsNoTracking()
            .Select(x => new { x.Id, x.GlobalId, x.Name, CategoryName = x.Category.Name, CategoryParentName = x.Category.ParentCategory != null ? x.Category.ParentCategory.Name : string.Empty })
            .ToListAsync();

        var existingUnits = await _context.Units.AsNoTracking().Select(unit => new { unit.Id, unit.Name, unit.Abbreviation }).ToListAsync();

        // Rows dropped for identity reasons go to rowIdentityErrors, not errors, and are reported
        // separately in the preview.
        var rowIdentityErrors = new List<string>();
        var keptProducts = new List<ProductRow>();
        var exactRowIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var nameCategoryIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Rows carrying a GlobalId or Id are visited first, then in sheet order. So when two rows
        // share category and name, the row with an identity is kept and the bare one is reported.
        // Example: row 5 has no ids and row 9 has a GlobalId for the same product; row 9 is added
        // first, and row 5 is flagged as duplicated.
        foreach (var row in importData.Products.OrderBy(row => row.GlobalId is not null || row.Id is not null ? 0 : 1).ThenBy(row => row.Row))
        {
            // The U+001F separator keeps the joined parts from running together, so a parent "AB"
            // with a category "C" never equals a parent "A" with a category "BC".
            var categoryIdentity = $"{row.CategoryParent}\u001F{row.Category}\u001F{row.Name}";
            // The exact key uses the strongest identity the row has: GlobalId, then Id, then the
            // category path with the name.
            var exactIdentity = row.GlobalId is not null
                ? $"g:{row.GlobalId}"
                : row.Id is not null ? $"i:{row.Id}" : $"n:{categoryIdentity}";

            // Both sets ignore case. The || short-circuits, so a repeated exact key never reaches
            // the second set. Two rows with different GlobalIds but the same category path and
            // name are still rejected by the second set.
            if (!exactRowIdentities.Add(exactIdentity) || !nameCategoryIdentities.Add(categoryIdentity))
            {
                rowIdentityErrors.Add($"fila {row.Row}: duplicada dentro del archivo");
                continue;
            }

            // A row without GlobalId or Id always creates a new product on import, so one that
            // matches an existing product by name, category and parent is dropped here instead.
            if (row.GlobalId is null && row.Id is null && currentProducts.Any(product =>
                    string.Equals(product.Name, row.Name, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(product.CategoryName, row.Category, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(product.CategoryParentName, row.CategoryParent, StringComparison.OrdinalIgnoreCase)))
            {
                rowIdentityErrors.Add($"fila {row.Row}: ya existe el producto '{row.Name}' en esa categoría y no trae Id/GlobalId");
                continue;
            }

            keptProducts.Add(row);
        }
        // From here on, validation and the import itself see only the kept rows.
        importData.Products.Clear();
        importData.Products.AddRange(keptProducts);

        // importedExtraNames holds the names already in the database and existingExtras those
        // defined on the Extras sheet. A product may refer to an extra from either.
        var importedExtraNames = await _context.Extras.AsNoTracking().Select(x => x.Name).ToListAsync();
        var existingExtras = importData.Extras.Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var availableExtras = importedExtraNames.Concat(existingExtras).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // productIds and productGlobalIds catch repeats among the kept rows.
        // resolvedExistingProductIds stops two GlobalId rows from adopting the same local product.
        var productIds = new HashSet<int>();
        var productGlobalIds = new HashSet<Guid>();
        var resolvedExistingProductIds = new HashSet<int>();
        foreach (var row in importData.Products)
        {
            if (string.IsNullOrWhiteSpace(row.Name)) errors.Add($"Productos fila {row.Row}: falta Nombre.");
            if (row.Price < 0) errors.Add($"Productos fila {row.Row}: Precio no puede ser negativo.");
            if (string.IsNullOrWhiteSpace(row.Category)) errors.Add($"Productos fila {row.Row}: falta Categoria.");
            if (string.IsNullOrWhiteSpace(row.Area)) errors.Add($"Productos fila {row.Row}: falta Area.");
            // A row with a GlobalId never reaches the Id checks below. When its GlobalId is
            // unknown locally, the import falls back to a unique name-and-category match, so this
            // block mirrors that lookup.
            if (row.GlobalId is not null)
            {
                if (!Guid.TryParse(row.GlobalId, out var stableId) || stableId == Guid.Empty)
                    errors.Add($"Productos fila {row.Row}: GlobalId inválido.");
                else if (!productGlobalIds.Add(stableId))
                    errors.Add($"Productos fila {row.Row}: GlobalId repetido.");
                else if (!currentProducts.Any(product => product.GlobalId == stableId))
                {
                    var identityMatches = currentProducts.Where(product =>
                        string.Equals(product.Name, row.Name, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(product.CategoryName, row.Category, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(product.CategoryParentName, row.CategoryParent, StringComparison.OrdinalIgnoreCase)).ToArray();

                    // More than one local match makes adoption ambiguous. With exactly one, the
                    // local Id is claimed so a second row cannot adopt it. With none, the row
                    // creates a new product.
                    if (identityMatches.Length > 1)
                        errors.Add($"Productos fila {row.Row}: nombre y categoría coinciden con varios productos locales; no se puede adoptar GlobalId sin ambigüedad.");
                    else if (identityMatches.Length == 1 && !resolvedExistingProductIds.Add(identityMatches[0].Id))
                        errors.Add($"Productos fila {row.Row}: varias identidades de origen coinciden con el mismo producto local.");
                }
            }
            else if (row.Id is not null && !productIds.Add(row.Id.Value)) errors.Add($"Productos fila {row.Row}: el Id {row.Id} está repetido.");
            else if (row.Id is not null && !currentProducts.Any(x => x.Id == row.Id.Value)) errors.Add($"Productos fila {row.Row}: no existe el producto con Id {row.Id}.");
            // Each extra named by a product must exist in the database or on the Extras sheet. The
            // import looks these names up with First, which relies on this check.
            foreach (var extra in SplitNames(row.Extras))
                if (!availableExtras.Contains(extra)) errors.Add($"Productos fila {row.Row}: el extra '{extra}' no existe ni está definido en la hoja Extras.");
        }

        foreach (var row in importData.Extras)
        {
            if (string.IsNullOrWhiteSpace(row.Name)) errors.Add($"Extras fila {row.Row}: falta Nombre.");
            if (row.Price < 0) errors.Add($"Extras fila {row.Row}: Precio no puede ser negativo.");
            if (row.GlobalId is not null && (!Guid.TryParse(row.GlobalId, out var gid) || gid == Guid.Empty)) errors.Add($"Extras fila {row.Row}: GlobalId inválido.");
        }
        // Each helper receives (row, value) pairs plus the sheet label used in its messages.
        AddDuplicateNameErrors(importData.Extras.Select(x => (x.Row, x.Name)), "Extras", errors);
        ValidateRowGlobalIds(importData.Extras.Select(x => (x.Row, x.GlobalId)), "Extras", errors);

        foreach (var row in importData.Groups)
        {
            if (string.IsNullOrWhiteSpace(row.Name)) errors.Add($"GruposExtras fila {row.Row}: falta Nombre.");
            if (row.GlobalId is not null && (!Guid.TryParse(row.GlobalId, out var gid) || gid == Guid.Empty)) errors.Add($"GruposExtras fila {row.Row}: GlobalId inválido.");
        }
        AddDuplicateNameErrors(importData.Groups.Select(x => (x.Row, x.Name)), "GruposExtras", errors);
        ValidateRowGlobalIds(importData.Groups.Select(x => (x.Row, x.GlobalId)), "GruposExtras", errors);

        foreach (var row in importData.Categories.Where(x => string.IsNullOrWhiteSpace(x.Name)))
            errors.Add($"Categorias fila {row.Row}: falta Nombre.");

        // Categories are keyed by parent and name. A null Parent interpolates as an empty string,
        // so root categories share one namespace.
        var importedCategoryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in importData.Categories)
        {
            if (!importedCategoryKeys.Add($"{row.Parent}\u001F{row.Name}"))
                errors.Add($"Categorias fila {row.Row}: categoría duplicada dentro del mismo padre.");
            if (!string.IsNullOrWhiteSpace(row.Parent) && string.Equals(row.Parent, row.Name, StringComparison.OrdinalIgnoreCase))
                errors.Add($"Categorias fila {row.Row}: una categoría no puede ser su propio padre.");
            if (row.GlobalId is not null && (!Guid.TryParse(row.GlobalId, out var gid) || gid == Guid.Empty))
                errors.Add($"Categorias fila {row.Row}: GlobalId inválido.");
        }

        var rootCategories = await _context.Categories.AsNoTracking()
            .Where(category => category.ParentCategoryId == null)
            .Select(category => category.Name)
            .ToListAsync();
        // A parent name counts as valid if it is a root category in the database, a root row on
        // the Categories sheet, or a parent named by any product row. On import, a missing parent
        // is created by ResolveCategory.
        var validCategoryParents = rootCategories
            .Concat(importData.Categories.Where(category => string.IsNullOrWhiteSpace(category.Parent)).Select(category => category.Name))
            .Concat(importData.Products.Select(product => product.CategoryParent).Where(name => !string.IsNullOrWhiteSpace(name)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var row in importData.Categories.Where(category => !string.IsNullOrWhiteSpace(category.Parent)))
        {
            if (!validCategoryParents.Contains(row.Parent!))
                errors.Add($"Categorias fila {row.Row}: no existe la categoría principal '{row.Parent}'.");
        }

        foreach (var product in importData.Products.Where(product => !string.IsNullOrWhiteSpace(product.CategoryParent)))
        {
            if (!validCategoryParents.Contains(product.CategoryParent!))
                errors.Add($"Productos fila {product.Row}: no existe la categoría principal '{product.CategoryParent}'.");
        }

        // Only blank area names are rejected here; unknown areas are created on import.
        foreach (var row in importData.Areas.Where(x => string.IsNullOrWhiteSpace(x))) errors.Add("Areas: hay una fila sin nombre.");
        ValidateRowGlobalIds(importData.Categories.Select(x => (x.Row, x.GlobalId)), "Categorias", errors);
        ValidateNamedGlobalIds(importData.AreaGlobalIds, "Areas", errors);

        foreach (var row in importData.Inventory)
        {
            if (string.IsNullOrWhiteSpace(row.Name)) errors.Add($"Inventario fila {row.Row}: falta Nombre.");
            if (string.IsNullOrWhiteSpace(row.Unit)) errors.Add($"Inventario fila {row.Row}: falta Unidad.");
            if (row.MinimumStock < 0 || row.CostPerUnit < 0) errors.Add($"Inventario fila {row.Row}: mínimo y costo no pueden ser negativos.");
            if (row.GlobalId is not null && (!Guid.TryParse(row.GlobalId, out var gid) || gid == Guid.Empty))
                errors.Add($"Inventario fila {row.Row}: GlobalId inválido.");
        }

        // The key pairs the normalized name with the unit. When the text matches an existing unit
        // by name or abbreviation, that unit's Id stands in for the text. Example: with unit 3
        // named "Kilogramo" and abbreviated "kg", rows "Harina/kg" and "harina/Kilogramo" both
        // become the name key plus "3" and collide.
        var inventoryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in importData.Inventory.Where(row => !string.IsNullOrWhiteSpace(row.Name) && !string.IsNullOrWhiteSpace(row.Unit)))
        {
            var unitKey = existingUnits.FirstOrDefault(unit => unit.Name.Equals(row.Unit, StringComparison.OrdinalIgnoreCase) || unit.Abbreviation.Equals(row.Unit, StringComparison.OrdinalIgnoreCase))?.Id.ToString() ?? NormalizeKey(row.Unit);
            if (!inventoryKeys.Add($"{NormalizeKey(row.Name)}\u001F{unitKey}")) errors.Add($"Inventario fila {row.Row}: nombre y unidad están duplicados.");
        }
        ValidateRowGlobalIds(importData.Inventory.Select(x => (x.Row, x.GlobalId)), "Inventario", errors);

        // The Select both validates and passes each row through. ToList at the end runs it exactly
        // once, so each message is added once; later steps only iterate the grouped list.
        var recipeGroups = importData.Recipes.Select(row =>
        {
            if (!IsProductRecipeType(row.Type) && !row.Type.Equals("extra", StringComparison.OrdinalIgnoreCase)) errors.Add($"Recetas fila {row.Row}: Tipo debe ser producto o extra.");
            if (string.IsNullOrWhiteSpace(row.Reference)) errors.Add($"Recetas fila {row.Row}: falta Referencia.");
            if (row.Action.Equals("Eliminar", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(row.Inventory) || row.Quantity != 0) errors.Add($"Recetas fila {row.Row}: para eliminar una receta deja Insumo y Cantidad vacíos.");
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(row.Action) && !row.Action.Equals("Guardar", StringComparison.OrdinalIgnoreCase)) errors.Add($"Recetas fila {row.Row}: Accion debe ser Guardar o Eliminar.");
                if (string.IsNullOrWhiteSpace(row.Inventory)) errors.Add($"Recetas fila {row.Row}: falta Insumo.");
                if (row.Quantity <= 0) errors.Add($"Recetas fila {row.Row}: Cantidad debe ser mayor a cero.");
            }
            if (row.ReferenceGlobalId is not null && (!Guid.TryParse(row.ReferenceGlobalId, out var refGid) || refGid == Guid.Empty))
                errors.Add($"Recetas fila {row.Row}: ReferenceGlobalId inválido.");
            if (row.InventoryGlobalId is not null && (!Guid.TryParse(row.InventoryGlobalId, out var invGid) || invGid == Guid.Empty))
                errors.Add($"Recetas fila {row.Row}: InventoryGlobalId inválido.");
            return row;
        }).GroupBy(row => $"{NormalizeRecipeType(row.Type)}|{row.ReferenceGlobalId ?? row.Reference}|{(row.Action.Equals("Eliminar", StringComparison.OrdinalIgnoreCase) ? "#eliminar" : row.InventoryGlobalId ?? row.Inventory)}", StringComparer.OrdinalIgnoreCase).ToList();

        // The first row of each group is kept, and every later row is reported by its sheet row
        // number.
        var recipeIdentityErrors = recipeGroups
            .Where(group => group.Count() > 1)
            .SelectMany(group => group.Skip(1).Select(row => $"fila {row.Row}: ingrediente repetido en la misma receta"))
            .ToList();
        // One row per group survives, with its Type rewritten to the normalized form. The import
        // groups on that exact string.
        var normalizedRecipes = recipeGroups.Select(group => group.First() with { Type = NormalizeRecipeType(group.First().Type) }).ToList();
        // Regrouped by reference alone, a reference must be either all Guardar or all Eliminar.
        // The import relies on this when it decides the product's inventory type.
        foreach (var group in normalizedRecipes.GroupBy(row => $"{row.Type}|{row.ReferenceGlobalId ?? row.Reference}", StringComparer.OrdinalIgnoreCase))
        {
            if (group.Select(row => row.Action.Equals("Eliminar", StringComparison.OrdinalIgnoreCase)).Distinct().Count() > 1)
                errors.Add($"Recetas: '{group.First().Reference}' no puede tener acciones Guardar y Eliminar en el mismo archivo.");
        }
        importData.Recipes.Clear();
        importData.Recipes.AddRange(normalizedRecipes);

        // Rows not counted as creations are reported as updates, so the two counts add up to the
        // number of kept product rows.
        var willCreate = importData.Products.Count(IsCreatingProduct);
        var willReplaceImages = importData.Products.Count(row => row.HasImage);
        return new ProductCatalogImportPreview(importData, errors, importData.Products.Count - willCreate, willCreate, rowIdentityErrors, recipeIdentityErrors, willReplaceImages);
    }

    /// <summary>
    /// Applies a valid preview in one transaction, as the inventory import does: categories, areas,
    /// groups, extras and inventory are matched by GlobalId, then Id, then name, and created when
    /// missing; then the products with their compatible extras and groups; then the recipes, each
    /// reference replacing its ingredients. Stock is never changed here. The audit entry is written
    /// in the same transaction, so the import and its record commit together.
    /// </summary>
    public async Task<ProductCatalogImportResult> ImportAsync(ProductCatalogImportPreview preview, int? userId, string userName, string path)
    {
        // preview.Input was already filtered and normalized by BuildImportPreviewAsync; the import
        // trusts those checks instead of repeating them.
        if (!preview.IsValid) throw new InvalidOperationException("El archivo contiene errores.");
        var input = preview.Input;
        // A transaction opened by user code must run inside the execution strategy's delegate so a
        // retry can replay it whole. Counters and lists are declared inside for the same reason:
        // each attempt starts from zero.
        return await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Clears entities tracked by an earlier use of the context or a failed attempt, so
            // every lookup below works on freshly loaded rows.
            _context.ChangeTracker.Clear();
            await using var transaction = await _context.Database.BeginTransactionAsync();
            var auditChanges = new List<AuditChangeRow>();
            int categoriesCreated = 0, areasCreated = 0, groupsCreated = 0, extrasCreated = 0;
            int inventoryCreated = 0, inventoryUpdated = 0, productsCreated = 0, productsUpdated = 0, imagesApplied = 0;

            // All categories are loaded into the context so EF Core fixes up ParentCategory
            // between them. That lets the lookup below compare parents by reference.
            var categories = await _context.Categories.ToListAsync();
            // Lookup order is GlobalId, then name under the same parent object; a missing category
            // is created. The parent is resolved with no parent of its own, so any name used as a
            // parent ends up a root category. Whether found or new, the category is renamed to the
            // trimmed text, reactivated and given the row's GlobalId if one was present.
            Category ResolveCategory(string name, string? parentName, string? globalId)
            {
                var parent = string.IsNullOrWhiteSpace(parentName) ? null : ResolveCategory(parentName, null, null);
                var stableId = globalId is null ? null : ParseOptionalGlobalId(globalId);
                var category = (stableId is { } id ? categories.FirstOrDefault(c => c.GlobalId == id) : null)
                    ?? categories.FirstOrDefault(c => c.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase) && c.ParentCategory == parent);
                if (category is null)
                {
                    category = new Category { Name = name.Trim() };
                    categories.Add(category);
                    _context.Categories.Add(category);
                    categoriesCreated++;
                }
                category.Name = name.Trim();
                category.IsActive = true;
                category.ParentCategory = parent;
                if (stableId is { } adopted) category.GlobalId = adopted;
                return category;
            }
            // Parents first, so a subcategory row finds the parent its own row describes.
            foreach (var row in input.Categories.OrderBy(row => string.IsNullOrWhiteSpace(row.Parent) ? 0 : 1))
                ResolveCategory(row.Name, row.Parent, row.GlobalId);

            // ResolveArea returns the trimmed name stored on products. Blank and built-in names
            // yield null because they need no row of their own.
            var areas = await _context.PreparationAreas.ToListAsync();
            string? ResolveArea(string name)
            {
                if (string.IsNullOrWhiteSpace(name) || IsBuiltInArea(name)) return null;
                var stableId = ReadNamedGlobalId(input.AreaGlobalIds!, name);
                var area = (stableId is { } id ? areas.FirstOrDefault(a => a.GlobalId == id) : null)
                    ?? areas.FirstOrDefault(a => a.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (area is null)
                {
                    area = new PreparationArea { Name = name.Trim() };
                    areas.Add(area);
                    _context.PreparationAreas.Add(area);
                    areasCreated++;
                }
                area.Name = name.Trim();
                area.IsActive = true;
                if (stableId is { } adopted) area.GlobalId = adopted;
                return area.Name;
            }
            foreach (var name in input.Areas) ResolveArea(name);

            // ResolveGroup matches by GlobalId, then name, and creates groups on demand. Extras
            // and products can therefore name a group that is absent from the GruposExtras sheet.
            var groups = await _context.ExtraGroups.ToListAsync();
            ExtraGroup ResolveGroup(string name, string? globalId = null)
            {
                var stableId = globalId is null ? null : ParseOptionalGlobalId(globalId);
                var group = (stableId is { } id ? groups.FirstOrDefault(g => g.GlobalId == id) : null)
                    ?? groups.FirstOrDefault(g => g.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (group is null)
                {
                    group = new ExtraGroup { Name = name.Trim() };
                    groups.Add(group);
                    _context.ExtraGroups.Add(group);
                    groupsCreated++;
                }
                group.Name = name.Trim();
                group.IsActive = true;
                if (stableId is { } adopted) group.GlobalId = adopted;
                return group;
            }
            // Sheet values overwrite the settings of existing groups as well as new ones.
            foreach (var row in input.Groups)
            {
                var group = ResolveGroup(row.Name, row.GlobalId);
                group.IsRequired = row.Required;
                group.MinSelections = row.Min;
                group.MaxSelections = row.Max;
                group.DisplayOrder = row.Order;
            }

            // Extras match by GlobalId, then by name. A blank Group clears the extra's group link.
            var extras = await _context.Extras.ToListAsync();
            foreach (var row in input.Extras)
            {
                var stableId = row.GlobalId is null ? null : ParseOptionalGlobalId(row.GlobalId);
                var extra = (stableId is { } id ? extras.FirstOrDefault(e => e.GlobalId == id) : null)
                    ?? extras.FirstOrDefault(e => e.Name.Equals(row.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                if (extra is null)
                {
                    extra = new Extra();
                    extras.Add(extra);
                    _context.Extras.Add(extra);
                    extrasCreated++;
                }
                extra.Name = row.Name.Trim();
                extra.Price = row.Price;
                extra.IsActive = true;
                extra.ExtraGroup = string.IsNullOrWhiteSpace(row.Group) ? null : ResolveGroup(row.Group);
                if (stableId is { } adopted) extra.GlobalId = adopted;
            }

            var units = await _context.Units.ToListAsync();
            var items = await _context.InventoryItems.ToListAsync();
            foreach (var row in input.Inventory)
            {
                // A unit is matched by name or abbreviation; unknown text creates a unit whose
                // name and abbreviation are both that text.
                var unit = units.FirstOrDefault(u => u.Name.Equals(row.Unit.Trim(), StringComparison.OrdinalIgnoreCase) || u.Abbreviation.Equals(row.Unit.Trim(), StringComparison.OrdinalIgnoreCase));
                if (unit is null)
                {
                    unit = new Unit { Name = row.Unit.Trim(), Abbreviation = row.Unit.Trim() };
                    units.Add(unit);
                    _context.Units.Add(unit);
                }
                var stableId = row.GlobalId is null ? null : ParseOptionalGlobalId(row.GlobalId);
                // Lookup order is GlobalId, then the local Id but only when the row has no
                // GlobalId, then normalized name with the same unit object. A newly created unit
                // therefore never matches an existing item by name.
                var item = (stableId is { } id ? items.FirstOrDefault(i => i.GlobalId == id) : null)
                    ?? (stableId is null && row.Id is { } localId ? items.FirstOrDefault(i => i.Id == localId) : null)
                    ?? items.FirstOrDefault(i => NormalizeKey(i.Name) == NormalizeKey(row.Name) && i.Unit == unit);
                if (item is null)
                {
                    // A new item starts empty; stock only moves through Inventario.
                    item = new InventoryItem { CurrentStock = 0m };
                    items.Add(item);
                    _context.InventoryItems.Add(item);
                    inventoryCreated++;
                }
                else
                {
                    // Updated items keep their CurrentStock; only the catalog fields below change.
                    inventoryUpdated++;
                }
                item.Name = row.Name.Trim();
                item.Unit = unit;
                item.LegacyUnit = unit.Abbreviation;
                item.MinimumStock = row.MinimumStock;
                item.CostPerUnit = row.CostPerUnit;
                item.IsArchived = row.IsArchived;
                item.LastUpdated = DateTime.Now;
                if (stableId is { } adopted) item.GlobalId = adopted;
            }

            // Extras and groups were loaded into this context earlier, so the included link rows
            // get their Extra and ExtraGroup navigations filled in. The link filters below depend
            // on that.
            var products = await _context.Products.Include(p => p.Extras).Include(p => p.ExtraGroups).ToListAsync();
            foreach (var row in input.Products)
            {
                // Product categories are resolved by name and parent only, and are created if the
                // Categories sheet did not list them.
                var category = ResolveCategory(row.Category!, row.CategoryParent, null);
                var stableId = row.GlobalId is null ? null : ParseOptionalGlobalId(row.GlobalId);
                // With a GlobalId, an unknown value falls back to a single name-and-category match
                // (adoption). Without a GlobalId the local Id is used. With neither, the result is
                // null and a new product is created. Example: a GlobalId absent locally, with one
                // "Latte" in "Café", updates that product and stamps the GlobalId on it.
                var product = stableId is { } id
                    ? products.FirstOrDefault(p => p.GlobalId == id)
                      ?? SingleOrNull(products.Where(p => p.Name.Equals(row.Name.Trim(), StringComparison.OrdinalIgnoreCase) && p.Category == category))
                    : row.Id is { } localId ? products.FirstOrDefault(p => p.Id == localId) : null;
                if (product is null)
                {
                    product = new Product();
                    products.Add(product);
                    _context.Products.Add(product);
                    productsCreated++;
                }
                else
                {
                    productsUpdated++;
                }
                product.Name = row.Name.Trim();
                product.Price = row.Price;
                product.Category = category;
                product.IsActive = row.Active;
                var (kitchenArea, customArea) = ParseArea(row.Area ?? string.Empty);
                product.KitchenArea = kitchenArea;
                product.CustomAreaName = customArea is null ? null : ResolveArea(customArea);
                if (stableId is { } adopted) product.GlobalId = adopted;
                // Only rows carrying an image replace ImagePath; other rows leave the current
                // image alone.
                if (row.HasImage)
                {
                    product.ImagePath = SaveProductImage(row);
                    imagesApplied++;
                }

                // The lists replace the active links; links to inactive extras or groups are not
                // exported, so they are kept.
                var wantedExtras = SplitNames(row.Extras ?? string.Empty)
                    .Select(name => extras.First(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                // ToList snapshots the links before the collection is modified. Each removed link
                // is also marked deleted in its DbSet.
                foreach (var link in product.Extras.Where(l => l.Extra.IsActive && !wantedExtras.Contains(l.Extra)).ToList())
                {
                    product.Extras.Remove(link);
                    _context.ProductExtras.Remove(link);
                }
                foreach (var extra in wantedExtras.Where(e => product.Extras.All(l => l.Extra != e)))
                    product.Extras.Add(new ProductExtra { Extra = extra });

                // Group names here are not validated by the preview; ResolveGroup creates any
                // group it cannot find.
                var wantedGroups = SplitNames(row.Groups ?? string.Empty).Select(name => ResolveGroup(name)).ToList();
                foreach (var link in product.ExtraGroups.Where(l => l.ExtraGroup.IsActive && !wantedGroups.Contains(l.ExtraGroup)).ToList())
                {
                    product.ExtraGroups.Remove(link);
                    _context.ProductExtraGroups.Remove(link);
                }
                foreach (var group in wantedGroups.Where(g => product.ExtraGroups.All(l => l.ExtraGroup != g)))
                    product.ExtraGroups.Add(new ProductExtraGroup { ExtraGroup = group });
            }

            // Saved before the recipes so new products, extras and items have ids to point at.
            ImportAuditRecorder.Capture(_context, auditChanges);
            // The audit capture runs before each save, so auditChanges gathers entries from both
            // stages.
            await _context.SaveChangesAsync();

            // A reference is looked up by GlobalId, then by name alone, taking the first match.
            // The exceptions thrown here escape the delegate before CommitAsync, and disposing the
            // uncommitted transaction rolls back the catalog changes already saved.
            var resolved = input.Recipes.Select(row =>
            {
                var isDelete = row.Action.Equals("Eliminar", StringComparison.OrdinalIgnoreCase);
                var referenceId = row.ReferenceGlobalId is null ? null : ParseOptionalGlobalId(row.ReferenceGlobalId);
                int? reference = IsProductRecipeType(row.Type)
                    ? (referenceId is { } pid ? products.FirstOrDefault(p => p.GlobalId == pid) : null)?.Id
                      ?? products.FirstOrDefault(p => p.Name.Equals(row.Reference.Trim(), StringComparison.OrdinalIgnoreCase))?.Id
                    : (referenceId is { } eid ? extras.FirstOrDefault(e => e.GlobalId == eid) : null)?.Id
                      ?? extras.FirstOrDefault(e => e.Name.Equals(row.Reference.Trim(), StringComparison.OrdinalIgnoreCase))?.Id;
                if (reference is null)
                    throw new InvalidOperationException($"Recetas fila {row.Row}: no existe la referencia '{row.Reference}'.");
                var inventoryId = row.InventoryGlobalId is null ? null : ParseOptionalGlobalId(row.InventoryGlobalId);
                var item = isDelete
                    ? null
                    : (inventoryId is { } iid ? items.FirstOrDefault(i => i.GlobalId == iid) : null)
                      ?? items.FirstOrDefault(i => NormalizeKey(i.Name) == NormalizeKey(row.Inventory))
                      ?? throw new InvalidOperationException($"Recetas fila {row.Row}: no existe el insumo '{row.Inventory}'.");
                return new ResolvedRecipeRow(row, row.Type, reference.Value, item?.Id, isDelete);
            }).ToList();

            // Each reference's stored recipe is deleted and rebuilt from its rows, so ingredients
            // absent from the file disappear. A delete-only group leaves the reference with no
            // details.
            foreach (var group in resolved.GroupBy(row => (row.Type, row.ReferenceId)))
            {
                var old = await _context.RecipeDetails.Where(d => d.Type == group.Key.Type && d.ReferenceId == group.Key.ReferenceId).ToListAsync();
                _context.RecipeDetails.RemoveRange(old);
                // Only the type string "producto" updates the product. After preview validation a
                // group is entirely delete or entirely save, so "All" decides between None and
                // Recipe, and any linked stock item is cleared.
                if (group.Key.Type == "producto")
                {
                    var product = products.First(p => p.Id == group.Key.ReferenceId);
                    product.InventoryType = group.All(row => row.IsDelete) ? InventoryType.None : InventoryType.Recipe;
                    product.StockInventoryItemId = null;
                }
                // Non-delete rows always have an item Id, because resolution threw when none was
                // found.
                foreach (var row in group.Where(row => !row.IsDelete))
                    _context.RecipeDetails.Add(new RecipeDetail { Type = row.Type, ReferenceId = row.ReferenceId, InventoryItemId = row.InventoryItemId!.Value, Quantity = row.Source.Quantity });
            }

            ImportAuditRecorder.Capture(_context, auditChanges);
            await _context.SaveChangesAsync();
            // The audit record is written before CommitAsync, so it commits or rolls back together
            // with the import.
            await ImportAuditRecorder.RecordAsync(_context, "Catálogo", path, auditChanges, userId, userName,
                $"{productsCreated} productos creados, {productsUpdated} actualizados; {categoriesCreated} categorías, {areasCreated} áreas, {groupsCreated} grupos y {extrasCreated} extras nuevos; {inventoryCreated} insumos creados y {inventoryUpdated} actualizados; {imagesApplied} imágenes.");
            await transaction.CommitAsync();
            return new ProductCatalogImportResult(productsCreated, productsUpdated, categoriesCreated, areasCreated,
                groupsCreated, extrasCreated, inventoryCreated, inventoryUpdated, imagesApplied);
        });
    }

    /// <summary>
    /// Take(2) is enough to tell one match from many. Zero or several matches both return null, so
    /// an ambiguous name never gets adopted and the row creates a new product instead; the preview
    /// flags the several-match case.
    /// </summary>
    private static Product? SingleOrNull(IEnumerable<Product> matches)
    {
        var list = matches.Take(2).ToList();
        return list.Count == 1 ? list[0] : null;
    }
}
