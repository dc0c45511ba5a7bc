/*
 * Moves inventory items and recipe details between the database and Excel workbooks through
 * ClosedXML: blank templates, exports of current data, and two-step imports where a preview
 * validates the file and an import applies it. Each preview reads a sheet by header name and
 * checks every row against catalog data loaded without tracking. It returns the accepted rows, the
 * errors and the notes for skipped rows. Each import refuses a preview with errors, then runs
 * inside an execution strategy and one explicit transaction: it clears the change tracker, applies
 * the rows, captures audit changes, saves, records the audit entry and commits. The combined
 * import applies and saves inventory before it previews recipes, so recipe rows can name items
 * created from the same file.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Services;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Holds one DbContext for its whole life; every read, write and transaction here goes through it.
/// </summary>
public sealed class InventoryRecipesExcelService
{
    private readonly RestaurantPOS.Infrastructure.Data.RestaurantDbContext _db;
    public InventoryRecipesExcelService(RestaurantPOS.Infrastructure.Data.RestaurantDbContext db) => _db = db;

    /// <summary>
    /// Builds an empty workbook with an instructions sheet, an Inventario sheet and a Recetas
    /// sheet, then saves it to path. Only the unit dropdown needs the database.
    /// </summary>
    public async Task CreateCombinedTemplateAsync(string path)
    {
        using var workbook = new XLWorkbook();
        var instructions = workbook.Worksheets.Add("Instrucciones");
        instructions.Cell(1, 1).Value = "RALDATIX · Inventario y recetas";
        instructions.Cell(3, 1).Value = "Completa las hojas Inventario y Recetas según necesites. Puedes importar el mismo libro desde cualquiera de los dos módulos.";
        instructions.Cell(4, 1).Value = "En Recetas, cada grupo de referencia sustituye sus ingredientes; usa Accion=Eliminar para borrar una receta. Las referencias sin filas quedan intactas.";
        instructions.Cell(5, 1).Value = "En Inventario, un Stock escrito actualiza la existencia y registra un ajuste; deja la celda vacía para conservarla. AjustarStock con Stock vacío la pone en cero. Un insumo nuevo toma Stock como existencia inicial.";
        instructions.Column(1).Width = 120;

        var inventory = workbook.Worksheets.Add("Inventario");
        Headers(inventory, ["Id", "Nombre*", "Unidad*", "Stock", "Minimo", "Costo*", "Archivado", "GlobalId", "Accion"]);
        var units = await _db.Units.AsNoTracking().OrderBy(unit => unit.Name).Select(unit => unit.Name).ToListAsync();
        if (units.Count > 0)
        {
            // Unit names go to a very hidden Listas sheet, and the list validation on column C
            // (rows 2 to 1000) points at that range. The dropdown therefore offers the units that
            // exist when the template is made. With no units, neither the sheet nor the validation
            // is added.
            var sourceSheet = workbook.Worksheets.Add("Listas");
            for (var i = 0; i < units.Count; i++) sourceSheet.Cell(i + 1, 1).Value = units[i];
            sourceSheet.Visibility = XLWorksheetVisibility.VeryHidden;
            inventory.Range(2, 3, 1000, 3).CreateDataValidation().List(sourceSheet.Range(1, 1, units.Count, 1));
        }
        // Column 8 is GlobalId. It is hidden, not removed, so the import can still find it by
        // header.
        inventory.Column(8).Hide();
        Style(inventory);

        var recipes = workbook.Worksheets.Add("Recetas");
        // Columns 5 and 6 are ReferenceGlobalId and InventoryGlobalId. They are hidden like
        // GlobalId on the inventory sheet.
        Headers(recipes, ["Tipo*", "Referencia*", "Insumo*", "Cantidad*", "ReferenceGlobalId", "InventoryGlobalId", "Accion"]);
        recipes.Column(5).Hide();
        recipes.Column(6).Hide();
        Style(recipes);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Writes every inventory item and the merged recipe details of active references into one
    /// workbook. It leaves Accion empty, which the inventory preview treats like Guardar and the
    /// recipe preview turns into Guardar.
    /// </summary>
    public async Task ExportCombinedAsync(string path)
    {
        using var workbook = new XLWorkbook();
        var instructions = workbook.Worksheets.Add("Instrucciones");
        instructions.Cell(1, 1).Value = "RALDATIX · Inventario y recetas";
        instructions.Cell(3, 1).Value = "Este libro contiene los datos actuales en hojas separadas. Puedes editarlo y volverlo a importar desde Inventario o Recetas.";
        instructions.Cell(4, 1).Value = "Las columnas GlobalId ocultas conservan la identidad de los registros. En recetas, las filas de una referencia reemplazan sus ingredientes.";
        instructions.Cell(5, 1).Value = "Al reimportar, cada Stock no vacío reemplaza la existencia y registra el ajuste correspondiente; deja Stock vacío para conservarla. Los stocks exportados son una fotografía y pueden quedar obsoletos si hubo ventas después.";
        instructions.Cell(6, 1).Value = "Las acciones quedan vacías por defecto. Usa AjustarStock con Stock vacío para restablecer a cero; en Recetas usa Eliminar solo cuando corresponda.";
        instructions.Column(1).Width = 120;

        // Items are loaded with their Unit so column C can show the unit name.
        var items = await _db.InventoryItems.AsNoTracking().Include(item => item.Unit).OrderBy(item => item.Name).ToListAsync();
        var inventory = workbook.Worksheets.Add("Inventario");
        Headers(inventory, ["Id", "Nombre*", "Unidad*", "Stock", "Minimo", "Costo*", "Archivado", "GlobalId", "Accion"]);
        for (var i = 0; i < items.Count; i++)
        {
            var row = i + 2; var item = items[i];
            inventory.Cell(row, 1).Value = item.Id;
            inventory.Cell(row, 2).Value = item.Name;
            // Falls back to LegacyUnit when the item has no Unit navigation loaded.
            inventory.Cell(row, 3).Value = item.Unit?.Name ?? item.LegacyUnit;
            inventory.Cell(row, 4).Value = item.CurrentStock;
            inventory.Cell(row, 5).Value = item.MinimumStock;
            inventory.Cell(row, 6).Value = item.CostPerUnit;
            inventory.Cell(row, 7).Value = item.IsArchived ? "Si" : "No";
            // The "D" format gives the hyphenated form that Guid.TryParse reads back during
            // preview.
            inventory.Cell(row, 8).Value = item.GlobalId.ToString("D");
        }
        inventory.Column(8).Hide();
        Style(inventory);

        // Only active products whose inventory type is Recipe, and only active extras, are
        // exported. The dictionaries keyed by Id supply names and GlobalIds while the rows are
        // written.
        var productMap = await _db.Products.AsNoTracking().Where(product => product.IsActive && product.InventoryType == InventoryType.Recipe).ToDictionaryAsync(product => product.Id);
        var extraMap = await _db.Extras.AsNoTracking().Where(extra => extra.IsActive).ToDictionaryAsync(extra => extra.Id);
        // Because && binds tighter than ||, a detail passes when it is a producto whose reference
        // is in productMap or an extra whose reference is in extraMap. Details of inactive
        // references are left out.
        var details = await _db.RecipeDetails.AsNoTracking().Include(detail => detail.InventoryItem)
            .Where(detail => detail.Type == "producto" && productMap.Keys.Contains(detail.ReferenceId) || detail.Type == "extra" && extraMap.Keys.Contains(detail.ReferenceId))
            .ToListAsync();
        // Details sharing type, reference and item collapse into one row with the summed quantity.
        // For example, 0.5 and 0.25 of the same item on one product export as 0.75. Rows are
        // ordered by type, reference id, then item name.
        details = details.GroupBy(detail => (detail.Type, detail.ReferenceId, detail.InventoryItemId))
            .Select(group => new RecipeDetail { Type = group.Key.Type, ReferenceId = group.Key.ReferenceId, InventoryItemId = group.Key.InventoryItemId, Quantity = group.Sum(detail => detail.Quantity), InventoryItem = group.First().InventoryItem })
            .OrderBy(detail => detail.Type).ThenBy(detail => detail.ReferenceId).ThenBy(detail => detail.InventoryItem?.Name).ToList();
        var recipes = workbook.Worksheets.Add("Recetas");
        Headers(recipes, ["Tipo*", "Referencia*", "Insumo*", "Cantidad*", "ReferenceGlobalId", "InventoryGlobalId", "Accion"]);
        for (var i = 0; i < details.Count; i++)
        {
            var row = i + 2; var detail = details[i]; var product = detail.Type == "producto";
            recipes.Cell(row, 1).Value = product ? "producto" : "extra";
            // The indexers cannot miss: every detail passed the filter only if its ReferenceId is
            // a key of the matching map.
            recipes.Cell(row, 2).Value = product ? productMap[detail.ReferenceId].Name : extraMap[detail.ReferenceId].Name;
            recipes.Cell(row, 3).Value = detail.InventoryItem?.Name ?? string.Empty;
            recipes.Cell(row, 4).Value = detail.Quantity;
            recipes.Cell(row, 5).Value = product ? productMap[detail.ReferenceId].GlobalId.ToString("D") : extraMap[detail.ReferenceId].GlobalId.ToString("D");
            // Empty when the detail has no loaded InventoryItem. The Insumo cell is empty as well,
            // and the recipe preview reports that row.
            recipes.Cell(row, 6).Value = detail.InventoryItem?.GlobalId.ToString("D") ?? string.Empty;
        }
        recipes.Column(5).Hide();
        recipes.Column(6).Hide();
        Style(recipes);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Stock is 0 when the cell is empty; HasStockValue records whether the cell had content.
    /// MatchedId is the existing item the preview chose, and null means a new item. AdjustStock
    /// comes from Accion=AjustarStock.
    /// </summary>
    public sealed record InventoryRow(int Row, int? Id, Guid? GlobalId, string Name, string Unit, decimal Stock, bool HasStockValue, decimal Minimum, decimal Cost, bool Archived, int? MatchedId, bool AdjustStock);
    /// <summary>
    /// Validity depends only on Errors. Skipped rows are reported but do not block the import.
    /// </summary>
    public sealed record InventoryPreview(IReadOnlyList<InventoryRow> Rows, IReadOnlyList<string> Errors, IReadOnlyList<string> Skipped)
    { public bool IsValid => Errors.Count == 0; }
    public sealed record InventoryImportResult(int Created, int Updated, int StockAdjusted);
    public sealed record CombinedImportResult(InventoryImportResult Inventory, int RecipesProcessed, IReadOnlyList<string> InventorySkipped, IReadOnlyList<string> RecipeSkipped);
    /// <summary>
    /// ReferenceId is 0 when the reference was not found; such a row always carries an error, so it
    /// cannot pass IsValid. InventoryItemId is null on delete rows.
    /// </summary>
    public sealed record RecipeRow(int Row, string Type, int ReferenceId, int? InventoryItemId, decimal Quantity, bool Delete, string ReferenceName);
    public sealed record RecipePreview(IReadOnlyList<RecipeRow> Rows, IReadOnlyList<string> Errors, IReadOnlyList<string> Skipped)
    { public bool IsValid => Errors.Count == 0; }

    /// <summary>
    /// Previews inventory before starting the transaction and throws with all errors joined by
    /// newlines, so an invalid file writes nothing.
    /// </summary>
    public async Task<CombinedImportResult> ImportCombinedAsync(string path, int? userId = null, string userName = "Sistema")
    {
        var inventoryPreview = await PreviewInventoryAsync(path);
        if (!inventoryPreview.IsValid) throw new InvalidOperationException(string.Join(Environment.NewLine, inventoryPreview.Errors));
        // The whole body runs inside the execution strategy, so a retry repeats it from the start
        // with a fresh transaction.
        return await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Drops entities tracked by an earlier failed attempt so they are not saved twice.
            _db.ChangeTracker.Clear();
            await using var transaction = await _db.Database.BeginTransactionAsync();
            var auditChanges = new List<AuditChangeRow>();
            var inventoryResult = await ApplyInventoryRowsAsync(inventoryPreview);
            // Capture runs before each SaveChangesAsync and collects into the same auditChanges
            // list for both saves. The single audit record therefore covers inventory and recipes.
            ImportAuditRecorder.Capture(_db, auditChanges);
            // Saving here makes new items visible to the queries that PreviewRecipesAsync runs
            // inside this same transaction.
            await _db.SaveChangesAsync();
            var recipePreview = await PreviewRecipesAsync(path);
            // Throwing here leaves the transaction uncommitted. Disposing it rolls back the
            // inventory changes saved above.
            if (!recipePreview.IsValid) throw new InvalidOperationException(string.Join(Environment.NewLine, recipePreview.Errors));
            var recipeCount = await ApplyRecipeRowsAsync(recipePreview);
            ImportAuditRecorder.Capture(_db, auditChanges);
            await _db.SaveChangesAsync();
            // The audit record is written before the commit, so it is kept only if the import
            // itself is kept.
            await ImportAuditRecorder.RecordAsync(_db, "Inventario y recetas", path, auditChanges, userId, userName, $"{inventoryResult.Created} insumos creados, {inventoryResult.Updated} actualizados, {inventoryResult.StockAdjusted} existencias ajustadas; {recipeCount} recetas procesadas.");
            await transaction.CommitAsync();
            return new CombinedImportResult(inventoryResult, recipeCount, inventoryPreview.Skipped, recipePreview.Skipped);
        });
    }

    /// <summary>
    /// Same inventory sheet as the combined template, with the shared instruction text from
    /// AddInstructions.
    /// </summary>
    public async Task CreateInventoryTemplateAsync(string path)
    {
        using var workbook = new XLWorkbook();
        AddInstructions(workbook, "Inventario", "Los insumos repetidos por nombre y unidad se omiten. Un Stock escrito actualiza la existencia existente y registra el ajuste; deja Stock vacío para conservarla. Para restablecer una existencia vacía a cero, usa Accion=AjustarStock. Los nuevos insumos toman Stock como existencia inicial.");
        var sheet = workbook.Worksheets.Add("Inventario");
        Headers(sheet, ["Id", "Nombre*", "Unidad*", "Stock", "Minimo", "Costo*", "Archivado", "GlobalId", "Accion"]);
        var units = await _db.Units.AsNoTracking().OrderBy(unit => unit.Name).Select(unit => unit.Name).ToListAsync();
        if (units.Count > 0)
        {
            var source = workbook.Worksheets.Add("Listas");
            for (var i = 0; i < units.Count; i++) source.Cell(i + 1, 1).Value = units[i];
            source.Visibility = XLWorksheetVisibility.VeryHidden;
            sheet.Range(2, 3, 1000, 3).CreateDataValidation().List(source.Range(1, 1, units.Count, 1));
        }
        sheet.Column(8).Hide();
        Style(sheet);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Unlike the combined export, it writes Guardar in Accion on every row. Guardar and an empty
    /// cell behave the same in the preview.
    /// </summary>
    public async Task ExportInventoryAsync(string path)
    {
        var items = await _db.InventoryItems.AsNoTracking().Include(item => item.Unit).OrderBy(item => item.Name).ToListAsync();
        using var workbook = new XLWorkbook();
        AddInstructions(workbook, "Inventario", "Los insumos repetidos por nombre y unidad se omiten. Un Stock escrito actualiza la existencia existente y registra el ajuste; deja Stock vacío para conservarla. Para restablecer una existencia vacía a cero, usa Accion=AjustarStock. Los nuevos insumos toman Stock como existencia inicial.");
        var sheet = workbook.Worksheets.Add("Inventario");
        Headers(sheet, ["Id", "Nombre*", "Unidad*", "Stock", "Minimo", "Costo*", "Archivado", "GlobalId", "Accion"]);
        for (var i = 0; i < items.Count; i++)
        {
            var row = i + 2; var item = items[i];
            sheet.Cell(row, 1).Value = item.Id;
            sheet.Cell(row, 2).Value = item.Name;
            sheet.Cell(row, 3).Value = item.Unit?.Name ?? item.LegacyUnit;
            sheet.Cell(row, 4).Value = item.CurrentStock;
            sheet.Cell(row, 5).Value = item.MinimumStock;
            sheet.Cell(row, 6).Value = item.CostPerUnit;
            sheet.Cell(row, 7).Value = item.IsArchived ? "Si" : "No";
            // Identidad estable: si se renombra/reordena el archivo, el Id local
            // ya no coincide. Un GlobalId impide convertir ese insumo en otro.
            sheet.Cell(row, 8).Value = item.GlobalId.ToString("D");
            sheet.Cell(row, 9).Value = "Guardar";
        }
        sheet.Column(8).Hide();
        Style(sheet);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Reads the Inventario sheet and decides, for each row, whether it creates an item, updates
    /// one, is skipped, or produces errors. Nothing is written.
    /// </summary>
    public async Task<InventoryPreview> PreviewInventoryAsync(string path)
    {
        using var workbook = new XLWorkbook(path);
        if (!workbook.TryGetWorksheet("Inventario", out var sheet)) throw new InvalidOperationException("Falta la hoja 'Inventario'.");
        // Units and items are loaded once and untracked; every row check runs in memory against
        // these lists.
        var units = await _db.Units.AsNoTracking().ToListAsync();
        var existing = await _db.InventoryItems.AsNoTracking().Include(item => item.Unit).ToListAsync();
        var errors = new List<string>(); var skipped = new List<string>(); var rows = new List<InventoryRow>();
        // Two sets are kept. A row is skipped when its identity (GlobalId, else Id, else name and
        // unit) or its name and unit pair has already appeared earlier in the file, so the first
        // occurrence wins. For example, two "Harina"/"kg" rows with different GlobalIds keep only
        // the first.
        var seenIdentity = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenNatural = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in DataRows(sheet))
        {
            // A non-numeric Id parses to null rather than producing an error.
            var id = Int(Cell(sheet, row, "Id")); var name = Cell(sheet, row, "Nombre*").Trim(); var unitName = Cell(sheet, row, "Unidad*").Trim();
            // An unparsable GlobalId becomes null here and is reported further down.
            var globalId = Guid.TryParse(Cell(sheet, row, "GlobalId").Trim(), out var parsedGlobal) ? parsedGlobal : (Guid?)null;
            var natural = Key(name, unitName);
            // The g:, i: and n: prefixes keep the three kinds of identity from colliding in the
            // set.
            var identity = globalId.HasValue ? "g:" + globalId : id.HasValue ? "i:" + id : "n:" + natural;
            // Repeated rows are skipped before validation, so their errors are never reported.
            if (!seenIdentity.Add(identity) || !seenNatural.Add(natural)) { skipped.Add($"fila {row}: insumo repetido en el archivo"); continue; }
            if (string.IsNullOrWhiteSpace(name)) errors.Add($"Inventario fila {row}: falta Nombre.");
            // A unit matches by name or abbreviation, ignoring case.
            if (string.IsNullOrWhiteSpace(unitName) || !units.Any(unit => UnitMatches(unit, unitName))) errors.Add($"Inventario fila {row}: la unidad '{unitName}' no existe.");
            // Stock and Minimo may be empty (read as 0), while Costo must hold a number. A failed
            // parse also leaves the value at 0, so the range checks below add no second error.
            var hasStock = TryDecimal(sheet, row, "Stock", true, out var st);
            var hasMinimum = TryDecimal(sheet, row, "Minimo", true, out var min);
            var hasCost = TryDecimal(sheet, row, "Costo*", false, out var cost);
            if (!hasStock) errors.Add($"Inventario fila {row}: Stock '{Cell(sheet, row, "Stock")}' no es numérico.");
            if (!hasMinimum) errors.Add($"Inventario fila {row}: Mínimo '{Cell(sheet, row, "Minimo")}' no es numérico.");
            if (!hasCost) errors.Add($"Inventario fila {row}: Costo '{Cell(sheet, row, "Costo*")}' no es numérico.");
            var actionText = Cell(sheet, row, "Accion").Trim();
            // Only an empty Accion, Guardar or AjustarStock, in any case, is accepted.
            if (actionText.Length > 0 && !actionText.Equals("Guardar", StringComparison.OrdinalIgnoreCase) && !actionText.Equals("AjustarStock", StringComparison.OrdinalIgnoreCase))
                errors.Add($"Inventario fila {row}: Accion debe ser Guardar o AjustarStock.");
            if (min < 0) errors.Add($"Inventario fila {row}: Mínimo no puede ser negativo (valor leído: {min}).");
            if (cost < 0) errors.Add($"Inventario fila {row}: Costo no puede ser negativo (valor leído: {cost}).");
            if (!string.IsNullOrEmpty(Cell(sheet, row, "GlobalId")) && !globalId.HasValue)
                errors.Add($"Inventario fila {row}: GlobalId inválido.");
            // A row with neither GlobalId nor Id whose name and unit already exist is skipped, not
            // updated. Key uppercases both sides, so the plain == compares without regard to case.
            if (!globalId.HasValue && !id.HasValue && existing.Any(item => Key(item.Name, item.Unit?.Name ?? item.LegacyUnit) == natural))
            { skipped.Add($"fila {row}: ya existe el insumo '{name}' con unidad '{unitName}' y no trae Id/GlobalId"); continue; }
            // Matching order: by GlobalId when one is given (Id is then ignored), else by Id, and
            // finally by name and unit. A row whose GlobalId is unknown but whose name and unit
            // match an existing item updates that item, and the apply step writes the row's
            // GlobalId onto it.
            InventoryItem? match = globalId.HasValue ? existing.FirstOrDefault(item => item.GlobalId == globalId.Value) : null;
            if (match == null && !globalId.HasValue && id.HasValue) match = existing.FirstOrDefault(item => item.Id == id.Value);
            if (match == null) match = existing.FirstOrDefault(item => Key(item.Name, item.Unit?.Name ?? item.LegacyUnit) == natural);
            // Negative stock is rejected only for new items. An existing item may be set below
            // zero.
            if (st < 0 && match == null) errors.Add($"Inventario fila {row}: Stock inicial no puede ser negativo (valor leído: {st}).");
            // Rejects a GlobalId already held by an item other than the one matched.
            if (globalId.HasValue && existing.Any(item => item.GlobalId == globalId.Value && item.Id != match?.Id)) errors.Add($"Inventario fila {row}: GlobalId ya asignado a otro insumo.");
            // Reached only when an Id was given and nothing matched, not even by name and unit.
            if (id.HasValue && match == null) errors.Add($"Inventario fila {row}: no existe el Id local {id}.");
            // HasValue tells an empty Stock cell from a 0. TryDecimal returns true for both, so it
            // cannot be used for this.
            var hasExplicitStock = HasValue(sheet, row, "Stock");
            // Archivado counts as archived only when the cell reads Si, in any case; any other
            // text means not archived.
            rows.Add(new(row, id, globalId, name, unitName, st, hasExplicitStock, min, cost, Cell(sheet, row, "Archivado").Equals("Si", StringComparison.OrdinalIgnoreCase), match?.Id, actionText.Equals("AjustarStock", StringComparison.OrdinalIgnoreCase)));
        }
        return new(rows, errors, skipped);
    }

    /// <summary>
    /// Applies a preview built earlier. A preview with any error is refused before a transaction is
    /// opened.
    /// </summary>
    public async Task<InventoryImportResult> ImportInventoryAsync(InventoryPreview preview, string fileName = "Inventario", int? userId = null, string userName = "Sistema")
    {
        if (!preview.IsValid) throw new InvalidOperationException("El archivo contiene errores.");
        return await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            _db.ChangeTracker.Clear();
            await using var transaction = await _db.Database.BeginTransactionAsync();
            var auditChanges = new List<AuditChangeRow>();
            var result = await ApplyInventoryRowsAsync(preview);
            ImportAuditRecorder.Capture(_db, auditChanges);
            await _db.SaveChangesAsync();
            await ImportAuditRecorder.RecordAsync(_db, "Inventario", fileName, auditChanges, userId, userName, $"{result.Created} insumos creados, {result.Updated} actualizados y {result.StockAdjusted} existencias ajustadas.");
            await transaction.CommitAsync();
            return result;
        });
    }

    /// <summary>
    /// Turns preview rows into tracked entity changes and counts them. It does not save; the caller
    /// saves inside its transaction.
    /// </summary>
    private async Task<InventoryImportResult> ApplyInventoryRowsAsync(InventoryPreview preview)
    {
        var created = 0; var updated = 0; var stockAdjusted = 0;
        foreach (var row in preview.Rows)
        {
            // Same name-or-abbreviation match as UnitMatches. FirstAsync throws if the unit was
            // removed after the preview.
            var unit = await _db.Units.FirstAsync(value => value.Name.ToLower() == row.Unit.ToLower() || value.Abbreviation.ToLower() == row.Unit.ToLower());
            // FirstAsync throws if the matched item disappeared after the preview, which aborts
            // the whole transaction.
            var item = row.MatchedId.HasValue ? await _db.InventoryItems.FirstAsync(value => value.Id == row.MatchedId.Value) : new InventoryItem();
            var isNew = !row.MatchedId.HasValue;
            // Only a row that carries a GlobalId overwrites it; otherwise the item keeps the value
            // it already has or starts with.
            if (row.GlobalId.HasValue) item.GlobalId = row.GlobalId.Value;
            item.Name = row.Name;
            item.UnitId = unit.Id;
            item.Unit = unit;
            // LegacyUnit is kept in step with the chosen unit's abbreviation.
            item.LegacyUnit = unit.Abbreviation;
            item.MinimumStock = row.Minimum;
            item.CostPerUnit = row.Cost;
            item.IsArchived = row.Archived;
            item.LastUpdated = DateTime.Now;
            var stockChanged = false;
            if (isNew)
            {
                // A new item takes Stock as its initial stock, or 0. No adjustment transaction is
                // recorded, and it is not counted in stockAdjusted.
                item.CurrentStock = row.HasStockValue ? row.Stock : 0m;
                _db.InventoryItems.Add(item);
                created++;
            }
            else
            {
                // Examples with current stock 12. Stock 10 stores 10 and records an adjustment of
                // -2. Empty Stock with AjustarStock stores 0 and records -12. Empty Stock without
                // AjustarStock leaves 12 unchanged. Stock 12 records nothing.
                stockChanged = row.HasStockValue || row.AdjustStock;
                var newStock = row.HasStockValue ? row.Stock : 0m;
                var difference = stockChanged ? newStock - item.CurrentStock : 0m;
                if (stockChanged && difference != 0)
                {
                    item.CurrentStock = newStock;
                    _db.InventoryTransactions.Add(new InventoryTransaction { InventoryItem = item, Type = TransactionType.Adjustment, Quantity = difference, Date = DateTime.Now, Note = "Ajuste por importación Excel" });
                    stockAdjusted++;
                }
                // Every matched row counts as updated, even when no field actually changed.
                updated++;
            }
        }
        return new(created, updated, stockAdjusted);
    }

    /// <summary>
    /// Does no database work, so it runs synchronously and returns a completed task.
    /// </summary>
    public Task CreateRecipesTemplateAsync(string path)
    {
        using var workbook = new XLWorkbook();
        AddInstructions(workbook, "Recetas", "Las filas Guardar reemplazan los insumos de esa receta. Para borrar usa una fila con Tipo, Referencia y Accion=Eliminar. Referencias sin filas quedan intactas.");
        var sheet = workbook.Worksheets.Add("Recetas");
        Headers(sheet, ["Tipo*", "Referencia*", "Insumo*", "Cantidad*", "ReferenceGlobalId", "InventoryGlobalId", "Accion"]);
        sheet.Column(5).Hide();
        sheet.Column(6).Hide();
        Style(sheet);
        workbook.SaveAs(path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same recipe rows as the combined export, plus Guardar in Accion on each row.
    /// </summary>
    public async Task ExportRecipesAsync(string path)
    {
        var productMap = await _db.Products.AsNoTracking().Where(product => product.IsActive && product.InventoryType == InventoryType.Recipe).ToDictionaryAsync(product => product.Id);
        var extraMap = await _db.Extras.AsNoTracking().Where(extra => extra.IsActive).ToDictionaryAsync(extra => extra.Id);

        var details = await _db.RecipeDetails.AsNoTracking().Include(detail => detail.InventoryItem)
            .Where(detail => detail.Type == "producto" && productMap.Keys.Contains(detail.ReferenceId) || detail.Type == "extra" && extraMap.Keys.Contains(detail.ReferenceId))
            .ToListAsync();
        details = details.GroupBy(detail => (detail.Type, detail.ReferenceId, detail.InventoryItemId))
            .Select(group => new RecipeDetail { Type = group.Key.Type, ReferenceId = group.Key.ReferenceId, InventoryItemId = group.Key.InventoryItemId, Quantity = group.Sum(detail => detail.Quantity), InventoryItem = group.First().InventoryItem })
            .OrderBy(detail => detail.Type).ThenBy(detail => detail.ReferenceId).ThenBy(detail => detail.InventoryItem?.Name).ToList();

        using var workbook = new XLWorkbook();
        AddInstructions(workbook, "Recetas", "Las filas Guardar reemplazan los insumos de esa receta. Para borrar usa una fila con Tipo, Referencia y Accion=Eliminar. Referencias sin filas quedan intactas.");
        var sheet = workbook.Worksheets.Add("Recetas");
        Headers(sheet, ["Tipo*", "Referencia*", "Insumo*", "Cantidad*", "ReferenceGlobalId", "InventoryGlobalId", "Accion"]);
        for (var i = 0; i < details.Count; i++)
        {
            var row = i + 2; var detail = details[i]; var product = detail.Type == "producto";
            sheet.Cell(row, 1).Value = product ? "producto" : "extra";
            sheet.Cell(row, 2).Value = product ? productMap[detail.ReferenceId].Name : extraMap[detail.ReferenceId].Name;
            sheet.Cell(row, 3).Value = detail.InventoryItem?.Name ?? string.Empty;
            sheet.Cell(row, 4).Value = detail.Quantity;
            sheet.Cell(row, 5).Value = product ? productMap[detail.ReferenceId].GlobalId.ToString("D") : extraMap[detail.ReferenceId].GlobalId.ToString("D");
            sheet.Cell(row, 6).Value = detail.InventoryItem?.GlobalId.ToString("D") ?? string.Empty;
            sheet.Cell(row, 7).Value = "Guardar";
        }
        sheet.Column(5).Hide();
        sheet.Column(6).Hide();
        Style(sheet);
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Reads the Recetas sheet and resolves each row to a product or extra and, for non-delete
    /// rows, an inventory item. It returns errors and skipped duplicates without writing anything.
    /// </summary>
    public async Task<RecipePreview> PreviewRecipesAsync(string path)
    {
        using var workbook = new XLWorkbook(path);
        if (!workbook.TryGetWorksheet("Recetas", out var sheet)) throw new InvalidOperationException("Falta la hoja 'Recetas'.");
        // Unlike the export, these lists include inactive products and extras, so an imported row
        // can name any of them.
        var products = await _db.Products.AsNoTracking().ToListAsync();
        var extras = await _db.Extras.AsNoTracking().ToListAsync();
        var items = await _db.InventoryItems.AsNoTracking().ToListAsync();
        var errors = new List<string>(); var skipped = new List<string>(); var rows = new List<RecipeRow>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in DataRows(sheet))
        {
            var typeText = Cell(sheet, row, "Tipo*").Trim();
            // Any text other than producto or product becomes "extra" here. Invalid text is still
            // reported as an error below.
            var type = typeText.Equals("producto", StringComparison.OrdinalIgnoreCase) || typeText.Equals("product", StringComparison.OrdinalIgnoreCase) ? "producto" : "extra";
            var referenceName = Cell(sheet, row, "Referencia*").Trim();
            var inventoryName = Cell(sheet, row, "Insumo*").Trim();
            var referenceGlobal = Guid.TryParse(Cell(sheet, row, "ReferenceGlobalId"), out var parsedReference) ? parsedReference : (Guid?)null;
            var inventoryGlobal = Guid.TryParse(Cell(sheet, row, "InventoryGlobalId"), out var parsedInventory) ? parsedInventory : (Guid?)null;
            if (!string.IsNullOrWhiteSpace(Cell(sheet, row, "ReferenceGlobalId")) && !referenceGlobal.HasValue)
                errors.Add($"Recetas fila {row}: ReferenceGlobalId inválido.");
            if (!string.IsNullOrWhiteSpace(Cell(sheet, row, "InventoryGlobalId")) && !inventoryGlobal.HasValue)
                errors.Add($"Recetas fila {row}: InventoryGlobalId inválido.");
            var actionText = Cell(sheet, row, "Accion").Trim();
            // An empty Accion is read as Guardar.
            if (string.IsNullOrWhiteSpace(actionText)) actionText = "Guardar";
            var delete = actionText.Equals("Eliminar", StringComparison.OrdinalIgnoreCase);
            if (typeText.Length == 0 || (!typeText.Equals("producto", StringComparison.OrdinalIgnoreCase) && !typeText.Equals("product", StringComparison.OrdinalIgnoreCase) && !typeText.Equals("extra", StringComparison.OrdinalIgnoreCase))) errors.Add($"Recetas fila {row}: Tipo debe ser producto o extra.");
            if (!delete && !actionText.Equals("Guardar", StringComparison.OrdinalIgnoreCase)) errors.Add($"Recetas fila {row}: Accion debe ser Guardar o Eliminar.");
            // A delete row must leave Insumo and Cantidad empty. Any other row needs an Insumo and
            // a quantity greater than 0, read with the current culture.
            if (delete)
            {
                if (!string.IsNullOrWhiteSpace(inventoryName) || !string.IsNullOrWhiteSpace(Cell(sheet, row, "Cantidad*")))
                    errors.Add($"Recetas fila {row}: para eliminar deja Insumo y Cantidad vacíos.");
            }
            else if (string.IsNullOrWhiteSpace(inventoryName) || !decimal.TryParse(Cell(sheet, row, "Cantidad*"), out var qty) || qty <= 0) errors.Add($"Recetas fila {row}: Insumo requerido y Cantidad debe ser mayor a cero.");
            // With a ReferenceGlobalId, matching uses only the GlobalId; otherwise it uses the
            // name, ignoring case. Take(2) is enough to tell none, one or several matches apart.
            var productIds = type == "producto" ? products.Where(value => referenceGlobal.HasValue ? value.GlobalId == referenceGlobal : value.Name.Equals(referenceName, StringComparison.OrdinalIgnoreCase)).Select(value => value.Id).Take(2).ToArray() : [];
            var extraIds = type == "extra" ? extras.Where(value => referenceGlobal.HasValue ? value.GlobalId == referenceGlobal : value.Name.Equals(referenceName, StringComparison.OrdinalIgnoreCase)).Select(value => value.Id).Take(2).ToArray() : [];
            int? referenceId = productIds.Length == 1 ? productIds[0] : extraIds.Length == 1 ? extraIds[0] : null;
            // Ambiguity can only arise from name matching, so it is reported only when no GlobalId
            // was given.
            if (!referenceGlobal.HasValue && ((type == "producto" && productIds.Length > 1) || (type == "extra" && extraIds.Length > 1))) errors.Add($"Recetas fila {row}: la referencia '{referenceName}' es ambigua; vuelve a exportar para incluir GlobalId.");
            if (referenceGlobal.HasValue && ((type == "producto" && productIds.Length == 0) || (type == "extra" && extraIds.Length == 0))) errors.Add($"Recetas fila {row}: ReferenceGlobalId no existe en este catálogo.");
            // Any unresolved reference yields an error, so a ReferenceId of 0 never reaches the
            // apply step. An unknown GlobalId produces both this error and the one above.
            if (!referenceId.HasValue) errors.Add($"Recetas fila {row}: no existe la referencia '{referenceName}'.");
            // Delete rows skip the item lookup and keep InventoryItemId null.
            var inventoryItemIds = delete ? [] : items.Where(value => inventoryGlobal.HasValue ? value.GlobalId == inventoryGlobal : value.Name.Equals(inventoryName, StringComparison.OrdinalIgnoreCase)).Select(value => value.Id).Take(2).ToArray();
            int? inventoryId = !delete && inventoryItemIds.Length == 1 ? inventoryItemIds[0] : null;
            if (!delete && !inventoryGlobal.HasValue && inventoryItemIds.Length > 1) errors.Add($"Recetas fila {row}: el insumo '{inventoryName}' es ambiguo; vuelve a exportar para incluir GlobalId.");
            if (!delete && inventoryGlobal.HasValue && inventoryItemIds.Length == 0) errors.Add($"Recetas fila {row}: InventoryGlobalId no existe en este catálogo.");
            if (!delete && !inventoryId.HasValue) errors.Add($"Recetas fila {row}: no existe el insumo '{inventoryName}'.");
            // The key is type, reference and item, or #eliminar for deletes. A second row naming
            // the same ingredient for the same recipe is skipped, not summed: two Harina rows for
            // one product keep only the first quantity.
            var identity = $"{type}|{referenceId}|{(delete ? "#eliminar" : inventoryId?.ToString())}";
            if (!seen.Add(identity)) skipped.Add($"fila {row}: ingrediente repetido en la misma receta");
            else
            {
                // Quantity is parsed again for storage; delete rows, with an empty cell, store 0.
                decimal.TryParse(Cell(sheet, row, "Cantidad*"), out var qty);
                rows.Add(new(row, type, referenceId.GetValueOrDefault(), inventoryId, qty, delete, referenceName));
            }
        }
        // A reference cannot both keep and delete its recipe in one file; any group with both
        // kinds of row is an error.
        foreach (var group in rows.GroupBy(value => (value.Type, value.ReferenceId)))
        { if (group.Any(value => value.Delete) && group.Any(value => !value.Delete)) errors.Add($"Recetas: '{group.First().ReferenceName}' mezcla acciones Guardar y Eliminar."); }
        return new(rows, errors, skipped);
    }

    /// <summary>
    /// Applies a recipe preview in its own transaction, using the same retry, clear, audit and
    /// commit order as the inventory import.
    /// </summary>
    public async Task<int> ImportRecipesAsync(RecipePreview preview, string fileName = "Recetas", int? userId = null, string userName = "Sistema")
    {
        if (!preview.IsValid) throw new InvalidOperationException("El archivo contiene errores.");
        return await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            _db.ChangeTracker.Clear();
            await using var transaction = await _db.Database.BeginTransactionAsync();
            var auditChanges = new List<AuditChangeRow>();
            var count = await ApplyRecipeRowsAsync(preview);
            ImportAuditRecorder.Capture(_db, auditChanges);
            await _db.SaveChangesAsync();
            await ImportAuditRecorder.RecordAsync(_db, "Recetas", fileName, auditChanges, userId, userName, $"{count} receta(s) procesada(s).");
            await transaction.CommitAsync();
            return count;
        });
    }

    /// <summary>
    /// Replaces each referenced recipe wholesale: all existing details for that type and reference
    /// are removed, then the Guardar rows are added. References absent from the file are not
    /// touched.
    /// </summary>
    private async Task<int> ApplyRecipeRowsAsync(RecipePreview preview)
    {
        var groups = preview.Rows.GroupBy(value => (value.Type, value.ReferenceId)).ToList();
        foreach (var group in groups)
        {
            // The removal covers every old detail, including duplicate rows that the export
            // merged.
            var old = await _db.RecipeDetails.Where(value => value.Type == group.Key.Type && value.ReferenceId == group.Key.ReferenceId).ToListAsync();
            _db.RecipeDetails.RemoveRange(old);
            if (group.Key.Type == "producto")
            {
                var product = await _db.Products.FirstAsync(value => value.Id == group.Key.ReferenceId);
                // A product whose rows are all Eliminar goes to InventoryType None, otherwise to
                // Recipe. StockInventoryItemId is cleared in both cases. Extras get no such
                // change.
                product.InventoryType = group.All(value => value.Delete) ? InventoryType.None : InventoryType.Recipe;
                product.StockInventoryItemId = null;
            }
            // The ! is backed by the preview: a non-delete row without an item always has an error
            // and cannot reach this point.
            foreach (var value in group.Where(value => !value.Delete)) _db.RecipeDetails.Add(new RecipeDetail { Type = value.Type, ReferenceId = value.ReferenceId, InventoryItemId = value.InventoryItemId!.Value, Quantity = value.Quantity });
        }
        // Counts recipes, one per type and reference, including deletions, not ingredient rows.
        return groups.Count;
    }

    /// <summary>
    /// Adds the instructions sheet used by the single-module templates and exports: title, shared
    /// text and module guidance.
    /// </summary>
    private static void AddInstructions(XLWorkbook workbook, string title, string guidance)
    {
        var instructions = workbook.Worksheets.Add("Instrucciones");
        instructions.Cell(1, 1).Value = "RALDATIX · " + title;
        instructions.Cell(3, 1).Value = "Al volver a importar un archivo exportado no se crean duplicados. Las filas repetidas dentro del archivo se omiten e informan.";
        instructions.Cell(4, 1).Value = guidance;
        instructions.Cell(5, 1).Value = "No edites las columnas GlobalId ocultas: son la identidad estable que permite actualizar los registros correctos.";
        instructions.Column(1).Width = 120;
    }
    /// <summary>
    /// Writes headers into row 1 from column 1. The readers later find columns by this text, not by
    /// position.
    /// </summary>
    private static void Headers(IXLWorksheet sheet, params string[] headers) { for (var i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i]; }
    /// <summary>
    /// Called after the data is written, so AdjustToContents sizes the columns to the filled cells.
    /// </summary>
    private static void Style(IXLWorksheet sheet) { sheet.Row(1).Style.Font.Bold = true; sheet.Row(1).Style.Fill.BackgroundColor = XLColor.FromHtml("#EDE9FE"); sheet.SheetView.FreezeRows(1); sheet.Columns().AdjustToContents(); }
    /// <summary>
    /// Finds the column whose row-1 header equals the name, ignoring case, so columns may be moved
    /// in the file. A missing header yields an empty string. The value is the cell's displayed
    /// text, trimmed.
    /// </summary>
    private static string Cell(IXLWorksheet sheet, int row, string header) { var col = sheet.Row(1).CellsUsed().FirstOrDefault(cell => cell.GetString().Equals(header, StringComparison.OrdinalIgnoreCase))?.Address.ColumnNumber; return col is null ? string.Empty : sheet.Cell(row, col.Value).GetFormattedString().Trim(); }
    /// <summary>
    /// True only when the header exists and the cell is not empty. A missing column counts as no
    /// value.
    /// </summary>
    private static bool HasValue(IXLWorksheet sheet, int row, string header) { var col = sheet.Row(1).CellsUsed().FirstOrDefault(cell => cell.GetString().Equals(header, StringComparison.OrdinalIgnoreCase))?.Address.ColumnNumber; return col is not null && !sheet.Cell(row, col.Value).IsEmpty(); }
    /// <summary>
    /// Reads a decimal by header. A missing column or an empty cell gives 0 and returns allowEmpty.
    /// Number cells are read directly, and text is parsed culture by culture.
    /// </summary>
    private static bool TryDecimal(IXLWorksheet sheet, int row, string header, bool allowEmpty, out decimal value)
    {
        var col = sheet.Row(1).CellsUsed().FirstOrDefault(cell => cell.GetString().Equals(header, StringComparison.OrdinalIgnoreCase))?.Address.ColumnNumber;
        if (col is null) { value = 0; return allowEmpty; }
        var cell = sheet.Cell(row, col.Value);
        if (cell.IsEmpty()) { value = 0; return allowEmpty; }
        if (cell.DataType == XLDataType.Number)
        {
            try { value = cell.GetValue<decimal>(); return true; }
            catch (InvalidCastException) { value = 0; return false; }
        }
        // Texto exportado por distintas configuraciones regionales: prueba la
        // cultura activa, es-MX con $/punto miles y un par de formatos comunes.
        var text = cell.GetFormattedString().Trim();
        // Distinct drops a repeat when the current culture is one of the listed ones. The first
        // culture that parses wins. With en-US as the current culture, "1,5" fails for en-US and
        // es-MX, because the group "5" has one digit, and es-ES then reads it as 1.5.
        foreach (var culture in new[]
        {
            System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.CultureInfo.GetCultureInfo("es-MX"),
            System.Globalization.CultureInfo.GetCultureInfo("en-US"),
            System.Globalization.CultureInfo.GetCultureInfo("es-ES"),
        }.Distinct())
        {
            if (GroupsValid(text, culture) && decimal.TryParse(text,
                System.Globalization.NumberStyles.AllowLeadingWhite
                | System.Globalization.NumberStyles.AllowTrailingWhite
                | System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowTrailingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint
                | System.Globalization.NumberStyles.AllowThousands
                | System.Globalization.NumberStyles.AllowCurrencySymbol,
                culture, out value))
                return true;
        }
        value = 0;
        return false;
    }
    /// <summary>
    /// Every group after a group separator in the integer part must start with exactly three
    /// digits. For example, "12,34" fails for a culture whose group separator is ",", while
    /// "1,234.50" passes. The first group is not checked.
    /// </summary>
    private static bool GroupsValid(string text, System.Globalization.CultureInfo culture)
    {
        var format = culture.NumberFormat;
        var integerPart = text.Split(format.NumberDecimalSeparator)[0];
        return integerPart.Split(format.NumberGroupSeparator).Skip(1).All(group => group.TakeWhile(char.IsDigit).Count() == 3);
    }
    /// <summary>
    /// Yields rows 2 through the last used row, leaving out rows whose used cells are all blank. If
    /// the last used row is 10, the range is 2 through 10. An empty sheet yields nothing.
    /// </summary>
    private static IEnumerable<int> DataRows(IXLWorksheet sheet) => Enumerable.Range(2, Math.Max(0, sheet.LastRowUsed()?.RowNumber() - 1 ?? 0)).Where(row => sheet.Row(row).CellsUsed().Any(cell => !string.IsNullOrWhiteSpace(cell.GetString())));
    /// <summary>
    /// Text that is not an integer gives null, not an error.
    /// </summary>
    private static int? Int(string value) => int.TryParse(value, out var result) ? result : null;
    /// <summary>
    /// The unit separator character keeps "ab"+"c" and "a"+"bc" from producing the same key.
    /// Invariant uppercasing makes the comparison case-insensitive.
    /// </summary>
    private static string Key(string name, string unit) => name.Trim().ToUpperInvariant() + "\u001F" + unit.Trim().ToUpperInvariant();
    /// <summary>
    /// A unit matches on its name or its abbreviation, ignoring case.
    /// </summary>
    private static bool UnitMatches(Unit unit, string value) => unit.Name.Equals(value, StringComparison.OrdinalIgnoreCase) || unit.Abbreviation.Equals(value, StringComparison.OrdinalIgnoreCase);
}
