/*
 * Shows a take-away order's kitchen items in a window and prints them as a kitchen ticket. The
 * constructor stores the order, the items and the paper size, then fills the on-screen fields. The
 * print button builds a separate FlowDocument from the same items and sends it to the printer the
 * user picks. Both the screen and the printout show the cash-period order number when one is set,
 * otherwise the order number. Both also show the current time, not the time the order was taken.
 */
using RestaurantPOS.Domain;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RestaurantPOS.POS.Views;

public partial class TakeAwayKitchenTicketWindow : Window
{
    /// <summary>
    /// Looks up a string in the application resources. When no resource is found it returns the key
    /// itself, so a missing entry shows the key instead of failing.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

    private readonly Order _order;
    private readonly IReadOnlyList<OrderItem> _items;
    private readonly ReceiptPaperSize _paperSize;

    public TakeAwayKitchenTicketWindow(Order order, ReceiptPaperSize paperSize = ReceiptPaperSize.Mm80, IReadOnlyList<OrderItem>? kitchenItems = null)
    {
        InitializeComponent();

        _order = order ?? throw new ArgumentNullException(nameof(order));
        // When no kitchen subset is passed, every item of the order goes on the ticket. ToList
        // takes a snapshot, so later changes to the order's collection do not change this ticket.
        _items = kitchenItems ?? order.Items.ToList();
        _paperSize = paperSize;

        // Runs after all fields are set, because LoadTicket reads them.
        LoadTicket();
    }

    private void LoadTicket()
    {
        OrderNumberText.Text = $"#{_order.CashPeriodOrderNumber ?? _order.OrderNumber}";
        CreatedAtText.Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm");

        // Each row holds quantity text such as "2 x", the product text, and the trimmed variant
        // label, or an empty string when the label is blank.
        ItemsList.ItemsSource = _items
            .Select(item => new KitchenItemRow(
                $"{item.Quantity} x",
                BuildProductText(item),
                string.IsNullOrWhiteSpace(item.VariantLabel) ? string.Empty : item.VariantLabel.Trim()))
            .ToList();

        // Sums quantities, not rows: two rows with quantities 2 and 3 show "Total items: 5".
        ItemCountText.Text = $"Total items: {_items.Sum(x => x.Quantity)}";
    }

    /// <summary>
    /// A product number " 12 " with the name "Soup" gives "#12  Soup". Without a number, only the
    /// trimmed name is returned, and a null name gives an empty string.
    /// </summary>
    private static string BuildProductText(OrderItem item)
    {
        var name = item.ProductName?.Trim() ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(item.ProductNumber))
        {
            return $"#{item.ProductNumber.Trim()}  {name}";
        }

        return name;
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();

        // ShowDialog returns a nullable bool, so cancelling or closing the dialog prints nothing.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var document = CreatePrintDocument(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);

            dialog.PrintDocument(
                ((IDocumentPaginatorSource)document).DocumentPaginator,
                $"Kitchen Ticket - Take Away #{_order.CashPeriodOrderNumber ?? _order.OrderNumber}");
        }
        catch (Exception ex)
        {
            // A failure while building or printing the document is shown to the user instead of
            // escaping the click handler.
            MessageBox.Show(
                "Unable to print the kitchen ticket.\n\n" + ex.Message,
                "Print Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private FlowDocument CreatePrintDocument(double printableWidth, double printableHeight)
    {
        // 58 mm becomes about 219.2 DIP and 80 mm about 302.4 DIP. A5 uses the printer's full
        // printable width. The default branch also catches any size other than the three named
        // ones.
        var contentWidth = _paperSize switch
        {
            ReceiptPaperSize.Mm58 => MillimetersToDip(58d),
            ReceiptPaperSize.A5 => printableWidth,
            _ => MillimetersToDip(80d)
        };

        // This value is the page padding on every side: 35 DIP for A5, 10 DIP otherwise.
        var documentWidth = _paperSize == ReceiptPaperSize.A5 ? 35d : 10d;
        var fontSize = _paperSize == ReceiptPaperSize.A5 ? 13d : 11d;
        // Keeps the page from being wider than the printer's printable area.
        var pageWidth = Math.Min(contentWidth, printableWidth);

        // Making the column width equal to the page width minus both paddings keeps the ticket in
        // one column. On 80 mm paper that is 302.4 - 20 = 282.4 DIP, with a floor of 100.
        var document = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = printableHeight,
            PagePadding = new Thickness(documentWidth),
            ColumnGap = 0,
            ColumnWidth = Math.Max(100, pageWidth - (documentWidth * 2)),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = fontSize
        };

        // Heading sizes are relative to the body size: on 80 mm paper they come out as 16, 14 and
        // 16.
        AddCentered(document, L("KitchenTicket_Header"), fontSize + 5, true);
        AddCentered(document, L("TakeAway_KitchenType"), fontSize + 3, true);
        AddCentered(document, $"ORDER #{_order.CashPeriodOrderNumber ?? _order.OrderNumber}", fontSize + 5, true);
        AddLine(document, $"Created: {DateTime.Now:dd.MM.yyyy HH:mm}");
        AddLine(document, new string('-', 30));

        foreach (var item in _items)
        {
            AddLine(document, $"{item.Quantity} x  {BuildProductText(item)}", bold: true);

            // The indented variant line is printed only when the label is not blank.
            if (!string.IsNullOrWhiteSpace(item.VariantLabel))
            {
                AddLine(document, "     " + item.VariantLabel.Trim());
            }
        }

        AddLine(document, new string('-', 30));
        AddLine(document, $"Total items: {_items.Sum(x => x.Quantity)}", bold: true);

        return document;
    }

    private static void AddCentered(FlowDocument document, string text, double fontSize, bool bold)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            TextAlignment = TextAlignment.Center,
            FontSize = fontSize,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Margin = new Thickness(0, 0, 0, 5)
        };

        document.Blocks.Add(paragraph);
    }

    private static void AddLine(FlowDocument document, string text, bool bold = false)
    {
        var paragraph = new Paragraph(new Run(text))
        {
            Margin = new Thickness(0, 2, 0, 2),
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };

        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// Uses 96 DIP per inch and 25.4 mm per inch.
    /// </summary>
    private static double MillimetersToDip(double mm) => mm * 96d / 25.4d;

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Row shape shown in ItemsList; all three values are already formatted text.
    /// </summary>
    private sealed record KitchenItemRow(
        string QuantityText,
        string ProductText,
        string VariantText);
}
