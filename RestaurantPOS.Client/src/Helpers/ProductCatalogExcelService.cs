/*
 * Builds a blank catalog template workbook and turns a filled workbook into a CatalogInput of
 * typed rows. Problems are added as Spanish messages to a shared error list instead of being
 * thrown. ReadRows maps header text to column numbers, so columns can appear in any order, and
 * lenient helpers parse each cell, falling back to defaults while logging an error. Product photos
 * come either from an Imagen path resolved against the workbook folder or from a picture anchored
 * on the Productos sheet. Anchored pictures are read with the Open XML SDK and matched to rows by
 * their top anchor row.
 */
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

public sealed partial class ProductCatalogExcelService
{
    private readonly RestaurantDbContext _context;
    private readonly IServiceScopeFactory _scopeFactory;
    public ProductCatalogExcelService(RestaurantDbContext context, IServiceScopeFactory scopeFactory)
    {
        _context = context;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Writes an instructions sheet first, then one sheet per entity, where an asterisk in a header
    /// marks a required column.
    /// </summary>
    public async Task CreateTemplateAsync(string path)
    {
        using var workbook = new XLWorkbook();
        AddInstructions(workbook);
        var products = workbook.Worksheets.Add("Productos");
        AddHeaders(products, "Id", "Nombre*", "Precio*", "Categoria*", "CategoriaPadre", "Area*", "ExtrasCompatibles", "GruposCompatibles", "Activo", "Imagen", "Foto", "GlobalId");
        products.Column(13).Hide();
        var categories = workbook.Worksheets.Add("Categorias");
        AddHeaders(categories, "Nombre*", "CategoriaPadre", "GlobalId");
        // Column numbers here follow header positions, so GlobalId is column 3 in Categorias;
        // reordering headers means updating these indexes.
        categories.Column(3).Hide();
        var areas = workbook.Worksheets.Add("Areas");
        AddHeaders(areas, "Nombre*", "GlobalId");
        areas.Column(2).Hide();
        var groups = workbook.Worksheets.Add("GruposExtras");
        AddHeaders(groups, "Nombre*", "Obligatorio", "Minimo", "Maximo", "Orden", "GlobalId");
        groups.Column(6).Hide();
        var extras = workbook.Worksheets.Add("Extras");
        AddHeaders(extras, "Nombre*", "Precio*", "Grupo", "GlobalId");
        extras.Column(4).Hide();
        var inventory = workbook.Worksheets.Add("Inventario");
        AddHeaders(inventory, "Id", "Nombre*", "Unidad*", "Stock", "Minimo", "Costo*", "Archivado", "GlobalId");
        inventory.Column(8).Hide();
        var recipes = workbook.Worksheets.Add("Recetas");
        AddHeaders(recipes, "Tipo*", "Referencia*", "Insumo*", "Cantidad*", "Nota", "ReferenceGlobalId", "InventoryGlobalId", "Accion");
        recipes.Column(6).Hide();
        recipes.Column(7).Hide();
        // Widths are fitted after every header exists, so each column fits its header text.
        foreach (var sheet in workbook.Worksheets) sheet.Columns().AdjustToContents();
        workbook.SaveAs(path);
        // The work is synchronous; awaiting a completed task only satisfies the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Missing optional sheets yield no rows, and only Productos is required. A parse failure adds
    /// an error and stores a default such as 0 or null, so callers must check errors before
    /// trusting the returned input.
    /// </summary>
    private static CatalogInput ReadWorkbook(XLWorkbook workbook, string workbookPath, List<string> errors)
    {
        var input = new CatalogInput();
        // Pictures are read straight from the file and keyed by one-based sheet row, so they line
        // up with row.Number below.
        var embeddedImages = ReadEmbeddedProductImages(workbookPath, errors);
        foreach (var row in ReadRows(workbook, "Categorias", errors))
            input.Categories.Add(new CategoryRow(row.Number, Value(row, "Nombre*"), Value(row, "CategoriaPadre"), OptionalValue(row, "GlobalId")));
        // Areas go through ReadNamedRows, which drops repeated names and records each GlobalId by
        // name in AreaGlobalIds.
        ReadNamedRows(workbook, "Areas", input.Areas, input.AreaGlobalIds, errors);
        // Maximo defaults to 1 when blank or unparsable and is raised to at least 1, so '0'
        // becomes 1. Minimo and Orden default to 0 without an error.
        foreach (var row in ReadRows(workbook, "GruposExtras", errors))
            input.Groups.Add(new GroupRow(row.Number, Value(row, "Nombre*"), Bool(Value(row, "Obligatorio")), Int(Value(row, "Minimo")), Math.Max(1, Int(Value(row, "Maximo"), 1)), Int(Value(row, "Orden")), OptionalValue(row, "GlobalId")));
        foreach (var row in ReadRows(workbook, "Extras", errors))
            input.Extras.Add(new ExtraRow(row.Number, Value(row, "Nombre*"), Decimal(Value(row, "Precio*"), errors, "Extras", row.Number), Value(row, "Grupo"), OptionalValue(row, "GlobalId")));
        // Every numeric column goes through Decimal, which strips a dollar sign and accepts
        // current-culture or invariant formats.
        foreach (var row in ReadRows(workbook, "Inventario", errors)) input.Inventory.Add(new InventoryRow(row.Number, NullableInt(Value(row, "Id"), errors, "Inventario"), Value(row, "Nombre*"), Value(row, "Unidad*"), Decimal(Value(row, "Stock"), errors, "Inventario", row.Number), Decimal(Value(row, "Minimo"), errors, "Inventario", row.Number), Decimal(Value(row, "Costo*"), errors, "Inventario", row.Number), Bool(Value(row, "Archivado")), OptionalValue(row, "GlobalId")));
        foreach (var row in ReadRows(workbook, "Recetas", errors))
        {
            var action = Value(row, "Accion");
            // A row whose Accion is Eliminar, in any case, may leave Cantidad blank and gets 0
            // without an error. Every other row must parse a quantity or it logs an error.
            var quantity = action.Equals("Eliminar", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(Value(row, "Cantidad*")) ? 0 : Decimal(Value(row, "Cantidad*"), errors, "Recetas", row.Number);
            input.Recipes.Add(new RecipeRow(row.Number, Value(row, "Tipo*"), Value(row, "Referencia*"), Value(row, "Insumo*"), quantity, Value(row, "Nota"), OptionalValue(row, "ReferenceGlobalId"), OptionalValue(row, "InventoryGlobalId"), action));
        }

        // Passing required as true makes a missing Productos sheet an error.
        foreach (var row in ReadRows(workbook, "Productos", errors, true))
        {
            var suppliedGlobalId = Value(row, "GlobalId");
            var imageValue = OptionalValue(row, "Imagen");
            var embeddedImage = embeddedImages.GetValueOrDefault(row.Number);
            var image = ResolveWorkbookImagePath(workbookPath, imageValue);
            // A missing Imagen file is only an error when no picture is anchored on that row,
            // because SaveProductImage prefers embedded bytes over the path.
            if (!string.IsNullOrWhiteSpace(imageValue) && embeddedImage == null && (image == null || !File.Exists(image)))
                errors.Add($"Productos fila {row.Number}: no se encontró la imagen '{imageValue}'. Usa una ruta junto al libro o inserta la foto en la columna Foto.");
            if (embeddedImage != null && !IsSupportedImageContentType(embeddedImage.ContentType))
                errors.Add($"Productos fila {row.Number}: el formato de la foto insertada no es compatible. Usa PNG, JPG, BMP, GIF o TIFF.");
            // Activo defaults to true when blank. The resolved path is stored even when the file
            // is missing, since its error is already recorded.
            input.Products.Add(new ProductRow(row.Number, NullableInt(Value(row, "Id"), errors, "Productos"), string.IsNullOrWhiteSpace(suppliedGlobalId) ? null : suppliedGlobalId, Value(row, "Nombre*"), Decimal(Value(row, "Precio*"), errors, "Productos", row.Number), Value(row, "Categoria*"), Value(row, "CategoriaPadre"), Value(row, "Area*"), Value(row, "ExtrasCompatibles"), Value(row, "GruposCompatibles"), Bool(Value(row, "Activo"), true), image, embeddedImage?.Bytes, embeddedImage?.ContentType));
        }

        return input;
    }

    /// <summary>
    /// Opens the workbook file read-only and maps each picture on the Productos sheet to the
    /// one-based row where its anchor starts. Any exception becomes a single error, and whatever
    /// was collected so far is returned, so the import can still report other problems.
    /// </summary>
    private static Dictionary<int, EmbeddedImage> ReadEmbeddedProductImages(string workbookPath, ICollection<string> errors)
    {
        var result = new Dictionary<int, EmbeddedImage>();
        try
        {
            using var document = SpreadsheetDocument.Open(workbookPath, false);
            var sheets = document.WorkbookPart?.Workbook.Sheets;
            var productSheet = sheets?.Elements<Sheet>().FirstOrDefault(item => string.Equals(item.Name?.Value, "Productos", StringComparison.OrdinalIgnoreCase));
            // Returns empty when the sheet, its part or its drawing is absent; a workbook without
            // pictures is normal.
            if (productSheet?.Id?.Value is not { } relationId || document.WorkbookPart?.GetPartById(relationId) is not WorksheetPart worksheetPart)
                return result;
            if (worksheetPart.DrawingsPart?.WorksheetDrawing is not { } drawing || worksheetPart.DrawingsPart is not { } drawingsPart)
                return result;

            foreach (var element in drawing.ChildElements)
            {
                // Only one-cell and two-cell anchors carry a start marker; any other anchor gets
                // null and is skipped.
                var fromMarker = element is OneCellAnchor oneCell ? oneCell.FromMarker : element is TwoCellAnchor twoCell ? twoCell.FromMarker : null;
                // Only the first picture inside an anchor is taken.
                var embedRelationId = element.Descendants<DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture>().FirstOrDefault()?.BlipFill?.Blip?.Embed?.Value;
                var rowText = fromMarker?.RowId?.Text;
                if (rowText == null || !int.TryParse(rowText, out var zeroBasedRow) || string.IsNullOrWhiteSpace(embedRelationId)) continue;
                if (drawingsPart.GetPartById(embedRelationId) is not ImagePart image) continue;
                using var imageStream = image.GetStream();
                using var bytes = new MemoryStream();
                imageStream.CopyTo(bytes);
                // Drawing markers count rows from zero, so a picture anchored at marker row 3
                // belongs to sheet row 4.
                var productRow = zeroBasedRow + 1;
                // The first picture on a row is kept, and each further picture on that row adds an
                // error.
                if (!result.TryAdd(productRow, new EmbeddedImage(bytes.ToArray(), image.ContentType)))
                    errors.Add($"Productos fila {productRow}: hay más de una foto insertada. Deja una sola imagen por producto.");
            }
        }
        catch (Exception exception)
        {
            errors.Add($"No se pudieron leer las fotos insertadas en el libro: {exception.GetBaseException().Message}");
        }
        return result;
    }

    // Las rutas relativas se interpretan desde la carpeta del libro.
    private static string? ResolveWorkbookImagePath(string workbookPath, string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;
        // For example, a workbook at C:\Menus\book.xlsx with 'fotos\a.png' resolves to
        // C:\Menus\fotos\a.png, while a rooted path is only normalized.
        return Path.IsPathRooted(imagePath) ? Path.GetFullPath(imagePath) : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(workbookPath))!, imagePath));
    }

    /// <summary>
    /// A blank value gives empty text, and a rooted path passes through unchanged.
    /// </summary>
    private static string GetExportImagePath(string? storedPath)
    {
        if (string.IsNullOrWhiteSpace(storedPath)) return string.Empty;
        if (Path.IsPathRooted(storedPath)) return storedPath;

        // El catálogo guarda imágenes bajo ApplicationData; se exporta la ruta absoluta cuando el archivo existe.
        var appDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        var absolutePath = Path.GetFullPath(Path.Combine(appDataRoot, storedPath));
        // A relative path that doesn't lead to an existing file is returned as stored rather than
        // as a guessed absolute path.
        return File.Exists(absolutePath) ? absolutePath : storedPath;
    }

    /// <summary>
    /// Must accept exactly the types GetImageExtension maps, so a photo that passes validation
    /// never reaches its throwing default arm when saved.
    /// </summary>
    private static bool IsSupportedImageContentType(string contentType)
        => contentType.ToLowerInvariant() is "image/png" or "image/jpeg" or "image/bmp" or "image/gif" or "image/tiff";

    /// <summary>
    /// Lower-casing makes the match case-insensitive, so 'IMAGE/JPEG' yields '.jpg'.
    /// </summary>
    private static string GetImageExtension(string contentType) => contentType.ToLowerInvariant() switch
    {
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/bmp" => ".bmp",
        "image/gif" => ".gif",
        "image/tiff" => ".tif",
        _ => throw new InvalidOperationException($"El formato de imagen '{contentType}' no es compatible.")
    };

    /// <summary>
    /// Copies the row's photo into Images/Products under the application data folder with a fresh
    /// GUID name, so repeated imports never overwrite earlier files. Embedded bytes win over a file
    /// path; the extension comes from the content type for bytes and from the source file
    /// otherwise. The returned path is relative, which is the form GetExportImagePath resolves.
    /// </summary>
    private static string SaveProductImage(ProductRow row)
    {
        var extension = row.EmbeddedImageBytes != null ? GetImageExtension(row.EmbeddedImageContentType ?? string.Empty) : Path.GetExtension(row.ImageFilePath!);
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        var directory = Path.Combine(root, "Images", "Products");
        // CreateDirectory has no effect when the folder already exists, so it can run on every
        // save.
        Directory.CreateDirectory(directory);
        var fileName = $"{Guid.NewGuid():N}{extension}";
        var absoluteTarget = Path.Combine(directory, fileName);
        if (row.EmbeddedImageBytes != null) File.WriteAllBytes(absoluteTarget, row.EmbeddedImageBytes);
        else if (!string.IsNullOrWhiteSpace(row.ImageFilePath)) File.Copy(row.ImageFilePath, absoluteTarget);
        else throw new InvalidOperationException($"No se pudo resolver la foto del producto '{row.Name}'.");
        return Path.Combine("Images", "Products", fileName);
    }
    /// <summary>
    /// Returns one SheetRow per data row that has some text, keyed by trimmed header text
    /// case-insensitively. A missing sheet yields an empty list and counts as an error only when
    /// required.
    /// </summary>
    private static List<SheetRow> ReadRows(XLWorkbook workbook, string sheetName, List<string> errors, bool required = false)
    {
        if (!workbook.TryGetWorksheet(sheetName, out var sheet)) { if (required) errors.Add($"Falta la hoja obligatoria '{sheetName}'."); return []; }
        // Headers come only from used cells in row 1, so a column without a header is never read.
        var headers = sheet.Row(1).CellsUsed().ToDictionary(x => x.GetString().Trim(), x => x.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
        var rows = new List<SheetRow>();
        foreach (var row in sheet.RowsUsed().Skip(1))
        {
            // Se omiten las filas cuyas celdas usadas están vacías.
            if (row.CellsUsed().All(cell => string.IsNullOrWhiteSpace(cell.GetString()))) continue;
            // Number is the real sheet row, so messages point at the line the user sees; the first
            // data row is 2.
            rows.Add(new SheetRow(row.RowNumber(), headers.ToDictionary(x => x.Key, x => row.Cell(x.Value).GetString().Trim(), StringComparer.OrdinalIgnoreCase)));
        }
        return rows;
    }
    /// <summary>
    /// Yields one column's text for each non-blank row, with empty text when the header is absent.
    /// </summary>
    private static IEnumerable<string> ReadSimple(XLWorkbook workbook, string sheet, string header, List<string> errors) => ReadRows(workbook, sheet, errors).Select(x => Value(x, header));
    /// <summary>
    /// Blank names are added without a duplicate check or GlobalId, leaving later validation to
    /// report them. A repeated name, compared case-insensitively, is reported and dropped, so only
    /// the first row's GlobalId is kept. globalIds must be non-null whenever a row has a GlobalId.
    /// </summary>
    private static void ReadNamedRows(XLWorkbook workbook, string sheet, ICollection<string> names, IDictionary<string, string>? globalIds, List<string> errors)
    {
        foreach (var row in ReadRows(workbook, sheet, errors))
        {
            var name = Value(row, "Nombre*");
            if (string.IsNullOrWhiteSpace(name)) { names.Add(name); continue; }
            if (names.Any(value => string.Equals(value, name, StringComparison.OrdinalIgnoreCase)))
            {
                errors.Add($"{sheet} fila {row.Number}: el nombre está repetido y no puede resolverse sin ambigüedad.");
                continue;
            }
            names.Add(name);
            var globalId = OptionalValue(row, "GlobalId");
            if (globalId != null) globalIds![name] = globalId;
        }
    }
    private static string? OptionalValue(SheetRow row, string header)
    {
        var value = Value(row, header);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
    /// <summary>
    /// A name with no recorded GlobalId and one with an unparsable value both give null.
    /// </summary>
    private static Guid? ReadNamedGlobalId(IReadOnlyDictionary<string, string> values, string name) => values.TryGetValue(name, out var value) ? ParseOptionalGlobalId(value) : null;
    /// <summary>
    /// Collapses runs of whitespace to one space, trims and upper-cases, so '  pan   dulce '
    /// becomes 'PAN DULCE'; null becomes empty.
    /// </summary>
    private static string NormalizeKey(string value) => string.Join(' ', (value ?? string.Empty).Split(default(string[]?), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    /// <summary>
    /// An empty GUID counts as absent, just like text that fails to parse.
    /// </summary>
    private static Guid? ParseOptionalGlobalId(string value) => Guid.TryParse(value, out var id) && id != Guid.Empty ? id : null;
    /// <summary>
    /// Unlike ParseOptionalGlobalId, an unparsable or empty GUID is reported here rather than
    /// treated as absent, and each extra repeat of a seen GUID adds an error.
    /// </summary>
    private static void ValidateNamedGlobalIds(IReadOnlyDictionary<string, string> values, string sheet, ICollection<string> errors)
    {
        var ids = new HashSet<Guid>();
        foreach (var (name, value) in values)
        {
            if (!Guid.TryParse(value, out var id) || id == Guid.Empty) errors.Add($"{sheet}: GlobalId inválido para '{name}'.");
            else if (!ids.Add(id)) errors.Add($"{sheet}: GlobalId repetido.");
        }
    }
    /// <summary>
    /// Names are trimmed before comparing, so 'Pan ' and 'pan' collide, while blank names are
    /// ignored.
    /// </summary>
    private static void AddDuplicateNameErrors(IEnumerable<(int Number, string? Name)> rows, string sheet, ICollection<string> errors)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (number, name) in rows)
        {
            if (!string.IsNullOrWhiteSpace(name) && !names.Add(name.Trim()))
                errors.Add($"{sheet} fila {number}: el nombre está repetido y no puede resolverse sin ambigüedad.");
        }
    }
    private static void ValidateRowGlobalIds(IEnumerable<(int Number, string? Value)> rows, string sheet, ICollection<string> errors)
    {
        var ids = new HashSet<Guid>();
        foreach (var (number, value) in rows)
        {
            // Rows without a GlobalId are skipped, so they never clash with each other.
            if (value == null) continue;
            if (!Guid.TryParse(value, out var id) || id == Guid.Empty) errors.Add($"{sheet} fila {number}: GlobalId inválido.");
            else if (!ids.Add(id)) errors.Add($"{sheet} fila {number}: GlobalId repetido.");
        }
    }
    /// <summary>
    /// A missing header gives empty text instead of failing, so optional columns can be left out of
    /// a sheet.
    /// </summary>
    private static string Value(SheetRow row, string header) => row.Values.TryGetValue(header, out var value) ? value : string.Empty;
    /// <summary>
    /// Strips dollar signs and tries the current culture before invariant. A failure, including
    /// blank text, logs an error naming the sheet and row and returns 0.
    /// </summary>
    private static decimal Decimal(string value, List<string> errors, string sheet, int row) { if (decimal.TryParse(value.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var result) || decimal.TryParse(value.Replace("$", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out result)) return result; errors.Add($"{sheet} fila {row}: precio inválido '{value}'."); return 0; }
    /// <summary>
    /// Unparsable text silently returns the fallback, with no error.
    /// </summary>
    private static int Int(string value, int fallback = 0) => int.TryParse(value, out var result) ? result : fallback;
    /// <summary>
    /// Blank means no Id. Non-numeric text logs an error without a row number and is also treated
    /// as no Id.
    /// </summary>
    private static int? NullableInt(string value, List<string> errors, string sheet) { if (string.IsNullOrWhiteSpace(value)) return null; if (int.TryParse(value, out var id)) return id; errors.Add($"{sheet}: Id inválido '{value}'."); return null; }
    /// <summary>
    /// Only 'si', 'sí' and 'true' in any case, or '1', are true. Other non-blank text such as 'no'
    /// is false, and blank uses the fallback.
    /// </summary>
    private static bool Bool(string value, bool fallback = false) => !string.IsNullOrWhiteSpace(value) ? value.Equals("si", StringComparison.OrdinalIgnoreCase) || value.Equals("sí", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" : fallback;
    /// <summary>
    /// Splits on semicolons, trims entries and removes case-insensitive repeats, so 'Queso; queso
    /// ;Tocino' gives Queso and Tocino.
    /// </summary>
    private static IEnumerable<string> SplitNames(string value) => value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These three names map to fixed kitchen areas rather than rows of the Areas sheet.
    /// </summary>
    private static bool IsBuiltInArea(string area) => area.Equals("Cocina", StringComparison.OrdinalIgnoreCase) || area.Equals("Barra", StringComparison.OrdinalIgnoreCase) || area.Equals("Ambos", StringComparison.OrdinalIgnoreCase);
    private static bool IsProductRecipeType(string type) => string.Equals(type, "producto", StringComparison.OrdinalIgnoreCase) || string.Equals(type, "product", StringComparison.OrdinalIgnoreCase);
    private static bool IsExtraRecipeType(string type) => string.Equals(type, "extra", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A row creates a product when it names none by Id or GlobalId; a GlobalId row only creates
    /// when no product holds or adopts it, which the import decides against the database.
    /// </summary>
    private static bool IsCreatingProduct(ProductRow row) => row.Id is null && row.GlobalId is null;
    /// <summary>
    /// Both product spellings collapse to 'producto', and other types are trimmed and lower-cased,
    /// so ' Extra ' becomes 'extra'.
    /// </summary>
    private static string NormalizeRecipeType(string type) => IsProductRecipeType(type) ? "producto" : type.Trim().ToLowerInvariant();
    /// <summary>
    /// A name outside the three built-in ones becomes a custom area on a Kitchen base, keeping its
    /// original case, so ' Terraza ' gives (Kitchen, 'Terraza').
    /// </summary>
    private static (KitchenArea type, string? customAreaGlobalId) ParseArea(string value) => value.Trim().ToLowerInvariant() switch { "barra" => (KitchenArea.Bar, null), "ambos" => (KitchenArea.Both, null), "cocina" => (KitchenArea.Kitchen, null), _ => (KitchenArea.Kitchen, value.Trim()) };
    /// <summary>
    /// Any value other than Bar or Both, Kitchen included, is written as 'Cocina'.
    /// </summary>
    private static string AreaName(KitchenArea value) => value switch { KitchenArea.Bar => "Barra", KitchenArea.Both => "Ambos", _ => "Cocina" };
}
