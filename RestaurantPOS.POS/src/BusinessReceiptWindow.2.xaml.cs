/*
 * Builds a hospitality receipt for a paid order as a WPF FlowDocument in one of three languages,
 * shows it in the window's viewer, and prints it on request. The constructor checks its four
 * inputs and builds a preview sized to 80 mm paper, while PrintButton_Click builds a second
 * document sized to the printer's printable area. CreateDocument appends blocks in a fixed
 * top-to-bottom order through small helpers (centered text, info rows, money rows, separators,
 * blank fields) and calls ReceiptTextLayout.Apply last. Every label goes through T when the
 * document is built, so a language change only appears in a document built afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

using RestaurantPOS.POS.Localization;
namespace RestaurantPOS.POS.Views;

public partial class BusinessReceiptWindow : Window
{
    /// <summary>
    /// Reads LocalizationManager.CurrentLanguage on every call: "de" picks the German text, "ar"
    /// the Arabic text, and any other value falls back to English.
    /// </summary>
    private static string T(string en, string de, string ar) => LocalizationManager.CurrentLanguage switch
    {
        "de" => de,
        "ar" => ar,
        _ => en
    };
    private readonly Restaurant _restaurant;
    private readonly Order _order;
    private readonly Payment _payment;
    private readonly BusinessReceipt _businessReceipt;
    /// <summary>
    /// Created once per window with its own TaxCalculator; only AddVatBreakdown uses it.
    /// </summary>
    private readonly ReceiptTaxBreakdownCalculator _taxBreakdownCalculator = new(new TaxCalculator());

    public BusinessReceiptWindow(
        Restaurant restaurant,
        Order order,
        Payment payment,
        BusinessReceipt businessReceipt)
    {
        // Must run first because DocumentViewer and the other named elements only exist once the
        // XAML has loaded.
        InitializeComponent();
        DeliveryText.Configure(this);

        // A null argument throws after the XAML has loaded but before any document is built.
        _restaurant = restaurant ?? throw new ArgumentNullException(nameof(restaurant));
        _order = order ?? throw new ArgumentNullException(nameof(order));
        _payment = payment ?? throw new ArgumentNullException(nameof(payment));
        _businessReceipt = businessReceipt ?? throw new ArgumentNullException(nameof(businessReceipt));

        // 80 mm / 25.4 gives about 3.15 inches, and times 96 device-independent units per inch
        // gives a width of about 302.4. A NaN height makes CreateDocument leave PageHeight unset.
        DocumentViewer.Document = CreateDocument(
            preview: true,
            pageWidth: 80d / 25.4d * 96d,
            pageHeight: double.NaN);
    }

    /// <summary>
    /// The preview flag only changes the padding (42 for preview, 35 for print). An infinite
    /// ColumnWidth keeps the receipt in a single column however wide the page is.
    /// </summary>
    private FlowDocument CreateDocument(bool preview, double pageWidth, double pageHeight)
    {
        var document = new FlowDocument
        {
            PageWidth = pageWidth,
            PagePadding = new Thickness(preview ? 42 : 35),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Arial"),
            FontSize = 12
        };
        DeliveryText.Configure(document);

        // NaN, infinite, zero and negative heights all skip this step, so the document keeps its
        // default page height.
        if (!double.IsNaN(pageHeight) && !double.IsInfinity(pageHeight) && pageHeight > 0)
        {
            document.PageHeight = pageHeight;
        }

        AddCenteredText(document, _restaurant.Name, 22, FontWeights.Bold, bottom: 4);

        if (!string.IsNullOrWhiteSpace(_restaurant.Address))
        {
            AddCenteredText(document, _restaurant.Address, 12, FontWeights.Normal, bottom: 2);
        }

        if (!string.IsNullOrWhiteSpace(_restaurant.Phone))
        {
            AddCenteredText(document, $"Tel.: {_restaurant.Phone}", 11, FontWeights.Normal, bottom: 2);
        }

        // Tax number and VAT ID are gathered first so that, when both exist, they share one
        // centered line joined by "   |   ". When neither exists, a 10-unit spacer takes the place
        // of that line's 14-unit bottom margin.
        var taxLines = new List<string>();

        if (!string.IsNullOrWhiteSpace(_restaurant.TaxNumber))
        {
            taxLines.Add($"{T("Tax Number:", "Steuernummer:", "الرقم الضريبي:")} {_restaurant.TaxNumber}");
        }

        if (!string.IsNullOrWhiteSpace(_restaurant.VatId))
        {
            taxLines.Add($"{T("VAT ID:", "USt-IdNr.:", "رقم ضريبة القيمة المضافة:")} {_restaurant.VatId}");
        }

        if (taxLines.Count > 0)
        {
            AddCenteredText(
                document,
                string.Join("   |   ", taxLines),
                11,
                FontWeights.Normal,
                bottom: 14);
        }
        else
        {
            AddSpacer(document, 10);
        }

        AddCenteredText(document, T("BUSINESS RECEIPT", "BEWIRTUNGSBELEG", "فاتورة الضيافة"), 18, FontWeights.Bold, bottom: 2);
        AddCenteredText(document, T("Restaurant / Hospitality Receipt", "Restaurant- / Bewirtungsbeleg", "فاتورة المطعم والضيافة"), 11, FontWeights.Normal, bottom: 16);

        AddSeparator(document);

        AddInfoRow(document, T("Invoice Number", "Rechnungsnummer", "رقم الفاتورة"), _businessReceipt.InvoiceNumber.ToString());
        // The service date always uses the dd.MM.yyyy pattern, so only the digits depend on
        // DeliveryText.Culture. The payment date is formatted through ReceiptFormatting instead.
        AddInfoRow(document, T("Service Date", "Leistungsdatum", "تاريخ تقديم الخدمة"), _businessReceipt.ServiceDate.ToString("dd.MM.yyyy", DeliveryText.Culture));
        AddInfoRow(document, T("Payment Date", "Zahlungsdatum", "تاريخ الدفع"), ReceiptFormatting.DateTimeText(_payment.PaidAt));

        AddInfoRow(document, T("Order", "Bestellung", "الطلب"), $"#{_order.OrderNumber}");

        // A table number is shown when present. Otherwise the row is relabelled "Area" and shows
        // the order type text.
        if (_order.TableNumber != null)
        {
            AddInfoRow(document, T("Table", "Tisch", "الطاولة"), _order.TableNumber.Value.ToString());
        }
        else
        {
            AddInfoRow(document, T("Area", "Bereich", "القسم"), GetOrderTypeText());
        }

        AddSeparator(document);

        var table = new Table
        {
            CellSpacing = 0
        };

        // Star widths 4 : 1.5 : 2.25 : 2.25 add up to 10. The item name gets 40% of the table
        // width, quantity 15%, and unit price and line total 22.5% each.
        table.Columns.Add(new TableColumn { Width = new GridLength(4, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.5, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(2.25, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(2.25, GridUnitType.Star) });

        var headerGroup = new TableRowGroup();

        var headerRow = new TableRow();
        headerRow.Cells.Add(CreateCell(T("Item", "Artikel", "الصنف"), bold: true));
        headerRow.Cells.Add(CreateCell(T("Qty", "Menge", "الكمية"), bold: true, alignment: TextAlignment.Center));
        headerRow.Cells.Add(CreateCell(T("Price", "Preis", "السعر"), bold: true, alignment: TextAlignment.Center));
        headerRow.Cells.Add(CreateCell(T("Total", "Gesamt", "الإجمالي"), bold: true, alignment: TextAlignment.Center));

        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();

        // One row per item in the order's own sequence. An order with no items still prints the
        // header row.
        foreach (var item in _order.Items)
        {
            var row = new TableRow();

            row.Cells.Add(CreateCell(GetProductDisplayName(item)));
            row.Cells.Add(CreateCell(item.Quantity.ToString(), alignment: TextAlignment.Center));
            row.Cells.Add(CreateCell(FormatMoney(item.UnitPrice), alignment: TextAlignment.Center));
            row.Cells.Add(CreateCell(FormatMoney(item.TotalPrice), alignment: TextAlignment.Center));

            bodyGroup.Rows.Add(row);
        }

        table.RowGroups.Add(bodyGroup);
        document.Blocks.Add(table);

        AddSeparator(document);

        // Subtotal and discount appear only when both the percentage and the amount are positive.
        // The discount is passed negated so it reads as a deduction: 10 % of 50.00 prints
        // "Discount 10 %: -5.00". The 0.## format prints 12.5 as "12.5" and 10 as "10".
        if (_order.DiscountPercentage > 0 && _order.DiscountAmount > 0)
        {
            AddMoneyRow(document, T("Subtotal", "Zwischensumme", "المجموع الفرعي"), _order.SubtotalAmount);
            AddMoneyRow(
                document,
                $"{T("Discount", "Rabatt", "الخصم")} {_order.DiscountPercentage:0.##} %",
                -_order.DiscountAmount);
        }

        // The bold total comes from the payment amount, not from an order field. Passing bold also
        // raises the font size from 12 to 15.
        AddMoneyRow(document, T("Total", "Gesamt", "الإجمالي"), _payment.Amount, bold: true);

        AddVatBreakdown(document);

        AddSeparator(document);

        // Any method other than Cash is labelled as card payment.
        AddInfoRow(
            document,
            T("Payment Method", "Zahlungsart", "طريقة الدفع"),
            _payment.Method == PaymentMethod.Cash ? T("Cash", "Barzahlung", "نقداً") : T("Card", "Kartenzahlung", "بطاقة"));

        // A tip appears only when it is positive, on its own line after the payment method.
        if (_payment.TipAmount > 0)
        {
            AddInfoRow(
                document,
                T("Tip (separate)", "Trinkgeld (separat)", "البخشيش (منفصل)"),
                FormatMoney(_payment.TipAmount));
        }

        AddSeparator(document);

        AddCenteredText(
            document,
            T("Customer Information", "Kundendaten", "بيانات العميل"),
            14,
            FontWeights.Bold,
            top: 4,
            bottom: 14);

        // Each field is a bold label above an empty area with an underline. The number is the
        // bottom padding in device-independent units, so 48 leaves room for a short entry and 72
        // for a longer one.
        AddBlankField(document, T("Name / Company", "Name / Firma", "الاسم / الشركة"), 48);
        AddBlankField(document, T("Address", "Anschrift", "العنوان"), 72);
        AddBlankField(document, T("Number of Guests", "Anzahl der Gäste", "عدد الضيوف"), 48);
        AddBlankField(
            document,
            T("Occasion / Reason for Visit", "Anlass der Bewirtung", "مناسبة الضيافة / سبب الزيارة"),
            72);

        AddSpacer(document, 12);

        AddCenteredText(
            document,
            T("Thank you for your visit.", "Vielen Dank für Ihren Besuch.", "شكراً لزيارتكم."),
            11,
            FontWeights.Normal,
            top: 8);
        // Runs after every block has been added, so the whole finished document passes through it.
        ReceiptTextLayout.Apply(document);
        return document;
    }

    private void AddVatBreakdown(FlowDocument document)
    {
        // The discount percentage is passed along with the items so the calculator can work out
        // the tax groups after the discount.
        var breakdown = _taxBreakdownCalculator.Calculate(
            _order.Items,
            _order.DiscountPercentage);

        // Adds nothing at all when there is neither known tax nor a legacy item. When only legacy
        // items exist, the heading and the unavailable note still appear, possibly with no group
        // rows.
        if (!breakdown.HasKnownTax && !breakdown.HasLegacyItems)
        {
            return;
        }

        AddSpacer(document, 8);

        var heading = new Paragraph
        {
            Margin = new Thickness(0, 3, 0, 5),
            FontWeight = FontWeights.Bold
        };

        heading.Inlines.Add(new Run(T("VAT Breakdown", "Umsatzsteuerübersicht", "تفصيل ضريبة القيمة المضافة")));
        document.Blocks.Add(heading);

        foreach (var group in breakdown.TaxGroups)
        {
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 3)
            };

            // Each group becomes one line. A 19 rate with gross 11.90, net 10.00 and tax 1.90
            // reads "19 % VAT   Gross 11.90 …   Net 10.00 …   VAT 1.90 …", with the currency after
            // each amount.
            paragraph.Inlines.Add(new Run(
                $"{group.TaxRate:0.##} % {T("VAT", "USt.", "الضريبة")}" +
                $"   {T("Gross", "Brutto", "شامل الضريبة")} {FormatMoney(group.GrossAmount)}" +
                $"   {T("Net", "Netto", "الصافي")} {FormatMoney(group.NetAmount)}" +
                $"   {T("VAT", "USt.", "الضريبة")} {FormatMoney(group.TaxAmount)}"));

            document.Blocks.Add(paragraph);
        }

        if (breakdown.HasLegacyItems)
        {
            var unavailable = new Paragraph
            {
                Margin = new Thickness(0, 3, 0, 3),
                Foreground = Brushes.DimGray
            };

            unavailable.Inlines.Add(new Run(T("VAT data is unavailable for legacy items.", "Für ältere Artikel liegen keine Umsatzsteuerdaten vor.", "لا تتوفر بيانات ضريبية للأصناف القديمة.")));
            document.Blocks.Add(unavailable);
        }
    }

    /// <summary>
    /// A cell has only a light-gray bottom border, so each row is underlined and the table has no
    /// vertical lines. Bold is set on the Run rather than on the cell.
    /// </summary>
    private static TableCell CreateCell(string text, bool bold = false, TextAlignment alignment = TextAlignment.Left)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(4, 5, 4, 5),
            TextAlignment = alignment
        };

        var run = new Run(text);

        if (bold)
        {
            run.FontWeight = FontWeights.Bold;
        }

        paragraph.Inlines.Add(run);

        return new TableCell(paragraph)
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
    }

    /// <summary>
    /// The label is bold and followed by ": ", and the value is a plain run on the same line.
    /// </summary>
    private static void AddInfoRow(FlowDocument document, string label, string value)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 2, 0, 2)
        };

        paragraph.Inlines.Add(new Bold(new Run($"{label}: ")));
        paragraph.Inlines.Add(new Run(value));

        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// An instance method because FormatMoney needs the payment and restaurant currency. Rows are
    /// centered, unlike the left-aligned info rows.
    /// </summary>
    private void AddMoneyRow(FlowDocument document, string label, decimal amount, bool bold = false)
    {
        var paragraph = new Paragraph
        {
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 3, 0, 3),
            FontSize = bold ? 15 : 12,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };

        paragraph.Inlines.Add(new Run($"{label}: {FormatMoney(amount)}"));

        document.Blocks.Add(paragraph);
    }

    private static void AddBlankField(FlowDocument document, string label, double minimumHeight)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 4, 0, 10),
            Padding = new Thickness(0, 0, 0, minimumHeight),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

        paragraph.Inlines.Add(new Bold(new Run($"{label}: ")));

        document.Blocks.Add(paragraph);
    }

    private static void AddCenteredText(
        FlowDocument document,
        string text,
        double fontSize,
        FontWeight weight,
        double left = 0,
        double top = 0,
        double right = 0,
        double bottom = 0)
    {
        var paragraph = new Paragraph
        {
            TextAlignment = TextAlignment.Center,
            FontSize = fontSize,
            FontWeight = weight,
            Margin = new Thickness(left, top, right, bottom)
        };

        paragraph.Inlines.Add(new Run(text));

        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// The separator is an empty paragraph whose top border draws the line, with 8 units of margin
    /// above and below.
    /// </summary>
    private static void AddSeparator(FlowDocument document)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 8, 0, 8),
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0, 1, 0, 0)
        };

        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// An empty paragraph whose only effect is its bottom margin.
    /// </summary>
    private static void AddSpacer(FlowDocument document, double height)
    {
        document.Blocks.Add(new Paragraph
        {
            Margin = new Thickness(0, 0, 0, height)
        });
    }

    /// <summary>
    /// The amount text comes from CurrencyInfo.Text, followed by a space and the currency display.
    /// The result goes through DeliveryText.Render and then CurrencyInfo.Ltr.
    /// </summary>
    private string FormatMoney(decimal amount)
    {
        return CurrencyInfo.Ltr(DeliveryText.Render($"{CurrencyInfo.Text(amount)} {GetCurrencyDisplay()}"));
    }

    /// <summary>
    /// The payment's currency takes precedence, and the restaurant's is used when the payment's is
    /// blank. The code is trimmed and upper-cased, so " eur " becomes "EUR" and then "€". Other
    /// codes are shown as the code itself. If both codes are null, the result is an empty string,
    /// leaving a trailing space after the amount.
    /// </summary>
    private string GetCurrencyDisplay()
    {
        var currencyCode = string.IsNullOrWhiteSpace(_payment.CurrencyCode)
            ? _restaurant.CurrencyCode
            : _payment.CurrencyCode;

        currencyCode = currencyCode?.Trim().ToUpperInvariant() ?? string.Empty;

        return currencyCode switch
        {
            "EUR" => "€",
            "SYP" => "SYP",
            "IQD" => "IQD",
            _ => currencyCode
        };
    }

    /// <summary>
    /// Order types without an explicit case fall back to the enum member's name, so that text is
    /// not translated.
    /// </summary>
    private string GetOrderTypeText()
    {
        return _order.Type switch
        {
            OrderType.Dine_In => T("Restaurant", "Restaurant", "المطعم"),
            OrderType.Take_Away => T("Take Away", "Außer Haus", "استلام"),
            _ => _order.Type.ToString()
        };
    }

    /// <summary>
    /// For product "Pizza" with variant "Large" and number "12", the text is "#12  Pizza • Large"
    /// before ReceiptFormatting.ItemName gets it. A blank variant or number drops that part.
    /// </summary>
    private static string GetProductDisplayName(OrderItem item)
    {
        var productName = string.IsNullOrWhiteSpace(item.VariantLabel)
            ? item.ProductName
            : $"{item.ProductName} • {item.VariantLabel}";

        return ReceiptFormatting.ItemName(item, string.IsNullOrWhiteSpace(item.ProductNumber) ? productName : $"#{item.ProductNumber}  {productName}");
    }

    /// <summary>
    /// Cancelling the dialog returns without building anything. Otherwise a fresh document is built
    /// with print padding and the printer's printable width and height, and the print job name
    /// includes the invoice number.
    /// </summary>
    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var printDialog = new System.Windows.Controls.PrintDialog();

        if (printDialog.ShowDialog() != true)
        {
            return;
        }

        // Any exception thrown while building or printing is shown in an error box with its
        // message, and the window stays open.
        try
        {
            var printDocument = CreateDocument(
                preview: false,
                pageWidth: printDialog.PrintableAreaWidth,
                pageHeight: printDialog.PrintableAreaHeight);

            printDialog.PrintDocument(
                ((IDocumentPaginatorSource)printDocument).DocumentPaginator,
                $"{T("Business Receipt", "Bewirtungsbeleg", "فاتورة الضيافة")} #{_businessReceipt.InvoiceNumber}");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                T("The receipt could not be printed.", "Der Beleg konnte nicht gedruckt werden.", "تعذرت طباعة الفاتورة.") + "\n\n" + ex.Message,
                T("Print Error", "Druckfehler", "خطأ في الطباعة"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closes the window only; this handler does not print.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
