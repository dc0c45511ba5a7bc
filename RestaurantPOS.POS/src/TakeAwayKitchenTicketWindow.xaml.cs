/*
 * Shows a kitchen ticket for one take-away order on screen and prints a matching version sized for
 * receipt rolls or A4. The constructor stores the order, the items to show and the paper size,
 * then LoadTicket fills the on-screen fields at once. PrintButton_Click builds a separate
 * FlowDocument through CreatePrintDocument, which stacks paragraphs with AddCentered and AddLine.
 * Both views use ReadyLine and BuildProductText, so the ready time and product labels read the
 * same on screen and on paper. The "created" time is the clock at the moment each view is built,
 * not a time stored on the order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views
{
    public partial class TakeAwayKitchenTicketWindow : Window
    {
        private readonly Order _order;
        private readonly IReadOnlyList<OrderItem> _items;
        private readonly ReceiptPaperSize _paperSize;

        /// <summary>
        /// Looks the key up in the application resources; when nothing is found, the key itself is
        /// shown, so a missing translation stays visible instead of blank.
        /// </summary>
        private static string L(string key)
            => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

        public TakeAwayKitchenTicketWindow(Order order, ReceiptPaperSize paperSize = ReceiptPaperSize.Thermal80mm,
            IReadOnlyList<OrderItem>? kitchenItems = null)
        {
            InitializeComponent();

            _order = order ?? throw new System.ArgumentNullException(nameof(order));
            // A caller can pass only some of the order's items; null means every item of the
            // order, taken as a list at construction time.
            _items = kitchenItems ?? order.Items.ToList();
            _paperSize = paperSize;
            LoadTicket();
        }

        private void LoadTicket()
        {
            // The cash-period number is preferred and the general order number is used only when
            // it is null; the print title and heading use the same rule.
            OrderNumberText.Text = "#" + (_order.CashPeriodOrderNumber ?? _order.OrderNumber);
            CreatedAtText.Text = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            // Each item becomes a row of quantity text, product label and the item's kitchen
            // detail text.
            ItemsList.ItemsSource = _items.Select(item => new KitchenItemRow(
                $"{item.Quantity} x",
                BuildProductText(item),
                item.KitchenDetail())).ToList();

            // This sums quantities, not rows: two lines with quantities 3 and 1 give 4.
            ItemCountText.Text = $"{L("KitchenTicket_TotalItems")}: {_items.Sum(x => x.Quantity)}";
            var readyLine = ReadyLine();
            // Digit rendering on the ready text is pinned to en-US European digits, so the time
            // shows Latin digits even inside the Arabic variant of the line.
            System.Windows.Media.NumberSubstitution.SetCultureSource(ReadyText, System.Windows.Media.NumberCultureSource.Override);
            System.Windows.Media.NumberSubstitution.SetCultureOverride(ReadyText,
                System.Globalization.CultureInfo.GetCultureInfo("en-US"));
            System.Windows.Media.NumberSubstitution.SetSubstitution(ReadyText,
                System.Windows.Media.NumberSubstitutionMethod.European);
            ReadyText.Text = readyLine ?? string.Empty;
            // With no ready line, the whole box is collapsed rather than left empty.
            ReadyBox.Visibility = readyLine is null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Returns null unless the order is take-away and has a ready time. Otherwise the text is
        /// passed to ReportUi.T in English, German and Arabic variants.
        /// </summary>
        private string? ReadyLine()
        {
            if (_order.Type != OrderType.TakeAway || _order.ReadyAt is null)
                return null;

            // The stored ready time is converted to local time before the hour and the day are
            // read from it.
            var readyLocal = _order.ReadyAt.Value.ToLocalTime();
            var time = readyLocal.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            if (!_order.IsPreOrder)
                return ReportUi.T($"Ready at {time}", $"Fertig um {time}", $"جاهز الساعة {time}");
            // For pre-orders, a ready day equal to today reads "today"; any other day is written
            // as day/month.
            var relative = readyLocal.Date == System.DateTime.Today
                ? ReportUi.T("today", "heute", "اليوم")
                : readyLocal.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture);
            return ReportUi.T($"PRE-ORDER: {relative} at {time}",
                              $"VORBESTELLUNG: {relative} um {time}",
                              $"طلب مسبق: {relative} الساعة {time}");
        }

        /// <summary>
        /// The name is trimmed and a null name becomes empty. A non-blank product number is trimmed
        /// and put in front with "#" and two spaces, so " 12 " and "Soup" give "#12  Soup".
        /// </summary>
        private static string BuildProductText(OrderItem item)
        {
            var name = item.ProductName?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(item.ProductNumber)
                ? name
                : $"#{item.ProductNumber!.Trim()}  {name}";
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new PrintDialog();
            // Closing or cancelling the print dialog leaves without building a document.
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                // The document is sized from the printable area the chosen printer reports.
                var document = CreatePrintDocument(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
                dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator,
                    $"Kitchen Ticket - Take Away #{_order.CashPeriodOrderNumber ?? _order.OrderNumber}");
            }
            catch (System.Exception ex)
            {
                // Any failure while building or printing is shown with the exception message under
                // a translated text, so the window stays open.
                MessageBox.Show(
                    L("KitchenTicket_PrintError") + "\n\n" + ex.Message,
                    L("Common_PrintError"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private FlowDocument CreatePrintDocument(double printableWidth, double printableHeight)
        {
            // 58 mm and 80 mm rolls are converted to DIPs, and any other size falls back to 80 mm.
            // A4 uses the printer's full printable width.
            var widthDip = _paperSize switch
            {
                ReceiptPaperSize.Thermal58mm => MillimetersToDip(58),
                ReceiptPaperSize.A4 => printableWidth,
                _ => MillimetersToDip(80)
            };

            // A4 gets larger type and wider margins than the thermal rolls.
            var fontSize = _paperSize == ReceiptPaperSize.A4 ? 13d : 11d;
            var padding = _paperSize == ReceiptPaperSize.A4 ? 35d : 10d;
            // The roll width is capped at the printable width. An 80 mm roll is about 302.4 DIP,
            // so a narrower printable area wins.
            var pageWidth = System.Math.Min(widthDip, printableWidth);

            // ColumnWidth is set to the whole content width, never less than 100, so the text runs
            // in one column. For 58 mm this is about 219.2 − 20 = 199.2.
            var document = new FlowDocument
            {
                PageWidth = pageWidth,
                PageHeight = printableHeight,
                PagePadding = new Thickness(padding),
                ColumnGap = 0,
                ColumnWidth = System.Math.Max(100, pageWidth - (padding * 2)),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = fontSize
            };

            // The heading sizes are offsets from the base font, so they scale with the paper size.
            AddCentered(document, L("KitchenTicket_Header"), fontSize + 5, true);
            AddCentered(document, L("TakeAway_KitchenType"), fontSize + 3, true);
            AddCentered(document, $"ORDER #{_order.CashPeriodOrderNumber ?? _order.OrderNumber}", fontSize + 5, true);
            AddLine(document, "Created: " + System.DateTime.Now.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
            var ready = ReadyLine();
            if (ready is not null)
                AddCentered(document, ready, fontSize + 4, true);
            AddLine(document, new string('-', 30));

            foreach (var item in _items)
            {
                AddLine(document, $"{item.Quantity} x  {BuildProductText(item)}", true);
                // Kitchen detail text is split on newlines with empty lines dropped, and each part
                // is indented five spaces under its item.
                foreach (var line in item.KitchenDetail().Split(
                    new[] { '\n' },
                    System.StringSplitOptions.RemoveEmptyEntries))
                {
                    AddLine(document, "     " + line);
                }
            }

            AddLine(document, new string('-', 30));
            AddLine(document, $"{L("KitchenTicket_TotalItems")}: {_items.Sum(x => x.Quantity)}", true);

            return document;
        }

        private static void AddCentered(FlowDocument document, string text, double fontSize, bool bold)
        {
            document.Blocks.Add(new Paragraph(new Run(text))
            {
                TextAlignment = TextAlignment.Center,
                FontSize = fontSize,
                FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, 5)
            });
        }

        private static void AddLine(FlowDocument document, string text, bool bold = false)
        {
            document.Blocks.Add(new Paragraph(new Run(text))
            {
                Margin = new Thickness(0, 2, 0, 2),
                FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal
            });
        }

        /// <summary>
        /// There are 96 DIP per inch and 25.4 mm per inch, so 80 mm gives 80 × 96 / 25.4 ≈ 302.4.
        /// </summary>
        private static double MillimetersToDip(double mm)
            => mm * 96d / 25.4d;

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private sealed record KitchenItemRow(
            string QuantityText,
            string ProductText,
            string VariantText);
    }
}
