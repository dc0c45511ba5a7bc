/*
 * Builds and styles the worksheets of a product catalog workbook with ClosedXML, and declares the
 * records that hold parsed catalog rows. AddHeaders writes a header row and then calls
 * FormatWorksheet, so column sizing sees the header text. AddInstructions adds a Spanish-language
 * help sheet that explains the import rules for each data sheet. CatalogInput gathers one list per
 * sheet, and each row record begins with an int Row alongside its parsed values.
 */
using ClosedXML.Excel;

namespace RestaurantPOS.Client.Helpers;

public sealed partial class ProductCatalogExcelService
{
    private static void AddHeaders(IXLWorksheet sheet, params string[] headers)
    {
        // ClosedXML cells are 1-based, so header index 0 goes to column 1; three headers fill A1,
        // B1 and C1.
        for (var i = 0; i < headers.Length; i++) sheet.Cell(1, i + 1).Value = headers[i];
        // Formatting runs after the headers are written so that AdjustToContents has text to
        // measure.
        FormatWorksheet(sheet);
    }

    /// <summary>
    /// Styles the entire first row rather than only the header cells, and freezes it so it stays
    /// visible while scrolling.
    /// </summary>
    private static void FormatWorksheet(IXLWorksheet sheet)
    {
        var headerRow = sheet.Row(1);
        headerRow.Style.Font.Bold = true;
        headerRow.Style.Fill.BackgroundColor = XLColor.FromHtml("5C2D91");
        headerRow.Style.Font.FontColor = XLColor.White;
        sheet.SheetView.FreezeRows(1);
        // AdjustToContents measures only what the sheet holds at call time; rows added later won't
        // widen the columns unless it is called again.
        sheet.Columns().AdjustToContents();
    }

    private static void AddInstructions(XLWorkbook workbook)
    {
        // ClosedXML rejects a second worksheet with an existing name, so this should run once per
        // workbook.
        var sheet = workbook.Worksheets.Add("Instrucciones");
        sheet.Cell(1, 1).Value = "CATÁLOGO RALDATIX";
        sheet.Cell(3, 1).Value = "Las hojas de datos empiezan vacías: agrega únicamente los registros que deseas importar.";
        sheet.Cell(4, 1).Value = "Id es local a cada instalación. GlobalId es una identidad estable y oculta para intercambiar productos, categorías, áreas, grupos, extras e inventario entre WPF y Web; no la edites. Si el libro no tiene GlobalId, Id actualiza productos e insumos únicamente en esta instalación.";
        sheet.Cell(5, 1).Value = "En Categorias, usa CategoriaPadre para crear subcategorías; déjala vacía para una categoría principal. En Productos, CategoriaPadre identifica la categoría principal de la subcategoría.";
        sheet.Cell(6, 1).Value = "Las categorías, áreas, grupos y unidades faltantes se crean o validan según el catálogo. Los productos repetidos en el archivo o ya existentes sin Id/GlobalId se omiten y se informan al terminar.";
        sheet.Cell(7, 1).Value = "En ExtrasCompatibles y GruposCompatibles separa varios nombres con punto y coma (;). Los nombres deben coincidir con los del catálogo o los de sus hojas correspondientes.";
        sheet.Cell(8, 1).Value = "En Productos, Imagen acepta la ruta de un archivo de foto relativa a la carpeta del libro; también puedes insertar una imagen en la fila del producto, en la columna Foto.";
        sheet.Cell(9, 1).Value = "El catálogo modifica datos descriptivos del inventario, nunca existencias. Cambia Stock desde Inventario con la acción AjustarStock para registrar el movimiento.";
        sheet.Cell(10, 1).Value = "En Recetas, las filas Guardar sustituyen todos los insumos de esa referencia por las filas incluidas. Para borrar una receta, agrega una fila con Tipo, Referencia y Accion=Eliminar; deja Insumo y Cantidad vacíos. Las referencias sin filas quedan intactas.";
        // A fixed wide column is used for the long sentences instead of AdjustToContents, which
        // would size to the longest line.
        sheet.Column(1).Width = 120;
        sheet.Cell(1, 1).Style.Font.Bold = true;
    }

    internal sealed class CatalogInput
    {
        public List<CategoryRow> Categories { get; } = [];
        public List<string> Areas { get; } = [];
        /// <summary>
        /// Keys are area names compared case-insensitively, so "Cocina" and "cocina" share one
        /// entry; a value may be null when no GlobalId was given.
        /// </summary>
        public Dictionary<string, string?> AreaGlobalIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<GroupRow> Groups { get; } = [];
        public List<ExtraRow> Extras { get; } = [];
        public List<InventoryRow> Inventory { get; } = [];
        public List<RecipeRow> Recipes { get; } = [];
        public List<ProductRow> Products { get; } = [];
    }

    /// <summary>
    /// Values maps column header text to cell text for one sheet row, and Number keeps that row's
    /// position in the sheet.
    /// </summary>
    private sealed record SheetRow(int Number, Dictionary<string, string> Values);
    internal sealed record GroupRow(
        int Row,
        string Name,
        bool Required,
        int Min,
        int Max,
        int Order,
        string? GlobalId);

    internal sealed record ExtraRow(
        int Row,
        string Name,
        decimal Price,
        string Group,
        string? GlobalId);

    internal sealed record InventoryRow(
        int Row,
        int? Id,
        string Name,
        string Unit,
        decimal CurrentStock,
        decimal MinimumStock,
        decimal CostPerUnit,
        bool IsArchived,
        string? GlobalId);

    internal sealed partial record RecipeRow(
        int Row,
        string Type,
        string Reference,
        string Inventory,
        decimal Quantity,
        string Note,
        string? ReferenceGlobalId,
        string? InventoryGlobalId,
        string? Action);
}
