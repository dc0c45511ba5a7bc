/*
 * Builds a hospitality receipt for one paid order as a WPF FlowDocument, shows it as a preview,
 * and prints it on request. The constructor checks its four inputs and renders the preview through
 * CreateDocument. PrintButton_Click calls the same method again with the printer's printable area,
 * so preview and print share one layout and differ only in padding and page size. CreateDocument
 * appends blocks from top to bottom: header, info rows, item table, totals, VAT breakdown, payment
 * details and a form with filled and blank fields, and ReceiptTextLayout.Apply runs last. Every
 * label goes through T, which picks the language each time a document is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class BusinessReceiptWindow : Window
{
    /// <summary>
    /// These four inputs are set once in the constructor and read again on every CreateDocument
    /// call, so the preview and the printout show the same data.
    /// </summary>
    private readonly Restaurant _restaurant;
    private readonly Order _order;
    private readonly Payment _payment;
    private readonly BusinessReceipt _businessReceipt;

    /// <summary>
    /// Picks the German or Arabic text only when CurrentLanguage is exactly "de" or "ar". Any other
    /// value, including null, falls back to English.
    /// </summary>
    private static string T(string en, string de, string ar) => RestaurantPOS.POS.Localization.LocalizationManager.CurrentLanguage switch { "de" => de, "ar" => ar, _ => en };

    /// <summary>
    /// One calculator per window, used by AddVatBreakdown each time a document is built.
    /// </summary>
    private readonly ReceiptTaxBreakdownCalculator _taxBreakdownCalculator = new(new TaxCalculator());

    public BusinessReceiptWindow(
        Restaurant restaurant,
        Order order,
        Payment payment,
        BusinessReceipt businessReceipt)
    {
        InitializeComponent();
        DeliveryText.Configure(this);

        // InitializeComponent has already run, but these checks throw before anything is rendered,
        // so CreateDocument and its helpers can dereference every field without null tests.
        _restaurant = restaurant ?? throw new ArgumentNullException(nameof(restaurant));
        _order = order ?? throw new ArgumentNullException(nameof(order));
        _payment = payment ?? throw new ArgumentNullException(nameof(payment));
        _businessReceipt = businessReceipt ?? throw new ArgumentNullException(nameof(businessReceipt));

        // A NaN height leaves PageHeight unset, so the preview document grows with its content
        // instead of being cut into pages.
        DocumentViewer.Document = CreateDocument(preview: true, pageWidth: PreviewReceiptWidth, pageHeight: double.NaN);
    }

    private FlowDocument CreateDocument(bool preview, double pageWidth, double pageHeight)
    {
        // An infinite ColumnWidth keeps the content in one column across the full page width. The
        // preview uses 42 units of padding and the printout uses 35.
        var document = new FlowDocument
        {
            PageWidth = pageWidth,
            PagePadding = new Thickness(preview ? 42 : 35),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Arial"),
            FontSize = 12
        };
        DeliveryText.Configure(document);

        // Only a positive, finite height is applied. The preview's NaN is skipped, while the
        // printer's PrintableAreaHeight sets real page breaks.
        if (!double.IsNaN(pageHeight) &&
            !double.IsInfinity(pageHeight) &&
            pageHeight > 0)
        {
            document.PageHeight = pageHeight;
        }

        AddCenteredText(document, _restaurant.Name, 22, FontWeights.Bold, 0, 0, 0, 4);

        if (!string.IsNullOrWhiteSpace(_restaurant.Address))
        {
            AddCenteredText(document, _restaurant.Address, 12, FontWeights.Normal, 0, 0, 0, 2);
        }

        if (!string.IsNullOrWhiteSpace(_restaurant.Phone))
        {
            AddCenteredText(document, "Tel.: " + _restaurant.Phone, 11, FontWeights.Normal, 0, 0, 0, 2);
        }

        // The tax number and VAT ID share one centred line, joined by " | ". If both are blank, a
        // spacer of 10 takes the place of that line's bottom margin.
        var taxLines = new List<string>();

        if (!string.IsNullOrWhiteSpace(_restaurant.TaxNumber))
        {
            taxLines.Add(T("Tax Number: ", "Steuernummer: ", "الرقم الضريبي: ") + _restaurant.TaxNumber);
        }

        if (!string.IsNullOrWhiteSpace(_restaurant.VatId))
        {
            taxLines.Add(T("VAT ID: ", "USt-IdNr.: ", "رقم ضريبة القيمة المضافة: ") + _restaurant.VatId);
        }


        if (taxLines.Count > 0)
        {
            AddCenteredText(document, string.Join("   |   ", taxLines), 11, FontWeights.Normal, 0, 0, 0, 14);
        }
        else
        {
            AddSpacer(document, 10);
        }

        AddCenteredText(document, T("BUSINESS RECEIPT", "BEWIRTUNGSBELEG", "فاتورة الضيافة"), 18, FontWeights.Bold, 0, 0, 0, 2);
        AddCenteredText(document, T("Restaurant / Hospitality Receipt", "Restaurant- / Bewirtungsbeleg", "فاتورة المطعم والضيافة"), 11, FontWeights.Normal, 0, 0, 0, 16);
        AddSeparator(document);

        AddInfoRow(document, T("Invoice Number", "Rechnungsnummer", "رقم الفاتورة"), InvoiceNumberText);
        // The service date is formatted with DeliveryText.Culture, while the payment date goes
        // through CompactDateTime with the invariant culture.
        AddInfoRow(document, T("Service Date", "Leistungsdatum", "تاريخ تقديم الخدمة"), _businessReceipt.ServiceDate.ToString("dd.MM.yyyy", DeliveryText.Culture));
        AddInfoRow(document, T("Payment Date", "Zahlungsdatum", "تاريخ الدفع"), CompactDateTime(_payment.PaidAt));
        AddInfoRow(document, T("Order", "Bestellung", "الطلب"), $"#{_order.OrderNumber}");

        // A table number takes precedence. Orders without one show their order type under "Area"
        // instead.
        if (_order.TableNumber.HasValue)
        {
            AddInfoRow(document, T("Table", "Tisch", "الطاولة"), _order.TableNumber.Value.ToString());
        }
        else
        {
            AddInfoRow(document, T("Area", "Bereich", "القسم"), GetOrderTypeText());
        }

        AddSeparator(document);

        // The star widths 3 : 1.5 : 2.5 : 2.5 add up to 9.5, so the item column gets about 32% of
        // the width and each money column about 26%.
        var table = new System.Windows.Documents.Table { CellSpacing = 0 };
        table.Columns.Add(new TableColumn { Width = new GridLength(3, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.5, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(2.5, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(2.5, GridUnitType.Star) });

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow();
        headerRow.Cells.Add(CreateCell(T("Item", "Artikel", "الصنف"), true, TextAlignment.Left));
        headerRow.Cells.Add(CreateCell(T("Qty", "Anz.", "الكمية"), true, TextAlignment.Right));
        headerRow.Cells.Add(CreateCell(T("Price", "Preis", "السعر"), true, TextAlignment.Right));
        headerRow.Cells.Add(CreateCell(T("Sum", "Summe", "المجموع"), true, TextAlignment.Right));
        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();

        foreach (var item in _order.Items)
        {
            var row = new TableRow();
            row.Cells.Add(CreateCell(GetProductDisplayName(item), false, TextAlignment.Left));
            row.Cells.Add(CreateCell(item.Quantity.ToString(), false, TextAlignment.Right));
            row.Cells.Add(CreateCell(FormatMoney(item.UnitPrice), false, TextAlignment.Right));
            row.Cells.Add(CreateCell(FormatMoney(item.TotalPrice), false, TextAlignment.Right));
            bodyGroup.Rows.Add(row);
        }

        table.RowGroups.Add(bodyGroup);
        document.Blocks.Add(table);

        AddSeparator(document);

        // Subtotal and discount rows appear only when both the percentage and the amount are
        // positive. The discount is passed as a negative amount, and the percentage prints with at
        // most two decimals, for example "Discount 10 %".
        if (_order.DiscountPercentage > 0 &&
            _order.DiscountAmount > 0)
        {
            AddMoneyRow(document, T("Subtotal", "Zwischensumme", "المجموع الفرعي"), _order.SubtotalAmount, false);
            AddMoneyRow(
                document,
                $"{T("Discount ", "Rabatt ", "الخصم ")}{_order.DiscountPercentage:0.##} %",
                -_order.DiscountAmount,
                false);
        }

        // The total is the payment amount, not an order field. Any tip is left out here and listed
        // on its own below.
        AddMoneyRow(document, T("Total", "Gesamt", "الإجمالي"), _payment.Amount, true);

        AddVatBreakdown(document);

        AddSeparator(document);

        // Any method other than Cash is printed as card payment.
        AddInfoRow(document, T("Payment Method", "Zahlungsart", "طريقة الدفع"), _payment.Method == PaymentMethod.Cash ? T("Cash", "Barzahlung", "نقداً") : T("Card", "Kartenzahlung", "بطاقة"));

        if (_payment.TipAmount > 0)
        {
            AddInfoRow(document, T("Tip (separate)", "Trinkgeld (separat)", "البخشيش (منفصل)"), FormatMoney(_payment.TipAmount));
        }

        AddSeparator(document);

        AddHospitalityForm(document);

        AddSpacer(document, 12);
        AddCenteredText(
            document,
            T("Thank you for your visit.", "Vielen Dank für Ihren Besuch.", "شكراً لزيارتكم."),
            11,
            FontWeights.Normal,
            0,
            8,
            0,
            0);

        // Runs after every block has been added, so the layout pass sees the whole document.
        ReceiptTextLayout.Apply(document);

        return document;
    }


    /// <summary>
    /// The payment's receipt number wins when present; otherwise the business receipt's invoice
    /// number is used. The same text appears in the info row, in the form and in the print job
    /// name.
    /// </summary>
    private string InvoiceNumberText =>
        (_payment.ReceiptNumber ?? _businessReceipt.InvoiceNumber).ToString();

    /// <summary>
    /// Appends the entertainment-expense form. Fields the system knows are printed filled in; the
    /// persons, occasion, place/date and signature fields are always left as blank ruled lines for
    /// handwriting.
    /// </summary>
    private void AddHospitalityForm(FlowDocument document)
    {
        var title = new Paragraph
        {
            Margin = new Thickness(0, 6, 0, 2),
            FontSize = 13.5,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center
        };
        title.Inlines.Add(new Run(T("Details of the business entertainment", "Angaben über Bewirtungsaufwendungen", "بيانات مصاريف الضيافة")));
        document.Blocks.Add(title);

        AddCenteredText(document, "(§ 4 Abs. 5 Satz 1 Nr. 2 EStG)", 10.5, FontWeights.Normal, 0, 0, 0, 12);

        // The restaurant name goes on the first line, with the trimmed address on a second line
        // only when one is set.
        var placeAddress = _restaurant.Name +
                           (string.IsNullOrWhiteSpace(_restaurant.Address) ? "" : "\n" + _restaurant.Address.Trim());

        // The day of the entertainment is taken from the payment time, not from ServiceDate.
        AddFilledField(document, T("Day of the entertainment", "Tag der Bewirtung", "يوم الضيافة"), CompactDateTime(_payment.PaidAt));
        AddFilledField(document, T("Place of the entertainment", "Ort der Bewirtung", "مكان الضيافة"), placeAddress);

        // Keeps only the non-blank values of name and address, one per line. If both are blank,
        // the result is empty and two blank lines are drawn instead.
        var host = string.Join("\n", new[] { _businessReceipt.CustomerName, _businessReceipt.CustomerAddress }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

        if (host.Length > 0)
        {
            AddFilledField(document, T("Host (name / company)", "Bewirtende Person / Firma", "المضيف (الاسم / الشركة)"), host);
        }
        else
        {
            AddWriteLines(document, T("Host (name / company)", "Bewirtende Person / Firma", "المضيف (الاسم / الشركة)"), 2);
        }

        AddWriteLines(document, T("Persons entertained (names)", "Bewirtete Personen (Namen)", "الأشخاص المُضافون (الأسماء)"), 5);
        AddWriteLines(document, T("Occasion of the entertainment", "Anlass der Bewirtung", "مناسبة الضيافة"), 3);

        var amountText = FormatMoney(_payment.Amount);

        // With a tip, the field shows amount, tip and their sum. For example, an amount of 40 and
        // a tip of 5 print 45 after the "=". Without a tip, only the amount is shown.
        if (_payment.TipAmount > 0)
        {
            amountText += "  +  " + T("tip ", "Trinkgeld ", "بخشيش ") + FormatMoney(_payment.TipAmount) +
                          "  =  " + FormatMoney(_payment.Amount + _payment.TipAmount);
        }

        AddFilledField(document, T("Amount of the entertainment costs", "Höhe der Bewirtungskosten", "قيمة مصاريف الضيافة"), amountText + "\n" + T("according to invoice no. ", "laut Rechnung Nr. ", "حسب الفاتورة رقم ") + InvoiceNumberText);

        AddSpacer(document, 6);
        AddWriteLines(document, T("Place, date", "Ort, Datum", "المكان والتاريخ"), 1);
        AddWriteLines(document, T("Signature", "Unterschrift", "التوقيع"), 1);
    }

    /// <summary>
    /// Converts UTC values to local time and leaves Local and Unspecified values unchanged. The
    /// format uses two spaces between date and time, and German adds " Uhr".
    /// </summary>
    private static string CompactDateTime(DateTime value)
    {
        var local = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
        return local.ToString("dd.MM.yyyy  HH:mm", CultureInfo.InvariantCulture) + T("", " Uhr", "");
    }

    /// <summary>
    /// Prints the label in small grey text. Each '\n'-separated part of the value then goes on its
    /// own bold line, and a bottom border underlines the whole field. An empty value still yields
    /// one empty bold line.
    /// </summary>
    private static void AddFilledField(FlowDocument document, string label, string value)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 2, 0, 8),
            Padding = new Thickness(0, 0, 0, 6),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 0, 0.8)
        };
        paragraph.Inlines.Add(new Run(label + ":") { FontSize = 10.5, Foreground = Brushes.DimGray });

        foreach (var part in value.Split('\n'))
        {
            paragraph.Inlines.Add(new LineBreak());
            paragraph.Inlines.Add(new Bold(new Run(part)));
        }

        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// Adds the label, then one empty paragraph per requested line. Each has 22 units of top
    /// padding and a bottom border, which leaves room for handwriting above the rule. A count of
    /// zero leaves only the label and the spacer.
    /// </summary>
    private static void AddWriteLines(FlowDocument document, string label, int lines)
    {
        var labelParagraph = new Paragraph
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        labelParagraph.Inlines.Add(new Run(label + ":") { FontSize = 10.5, Foreground = Brushes.DimGray });
        document.Blocks.Add(labelParagraph);

        for (var i = 0; i < lines; i++)
        {
            // A ruled line the handwritten answer goes on top of.
            document.Blocks.Add(new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 0),
                Padding = new Thickness(0, 22, 0, 0),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(0, 0, 0, 0.8)
            });
        }

        AddSpacer(document, 8);
    }

    /// <summary>
    /// The breakdown is computed from the order items and the discount percentage, not from the
    /// payment amount. The section is omitted when the calculator reports neither known tax nor
    /// legacy items.
    /// </summary>
    private void AddVatBreakdown(FlowDocument document)
    {
        var vatBreakdown = _taxBreakdownCalculator.Calculate(
            _order.Items,
            _order.DiscountPercentage);

        if (!vatBreakdown.HasKnownTax &&
            !vatBreakdown.HasLegacyItems)
        {
            return;
        }

        AddSpacer(document, 8);

        var title = new Paragraph
        {
            Margin = new Thickness(0, 3, 0, 5),
            FontWeight = FontWeights.Bold
        };

        title.Inlines.Add(new Run(T("VAT Breakdown", "Umsatzsteuerübersicht", "تفصيل ضريبة القيمة المضافة")));
        document.Blocks.Add(title);

        // One line per tax group shows rate, gross, net and tax, for example "19 % VAT   Gross …
        // Net …   VAT …".
        foreach (var group in vatBreakdown.TaxGroups)
        {
            var line = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 3)
            };

            line.Inlines.Add(new Run(
                $"{group.TaxRate:0.##} % {T("VAT", "USt.", "الضريبة")}   {T("Gross ", "Brutto ", "شامل الضريبة ")}{FormatMoney(group.GrossAmount)}   {T("Net ", "Netto ", "الصافي ")}{FormatMoney(group.NetAmount)}   {T("VAT ", "USt. ", "الضريبة ")}{FormatMoney(group.TaxAmount)}"));

            document.Blocks.Add(line);
        }

        // Items without VAT data are not itemised. A grey note follows the groups instead, and it
        // may be the only content under the title.
        if (vatBreakdown.HasLegacyItems)
        {
            var note = new Paragraph
            {
                Margin = new Thickness(0, 3, 0, 3),
                Foreground = Brushes.DimGray
            };

            note.Inlines.Add(new Run(
                T("VAT data is unavailable for legacy items.", "Für ältere Artikel liegen keine Umsatzsteuerdaten vor.", "لا تتوفر بيانات ضريبية للأصناف القديمة.")));

            document.Blocks.Add(note);
        }
    }

    /// <summary>
    /// Builds a table cell with 4/5 margins and a light bottom rule. Both header and item rows use
    /// it, and only the header passes bold.
    /// </summary>
    private static TableCell CreateCell(
        string text,
        bool bold,
        TextAlignment alignment)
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
    /// Prints a bold "label: " followed by the value in normal weight on one left-aligned line.
    /// </summary>
    private static void AddInfoRow(
        FlowDocument document,
        string label,
        string value)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 2, 0, 2)
        };

        paragraph.Inlines.Add(new Bold(new Run(label + ": ")));
        paragraph.Inlines.Add(new Run(value));
        document.Blocks.Add(paragraph);
    }

    /// <summary>
    /// Right-aligned amount row. The bold variant is used for the total and is also larger, at 15
    /// instead of 12.
    /// </summary>
    private void AddMoneyRow(
        FlowDocument document,
        string label,
        decimal amount,
        bool bold)
    {
        var paragraph = new Paragraph
        {
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 3, 0, 3),
            FontSize = bold ? 15 : 12,
            FontWeight = bold
                ? FontWeights.Bold
                : FontWeights.Normal
        };

        paragraph.Inlines.Add(
            new Run(label + ": " + FormatMoney(amount)));

        document.Blocks.Add(paragraph);
    }

    private static void AddCenteredText(
        FlowDocument document,
        string text,
        double fontSize,
        FontWeight weight,
        double left,
        double top,
        double right,
        double bottom)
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
    /// An empty paragraph whose top border draws a light rule, with 8 units of space above and
    /// below.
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
    /// An empty paragraph whose bottom margin alone provides the vertical gap.
    /// </summary>
    private static void AddSpacer(
        FlowDocument document,
        double height)
    {
        document.Blocks.Add(new Paragraph
        {
            Margin = new Thickness(0, 0, 0, height)
        });
    }

    /// <summary>
    /// Formats the number through CurrencyInfo.Text and appends the currency display after a space.
    /// The combined text then passes through DeliveryText.Render and CurrencyInfo.Ltr, in that
    /// order.
    /// </summary>
    private string FormatMoney(decimal amount)
    {
        var text = RestaurantPOS.Application.CurrencyInfo.Text(amount);
        return RestaurantPOS.Application.CurrencyInfo.Ltr(
            DeliveryText.Render($"{text} {GetCurrencyDisplay()}"));
    }

    /// <summary>
    /// The payment's currency code wins unless it is blank, in which case the restaurant's code is
    /// used. The code is trimmed and upper-cased, so " eur" prints as "€". Other codes print as
    /// they are, and a null on both sides gives an empty string.
    /// </summary>
    private string GetCurrencyDisplay()
    {
        var currency = string.IsNullOrWhiteSpace(_payment.CurrencyCode)
            ? _restaurant.CurrencyCode
            : _payment.CurrencyCode;

        currency = currency?.Trim().ToUpperInvariant() ?? string.Empty;

        return currency switch
        {
            "EUR" => "€",
            "SYP" => "SYP",
            "IQD" => "IQD",
            _ => currency
        };
    }

    /// <summary>
    /// Order types without a translation print their enum name.
    /// </summary>
    private string GetOrderTypeText()
    {
        return _order.Type switch
        {
            OrderType.Restaurant => T("Restaurant", "Restaurant", "المطعم"),
            OrderType.TakeAway => T("Takeaway", "Außer Haus", "سفري"),
            _ => _order.Type.ToString()
        };
    }

    /// <summary>
    /// Combines name, variant and add-on suffix, then prefixes the product number. For example,
    /// ProductName "Pizza", VariantLabel "Large" and ProductNumber "12" give "#12  Pizza • Large"
    /// plus any suffix, before ReceiptFormatting.ItemName gets the item and that text.
    /// </summary>
    private static string GetProductDisplayName(OrderItem item)
    {
        var menuName = string.IsNullOrWhiteSpace(item.VariantLabel)
            ? item.ProductName
            : item.ProductName + " • " + item.VariantLabel;
        menuName += item.AddOnSuffix();

        return ReceiptFormatting.ItemName(item, string.IsNullOrWhiteSpace(item.ProductNumber)
            ? menuName
            : $"#{item.ProductNumber}  {menuName}");
    }

    /// <summary>
    /// Page width used only for the on-screen preview. Printing takes the width from the print
    /// dialog instead.
    /// </summary>
    private const double PreviewReceiptWidth = 302.3622047244095;

    /// <summary>
    /// Does nothing if the dialog is cancelled. Otherwise it builds a new document sized to the
    /// printer's printable area rather than reusing the preview. Any exception during building or
    /// printing is shown with its message, and the window stays open.
    /// </summary>
    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var printDialog = new System.Windows.Controls.PrintDialog();

        if (printDialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var printDocument = CreateDocument(
                preview: false,
                pageWidth: printDialog.PrintableAreaWidth,
                pageHeight: printDialog.PrintableAreaHeight);

            printDialog.PrintDocument(
                ((System.Windows.Documents.IDocumentPaginatorSource)printDocument).DocumentPaginator,
                T("Business Receipt", "Bewirtungsbeleg", "فاتورة الضيافة") + " #" + InvoiceNumberText);
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("The receipt could not be printed.", "Der Beleg konnte nicht gedruckt werden.", "تعذرت طباعة الفاتورة.") + $"\n\n{ex.Message}", T("Print Error", "Druckfehler", "خطأ في الطباعة"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closes the window without printing.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
