/*
 * Shows a pre-bill for one order in a window and can print it as a receipt. The constructor stores
 * the restaurant and order, reads the paper size once, and fills BillContent with stacked
 * TextBlocks for the on-screen preview. The Print button builds a separate FlowDocument with
 * largely the same sections, sized by a PrintLayout chosen from the paper size and the printer's
 * printable area. Both paths share the money, product-name, VAT-class and resource-lookup helpers,
 * and each asks the tax breakdown calculator again. Each path stamps DateTime.Now when it runs, so
 * a print made later shows a different time from the preview.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views
{
    public partial class PreBillWindow : Window
    {
        private readonly Restaurant _restaurant;
        private readonly Order _order;
        /// <summary>
        /// Read once in the constructor, so changing the restaurant's paper size later does not
        /// affect prints from an already open window.
        /// </summary>
        private readonly ReceiptPaperSize _paperSize;
        /// <summary>
        /// One calculator per window, used by both the preview and the printed document; each use
        /// recalculates from the order items.
        /// </summary>
        private readonly ReceiptTaxBreakdownCalculator _taxBreakdownCalculator = new(new TaxCalculator());

        public PreBillWindow(Restaurant restaurant, Order order)
        {
            // LoadPreview writes into BillContent, which only exists once InitializeComponent has
            // loaded the window's markup, so this call must come first.
            InitializeComponent();

            _restaurant = restaurant;
            _order = order;
            _paperSize = restaurant.ReceiptPaperSize;

            LoadPreview();
        }

        private void LoadPreview()
        {
            // Clearing first lets the preview be rebuilt without stacking a second copy of every
            // row.
            BillContent.Children.Clear();

            BillContent.Children.Add(new TextBlock
            {
                Text = _restaurant.Name,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // Address and phone rows are skipped when they are null, empty or whitespace, so no
            // blank lines appear for missing contact data.
            if (!string.IsNullOrWhiteSpace(_restaurant.Address))
            {
                BillContent.Children.Add(new TextBlock
                {
                    Text = _restaurant.Address,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 3)
                });
            }

            if (!string.IsNullOrWhiteSpace(_restaurant.Phone))
            {
                BillContent.Children.Add(new TextBlock
                {
                    Text = _restaurant.Phone,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }

            BillContent.Children.Add(new TextBlock
            {
                Text = L("PreBill_Title"),
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            });

            BillContent.Children.Add(new TextBlock
            {
                Text = $"{L("Common_Order")} #{_order.OrderNumber}",
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // The table row appears only for orders that carry a table number.
            if (_order.TableNumber.HasValue)
            {
                BillContent.Children.Add(new TextBlock
                {
                    Text = $"{L("Common_Table")} {_order.TableNumber.Value}",
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }

            // The time shown is when the preview is built, not when the order was placed,
            // formatted as day.month.year with a 24-hour clock.
            BillContent.Children.Add(new TextBlock
            {
                Text = DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                Margin = new Thickness(0, 0, 0, 10)
            });

            BillContent.Children.Add(new Separator
            {
                Margin = new Thickness(0, 0, 0, 10)
            });

            // Each item takes two rows: its display name in bold, then quantity, unit price and
            // line total exactly as stored on the item; nothing is recomputed here.
            foreach (var item in _order.Items)
            {
                BillContent.Children.Add(new TextBlock
                {
                    Text = GetProductDisplayName(item),
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap
                });

                BillContent.Children.Add(new TextBlock
                {
                    Text = $"{item.Quantity} x {FormatMoney(item.UnitPrice)}    {FormatMoney(item.TotalPrice)}",
                    Margin = new Thickness(0, 0, 0, 7)
                });
            }

            BillContent.Children.Add(new Separator
            {
                Margin = new Thickness(0, 6, 0, 10)
            });

            // Discount rows need both a positive percentage and a positive amount; if either is
            // zero the rows are omitted and only TotalAmount is shown.
            if (_order.DiscountPercentage > 0 && _order.DiscountAmount > 0)
            {
                BillContent.Children.Add(new TextBlock
                {
                    Text = L("Discount_Subtotal") + ": " + FormatMoney(_order.SubtotalAmount),
                    FontSize = 14,
                    TextAlignment = TextAlignment.Right,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    Margin = new Thickness(0, 0, 0, 4)
                });

                // The 0.## format drops trailing zeros, so a percentage of 10 prints as "10" and
                // 12.5 as "12.5" using the current culture's decimal separator.
                BillContent.Children.Add(new TextBlock
                {
                    Text = $"{L("Discount_Title")} {_order.DiscountPercentage:0.##} %: " +
                           $"-{FormatMoney(_order.DiscountAmount)}",
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Right,
                    Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9)),
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }

            BillContent.Children.Add(new TextBlock
            {
                Text = L("PreBill_Total") + ": " + FormatMoney(_order.TotalAmount),
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Right
            });

            AddVatBreakdownToPreview();
        }

        private void AddVatBreakdownToPreview()
        {
            // The breakdown is derived from the items and the discount percentage, not from the
            // order's stored discount amount or total.
            var breakdown = _taxBreakdownCalculator.Calculate(
                _order.Items,
                _order.DiscountPercentage);

            // With neither taxed groups nor legacy items, the whole VAT section, including its
            // separator and heading, is left out.
            if (!breakdown.HasKnownTax && !breakdown.HasLegacyItems)
            {
                return;
            }

            BillContent.Children.Add(new Separator
            {
                Margin = new Thickness(0, 14, 0, 10)
            });

            BillContent.Children.Add(new TextBlock
            {
                Text = L("Receipt_VatBreakdown"),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 7)
            });

            foreach (var group in breakdown.TaxGroups)
            {
                // One line per tax group: rate, its letter class, gross amount and tax amount.
                BillContent.Children.Add(new TextBlock
                {
                    Text = $"{group.TaxRate:0.##}% {L("Receipt_Vat")} " +
                           $"({GetVatClass(group.TaxRate)})    " +
                           $"{FormatMoney(group.GrossAmount)}    " +
                           $"{FormatMoney(group.TaxAmount)}",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }

            // The legacy note is added after any known groups, so an order mixing both kinds shows
            // the groups and the note.
            if (breakdown.HasLegacyItems)
            {
                BillContent.Children.Add(new TextBlock
                {
                    Text = L("Receipt_LegacyVatUnavailable"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                });
            }
        }

        /// <summary>
        /// Builds and sends a printed pre-bill after the user confirms the print dialog; the
        /// preview is not reused.
        /// </summary>
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrintDialog();

            // ShowDialog returns a nullable bool; both false and null (cancelled or closed) end
            // the click without printing.
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The printable area is passed on so the A4 layout can fill the printer's width
                // and every layout uses the printer's height.
                var document = CreatePrintDocument(
                    dialog.PrintableAreaWidth,
                    dialog.PrintableAreaHeight);

                dialog.PrintDocument(
                    ((IDocumentPaginatorSource)document).DocumentPaginator,
                    $"{L("PreBill_Title")} #{_order.OrderNumber}");
            }
            catch (Exception exception)
            {
                // Any failure while building or printing is shown in an error box titled with the
                // pre-bill heading, and the window stays open.
                System.Windows.MessageBox.Show(
                    exception.Message,
                    L("PreBill_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private FlowDocument CreatePrintDocument(
            double printerPrintableWidth,
            double printerPrintableHeight)
        {
            // The layout supplies page size, padding, font sizes and separator length for
            // everything added below.
            var layout = GetPaperLayout(printerPrintableWidth, printerPrintableHeight);

            // An infinite column width keeps the FlowDocument from splitting the page into several
            // columns, so the receipt flows as one column.
            var document = new FlowDocument
            {
                PageWidth = layout.PageWidth,
                PageHeight = layout.PageHeight,
                PagePadding = new Thickness(layout.Padding),
                ColumnWidth = double.PositiveInfinity,
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
                FontSize = layout.FontSize
            };

            AddCenteredParagraph(
                document,
                _restaurant.Name,
                layout.TitleFontSize,
                true,
                4);

            if (!string.IsNullOrWhiteSpace(_restaurant.Address))
            {
                AddCenteredParagraph(
                    document,
                    _restaurant.Address,
                    layout.FontSize,
                    false,
                    2);
            }

            if (!string.IsNullOrWhiteSpace(_restaurant.Phone))
            {
                AddCenteredParagraph(
                    document,
                    _restaurant.Phone,
                    layout.FontSize,
                    false,
                    7);
            }

            AddCenteredParagraph(
                document,
                L("PreBill_Title"),
                layout.SubtitleFontSize,
                true,
                10);

            AddParagraph(
                document,
                $"{L("Common_Order")} #{_order.OrderNumber}",
                true,
                3);

            // Unlike the preview, the printed table line puts a colon after the label.
            if (_order.TableNumber.HasValue)
            {
                AddParagraph(
                    document,
                    $"{L("Common_Table")}: {_order.TableNumber.Value}",
                    false,
                    3);
            }

            AddParagraph(
                document,
                DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                false,
                8);

            AddSeparator(document, layout.SeparatorLength);

            foreach (var item in _order.Items)
            {
                AddParagraph(
                    document,
                    GetProductDisplayName(item),
                    true,
                    1);

                AddParagraph(
                    document,
                    $"{item.Quantity} x {FormatMoney(item.UnitPrice)}    {FormatMoney(item.TotalPrice)}",
                    false,
                    5);
            }

            AddSeparator(document, layout.SeparatorLength);

            if (_order.DiscountPercentage > 0 && _order.DiscountAmount > 0)
            {
                AddParagraph(
                    document,
                    L("Discount_Subtotal") + ": " + FormatMoney(_order.SubtotalAmount),
                    false,
                    2);

                AddParagraph(
                    document,
                    $"{L("Discount_Title")} {_order.DiscountPercentage:0.##} %: " +
                    $"-{FormatMoney(_order.DiscountAmount)}",
                    true,
                    4);
            }

            // The total is built directly rather than through the helpers because it needs its own
            // font size and a top margin as well as a bottom one.
            var totalParagraph = new System.Windows.Documents.Paragraph
            {
                FontWeight = FontWeights.Bold,
                FontSize = layout.TotalFontSize,
                Margin = new Thickness(0, 7, 0, 7)
            };

            totalParagraph.Inlines.Add(new Run(
                L("PreBill_Total") + ": " + FormatMoney(_order.TotalAmount)));

            document.Blocks.Add(totalParagraph);

            // The VAT section sits between the total and the closing separator; it adds nothing
            // when there is no tax data.
            AddVatBreakdownToPrintDocument(document, layout.SeparatorLength);

            AddSeparator(document, layout.SeparatorLength);

            // The pre-bill heading is repeated as a footer at body font size.
            AddCenteredParagraph(
                document,
                L("PreBill_Title"),
                layout.FontSize,
                true,
                3);

            return document;
        }

        /// <summary>
        /// Print counterpart of the preview's VAT section, using the same skip rule and row text,
        /// drawn as paragraphs and dashed separators.
        /// </summary>
        private void AddVatBreakdownToPrintDocument(
            FlowDocument document,
            int separatorLength)
        {
            var breakdown = _taxBreakdownCalculator.Calculate(
                _order.Items,
                _order.DiscountPercentage);

            if (!breakdown.HasKnownTax && !breakdown.HasLegacyItems)
            {
                return;
            }

            AddSeparator(document, separatorLength);

            AddParagraph(
                document,
                L("Receipt_VatBreakdown"),
                true,
                5);

            foreach (var group in breakdown.TaxGroups)
            {
                AddParagraph(
                    document,
                    $"{group.TaxRate:0.##}% {L("Receipt_Vat")} " +
                    $"({GetVatClass(group.TaxRate)})    " +
                    $"{FormatMoney(group.GrossAmount)}    " +
                    $"{FormatMoney(group.TaxAmount)}",
                    false,
                    3);
            }

            if (breakdown.HasLegacyItems)
            {
                AddParagraph(
                    document,
                    L("Receipt_LegacyVatUnavailable"),
                    false,
                    3);
            }
        }

        /// <summary>
        /// Appends one centred paragraph with a single run; only the bottom margin is set, so
        /// spacing comes from each caller's value.
        /// </summary>
        private static void AddCenteredParagraph(
            FlowDocument document,
            string text,
            double fontSize,
            bool bold,
            double bottomMargin)
        {
            var paragraph = new System.Windows.Documents.Paragraph
            {
                TextAlignment = TextAlignment.Center,
                FontSize = fontSize,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, bottomMargin)
            };

            paragraph.Inlines.Add(new Run(text));
            document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// Like AddCenteredParagraph but left in the document's default alignment and at the
        /// document font size.
        /// </summary>
        private static void AddParagraph(
            FlowDocument document,
            string text,
            bool bold,
            double bottomMargin)
        {
            var paragraph = new System.Windows.Documents.Paragraph
            {
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, bottomMargin)
            };

            paragraph.Inlines.Add(new Run(text));
            document.Blocks.Add(paragraph);
        }

        /// <summary>
        /// A separator is a centred line of dashes whose count comes from the layout, for example
        /// 34 dashes on the default 80 mm layout.
        /// </summary>
        private static void AddSeparator(FlowDocument document, int separatorLength)
        {
            var paragraph = new System.Windows.Documents.Paragraph
            {
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 3, 0, 5)
            };

            paragraph.Inlines.Add(new Run(new string('-', separatorLength)));
            document.Blocks.Add(paragraph);
        }

        private string FormatMoney(decimal amount)
        {
            // The amount is formatted by CurrencyInfo.Text, the currency shown after a space, and
            // the combined string passed through CurrencyInfo.Ltr.
            var amountText = CurrencyInfo.Text(amount);

            return CurrencyInfo.Ltr(amountText + " " + GetCurrencyDisplay());
        }

        private string GetCurrencyDisplay()
        {
            // An empty or whitespace code falls back to EUR; others are trimmed and upper-cased,
            // so " eur " becomes "EUR" and then shows as "€".
            var code = string.IsNullOrWhiteSpace(_restaurant.CurrencyCode)
                ? "EUR"
                : _restaurant.CurrencyCode.Trim().ToUpperInvariant();

            // Only EUR is turned into a symbol; the SYP and IQD arms return the same text the
            // default arm would, and any other code is shown as is.
            return code switch
            {
                "EUR" => "€",
                "SYP" => "SYP",
                "IQD" => "IQD",
                _ => code
            };
        }

        private PrintLayout GetPaperLayout(
            double printerPrintableWidth,
            double printerPrintableHeight)
        {
            // Thermal widths are fixed from millimetres while A4 takes the printer's printable
            // width; any paper size not listed falls back to the 80 mm layout.
            return _paperSize switch
            {
                ReceiptPaperSize.Thermal58mm => new PrintLayout(
                    PageWidth: MillimetersToDip(58),
                    PageHeight: printerPrintableHeight,
                    Padding: 8,
                    FontSize: 9,
                    TitleFontSize: 14,
                    SubtitleFontSize: 10,
                    TotalFontSize: 13,
                    SeparatorLength: 28),

                ReceiptPaperSize.A4 => new PrintLayout(
                    PageWidth: printerPrintableWidth,
                    PageHeight: printerPrintableHeight,
                    Padding: 35,
                    FontSize: 12,
                    TitleFontSize: 20,
                    SubtitleFontSize: 13,
                    TotalFontSize: 16,
                    SeparatorLength: 40),

                _ => new PrintLayout(
                    PageWidth: MillimetersToDip(80),
                    PageHeight: printerPrintableHeight,
                    Padding: 10,
                    FontSize: 10,
                    TitleFontSize: 16,
                    SubtitleFontSize: 11,
                    TotalFontSize: 14,
                    SeparatorLength: 34)
            };
        }

        private static double MillimetersToDip(double millimeters)
        {
            // WPF units are 1/96 inch and an inch is 25.4 mm, so 80 mm gives 80 / 25.4 * 96 ≈
            // 302.4 and 58 mm ≈ 219.2.
            return millimeters / 25.4 * 96;
        }

        private static string GetVatClass(decimal taxRate)
        {
            // Decimal comparison ignores trailing zeros, so 19.00 also maps to "A" and 7.0 to "B";
            // every other rate, such as 0 or 10.5, gets "-".
            if (taxRate == 19)
            {
                return "A";
            }

            if (taxRate == 7)
            {
                return "B";
            }

            return "-";
        }

        private static string GetProductDisplayName(OrderItem item)
        {
            // A variant label is joined with a bullet, and a product number adds a "#" prefix, so
            // name "Pizza", variant "Large", number "12" gives "#12  Pizza • Large".
            var productName = string.IsNullOrWhiteSpace(item.VariantLabel)
                ? item.ProductName
                : item.ProductName + " • " + item.VariantLabel;

            if (!string.IsNullOrWhiteSpace(item.ProductNumber))
            {
                return "#" + item.ProductNumber + "  " + productName;
            }

            return productName;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private static string L(string key)
        {
            // Looks the key up in application resources and falls back to the key itself, so a
            // missing entry shows the raw key instead of failing.
            return System.Windows.Application.Current.TryFindResource(key)?.ToString()
                   ?? key;
        }

        /// <summary>
        /// Per-paper-size print settings; sizes are in WPF device-independent units and
        /// SeparatorLength is a count of dash characters.
        /// </summary>
        private sealed record PrintLayout(
            double PageWidth,
            double PageHeight,
            double Padding,
            double FontSize,
            double TitleFontSize,
            double SubtitleFontSize,
            double TotalFontSize,
            int SeparatorLength);
    }
}
