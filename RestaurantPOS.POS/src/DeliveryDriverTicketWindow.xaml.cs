/*
 * Shows a delivery ticket for one order and prints it. The constructor validates its inputs and
 * fills the on-screen fields from Order and DeliveryOrder. The print button builds a separate
 * FlowDocument sized to the chosen receipt paper and sends it through a WPF PrintDialog. Street,
 * city and payment text come from the same helpers on screen and on paper, and customer notes
 * appear in both only when they are not blank.
 */
using RestaurantPOS.Domain;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RestaurantPOS.POS.Views;

public partial class DeliveryDriverTicketWindow : Window
{
    private readonly Order _order;
    private readonly DeliveryOrder _deliveryOrder;
    private readonly string _driverName;
    /// <summary>
    /// Defaults to Thermal80mm when the caller passes no size.
    /// </summary>
    private readonly ReceiptPaperSize _paperSize;

    public DeliveryDriverTicketWindow(
        Order order,
        DeliveryOrder deliveryOrder,
        string driverName,
        ReceiptPaperSize paperSize = ReceiptPaperSize.Thermal80mm)
    {
        InitializeComponent();
        DeliveryText.Configure(this);

        // A null order or delivery order throws at once, before any field is filled.
        _order = order ?? throw new ArgumentNullException(nameof(order));
        _deliveryOrder = deliveryOrder ?? throw new ArgumentNullException(nameof(deliveryOrder));
        // A blank or whitespace name falls back to a localized text; otherwise the trimmed name is
        // used.
        _driverName = string.IsNullOrWhiteSpace(driverName)
            ? DeliveryText.Get("Delivery_13075C233611")
            : driverName.Trim();
        _paperSize = paperSize;

        LoadTicket();
    }

    private void LoadTicket()
    {
        OrderNumberText.Text = DeliveryText.Render($"#{_order.OrderNumber}");
        EtaText.Text = DeliveryText.Format("Delivery_96D15CF84B61", _deliveryOrder.EstimatedDeliveryMinutes);
        StreetText.Text = BuildStreet();
        CityText.Text = BuildCity();
        CustomerNameText.Text = _deliveryOrder.CustomerFullName;
        CustomerPhoneText.Text = _deliveryOrder.CustomerPhone;
        DriverNameText.Text = _driverName;
        PaymentText.Text = GetPaymentText();

        // Notes are trimmed first, so null or whitespace-only notes collapse the whole notes
        // border.
        string? notes = _deliveryOrder.CustomerNotes?.Trim();

        if (string.IsNullOrWhiteSpace(notes))
        {
            CustomerNotesBorder.Visibility = Visibility.Collapsed;
        }
        else
        {
            CustomerNotesText.Text = notes;
        }
    }

    private string BuildStreet()
    {
        // Trim applies only to the house-number part. For example, "Main" and "12" give "Main 12",
        // the space coming from the first part.
        return DeliveryText.Render($"{_deliveryOrder.Street} ") + DeliveryText.Render($"{_deliveryOrder.HouseNumber}").Trim();
    }

    private string BuildCity()
    {
        return DeliveryText.Render($"{_deliveryOrder.PostalCode} ") + DeliveryText.Render($"{_deliveryOrder.City}").Trim();
    }

    private string GetPaymentText()
    {
        // Cash and Card get localized labels; any other provider falls back to its enum name.
        return _deliveryOrder.PaymentProvider switch
        {
            DeliveryPaymentProvider.Cash => DeliveryText.Get("Delivery_E2DA108F6300"),
            DeliveryPaymentProvider.Card => DeliveryText.Get("Delivery_BE3702E3F1AF"),
            _ => _deliveryOrder.PaymentProvider.ToString()
        };
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        PrintDialog dialog = new();

        // A cancelled or closed dialog returns false or null, and both leave without printing.
        bool? result = dialog.ShowDialog();

        if (result != true)
        {
            return;
        }

        try
        {
            FlowDocument document = CreatePrintDocument(
                dialog.PrintableAreaWidth,
                dialog.PrintableAreaHeight);

            // The second argument is the job description shown in the print queue, built from the
            // order number.
            dialog.PrintDocument(
                ((IDocumentPaginatorSource)document).DocumentPaginator,
                DeliveryText.Format("Delivery_3E3D484C9F3B", _order.OrderNumber));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_CBFD8FE11040", ex.Message),
                DeliveryText.Get("Delivery_E93A286A453D"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private FlowDocument CreatePrintDocument(double printableWidth, double printableHeight)
    {
        // Thermal sizes use a fixed physical width converted to DIPs: 58 mm is about 219.2 and 80
        // mm about 302.4. A4 takes the printer's full printable width, and any other value falls
        // to 80 mm.
        double targetWidth = (_paperSize switch
        {
            ReceiptPaperSize.Thermal58mm => MillimetersToDip(58),
            ReceiptPaperSize.A4 => printableWidth,
            _ => MillimetersToDip(80)
        });

        double hMargin = _paperSize == ReceiptPaperSize.A4 ? 35d : 10d;
        double fSize = _paperSize == ReceiptPaperSize.A4 ? 13d : 11d;
        // Clamped to the printable width, so on a narrower printer the printer's width wins.
        double pageWidth = Math.Min(targetWidth, printableWidth);

        FlowDocument document = new()
        {
            PageWidth = pageWidth,
            PageHeight = printableHeight,
            PagePadding = new Thickness(hMargin, hMargin, hMargin, hMargin),
            ColumnGap = 0,
            ColumnWidth = Math.Max(100.0, pageWidth - hMargin * 2.0),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = fSize
        };

        DeliveryText.Configure(document);

        // Sizes are relative to the base font: fSize + 5 gives 18 on A4 and 16 on thermal paper.
        AddCentered(document, DeliveryText.Get("Delivery_E32CC8DEDEA2"), fSize + 5.0, true);
        AddCentered(document, DeliveryText.Format("Delivery_A7E3746D50B1", _order.OrderNumber), fSize + 3.0, true);
        AddSeparator(document);

        AddLine(document, DeliveryText.Get("Delivery_E3F727AEEE23"), bold: true);
        AddLine(document, BuildStreet(), bold: true, fontSize: fSize + 5.0);
        AddLine(document, BuildCity(), bold: true, fontSize: fSize + 4.0);
        AddSeparator(document);

        AddLine(document, DeliveryText.Format("Delivery_B833B83BE176", _deliveryOrder.CustomerFullName), bold: true);
        AddLine(document, DeliveryText.Format("Delivery_54F445039F20", _deliveryOrder.CustomerPhone), bold: true);
        AddLine(document, DeliveryText.Format("Delivery_2A32CF3DA9E2", _driverName));
        AddLine(document, DeliveryText.Format("Delivery_5E197427C9AF", _deliveryOrder.EstimatedDeliveryMinutes), bold: true);
        AddLine(document, DeliveryText.Format("Delivery_8DAB3D6F2A8D", GetPaymentText()), bold: true);

        // Tests the raw notes but prints the trimmed text, the same rule as the on-screen notes.
        if (!string.IsNullOrWhiteSpace(_deliveryOrder.CustomerNotes))
        {
            AddSeparator(document);
            AddLine(document, DeliveryText.Get("Delivery_D580CB74D005"), bold: true);
            AddLine(document, _deliveryOrder.CustomerNotes.Trim(), bold: true, fontSize: fSize + 1.0);
        }

        return document;
    }

    private static void AddSeparator(FlowDocument document)
    {
        // Always 30 hyphens, whatever the paper width.
        document.Blocks.Add(new Paragraph(new Run(new string('-', 30)))
        {
            Margin = new Thickness(0, 5, 0, 5)
        });
    }

    private static void AddCentered(
        FlowDocument document,
        string text,
        double fontSize,
        bool bold)
    {
        Paragraph paragraph = new()
        {
            TextAlignment = TextAlignment.Center,
            FontSize = fontSize,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Margin = new Thickness(0, 0, 0, 5)
        };

        paragraph.Inlines.Add(new Run(text));
        document.Blocks.Add(paragraph);
    }

    private static void AddLine(
        FlowDocument document,
        string text,
        bool bold = false,
        double? fontSize = null)
    {
        Paragraph paragraph = new()
        {
            Margin = new Thickness(0, 2, 0, 2),
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };

        // Without a size the paragraph inherits the document's FontSize.
        if (fontSize.HasValue)
        {
            paragraph.FontSize = fontSize.Value;
        }

        paragraph.Inlines.Add(new Run(text));
        document.Blocks.Add(paragraph);
    }

    private static double MillimetersToDip(double millimeters)
    {
        // 96 DIPs per inch divided by 25.4 mm per inch, so 58 mm × 96 / 25.4 ≈ 219.21.
        return millimeters * 96.0 / 25.4;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
