using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The customer receipt of one payment: shown after paying (POSView, SplitPaymentWindow) and
/// printed on the restaurant's receipt paper. The preview and the print are built by the same
/// method; the tax number line (with the Fiskaly test footer in test mode) sits under the preview.
/// </summary>
public partial class ReceiptWindow : Window
{
    private readonly Restaurant _restaurant;
    private readonly Order _order;
    private readonly Payment _payment;
    private readonly ReceiptPaperSize _paperSize;
    private readonly int? _tableNumber;
    private readonly FiscalTransaction? _fiscalTransaction;
    private readonly ReceiptMenuMarks _menuMarks;
    private readonly ReceiptTaxBreakdownCalculator _taxBreakdownCalculator = new(new TaxCalculator());

    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);

    public ReceiptWindow(Restaurant restaurant, Order order, Payment payment, ReceiptPaperSize paperSize, int? tableNumber)
    {
        InitializeComponent();
        FlowDirection = RestaurantPOS.POS.Localization.LocalizationManager.CurrentFlowDirection;

        _restaurant = restaurant ?? throw new ArgumentNullException(nameof(restaurant));
        _order = order ?? throw new ArgumentNullException(nameof(order));
        _payment = payment ?? throw new ArgumentNullException(nameof(payment));
        _paperSize = paperSize;
        _tableNumber = tableNumber;
        // The transaction is loaded once, here, so the preview and every later print show the same
        // TSE data.
        _fiscalTransaction = LoadFiscalTransaction(order.Id);
        _menuMarks = ReceiptMenuMarks.For(restaurant, order);

        // The preview passes width 0, so A4 falls back to the full 210 mm sheet. The NaN height
        // keeps the preview as one continuous page instead of splitting it.
        DocumentViewer.Document = CreateDocument(PaperWidth(0), double.NaN, print: false);
        TaxNumberText.Text = ReceiptFormatting.TaxNumber(_restaurant);
        TestReceiptFooter.Attach(this, TaxNumberText, _order.Id);
    }

    /// <summary>The order's newest fiscal (TSE) transaction, or null when it has none.</summary>
    private static FiscalTransaction? LoadFiscalTransaction(Guid orderId)
    {
        using var scope = App.CreateScope();
        return scope.ServiceProvider.GetRequiredService<AppDbContext>().FiscalTransactions.AsNoTracking()
            .Where(x => x.OrderId == orderId)
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// The printed receipt also carries the tax number line and, in test mode, the test footer;
    /// the preview shows them in TaxNumberText under the document.
    /// </summary>
    private FlowDocument CreateDocument(double pageWidth, double pageHeight, bool print)
    {
        // The font size depends on the paper: 12 on A4, 9 on 58 mm and 10.5 on 80 mm. Item marks,
        // TSE lines and the legend use 1.5 less, and the tax number line uses 1 less.
        var small = _paperSize == ReceiptPaperSize.Thermal58mm;
        var fontSize = _paperSize == ReceiptPaperSize.A4 ? 12d : small ? 9d : 10.5d;
        var document = new FlowDocument
        {
            PageWidth = pageWidth,
            PagePadding = new Thickness(_paperSize == ReceiptPaperSize.A4 ? 35 : 8),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Arial"),
            FontSize = fontSize
        };
        // The preview passes NaN and keeps one continuous page.
        if (!double.IsNaN(pageHeight) && !double.IsInfinity(pageHeight) && pageHeight > 0)
            document.PageHeight = pageHeight;

        AddText(document, _restaurant.Name, fontSize + 6, true, TextAlignment.Center);
        if (!string.IsNullOrWhiteSpace(_restaurant.Address))
            AddText(document, _restaurant.Address, fontSize, false, TextAlignment.Center);
        if (!string.IsNullOrWhiteSpace(_restaurant.Phone))
            AddText(document, "Tel.: " + _restaurant.Phone, fontSize, false, TextAlignment.Center);
        AddSeparator(document);

        // The receipt number line appears only when the formatter returns a non-empty text.
        if (ReceiptFormatting.ReceiptNumber(_payment) is { Length: > 0 } receiptNumber)
            AddText(document, receiptNumber, fontSize, true);
        AddText(document, $"{L("Common_Order")} #{_order.OrderNumber}", fontSize, true);
        if (_tableNumber.HasValue)
            AddText(document, $"{L("Common_Table")} {_tableNumber.Value}", fontSize, false);
        AddText(document, ReceiptFormatting.DateTimeText(_payment.PaidAt), fontSize, false);
        AddSeparator(document);

        foreach (var item in _order.Items)
        {
            AddText(document, ItemName(item), fontSize, true);
            AddRow(document, $"{item.Quantity} x {Money(item.UnitPrice)}", Money(item.TotalPrice), fontSize, false);
            if (_menuMarks.Line(item) is { } marks)
                AddText(document, marks, fontSize - 1.5, false);
        }
        AddSeparator(document);

        // Both values must be positive: a percentage with a zero amount prints no discount lines.
        if (_order.DiscountPercentage > 0 && _order.DiscountAmount > 0)
        {
            AddRow(document, L("Discount_Subtotal"), Money(_order.SubtotalAmount), fontSize, false);
            AddRow(document, $"{L("Discount_Title")} {_order.DiscountPercentage:0.##} %", "-" + Money(_order.DiscountAmount), fontSize, false);
        }
        // The total is what this payment paid; the tip is listed apart from it.
        AddRow(document, L("POS_Total"), Money(_payment.Amount), fontSize + 3, true);
        if (_payment.TipAmount > 0)
            AddRow(document, L("POS_Tip"), Money(_payment.TipAmount), fontSize, false);

        AddRow(document, T("Payment method", "Zahlungsart", "طريقة الدفع"),
            _payment.Method == PaymentMethod.Cash ? L("Payment_Cash") : L("Payment_Card"), fontSize, false);
        // The given and change lines appear only for cash with a recorded amount received; a
        // missing change amount prints as 0.
        if (_payment.Method == PaymentMethod.Cash && _payment.CashReceived is { } received)
        {
            AddRow(document, T("Given", "Gegeben", "المبلغ المستلم"), Money(received), fontSize, false);
            AddRow(document, T("Change", "Rückgeld", "الباقي"), Money(_payment.ChangeAmount ?? 0m), fontSize, false);
        }

        AddVatBreakdown(document, fontSize);
        AddFiscalData(document, fontSize);

        if (_menuMarks.Legend is { } legend)
        {
            AddSeparator(document);
            AddText(document, legend, fontSize - 1.5, false);
        }

        // Only the print carries the tax number line, because the preview shows it in
        // TaxNumberText under the document.
        if (print)
        {
            AddSeparator(document);
            AddText(document, ReceiptFormatting.TaxNumber(_restaurant), fontSize - 1, false);
        }
        // The layout is applied before the test footer is added, as on the other receipts.
        ReceiptTextLayout.Apply(document);
        if (print && FiskalyTestMode.Enabled)
            AddText(document, TestReceiptFooter.Get(_order.Id), fontSize - 1, false);
        return document;
    }

    private void AddVatBreakdown(FlowDocument document, double fontSize)
    {
        var breakdown = _taxBreakdownCalculator.Calculate(_order.Items, _order.DiscountPercentage);
        // With no known tax and no legacy items, the whole VAT section and its separator are left
        // out.
        if (!breakdown.HasKnownTax && !breakdown.HasLegacyItems)
            return;

        AddSeparator(document);
        AddText(document, L("Receipt_VatBreakdown"), fontSize, true);
        foreach (var group in breakdown.TaxGroups)
        {
            // The code matches the one printed beside the items, e.g. "A 19 %".
            var code = group.TaxRate == 19m ? "A " : group.TaxRate == 7m ? "B " : "";
            AddText(document,
                $"{code}{group.TaxRate:0.##} % {L("Receipt_Vat")}   " +
                $"{T("Net", "Netto", "الصافي")} {Money(group.NetAmount)}   " +
                $"{L("Receipt_Vat")} {Money(group.TaxAmount)}   " +
                $"{T("Gross", "Brutto", "الإجمالي")} {Money(group.GrossAmount)}",
                fontSize, false);
        }
        if (breakdown.HasLegacyItems)
            AddText(document, L("Receipt_LegacyVatUnavailable"), fontSize, false);
    }

    /// <summary>The TSE data of the order's fiscal transaction; nothing when it has none.</summary>
    private void AddFiscalData(FlowDocument document, double fontSize)
    {
        if (_fiscalTransaction is not { } tx)
            return;

        AddSeparator(document);
        AddText(document, "TSE", fontSize, true);
        var lines = new (string Label, string? Value)[]
        {
            (T("Transaction", "Transaktion", "المعاملة"), tx.TransactionNumber),
            (T("Start", "Start", "البداية"), UtcText(tx.StartedAtUtc)),
            (T("End", "Ende", "النهاية"), tx.CompletedAtUtc is { } end ? UtcText(end) : null),
            (T("Signature counter", "Signaturzähler", "عداد التوقيع"), tx.SignatureCounter),
            (T("TSE serial", "TSE-Seriennummer", "الرقم التسلسلي لـ TSE"), tx.TseSerialNumber),
            (T("Register serial", "Kassen-Seriennummer", "الرقم التسلسلي للصندوق"), tx.RecordingSystemSerialNumber),
            (T("Signature", "Signatur", "التوقيع"), tx.SignatureValue),
        };
        // Rows with an empty value are dropped, so an unfinished transaction prints without an End
        // line.
        foreach (var (label, value) in lines.Where(x => !string.IsNullOrWhiteSpace(x.Value)))
            AddText(document, $"{label}: {value}", fontSize - 1.5, false);
        // This warning shows for every status other than Finished, even when some TSE values are
        // present.
        if (tx.Status != FiscalTransactionStatus.Finished)
            AddText(document, T("TSE signature not completed", "TSE-Signatur nicht abgeschlossen", "لم يكتمل توقيع TSE"), fontSize - 1.5, true);
    }

    private static string UtcText(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";

    private static string ItemName(OrderItem item)
    {
        var name = string.IsNullOrWhiteSpace(item.VariantLabel) ? item.ProductName : item.ProductName + " • " + item.VariantLabel;
        name += item.AddOnSuffix();
        // A product number, when present, leads the name followed by two spaces, as in "#12  Pizza
        // • Large".
        return ReceiptFormatting.ItemName(item, string.IsNullOrWhiteSpace(item.ProductNumber) ? name : $"#{item.ProductNumber}  {name}");
    }

    private string Money(decimal amount)
    {
        // The payment's currency wins; the restaurant's is the fallback. EUR prints as "€".
        var code = (string.IsNullOrWhiteSpace(_payment.CurrencyCode) ? _restaurant.CurrencyCode : _payment.CurrencyCode)?.Trim().ToUpperInvariant() ?? "";
        return CurrencyInfo.Ltr(CurrencyInfo.Text(amount) + " " + (code == "EUR" ? "€" : code));
    }

    /// <summary>The page width for the paper: 58 mm, 80 mm, or the printer's width on A4.</summary>
    private double PaperWidth(double printableWidth) => _paperSize switch
    {
        ReceiptPaperSize.Thermal58mm => 58 / 25.4 * 96,
        ReceiptPaperSize.A4 => printableWidth > 0 ? printableWidth : 210 / 25.4 * 96,
        _ => 80 / 25.4 * 96
    };

    private static void AddText(FlowDocument document, string text, double fontSize, bool bold, TextAlignment alignment = TextAlignment.Left)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            FontSize = fontSize,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = alignment,
            Margin = new Thickness(0, 1, 0, 1)
        });
    }

    /// <summary>A label on the left and an amount on the right, in one line.</summary>
    private static void AddRow(FlowDocument document, string label, string value, double fontSize, bool bold)
    {
        var table = new System.Windows.Documents.Table { CellSpacing = 0, Margin = new Thickness(0, 1, 0, 1) };
        // The star widths 3:2 give the label 60 % of the line and the right-aligned amount 40 %.
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(2, GridUnitType.Star) });
        var row = new TableRow { FontSize = fontSize, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
        row.Cells.Add(new TableCell(new Paragraph(new Run(label)) { Margin = new Thickness(0) }));
        row.Cells.Add(new TableCell(new Paragraph(new Run(value)) { Margin = new Thickness(0), TextAlignment = TextAlignment.Right }));
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        document.Blocks.Add(table);
    }

    /// <summary>
    /// The separator is an empty paragraph whose top border draws the line.
    /// </summary>
    private static void AddSeparator(FlowDocument document) =>
        document.Blocks.Add(new Paragraph
        {
            Margin = new Thickness(0, 5, 0, 5),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0.8, 0, 0)
        });

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        // If the dialog is cancelled or closed, nothing is built or printed.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // The document is rebuilt for the chosen printer's printable area, so the preview
            // document is never paginated for print.
            var document = CreateDocument(PaperWidth(dialog.PrintableAreaWidth), dialog.PrintableAreaHeight, print: true);
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, $"{L("Receipt_Title")} #{_order.OrderNumber}");
        }
        catch (Exception ex)
        {
            // Any failure while building or printing is only shown to the user; the window stays
            // open.
            MessageBox.Show(ex.Message, L("Common_PrintError"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private static string L(string key) =>
        System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
}
