/*
 * Builds a WPF FlowDocument receipt for a bill split among several people. The receipt has a
 * header with an optional logo, the store details and the order details, then one section per
 * person with item rows and totals, then a grand total, an optional suggested tip and a footer.
 * Create lays the page out top to bottom by appending blocks in order through the private helpers:
 * horizontal rules, centered text, plain text and fixed-proportion tables. Table cells shrink
 * their text through FitFontSize so it fits the column width. Ticket settings are loaded once per
 * call, and every configured font size is clamped to 10–24 before use.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Table = System.Windows.Documents.Table;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

public static class SplitTicketDocumentRenderer
{
    /// <summary>
    /// People with no items are dropped, and if nobody remains an empty document is returned. A
    /// null ticketDate prints the current time. A null originalOrder prints ticket 000000, the
    /// label "Mesa" and the waiter "N/A".
    /// </summary>
    public static FlowDocument Create(
        IEnumerable<SplitBillPerson> people,
        Order originalOrder,
        PrinterPageLayout pageLayout,
        DateTime? ticketDate)
    {
        var validPeople = people
            .Where(person => person.Items.Any())
            .ToList();

        var settings = TicketSettingsService.Load();
        // Clamping keeps configured sizes readable on narrow paper: a setting of 30 becomes 24,
        // and 6 becomes 10.
        var productNameFontSize = Math.Clamp(settings.ProductNameFontSize, 10, 24);
        var quantityFontSize = Math.Clamp(settings.QuantityFontSize, 10, 24);
        var orderFontSize = Math.Clamp(settings.OrderFontSize, 10, 24);

        if (validPeople.Count == 0)
            return new FlowDocument();

        var contentWidth = pageLayout.ContentWidth;

        // A NaN LineHeight lets WPF size lines automatically. Setting ColumnWidth to the content
        // width keeps the text in a single column as wide as the paper.
        var document = new FlowDocument
        {
            PagePadding = pageLayout.PagePadding,
            FontFamily = new FontFamily("Consolas"),
            FontSize = orderFontSize,
            LineHeight = double.NaN,
            ColumnWidth = contentWidth,
            PageWidth = pageLayout.PageWidth,
            TextAlignment = TextAlignment.Left
        };

        AddLogo(document, settings, contentWidth);

        AddRule(document, contentWidth, orderFontSize);
        AddCenteredText(document, settings.StoreName.ToUpperInvariant(), orderFontSize);

        if (settings.ShowAddress && !string.IsNullOrWhiteSpace(settings.Address))
            AddCenteredText(document, settings.Address, orderFontSize);

        if (settings.ShowPhone && !string.IsNullOrWhiteSpace(settings.Phone))
            AddCenteredText(document, $"Tel: {settings.Phone}", orderFontSize);

        AddRule(document, contentWidth, orderFontSize);

        // The "000000" format zero-pads the id, so 42 prints as 000042. An id with more than six
        // digits prints in full.
        AddText(document, $"Ticket: {originalOrder?.Id.ToString("000000") ?? "000000"}", orderFontSize);
        AddText(
            document,
            $"Fecha: {(ticketDate ?? DateTime.Now):dd/MM/yyyy HH:mm}",
            orderFontSize);
        // Bar-account orders are labelled "Cuenta"; every other mode, and a null order, is
        // labelled "Mesa".
        var locationLabel = originalOrder?.ServiceMode == OrderServiceMode.BarAccount
            ? "Cuenta"
            : "Mesa";
        AddText(
            document,
            $"{locationLabel}: {OrderLocationDisplay.Get(originalOrder)}",
            orderFontSize);
        AddText(document, $"Mesero: {originalOrder?.User?.FullName ?? "N/A"}", orderFontSize);

        AddRule(document, contentWidth, orderFontSize);

        var grandTotal = 0m;

        foreach (var person in validPeople)
        {
            AddCenteredText(
                document,
                person.Name.ToUpperInvariant(),
                orderFontSize,
                FontWeights.Bold,
                top: 3,
                bottom: 2);
            AddRule(document, contentWidth, orderFontSize);

            AddProductRow(
                document,
                "CANT",
                "PRODUCTO",
                "IMP",
                quantityFontSize,
                productNameFontSize,
                orderFontSize,
                contentWidth,
                isHeader: true);

            foreach (var item in person.Items)
            {
                // Each split item is printed as its own row with quantity "1", so repeated
                // products appear on separate lines rather than merged. Prices use "0.00" with the
                // current culture's decimal separator.
                AddProductRow(
                    document,
                    "1",
                    item.Name ?? string.Empty,
                    item.Price.ToString("0.00"),
                    quantityFontSize,
                    productNameFontSize,
                    orderFontSize,
                    contentWidth);
            }

            AddRule(document, contentWidth, orderFontSize);
            // The subtotal and discount lines appear only when at least one discount is positive.
            // Otherwise the person's block goes straight to its total.
            if (person.PromotionDiscountAmount > 0 || person.DiscountAmount > 0)
            {
                AddLabelValueRow(document, "SUBTOTAL:", person.Subtotal.ToString("C"), orderFontSize, contentWidth);
                if (person.PromotionDiscountAmount > 0)
                    AddLabelValueRow(document, "PROMO:", $"-{person.PromotionDiscountAmount:C}", orderFontSize, contentWidth);
                if (person.DiscountAmount > 0)
                    AddLabelValueRow(document, "DESCUENTO:", $"-{person.DiscountAmount:C}", orderFontSize, contentWidth);
            }
            // The label uses the last space-separated word of the person's name: "Cliente Ana"
            // gives "TOTAL Ana:".
            AddLabelValueRow(document, $"TOTAL {person.Name.Split(' ').Last()}:", person.Total.ToString("C"), orderFontSize, contentWidth, FontWeights.Bold);
            AddRule(document, contentWidth, orderFontSize, top: 3, bottom: 4);

            // The grand total adds each person's discounted Total, not their Subtotal.
            grandTotal += person.Total;
        }

        AddLabelValueRow(
            document,
            "TOTAL GENERAL:",
            grandTotal.ToString("C"),
            orderFontSize,
            contentWidth,
            FontWeights.Bold,
            top: 5,
            bottom: 2);

        if (settings.ShowSuggestedTip && settings.SuggestedTipPercentage > 0)
        {
            AddRule(document, contentWidth, orderFontSize, top: 5, bottom: 2);
            AddCenteredText(document, "PROPINA NO INCLUIDA", orderFontSize);
            AddCenteredText(document, $"Propina sugerida {settings.SuggestedTipPercentage}%", orderFontSize);
            // The tip is computed on the grand total. For example, a total of 850.00 at 10% gives
            // 85.00. The block is printed only when the tip is enabled and its percentage is above
            // zero.
            var suggestedTipAmount = grandTotal * ((decimal)settings.SuggestedTipPercentage / 100.0m);
            AddCenteredText(document, suggestedTipAmount.ToString("C"), orderFontSize);
        }

        AddRule(document, contentWidth, orderFontSize, top: 5, bottom: 2);

        if (!string.IsNullOrWhiteSpace(settings.FooterMessage))
            AddCenteredText(document, settings.FooterMessage, orderFontSize);

        AddRule(document, contentWidth, orderFontSize);

        return document;
    }
    /// <summary>
    /// The logo is skipped unless it is enabled, its path is non-blank and the file exists. Its
    /// width is the content width times LogoScale clamped to 0.10–1.00: a 280-unit width at scale
    /// 0.5 gives 140. Any exception raised while loading the image is swallowed, so the receipt
    /// prints without a logo.
    /// </summary>
    private static void AddLogo(
    FlowDocument document,
    TicketSettings settings,
    double contentWidth)
    {
        if (!settings.ShowLogo ||
            string.IsNullOrWhiteSpace(settings.LogoPath) ||
            !File.Exists(settings.LogoPath))
        {
            return;
        }

        try
        {
            var image = new Image
            {
                Source = new BitmapImage(new Uri(settings.LogoPath)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Stretch = Stretch.Uniform,
                Width = contentWidth * Math.Clamp(settings.LogoScale, 0.10, 1.00)
            };

            // The transform is attached only when at least one offset is nonzero.
            if (settings.LogoOffsetX != 0 || settings.LogoOffsetY != 0)
            {
                var group = new TransformGroup();

                group.Children.Add(new TranslateTransform(
                    settings.LogoOffsetX,
                    settings.LogoOffsetY));

                image.LayoutTransform = group;
            }

            document.Blocks.Add(new BlockUIContainer(image)
            {
                Margin = new Thickness(0)
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Draws the rule as a one-unit bottom border on an empty Border. The top and bottom margins
    /// default to 2, and callers widen them to separate sections.
    /// </summary>
    private static void AddRule(
        FlowDocument document,
        double width,
        double fontSize,
        double top = 2,
        double bottom = 2)
    {
        document.Blocks.Add(new BlockUIContainer(new Border
        {
            Width = width,
            Height = 1,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, top, 0, bottom),
            HorizontalAlignment = HorizontalAlignment.Stretch
        }));
    }

    /// <summary>
    /// Unlike table cells, centered text defaults to normal weight when no weight is given.
    /// </summary>
    private static void AddCenteredText(
        FlowDocument document,
        string text,
        double fontSize,
        FontWeight? weight = null,
        double top = 0,
        double bottom = 0)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, top, 0, bottom),
            FontFamily = document.FontFamily,
            FontSize = fontSize,
            FontWeight = weight ?? FontWeights.Normal,
            TextAlignment = TextAlignment.Center
        });
    }

    /// <summary>
    /// Left-aligned, because it inherits the document's TextAlignment, and has no margins, so
    /// consecutive header lines sit flush.
    /// </summary>
    private static void AddText(
        FlowDocument document,
        string text,
        double fontSize)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            FontFamily = document.FontFamily,
            FontSize = fontSize
        });
    }

    /// <summary>
    /// Each row is its own single-row Table with quantity, product and amount columns. The quantity
    /// column takes 17% of the width, the amount column 31%, and the product column the rest, with
    /// a minimum of 1. At a width of 280 that gives 47.6, 145.6 and 86.8. In a header row all three
    /// cells are fitted starting from orderFontSize. In an item row the quantity is fitted from
    /// quantityFontSize and the amount from orderFontSize, while the product name keeps
    /// productFontSize unfitted, so long names wrap instead of shrinking.
    /// </summary>
    private static void AddProductRow(
        FlowDocument document,
        string quantity,
        string product,
        string amount,
        double quantityFontSize,
        double productFontSize,
        double orderFontSize,
        double width,
        bool isHeader = false)
    {
        var quantityWidth = width * 0.17;
        var amountWidth = width * 0.31;
        var productWidth = Math.Max(1, width - quantityWidth - amountWidth);

        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent,
            FontFamily = document.FontFamily
        };

        table.Columns.Add(new TableColumn { Width = new GridLength(quantityWidth) });
        table.Columns.Add(new TableColumn { Width = new GridLength(productWidth) });
        table.Columns.Add(new TableColumn { Width = new GridLength(amountWidth) });

        var row = new TableRow();

        row.Cells.Add(CreateCell(
            quantity,
            FitFontSize(quantity, isHeader ? orderFontSize : quantityFontSize, quantityWidth),
            TextAlignment.Left));

        row.Cells.Add(CreateCell(
            product,
            isHeader
                ? FitFontSize(product, orderFontSize, productWidth)
                : productFontSize,
            TextAlignment.Left));

        row.Cells.Add(CreateCell(
            amount,
            FitFontSize(amount, orderFontSize, amountWidth),
            TextAlignment.Right));

        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);

        document.Blocks.Add(table);
    }
    /// <summary>
    /// The label gets 62% of the width and the value 38%: at a width of 280 that is 173.6 and
    /// 106.4. Both cells are shrunk to fit and share the same weight. A null weight falls through
    /// to CreateCell's bold default.
    /// </summary>
    private static void AddLabelValueRow(FlowDocument document, string label, string value, double fontSize, double width, FontWeight? weight = null, double top = 0, double bottom = 0)
    {
        var valueWidth = width * 0.38;
        var labelWidth = width - valueWidth;

        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, top, 0, bottom),
            BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent,
            FontFamily = document.FontFamily
        };

        table.Columns.Add(new TableColumn { Width = new GridLength(labelWidth) });
        table.Columns.Add(new TableColumn { Width = new GridLength(valueWidth) });

        var row = new TableRow();
        row.Cells.Add(CreateCell(label, FitFontSize(label, fontSize, labelWidth), TextAlignment.Left, weight));
        row.Cells.Add(CreateCell(value, FitFontSize(value, fontSize, valueWidth), TextAlignment.Right, weight));

        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);

        document.Blocks.Add(table);
    }

    /// <summary>
    /// With no weight given, a cell is bold. Product and label rows are therefore bold, which
    /// matches the bold typeface FitFontSize measures with.
    /// </summary>
    private static TableCell CreateCell(
        string text,
        double actualFontSize,
        TextAlignment alignment,
        FontWeight? weight = null)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            TextAlignment = alignment,
            FontSize = actualFontSize,
            FontWeight = weight ?? FontWeights.Bold
        };

        return new TableCell(paragraph)
        {
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            BorderBrush = Brushes.Transparent
        };
    }

    /// <summary>
    /// Measures the text in bold Consolas at 1 pixel per DIP and steps the size down by 0.5 from
    /// the preferred size until the text fits. For example, text too wide at 12 and 11.5 but
    /// fitting at 11 returns 11. Text that still does not fit at 8.5 ends the loop at 8 and is
    /// returned at size 8, where it may overflow. The result is never below 8.
    /// </summary>
    private static double FitFontSize(
        string text,
        double preferredSize,
        double availableWidth)
    {
        var typeface = new Typeface(
            new FontFamily("Consolas"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);

        var size = preferredSize;
        for (; size > 8; size -= 0.5)
        {
            var formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                size,
                Brushes.Black,
                1);

            // The fit target leaves 2 units of slack inside the column, and it never drops below 1
            // even for very narrow columns.
            if (formattedText.Width <= Math.Max(1, availableWidth - 2))
                break;
        }

        return Math.Max(8, size);
    }
}
