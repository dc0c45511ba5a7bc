/*
 * Builds a printable WPF FlowDocument for a cash-cut receipt. It lays out a title and a date/user
 * header, then a sales totals table controlled by the print options, then the
 * expected/counted/difference totals. After that come the observations, split into free notes and
 * opening-fund lines, and then optional product and cash-movement tables. The font size comes from
 * the ticket settings and the page geometry from the passed layout. Each table sizes its amount
 * column by measuring the formatted text in the same font, then shrinks that column's font if the
 * text still overflows.
 */
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.ViewModels;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RestaurantPOS.Client.Features.Cash;

public static class CashCutDocumentRenderer
{
    /// <summary>
    /// The one font used both for rendering and in MeasureText, so measured widths match the
    /// printed text.
    /// </summary>
    private static readonly FontFamily ReceiptFont = new("Consolas");

    public static FlowDocument Create(
        string title,
        DateTime date,
        string user,
        decimal totalSold,
        decimal expected,
        decimal cash,
        decimal card,
        decimal counted,
        decimal difference,
        RestaurantPOS.Client.Helpers.PrinterPageLayout pageLayout,
        int salesCount,
        string? observations,
        IEnumerable<CashCutProductRow>? productSales,
        decimal transfer,
        IEnumerable<CashCutCashMovementRow>? cashMovements)
    {
        var ticketFontSize = TicketSettingsService.Load().ReportFontSize;
        // Keeps the report size within 10–24; a saved 30 prints at 24 and a saved 8 prints at 10.
        var fontSize = Math.Clamp(ticketFontSize, 10d, 24d);
        var document = new FlowDocument
        {
            PagePadding = pageLayout.PagePadding,
            FontFamily = ReceiptFont,
            FontSize = fontSize,
            PageWidth = pageLayout.PageWidth,
            ColumnWidth = pageLayout.ContentWidth,
            TextAlignment = TextAlignment.Left
        };

        // An empty or whitespace title falls back to "CORTE DE CAJA".
        document.Blocks.Add(new Paragraph(new Run(string.IsNullOrWhiteSpace(title) ? "CORTE DE CAJA" : title))
        {
            FontSize = fontSize + 1.8,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 5)
        });

        document.Blocks.Add(new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 5),
            Inlines =
            {
                new Run($"Fecha: {date:yyyy-MM-dd HH:mm}"),
                new LineBreak(),
                new Run("Usuario: " + user)
            }
        });

        // The options are re-read from the settings file on every call, using the defaults from
        // CashCutPrintOptionsService.Load.
        var printOptions = CashCutPrintOptionsService.Load();

        var totalRows = new List<(string Label, string Value)>();
        // With ShowSales off, the whole first table and its separator are skipped. The sale count
        // appears only when positive, and transfer only when non-zero.
        if (printOptions.ShowSales)
        {
            if (salesCount > 0)
                totalRows.Add(("Ventas", salesCount.ToString("N0", CultureInfo.CurrentCulture)));
            totalRows.Add(("Total vendido", FormatCurrency(totalSold)));
            totalRows.Add(("Efectivo", FormatCurrency(cash)));
            totalRows.Add(("Tarjeta", FormatCurrency(card)));
            if (transfer != 0)
                totalRows.Add(("Transferencia", FormatCurrency(transfer)));
        }

        if (totalRows.Count > 0)
        {
            document.Blocks.Add(CreateSummaryTable(totalRows, pageLayout.ContentWidth, fontSize));
            AddSeparator(document, pageLayout.ContentWidth);
        }

        var closeTotals = new List<(string Label, string Value)>
        {
            ("Total esperado", FormatCurrency(expected)),
            ("Contado", FormatCurrency(counted)),
            ("Diferencia", FormatCurrency(difference))
        };

        // The closing totals are printed no matter what the print options say.
        document.Blocks.Add(CreateSummaryTable(closeTotals, pageLayout.ContentWidth, fontSize));

        if (!string.IsNullOrWhiteSpace(observations))
        {
            AddSeparator(document, pageLayout.ContentWidth);
            // Inline " | Ingresos:" and " | Retiros:" segments each become their own line, and
            // CRLF is normalised before splitting. For example, "Caja ok | Ingresos: 100" yields
            // "Caja ok" and "Ingresos: 100".
            var observationText = observations
                .Replace(" | Ingresos:", "\nIngresos:", StringComparison.OrdinalIgnoreCase)
                .Replace(" | Retiros:", "\nRetiros:", StringComparison.OrdinalIgnoreCase)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n');
            // The first line starting with "Fondo:" (leading spaces and case ignored) splits the
            // text. Lines before it go under "Observaciones:", and lines from it onward go in a
            // separate paragraph. Blank lines are dropped on both sides, and an index of -1 makes
            // every line an observation.
            var initialFundIndex = Array.FindIndex(observationText,
                line => line.TrimStart().StartsWith("Fondo:", StringComparison.OrdinalIgnoreCase));
            var observationLines = (initialFundIndex < 0
                    ? observationText
                    : observationText.Take(initialFundIndex))
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();
            var openingMovements = initialFundIndex >= 0
                ? observationText.Skip(initialFundIndex)
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .ToList()
                : [];

            if (observationLines.Count > 0)
            {
                var paragraph = new Paragraph { Margin = new Thickness(0, 4, 0, 4) };
                paragraph.Inlines.Add(new Bold(new Run("Observaciones:")));
                paragraph.Inlines.Add(new LineBreak());
                AddLines(paragraph, observationLines);
                document.Blocks.Add(paragraph);
            }

            if (openingMovements.Count > 0)
            {
                AddSeparator(document, pageLayout.ContentWidth);
                var movePara = new Paragraph { Margin = new Thickness(0, 4, 0, 4) };
                AddLines(movePara, openingMovements);
                document.Blocks.Add(movePara);
            }
        }

        // Product rows need ShowSales, and rows with both quantity and amount at zero are dropped.
        // A null productSales gives null, so the section is skipped.
        var productRows = printOptions.ShowSales
            ? productSales?.Where(row => row.Quantity != 0 || row.Amount != 0).ToList()
            : null;
        // The count check also guarantees CreateProductTable gets a non-empty list, which its Max
        // calls require.
        if (productRows?.Count > 0)
        {
            AddSectionTitle(document, "PRODUCTOS VENDIDOS", fontSize);
            document.Blocks.Add(CreateProductTable(productRows, pageLayout.ContentWidth, fontSize));
        }

        var movementRows = printOptions.ShowCashMovements
            ? cashMovements?.ToList()
            : null;
        // The non-empty check here is what keeps the Max calls in CreateMovementTable from running
        // on an empty list.
        if (movementRows?.Count > 0)
        {
            AddSectionTitle(document, "MOVIMIENTOS DE EFECTIVO", fontSize);
            document.Blocks.Add(CreateMovementTable(movementRows, pageLayout.ContentWidth, fontSize));
        }

        return document;
    }

    /// <summary>
    /// The value column is the widest value plus 6, clamped to 34%–58% of the content width, and
    /// the label column gets the rest. With a content width of 200 and a widest value of 50, 56 is
    /// raised to 68 and labels get 132. DefaultIfEmpty turns an empty list into the minimum width.
    /// </summary>
    private static Table CreateSummaryTable(IReadOnlyList<(string Label, string Value)> rows, double contentWidth, double fontSize)
    {
        var valueWidth = Math.Clamp(rows.Select(row => MeasureText(row.Value, fontSize, FontWeights.Normal))
            .DefaultIfEmpty(0).Max() + 6, contentWidth * 0.34, contentWidth * 0.58);
        // The 4-unit reserve keeps values from touching the column edge once the font is fitted.
        var valueFontSize = FitFontSize(rows.Select(row => row.Value), valueWidth - 4, fontSize);
        var table = CreateTable(contentWidth - valueWidth, valueWidth);
        foreach (var row in rows)
        {
            AddRow(table,
                CreateCell(row.Label, fontSize),
                CreateCell(row.Value, valueFontSize, TextAlignment.Right));
        }

        return table;
    }

    /// <summary>
    /// The quantity column is its widest text plus 8, clamped between min(24, 20%) and 20%. The
    /// amount column is its widest text plus 8, clamped to 25%–50%. The product name takes the
    /// remainder, at least 1.
    /// </summary>
    private static Table CreateProductTable(IReadOnlyList<CashCutProductRow> rows, double contentWidth, double fontSize)
    {
        var quantities = rows.Select(row => row.Quantity.ToString("N0", CultureInfo.CurrentCulture)).ToList();
        var amounts = rows.Select(row => FormatCurrency(row.Amount)).ToList();
        var quantityWidth = contentWidth * 0.2;
        var quantityColumn = Math.Clamp(quantities.Max(value => MeasureText(value, fontSize, FontWeights.Normal)) + 8,
            Math.Min(24, quantityWidth), quantityWidth);
        var amountColumn = Math.Clamp(amounts.Max(value => MeasureText(value, fontSize, FontWeights.Normal)) + 8,
            contentWidth * 0.25, contentWidth * 0.5);
        // When fewer than 28 units are left for names, amount shrinks (not below 25%) and quantity
        // is capped. With a content width of 80, quantity is 16 and amount is 40, leaving 24.
        // Amount then becomes max(20, 36) = 36, quantity stays 16, and the product column gets 28.
        if (contentWidth - quantityColumn - amountColumn < 28)
        {
            amountColumn = Math.Max(contentWidth * 0.25, contentWidth - quantityColumn - 28);
            quantityColumn = Math.Min(quantityColumn, Math.Max(20, contentWidth - amountColumn - 28));
        }
        var productColumn = Math.Max(1, contentWidth - quantityColumn - amountColumn);
        var amountFontSize = FitFontSize(amounts, amountColumn - 4, fontSize);
        var table = CreateTable(quantityColumn, productColumn, amountColumn);
        AddRow(table,
            CreateCell("CANT", fontSize, weight: FontWeights.Bold),
            CreateCell("PRODUCTO", fontSize, weight: FontWeights.Bold),
            CreateCell("IMPORTE", fontSize, TextAlignment.Right, FontWeights.Bold));
        foreach (var row in rows)
        {
            AddRow(table,
                CreateCell(row.Quantity.ToString("N0", CultureInfo.CurrentCulture), fontSize),
                CreateCell(row.Name ?? string.Empty, fontSize),
                CreateCell(FormatCurrency(row.Amount), amountFontSize, TextAlignment.Right));
        }

        return table;
    }

    /// <summary>
    /// Time is sized from "00:00" plus 5 and capped at 20%. Type is its widest text plus 6, capped
    /// at 25%. Amount is its widest text plus 8, clamped to 24%–48%, and the concept column takes
    /// what is left.
    /// </summary>
    private static Table CreateMovementTable(IReadOnlyList<CashCutCashMovementRow> rows, double contentWidth, double fontSize)
    {
        var maxTimeWidth = contentWidth * 0.2;
        var maxTypeWidth = contentWidth * 0.25;
        var timeWidth = Math.Clamp(MeasureText("00:00", fontSize, FontWeights.Normal) + 5,
            Math.Min(30, maxTimeWidth), maxTimeWidth);
        var typeWidth = Math.Clamp(rows.Max(row => MeasureText(row.Type ?? string.Empty, fontSize, FontWeights.Normal)) + 6,
            Math.Min(32, maxTypeWidth), maxTypeWidth);
        var amounts = rows.Select(row => FormatCurrency(row.Amount)).ToList();
        var amountWidth = Math.Clamp(amounts.Max(value => MeasureText(value, fontSize, FontWeights.Normal)) + 8,
            contentWidth * 0.25, contentWidth * 0.48);
        // The same squeeze as the product table: it leaves 28 for the concept, keeps amount at
        // least 24%, and only ever lowers type, to no less than 26 unless it was already smaller.
        if (contentWidth - timeWidth - typeWidth - amountWidth < 28)
        {
            amountWidth = Math.Max(contentWidth * 0.24, contentWidth - timeWidth - typeWidth - 28);
            typeWidth = Math.Min(typeWidth, Math.Max(26, contentWidth - timeWidth - amountWidth - 28));
        }
        var conceptWidth = Math.Max(1, contentWidth - timeWidth - typeWidth - amountWidth);
        var amountFontSize = FitFontSize(amounts, amountWidth - 4, fontSize);
        var table = CreateTable(timeWidth, typeWidth, conceptWidth, amountWidth);
        AddRow(table,
            CreateCell("HORA", fontSize, weight: FontWeights.Bold),
            CreateCell("TIPO", fontSize, weight: FontWeights.Bold),
            CreateCell("CONCEPTO", fontSize, weight: FontWeights.Bold),
            CreateCell("MONTO", fontSize, TextAlignment.Right, FontWeights.Bold));

        foreach (var row in rows)
        {
            AddRow(table,
                CreateCell(row.Time.ToString("HH:mm", CultureInfo.CurrentCulture), fontSize),
                CreateCell(row.Type ?? string.Empty, fontSize),
                CreateCell(row.Concept ?? string.Empty, fontSize),
                CreateCell(FormatCurrency(row.Amount), amountFontSize, TextAlignment.Right));
        }

        return table;
    }

    /// <summary>
    /// Each column gets at least 1 unit so that a squeezed width never reaches zero. The single row
    /// group created here is the one that AddRow and AddSeparator write into at index 0.
    /// </summary>
    private static Table CreateTable(params double[] columnWidths)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        foreach (var width in columnWidths)
            table.Columns.Add(new TableColumn { Width = new GridLength(Math.Max(1, width)) });
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    /// <summary>
    /// The rule is a one-column table whose single near-empty cell, at font size 1, draws only a
    /// 0.7-thick bottom border.
    /// </summary>
    private static void AddSeparator(FlowDocument document, double contentWidth)
    {
        var border = CreateTable(contentWidth);
        border.RowGroups[0].Rows.Add(new TableRow
        {
            Cells =
            {
                new TableCell(new Paragraph(new Run(" "))
                {
                    Margin = new Thickness(0),
                    FontSize = 1,
                    LineHeight = 1
                }) { Padding = new Thickness(0), BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 0.7) }
            }
        });
        document.Blocks.Add(border);
    }

    /// <summary>
    /// Lines are trimmed and joined with LineBreaks, with no break before the first line or after
    /// the last.
    /// </summary>
    private static void AddLines(Paragraph paragraph, IEnumerable<string> lines)
    {
        var first = true;
        foreach (var line in lines)
        {
            if (!first)
                paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Run(line.Trim()));
            first = false;
        }
    }

    /// <summary>
    /// Cells must be passed in column order, because the row places them left to right against the
    /// table's columns.
    /// </summary>
    private static void AddRow(Table table, params TableCell[] cells)
    {
        var row = new TableRow();
        foreach (var cell in cells)
            row.Cells.Add(cell);
        table.RowGroups[0].Rows.Add(row);
    }

    private static TableCell CreateCell(string text, double fontSize, TextAlignment alignment = TextAlignment.Left,
        FontWeight? weight = null)
    {
        return new TableCell(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            FontSize = fontSize,
            FontWeight = weight ?? FontWeights.Normal,
            TextAlignment = alignment
        })
        { Padding = new Thickness(0), BorderThickness = new Thickness(0) };
    }

    private static void AddSectionTitle(FlowDocument document, string title, double fontSize)
    {
        // KeepWithNext stops a section title from being left alone at the bottom of a page apart
        // from its table.
        document.Blocks.Add(new Paragraph(new Bold(new Run(title)))
        {
            FontSize = fontSize,
            Margin = new Thickness(0, 7, 0, 2),
            KeepWithNext = true
        });
    }

    /// <summary>
    /// This scales the font down in proportion when the widest text overflows, with a floor of 8.
    /// At a requested size of 12, a needed width of 90 against a maximum of 60 gives 8, and a
    /// needed width of 120 would give 6, which is raised to 8. Empty input measures 0 and keeps the
    /// requested size.
    /// </summary>
    private static double FitFontSize(IEnumerable<string> values, double maxWidth, double requestedSize)
    {
        var requiredWidth = values.Select(value => MeasureText(value, requestedSize, FontWeights.Normal))
            .DefaultIfEmpty(0).Max();
        return requiredWidth <= maxWidth || requiredWidth <= 0
            ? requestedSize
            : Math.Max(8, requestedSize * maxWidth / requiredWidth);
    }

    private static double MeasureText(string text, double fontSize, FontWeight weight)
    {
        // A pixels-per-dip of 1 makes the measured width come out in the same units as the page
        // and column widths.
        var formattedText = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(ReceiptFont, FontStyles.Normal, weight, FontStretches.Normal),
            fontSize,
            Brushes.Black,
            1);
        // Trailing spaces are counted so that padded values are never under-measured.
        return formattedText.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// The currency symbol, separators and decimals all follow the current culture.
    /// </summary>
    private static string FormatCurrency(decimal value)
        => value.ToString("C", CultureInfo.CurrentCulture);
}
