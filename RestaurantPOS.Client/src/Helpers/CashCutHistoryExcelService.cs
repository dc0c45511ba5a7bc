/*
 * Builds an Excel workbook of cash-cut history with four sheets, in order: a period summary, one
 * row per cut, each cut's movements, and the products sold per cut plus a per-product total.
 * ExportAsync creates the workbook, has each Add method append its sheet, then saves to the given
 * path. The totals on the summary are passed in already computed and are not recalculated from the
 * cuts. The three detail sheets share WriteHeaders for a styled first row and FinishSheet for a
 * frozen header and bounded column widths. Each of them turns its data into an Excel table only
 * when at least one row was written.
 */
using ClosedXML.Excel;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Helpers;

public sealed class CashCutHistoryExcelService
{
    /// <summary>
    /// All work, including the save, runs synchronously, and the returned task is already
    /// completed.
    /// </summary>
    public Task ExportAsync(string path,
        IReadOnlyList<CashCutRow> cuts,
        IReadOnlyList<(int CashCutId, CashCutProductRow Product)> products,
        DateTime? from,
        DateTime? to,
        string terminal,
        string user,
        decimal sold,
        decimal cash,
        decimal card,
        decimal transfer,
        decimal expected,
        decimal counted,
        decimal difference)
    {
        using var workbook = new XLWorkbook();

        AddSummary(workbook, cuts, from, to, terminal, user,
            sold, cash, card, transfer, expected, counted, difference);
        AddCuts(workbook, cuts);
        AddMovements(workbook, cuts);
        AddProducts(workbook, cuts, products);

        workbook.SaveAs(path);
        return Task.CompletedTask;
    }

    private static void AddSummary(XLWorkbook workbook,
        IReadOnlyList<CashCutRow> cuts,
        DateTime? from,
        DateTime? to,
        string terminal,
        string user,
        decimal sold,
        decimal cash,
        decimal card,
        decimal transfer,
        decimal expected,
        decimal counted,
        decimal difference)
    {
        var sheet = workbook.Worksheets.Add("Resumen del periodo");

        sheet.Cell("A1").Value = "HISTORIAL DE CORTES DE CAJA";
        sheet.Range("A1:B1").Merge();
        sheet.Cell("A1").Style.Font.Bold = true;
        sheet.Cell("A1").Style.Font.FontSize = 16;

        sheet.Cell("A3").Value = "Periodo por fecha de cierre";
        // A null date formats as empty text, so an open-ended period shows only one date around
        // "al".
        sheet.Cell("B3").Value = $"{from:dd/MM/yyyy} al {to:dd/MM/yyyy}";
        sheet.Cell("A4").Value = "Caja";
        sheet.Cell("B4").Value = string.IsNullOrWhiteSpace(terminal) ? "Todas las cajas" : terminal;
        sheet.Cell("A5").Value = "Usuario de apertura";
        sheet.Cell("B5").Value = user;
        sheet.Cell("A6").Value = "Fecha de exportación";
        // Export time comes from the local clock, not from the period bounds.
        sheet.Cell("B6").Value = DateTime.Now;
        sheet.Cell("B6").Style.DateFormat.Format = "dd/mm/yyyy hh:mm";

        sheet.Cell("A8").Value = "Cortes incluidos";
        sheet.Cell("B8").Value = cuts.Count;

        var totals = new[]
        {
            ("Total vendido", sold), ("Efectivo", cash), ("Tarjeta", card),
            ("Transferencia", transfer), ("Total esperado", expected),
            ("Total contado", counted), ("Diferencia", difference)
        };

        // Totals fill rows 10 to 16, which is why A10:A16 is bolded below; adding a pair to the
        // array would need that range widened.
        for (var i = 0; i < totals.Length; i++)
        {
            sheet.Cell(10 + i, 1).Value = totals[i].Item1;
            sheet.Cell(10 + i, 2).Value = totals[i].Item2;
            sheet.Cell(10 + i, 2).Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
        }

        sheet.Range("A3:A8").Style.Font.Bold = true;
        sheet.Range("A10:A16").Style.Font.Bold = true;
        sheet.Columns(1, 2).AdjustToContents();
        // Keeps the value column at least 20 wide even if the autofit made it narrower.
        sheet.Column(2).Width = Math.Max(20, sheet.Column(2).Width);
    }

    private static void AddCuts(XLWorkbook workbook, IReadOnlyList<CashCutRow> cuts)
    {
        var sheet = workbook.Worksheets.Add("Cortes");
        var headers = new[]
        {
            "ID corte", "Caja", "Apertura", "Cierre", "Usuario apertura", "Usuario cierre",
            "Fondo inicial", "Total vendido", "Efectivo", "Tarjeta", "Transferencia",
            "Total esperado", "Total contado", "Diferencia", "Observaciones"
        };
        WriteHeaders(sheet, headers);

        // Row 1 holds headers, so data starts at 2 and row ends one past the last written row.
        var row = 2;
        foreach (var cut in cuts)
        {
            object[] values =
            [
                cut.Id, cut.Caja, cut.FechaApertura, cut.FechaCierre, cut.UsuarioApertura,
                cut.UsuarioCierre, cut.FondoInicial, cut.TotalVendido, cut.TotalEfectivo,
                cut.TotalTarjeta, cut.TotalTransferencia, cut.TotalEsperado,
                cut.TotalContado, cut.Diferencia, cut.Observaciones
            ];
            // FromObject lets the mixed array of ids, text, dates and decimals keep their own cell
            // types.
            for (var c = 0; c < values.Length; c++)
                sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(values[c]);
            row++;
        }

        // With no cuts the sheet keeps just its header, because the date and money formats and the
        // table are added only when row moved past 2.
        if (row > 2)
        {
            // Columns 3 and 4 are Apertura and Cierre; columns 7 through 14 are the money columns
            // from Fondo inicial to Diferencia.
            sheet.Range(2, 3, row - 1, 4).Style.DateFormat.Format = "dd/mm/yyyy hh:mm";
            sheet.Range(2, 7, row - 1, 14).Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
            sheet.Range(1, 1, row - 1, headers.Length).CreateTable("CortesTable");
        }

        FinishSheet(sheet, headers.Length);
    }

    private static void AddMovements(XLWorkbook workbook, IReadOnlyList<CashCutRow> cuts)
    {
        var sheet = workbook.Worksheets.Add("Movimientos");
        var headers = new[]
        {
            "ID corte", "Caja", "Fecha y hora", "Tipo", "Venta", "Método de pago",
            "Referencia / concepto", "Monto", "Total orden", "Mesero", "Cajero"
        };
        WriteHeaders(sheet, headers);

        var row = 2;
        foreach (var cut in cuts)
        {
            // Movements are sorted by time inside each cut, while cuts stay in the order they were
            // passed.
            foreach (var movement in cut.Movimientos.OrderBy(m => m.SortAt))
            {
                // A Venta of 0 is written as null, so the cell is left empty instead of showing
                // zero.
                object[] values =
                [
                    cut.Id, cut.Caja, movement.SortAt, movement.Tipo,
                    movement.Venta == 0 ? null : movement.Venta, movement.MetodoPago,
                    movement.Referencia, movement.Monto, movement.TotalOrdenado,
                    movement.Mesero, movement.Cajero
                ];
                for (var c = 0; c < values.Length; c++)
                    sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(values[c]);
                row++;
            }
        }

        if (row > 2)
        {
            // Here the whole column is formatted, header included, rather than just the data
            // range.
            sheet.Column(3).Style.DateFormat.Format = "dd/mm/yyyy hh:mm";
            // The money columns are Monto and Total orden.
            sheet.Range(2, 8, row - 1, 9).Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
            sheet.Range(1, 1, row - 1, headers.Length).CreateTable("MovimientosTable");
        }

        FinishSheet(sheet, headers.Length);
    }

    private static void AddProducts(XLWorkbook workbook,
        IReadOnlyList<CashCutRow> cuts,
        IReadOnlyList<(int CashCutId, CashCutProductRow Product)> products)
    {
        var sheet = workbook.Worksheets.Add("Productos");
        var headers = new[]
        {
            "ID corte", "Fecha cierre", "Caja", "Producto", "Cantidad", "Importe"
        };
        WriteHeaders(sheet, headers);

        var row = 2;
        foreach (var item in products)
        {
            // Each product row looks up its cut by id with a linear scan; a product whose cut id
            // is not in cuts writes no row here, though the period summary below still counts it.
            var cut = cuts.FirstOrDefault(c => c.Id == item.CashCutId);
            if (cut is null) continue;
            object[] values =
            [
                cut.Id, cut.FechaCierre, cut.Caja, item.Product.Name,
                item.Product.Quantity, item.Product.Amount
            ];
            for (var c = 0; c < values.Length; c++)
                sheet.Cell(row, c + 1).Value = XLCellValue.FromObject(values[c]);
            row++;
        }

        if (row > 2)
        {
            sheet.Column(2).Style.DateFormat.Format = "dd/mm/yyyy hh:mm";
            sheet.Column(6).Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
            sheet.Range(1, 1, row - 1, headers.Length).CreateTable("ProductosCorteTable");
        }

        // The summary starts at column 8, leaving column 7 empty between it and the six-column
        // detail table.
        var summaryColumn = 8;
        sheet.Cell(1, summaryColumn).Value = "Producto";
        sheet.Cell(1, summaryColumn + 1).Value = "Cantidad periodo";
        sheet.Cell(1, summaryColumn + 2).Value = "Importe periodo";

        // Names are grouped ignoring case, so "Taco" and "taco" become one line labelled with the
        // first spelling met, with quantities and amounts summed, then sorted from highest amount
        // down.
        var byProduct = products
            .GroupBy(x => x.Product.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                Name = g.Key,
                Quantity = g.Sum(x => x.Product.Quantity),
                Amount = g.Sum(x => x.Product.Amount)
            })
            .OrderByDescending(x => x.Amount)
            .ToList();

        // Row is reset to 2 because the summary fills rows beside the detail table, not below it.
        row = 2;
        foreach (var product in byProduct)
        {
            sheet.Cell(row, summaryColumn).Value = product.Name;
            sheet.Cell(row, summaryColumn + 1).Value = product.Quantity;
            sheet.Cell(row, summaryColumn + 2).Value = product.Amount;
            row++;
        }

        sheet.Range(1, summaryColumn, 1, summaryColumn + 2).Style.Font.Bold = true;
        sheet.Range(1, summaryColumn, 1, summaryColumn + 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#E9E1F2");
        if (row > 2)
            sheet.Range(2, summaryColumn + 2, row - 1, summaryColumn + 2).Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";

        // Widths are fitted up to the summary's last column, so columns 7 to 10 are included.
        FinishSheet(sheet, summaryColumn + 2);
    }

    /// <summary>
    /// Writes the header texts into row 1 starting at column A and styles exactly as many cells as
    /// there are headers.
    /// </summary>
    private static void WriteHeaders(IXLWorksheet sheet, IReadOnlyList<string> headers)
    {
        for (var i = 0; i < headers.Count; i++)
            sheet.Cell(1, i + 1).Value = headers[i];
        sheet.Range(1, 1, 1, headers.Count).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, headers.Count).Style.Font.FontColor = XLColor.White;
        sheet.Range(1, 1, 1, headers.Count).Style.Fill.BackgroundColor = XLColor.FromHtml("#5B2C83");
    }

    private static void FinishSheet(IXLWorksheet sheet, int lastColumn)
    {
        sheet.SheetView.FreezeRows(1);
        // Each fitted column is held between 10 and 45 wide, so long observations or names do not
        // stretch it without bound.
        sheet.Columns(1, lastColumn).AdjustToContents(10, 45);
    }
}
