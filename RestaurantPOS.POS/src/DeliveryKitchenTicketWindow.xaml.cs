/*
 * Shows a kitchen ticket for one order in a window and prints it as a FlowDocument sized to the
 * chosen receipt paper. The constructor stores the order, item list and paper size, then
 * LoadTicket fills the on-screen controls. Printing builds a separate document from the same items
 * and hands its paginator to the print dialog. Both views use BuildProductText, so product lines
 * read alike, and print failures are shown in a message box rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class DeliveryKitchenTicketWindow : Window
{
    private readonly Order _order;
    /// <summary>
    /// Either the caller's kitchen subset or a new list built from order.Items, so later additions
    /// to the order's collection do not appear here.
    /// </summary>
    private readonly IReadOnlyList<OrderItem> _items;
    private readonly ReceiptPaperSize _paperSize;

    /// <summary>
    /// A null kitchenItems means every item of the order; an empty list is kept, giving a ticket
    /// with no rows and a total of zero.
    /// </summary>
    public DeliveryKitchenTicketWindow(
        Order order,
        ReceiptPaperSize paperSize = ReceiptPaperSize.Thermal80mm,
        IReadOnlyList<OrderItem>? kitchenItems = null)
    {
        InitializeComponent();
        DeliveryText.Configure(this);
        _order = order ?? throw new ArgumentNullException(nameof(order));
        _items = kitchenItems ?? order.Items.ToList();
        _paperSize = paperSize;
        // Must run after the fields are assigned, since it reads _order and _items.
        LoadTicket();
    }

    private void LoadTicket()
    {
        OrderNumberText.Text = DeliveryText.Render($"#{_order.OrderNumber}");
        // Converted to local time and written day.month.year with a 24-hour clock.
        CreatedAtText.Text = _order.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", DeliveryText.Culture);
        // Variant text is empty for null or whitespace labels and trimmed otherwise.
        var rows = _items.Select(item => new KitchenItemRow(
            DeliveryText.Render($"{item.Quantity} x"),
            BuildProductText(item),
            string.IsNullOrWhiteSpace(item.VariantLabel) ? string.Empty : item.VariantLabel.Trim()))
            .ToList();
        ItemsList.ItemsSource = rows;
        // The count is the sum of quantities, not of rows: items with quantities 2 and 3 give 5.
        ItemCountText.Text = DeliveryText.Format("Delivery_8A593086FBEE", _items.Sum(x => x.Quantity));
    }

    private static string BuildProductText(OrderItem item)
    {
        // A null product name becomes an empty string.
        var name = item.ProductName?.Trim() ?? string.Empty;
        // With product number " 12 " and name "Soup", the text is rendered from "#12  Soup".
        return string.IsNullOrWhiteSpace(item.ProductNumber)
            ? name
            : DeliveryText.Render($"#{item.ProductNumber.Trim()}  {name}");
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // Cancelling or closing the dialog leaves without printing.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // The chosen printer's printable area drives page width and height.
            var document = CreatePrintDocument(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            dialog.PrintDocument(
                ((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator,
                DeliveryText.Format("Delivery_9B76B460075B", _order.OrderNumber));
        }
        catch (Exception ex)
        {
            // Any exception from building or printing the document is reported here with its
            // message.
            MessageBox.Show(DeliveryText.Format("Delivery_2F2B76B129F2", ex.Message),
                DeliveryText.Get("Delivery_E93A286A453D"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private FlowDocument CreatePrintDocument(double printableWidth, double printableHeight)
    {
        // A4 takes the full printable width. Any size other than 58 mm falls back to
        // 80 mm.
        var pageWidth = _paperSize switch
        {
            ReceiptPaperSize.Thermal58mm => MillimetersToDip(58),
            ReceiptPaperSize.A4 => printableWidth,
            _ => MillimetersToDip(80)
        };

        // A4 gets wider padding and a larger font than the 58 mm and 80 mm sizes.
        var padding = _paperSize == ReceiptPaperSize.A4 ? 35.0 : 10.0;
        var fontSize = _paperSize == ReceiptPaperSize.A4 ? 13.0 : 11.0;
        // The page never exceeds the printable width: 80 mm is about 302.4 DIP, so a printer
        // reporting 250 gives a 250-wide page.
        var usableWidth = Math.Min(pageWidth, printableWidth);

        var document = new FlowDocument
        {
            PageWidth = usableWidth,
            PageHeight = printableHeight,
            PagePadding = new Thickness(padding),
            ColumnGap = 0,
            ColumnWidth = Math.Max(100, usableWidth - padding * 2),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = fontSize
        };
        DeliveryText.Configure(document);

        // Header lines are bold and 5 and 3 points above the body size.
        AddCentered(document, DeliveryText.Get("Delivery_1BC38BFBDFBF"), fontSize + 5, true);
        AddCentered(document, DeliveryText.Get("Delivery_9F4029F12DBC"), fontSize + 3, true);
        AddLine(document, DeliveryText.Format("Delivery_F58264431261", _order.OrderNumber), true);
        AddLine(document, DeliveryText.Format("Delivery_CFBF488F5069", _order.CreatedAt.ToLocalTime()), false);
        // The separator is always 30 dashes, whatever the paper width.
        document.Blocks.Add(new Paragraph(new Run(new string('-', 30))) { Margin = new Thickness(0, 5, 0, 5) });

        foreach (var item in _items)
        {
            var productText = BuildProductText(item);
            AddLine(document, DeliveryText.Render($"{item.Quantity} x  {productText}"), true);
            // A variant goes on its own indented, non-bold line under the product.
            if (!string.IsNullOrWhiteSpace(item.VariantLabel))
                AddLine(document, DeliveryText.Render($"     {item.VariantLabel.Trim()}"), false);
        }

        document.Blocks.Add(new Paragraph(new Run(new string('-', 30))) { Margin = new Thickness(0, 5, 0, 5) });
        // Same quantity total as the on-screen count.
        AddLine(document, DeliveryText.Format("Delivery_8A593086FBEE", _items.Sum(x => x.Quantity)), true);
        return document;
    }

    private static void AddCentered(FlowDocument document, string text, double fontSize, bool bold)
    {
        var paragraph = new Paragraph { TextAlignment = TextAlignment.Center, FontSize = fontSize, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 5) };
        paragraph.Inlines.Add(new Run(text));
        document.Blocks.Add(paragraph);
    }

    private static void AddLine(FlowDocument document, string text, bool bold = false)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 2, 0, 2), FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
        paragraph.Inlines.Add(new Run(text));
        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// 96 DIP per inch over 25.4 mm per inch: 80 mm gives about 302.36.
    /// </summary>
    private static double MillimetersToDip(double millimeters) => millimeters * 96.0 / 25.4;

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Holds the three display strings for one row of ItemsList.
    /// </summary>
    private sealed record KitchenItemRow(string QuantityText, string ProductText, string VariantText);
}
