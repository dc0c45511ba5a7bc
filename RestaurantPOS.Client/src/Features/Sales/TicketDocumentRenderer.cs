/*
 * Builds a WPF FlowDocument for a printed sales ticket from an order, its items, the payment
 * amounts and the saved ticket settings. Create loads the settings once and clamps the font sizes.
 * It then appends blocks from top to bottom: an optional logo, the store header, order details,
 * product rows, totals and payments, an optional suggested tip and a footer. Each helper appends
 * one block to the document it is given, so the order of calls is the printed order. Column widths
 * come from two shared ratios of the layout's content width, and FitFontSize shrinks cell text so
 * it fits its column.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Table = System.Windows.Documents.Table;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

public static class TicketDocumentRenderer
{
    /// <summary>
    /// Share of the content width given to the quantity column. It is also the indent for item
    /// notes, so notes start under the product column. With a content width of 200 the column is 34
    /// wide.
    /// </summary>
    private const double QuantityColumnRatio = 0.17;
    /// <summary>
    /// Share given to the amount column in both product rows and label/value rows, so amounts line
    /// up down the ticket. With a width of 200 it is 62 wide, which leaves 104 for the product
    /// column.
    /// </summary>
    private const double AmountColumnRatio = 0.31;

    /// <summary>
    /// Totals and payments come in from the caller and are not recomputed from the items.
    /// totalAmount is printed as given and is also used for the change and the tip. A new document
    /// is built on every call.
    /// </summary>
    public static FlowDocument Create(
        Order? order,
        IEnumerable<OrderItem> items,
        decimal totalAmount,
        decimal cashAmount,
        decimal cardAmount,
        int? orderNumber,
        string ticketTitle,
        PrinterPageLayout pageLayout,
        string? folioText = null,
        DateTime? ticketDate = null)
    {
        // Settings are reloaded on every call. The font sizes are clamped to 10–24, so a saved 30
        // prints at 24 and a saved 6 prints at 10.
        var settings = TicketSettingsService.Load();
        var productNameFontSize = Math.Clamp(settings.ProductNameFontSize, 10d, 24d);
        var quantityFontSize = Math.Clamp(settings.QuantityFontSize, 10d, 24d);
        var orderFontSize = Math.Clamp(settings.OrderFontSize, 10d, 24d);

        var contentWidth = pageLayout.ContentWidth;
        // A NaN LineHeight lets WPF size each line automatically. Setting ColumnWidth to the
        // content width keeps the document laid out in a single column.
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
        AddRule(document, contentWidth);
        AddCenteredText(document, settings.StoreName.ToUpperInvariant(), orderFontSize, contentWidth);
        if (settings.ShowAddress && !string.IsNullOrWhiteSpace(settings.Address))
        {
            AddCenteredText(document, settings.Address, orderFontSize, contentWidth);
        }
        if (settings.ShowPhone && !string.IsNullOrWhiteSpace(settings.Phone))
        {
            AddCenteredText(document, $"Tel: {settings.Phone}", orderFontSize, contentWidth);
        }

        AddRule(document, contentWidth);
        // A non-blank folioText wins and is trimmed. Otherwise the order Id is zero-padded to six
        // digits, so 42 becomes "000042", and with no order the folio is "000000".
        var folio = string.IsNullOrWhiteSpace(folioText) ? order?.Id.ToString("000000") ?? "000000" : folioText.Trim();
        if (orderNumber.HasValue)
        {
            AddText(document, $"Orden #{orderNumber.Value}", orderFontSize);
        }
        AddText(document, $"{ticketTitle}: {folio}", orderFontSize);
        // When no ticketDate is passed, the current local time is printed.
        AddText(document, $"Fecha: {(ticketDate ?? DateTime.Now):dd/MM/yyyy HH:mm}", orderFontSize);
        // Bar-account orders are labelled "Cuenta". Every other mode, and a null order, uses
        // "Mesa".
        var locationLabel = order?.ServiceMode == OrderServiceMode.BarAccount ? "Cuenta" : "Mesa";
        AddText(document, $"{locationLabel}: {OrderLocationDisplay.Get(order)}", orderFontSize);
        AddText(document, $"Mesero: {order?.User?.FullName ?? "N/A"}", orderFontSize);
        // Read is called even when the order is null. Each label below is skipped when its value
        // is blank.
        var operational = OperationalOrderDetailsQueryService.Read(order?.Id);
        AddOptionalLabel(document, "Cliente: ", operational.CustomerName, orderFontSize);
        AddOptionalLabel(document, "Tel: ", operational.Phone, orderFontSize);
        AddOptionalLabel(document, "Direccion: ", operational.DeliveryAddress, orderFontSize);
        AddOptionalLabel(document, "Repartidor: ", operational.DeliveryDriver, orderFontSize);
        AddOptionalLabel(document, "Nota pedido: ", operational.Notes, orderFontSize);
        AddRule(document, contentWidth);
        // Header row. The isHeader flag sizes the quantity and product headers from the order font
        // and shrinks both to fit, unlike item rows.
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
        AddRule(document, contentWidth);

        // Cancelled items are left out of both the rows and the ARTICULOS count. ToList lets the
        // filtered list be enumerated twice.
        var printableItems = items.Where(item => item.Status != ItemStatus.Cancelled).ToList();
        foreach (var item in printableItems)
        {
            // The line amount includes the item's extras. For example, 2 × 50.00 plus one extra at
            // 10.00 gives 110.00. It is formatted "0.00" without a currency symbol, while the
            // totals use the culture's "C" format.
            var lineAmount = item.UnitPrice * item.Quantity + (item.Extras?.Sum(extra => extra.UnitPrice * extra.Quantity) ?? 0m);
            var amount = lineAmount.ToString("0.00");
            AddProductRow(
                document,
                item.Quantity.ToString(),
                item.DisplayName,
                amount,
                quantityFontSize,
                productNameFontSize,
                orderFontSize,
                contentWidth);

            if (item.Extras?.Any() == true)
            {
                foreach (var extra in item.Extras)
                {
                    var extraLabel = $"+ {extra.Extra?.Name ?? string.Empty} x{extra.Quantity}";
                    var extraAmount = extra.UnitPrice * extra.Quantity;
                    // Extra rows leave the quantity blank and show no amount for a zero-priced
                    // extra. Their amounts are already included in the parent line's amount above.
                    AddProductRow(
                        document,
                        string.Empty,
                        extraLabel,
                        extraAmount > 0 ? extraAmount.ToString("0.00") : string.Empty,
                        quantityFontSize,
                        productNameFontSize,
                        orderFontSize,
                        contentWidth);
                }
            }

            if (!string.IsNullOrWhiteSpace(item.Notes))
            {
                // Notes are indented by exactly the quantity column width.
                AddIndentedText(document, $"nota: {item.Notes}", orderFontSize, contentWidth * QuantityColumnRatio);
            }
        }

        AddRule(document, contentWidth);
        // Sums unit quantities, not lines, so two lines of 3 and 1 print 4.
        AddText(document, $"ARTICULOS: {printableItems.Sum(item => item.Quantity)}", orderFontSize);
        AddRule(document, contentWidth);
        // The subtotal and discount breakdown appears only for a real order with a positive
        // subtotal and some discount. Otherwise only TOTAL follows.
        if (order is not null && order.Subtotal > 0 && (order.PromotionDiscountAmount > 0m || order.DiscountAmount > 0m))
        {
            AddLabelValueRow(document, "SUBTOTAL:", order.Subtotal.ToString("C"), orderFontSize, contentWidth);
            if (order.PromotionDiscountAmount > 0m)
            {
                AddLabelValueRow(document, "PROMO:", $"-{order.PromotionDiscountAmount.ToString("C")}", orderFontSize, contentWidth);
            }
            if (order.DiscountAmount > 0m)
            {
                // The suffix shows how the discount was defined. A Percent value of 12.5 gives "
                // (12.5%)", and a fixed amount shows in currency format.
                var suffix = order.DiscountType switch
                {
                    OrderDiscountType.Percent => $" ({order.DiscountValue:0.##}%)",
                    OrderDiscountType.FixedAmount => $" ({order.DiscountValue:C})",
                    _ => string.Empty
                };
                AddLabelValueRow(document, $"DESCUENTO:{suffix}", $"-{order.DiscountAmount.ToString("C")}", orderFontSize, contentWidth);
            }
            AddRule(document, contentWidth);
        }
        // Cells are bold by default in CreateCell, so this explicit Bold gives the same weight as
        // the other rows.
        AddLabelValueRow(document, "TOTAL:", totalAmount.ToString("C"), orderFontSize, contentWidth, FontWeights.Bold);
        if (cashAmount > 0 || cardAmount > 0)
        {
            if (cashAmount > 0)
            {
                // Change is cash minus the total, floored at zero, and ignores any card amount.
                // Cash 500 on a total of 380 gives 120. Cash 500 with card 100 on a total of 600
                // gives 0.
                var cash = Math.Max(0m, cashAmount - totalAmount);
                AddLabelValueRow(document, "EFECTIVO:", cashAmount.ToString("C"), orderFontSize, contentWidth);
                AddLabelValueRow(document, "CAMBIO:", cash.ToString("C"), orderFontSize, contentWidth);
            }
            if (cardAmount > 0)
            {
                AddLabelValueRow(document, "TARJETA:", cardAmount.ToString("C"), orderFontSize, contentWidth);
            }
        }
        if (settings.ShowSuggestedTip && settings.SuggestedTipPercentage > 0)
        {
            AddRule(document, contentWidth);
            AddCenteredText(document, "PROPINA NO INCLUIDA", orderFontSize, contentWidth);
            AddCenteredText(document, $"Propina sugerida {settings.SuggestedTipPercentage}%", orderFontSize, contentWidth);
            // The tip is a percentage of totalAmount, so a setting of 15 on a total of 380 gives
            // 57.00.
            var suggestedTip = totalAmount * (settings.SuggestedTipPercentage / 100m);
            AddCenteredText(document, suggestedTip.ToString("C"), orderFontSize, contentWidth);
        }

        AddRule(document, contentWidth);
        if (!string.IsNullOrWhiteSpace(settings.FooterMessage))
        {
            AddCenteredText(document, settings.FooterMessage, orderFontSize, contentWidth);
        }
        AddRule(document, contentWidth);
        // Closing line in a fixed size-9 Segoe UI, outside the clamped font sizes.
        document.Blocks.Add(new Paragraph(new Run("www.ticketvendor.example"))
        {
            Margin = new Thickness(0, 2, 0, 0),
            TextAlignment = TextAlignment.Center,
            FontSize = 9,
            FontFamily = new FontFamily("Segoe UI")
        });

        return document;
    }

    /// <summary>
    /// Returns with no logo when the logo is turned off, the path is blank or the file does not
    /// exist. Any exception while building the image is swallowed, so the ticket still renders
    /// without the logo. The width is the content width times the scale clamped to 0.1–1, so a
    /// scale of 0.5 on 200 gives 100.
    /// </summary>
    private static void AddLogo(FlowDocument document, TicketSettings settings, double contentWidth)
    {
        if (!settings.ShowLogo || string.IsNullOrWhiteSpace(settings.LogoPath) || !File.Exists(settings.LogoPath))
        {
            return;
        }

        try
        {
            var image = new Image
            {
                Source = new BitmapImage(new Uri(settings.LogoPath)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Stretch = Stretch.Uniform,
                Width = contentWidth * Math.Clamp(settings.LogoScale, 0.1d, 1d)
            };
            // A transform is added only when an offset is non-zero.
            if (settings.LogoOffsetX != 0 || settings.LogoOffsetY != 0)
            {
                var transforms = new TransformGroup();
                transforms.Children.Add(new TranslateTransform(settings.LogoOffsetX, settings.LogoOffsetY));
                image.LayoutTransform = transforms;
            }
            document.Blocks.Add(new BlockUIContainer(image) { Margin = new Thickness(0) });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Draws a horizontal line as a 1-high Border with only its bottom edge. It is wrapped in a
    /// BlockUIContainer with 2 units of space above and below.
    /// </summary>
    private static void AddRule(FlowDocument document, double width)
    {
        document.Blocks.Add(new BlockUIContainer(new Border
        {
            Width = width,
            Height = 1,
            BorderBrush = System.Windows.Media.Brushes.Black,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Margin = new Thickness(0, 2, 0, 2),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        }));
    }

    private static void AddCenteredText(FlowDocument document, string text, double fontSize, double width)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Center,
            FontSize = fontSize,
            FontFamily = document.FontFamily
        });
    }

    private static void AddText(FlowDocument document, string text, double fontSize)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            FontSize = fontSize,
            FontFamily = document.FontFamily
        });
    }

    /// <summary>
    /// Null or whitespace values add nothing. Other values are trimmed and joined directly after
    /// the label.
    /// </summary>
    private static void AddOptionalLabel(FlowDocument document, string label, string? value, double fontSize)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        AddText(document, label + value.Trim(), fontSize);
    }

    private static void AddIndentedText(FlowDocument document, string text, double fontSize, double indent)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            Margin = new Thickness(indent, 0, 0, 0),
            FontSize = fontSize,
            FontFamily = document.FontFamily
        });
    }

    /// <summary>
    /// Each row is its own one-row table with three fixed-width columns. The product column gets
    /// whatever the other two leave, floored at 1. Quantity and amount text shrink to fit. An
    /// item's product name keeps productFontSize and may wrap instead.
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
        var quantityWidth = width * QuantityColumnRatio;
        var amountWidth = width * AmountColumnRatio;
        var productWidth = Math.Max(1d, width - quantityWidth - amountWidth);

        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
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
            isHeader ? FitFontSize(product, orderFontSize, productWidth) : productFontSize,
            TextAlignment.Left));
        row.Cells.Add(CreateCell(amount, FitFontSize(amount, orderFontSize, amountWidth), TextAlignment.Right));

        var rowGroup = new TableRowGroup();
        rowGroup.Rows.Add(row);
        table.RowGroups.Add(rowGroup);
        document.Blocks.Add(table);
    }

    /// <summary>
    /// Two columns: the value column matches the product rows' amount column, and the label takes
    /// the remaining width. Both cells shrink to fit their widths.
    /// </summary>
    private static void AddLabelValueRow(
        FlowDocument document,
        string label,
        string value,
        double fontSize,
        double width,
        FontWeight? weight = null)
    {
        var amountWidth = width * AmountColumnRatio;
        var labelWidth = width - amountWidth;
        var table = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0),
            BorderThickness = new Thickness(0),
            BorderBrush = System.Windows.Media.Brushes.Transparent,
            FontFamily = document.FontFamily
        };
        table.Columns.Add(new TableColumn { Width = new GridLength(labelWidth) });
        table.Columns.Add(new TableColumn { Width = new GridLength(amountWidth) });

        var row = new TableRow();
        row.Cells.Add(CreateCell(label, FitFontSize(label, fontSize, labelWidth), TextAlignment.Left, weight));
        row.Cells.Add(CreateCell(value, FitFontSize(value, fontSize, amountWidth), TextAlignment.Right, weight));

        var rowGroup = new TableRowGroup();
        rowGroup.Rows.Add(row);
        table.RowGroups.Add(rowGroup);
        document.Blocks.Add(table);
    }

    /// <summary>
    /// Every cell uses Consolas whatever the document's font. The weight defaults to bold, which
    /// matches the bold typeface FitFontSize measures with.
    /// </summary>
    private static TableCell CreateCell(string text, double fontSize, TextAlignment alignment, FontWeight? weight = null)
    {
        return new TableCell(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
            TextAlignment = alignment,
            FontSize = fontSize,
            FontWeight = weight ?? FontWeights.Bold,
            FontFamily = new FontFamily("Consolas")
        })
        {
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            BorderBrush = System.Windows.Media.Brushes.Transparent
        };
    }

    /// <summary>
    /// Steps the size down by 0.5 from the preferred size until the measured width fits, stopping
    /// at 8. A preferred size of 12 that first fits at 10.5 returns 10.5. Text that is still too
    /// wide at 8 is returned at 8, and a preferred size below 8 is raised to 8.
    /// </summary>
    private static double FitFontSize(string text, double preferredSize, double availableWidth)
    {
        var typeface = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var fontSize = preferredSize;
        while (fontSize > 8)
        {
            var formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                System.Windows.Media.Brushes.Black,
                1.0);
            // Leaves 2 units of slack inside the column. The floor of 1 keeps very narrow or
            // negative widths from being compared directly.
            if (formattedText.Width <= Math.Max(1d, availableWidth - 2d))
            {
                break;
            }
            fontSize -= 0.5;
        }

        return Math.Max(8d, fontSize);
    }
}
