/*
 * Builds a window that previews and prints the kitchen ticket of a table order from the order
 * items the caller passes in. The constructor lays out the preview and the Close and Print
 * buttons. CreateDocument builds the ticket both for the preview (80 mm wide, no fixed height)
 * and, through Print, for the printer's printable area, so the screen and the paper follow the
 * same layout rules. Add appends one styled paragraph per ticket line, and L looks up localized
 * text with the key as fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The kitchen ticket of a table order, the restaurant counterpart of TakeAwayKitchenTicketWindow:
/// the table number and the food lines the kitchen service returned, with their add-ons. The
/// preview shows the ticket as it prints on the restaurant's paper size.
/// </summary>
public sealed class RestaurantKitchenTicketWindow : Window
{
    private readonly Order _order;
    private readonly IReadOnlyList<OrderItem> _items;
    private readonly ReceiptPaperSize _paperSize;

    public RestaurantKitchenTicketWindow(Order order, ReceiptPaperSize paperSize, IReadOnlyList<OrderItem> kitchenItems)
    {
        _order = order ?? throw new ArgumentNullException(nameof(order));
        // The items are used exactly as given, so only the lines the caller selected appear on the
        // ticket.
        _items = kitchenItems;
        _paperSize = paperSize;

        Title = L("KitchenTicket_Title");
        Width = 440;
        Height = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CustomerCardText.Directions(this);

        var root = new DockPanel { Margin = new Thickness(12) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        // IsCancel lets Esc close the window.
        var close = new Button { Content = L("Common_Close"), MinWidth = 100, Height = 40, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        close.Click += (_, _) => Close();
        // IsDefault lets Enter start printing.
        var print = new Button { Content = ReportUi.T("Print", "Drucken", "طباعة"), MinWidth = 140, Height = 40, IsDefault = true };
        print.Click += (_, _) => Print();
        // The styles apply only when the application resources define them; otherwise the buttons
        // keep the default WPF look.
        if (TryFindResource("ModernButton") is Style plain) close.Style = plain;
        if (TryFindResource("ModernPrimaryButton") is Style primary) print.Style = primary;
        buttons.Children.Add(close);
        buttons.Children.Add(print);
        // The button row is docked before the viewer is added, so the viewer, as the DockPanel's
        // last child, fills the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        // The preview passes 80 mm (about 302.4 DIP) as the printable width and NaN as the height,
        // so the ticket flows as one continuous page. A 58 mm ticket shrinks to 58 mm, and an A4
        // ticket shows at 80 mm with the A4 font and padding.
        root.Children.Add(new FlowDocumentScrollViewer
        {
            Document = CreateDocument(MillimetersToDip(80), double.NaN),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = root;
    }

    private void Print()
    {
        var dialog = new PrintDialog();
        // If the dialog is cancelled, nothing is printed.
        if (dialog.ShowDialog() != true)
            return;
        try
        {
            // The document is rebuilt for the chosen printer's area, so the printed time is the
            // moment of printing, not when the window opened.
            var document = CreateDocument(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,
                $"Kitchen Ticket - Table {_order.TableNumber} #{_order.CashPeriodOrderNumber ?? _order.OrderNumber}");
        }
        catch (Exception ex)
        {
            // Any failure while building or printing is reported, and the window stays open so
            // printing can be tried again.
            MessageBox.Show(L("KitchenTicket_PrintError") + "\n\n" + ex.Message, L("Common_PrintError"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 58 mm and 80 mm rolls print at their width; A4 takes the printable width with a larger font.
    /// The page is never wider than the printable area.
    /// </summary>
    private FlowDocument CreateDocument(double printableWidth, double printableHeight)
    {
        // For 58 mm, 58·96/25.4 ≈ 219.2 DIP. A4 and any other size fall through to the 80 mm width
        // of about 302.4 DIP.
        var widthDip = _paperSize switch
        {
            ReceiptPaperSize.Thermal58mm => MillimetersToDip(58),
            ReceiptPaperSize.A4 => printableWidth,
            _ => MillimetersToDip(80)
        };
        var fontSize = _paperSize == ReceiptPaperSize.A4 ? 13d : 11d;
        var padding = _paperSize == ReceiptPaperSize.A4 ? 35d : 10d;
        // For example, an 80 mm roll (302.4 DIP) on a printer with 280 DIP of printable width gets
        // a 280 DIP page.
        var pageWidth = Math.Min(widthDip, printableWidth);
        var document = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = printableHeight,
            PagePadding = new Thickness(padding),
            ColumnGap = 0,
            ColumnWidth = Math.Max(100, pageWidth - (padding * 2)),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = fontSize
        };

        Add(document, L("KitchenTicket_Header"), fontSize + 5, true, TextAlignment.Center);
        // The table line appears only when the order has a table number.
        if (_order.TableNumber is { } table)
            Add(document, $"{L("Common_Table")} {table}", fontSize + 8, true, TextAlignment.Center);
        Add(document, $"{L("Common_Order")} #{_order.CashPeriodOrderNumber ?? _order.OrderNumber}", fontSize + 3, true, TextAlignment.Center);
        // This is the time the ticket is created, in a fixed invariant format.
        Add(document, DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), fontSize, false, TextAlignment.Center);
        Add(document, new string('-', 30), fontSize, false, TextAlignment.Left);
        foreach (var item in _items)
        {
            var name = item.ProductName?.Trim() ?? string.Empty;
            // For example, ProductNumber " 12 " and name "Soup" give "#12  Soup". A blank number
            // leaves just the name.
            var product = string.IsNullOrWhiteSpace(item.ProductNumber) ? name : $"#{item.ProductNumber!.Trim()}  {name}";
            Add(document, $"{item.Quantity} x  {product}", fontSize + 1, true, TextAlignment.Left);
            // Each non-empty line of the item's kitchen detail becomes its own paragraph, indented
            // five spaces under the item.
            foreach (var line in item.KitchenDetail().Split('\n', StringSplitOptions.RemoveEmptyEntries))
                Add(document, "     " + line, fontSize, false, TextAlignment.Left);
        }
        Add(document, new string('-', 30), fontSize, false, TextAlignment.Left);
        // This sums quantities, not lines. For example, "2 x" and "3 x" give 5.
        Add(document, $"{L("KitchenTicket_TotalItems")}: {_items.Sum(x => x.Quantity)}", fontSize, true, TextAlignment.Left);
        return document;
    }

    private static void Add(FlowDocument document, string text, double fontSize, bool bold, TextAlignment alignment)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            TextAlignment = alignment,
            FontSize = fontSize,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Margin = new Thickness(0, 2, 0, 2)
        });
    }

    /// <summary>
    /// 96 DIP per inch divided by 25.4 mm per inch. For example, 80 mm ≈ 302.4 DIP.
    /// </summary>
    private static double MillimetersToDip(double mm) => mm * 96d / 25.4d;

    /// <summary>
    /// When a resource is missing, the key itself is shown as the text.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
}
