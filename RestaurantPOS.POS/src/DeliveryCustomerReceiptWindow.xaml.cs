/*
 * Shows a delivery order's customer receipt in a WPF window and can print a paper copy of it. The
 * constructor stores the restaurant, order, delivery order, optional payment and two services,
 * then fills the on-screen controls through LoadReceipt. PrintButton_Click builds a FlowDocument
 * with CreatePrintDocument and the small Add/Separator helpers, prints it, and then, only when a
 * payment exists and no confirmation is recorded, emails the customer and marks the confirmation
 * as sent. The screen and the print copy share Currency and Money for every amount and each
 * recompute the subtotal and tax groups from the order items.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RestaurantPOS.POS.Views;

public partial class DeliveryCustomerReceiptWindow : Window
{
    private readonly Restaurant _restaurant;
    private readonly Order _order;
    private readonly DeliveryOrder _deliveryOrder;
    private readonly Payment? _payment;
    private readonly IDeliveryNotificationService _deliveryNotificationService;
    private readonly IDeliveryOrderService _deliveryOrderService;
    /// <summary>
    /// One calculator per window, used by both LoadReceipt and CreatePrintDocument with the same
    /// items and discount percentage, so the screen and the paper show the same tax groups.
    /// </summary>
    private readonly ReceiptTaxBreakdownCalculator _taxCalculator = new(new TaxCalculator());

    public DeliveryCustomerReceiptWindow(
        Restaurant restaurant,
        Order order,
        DeliveryOrder deliveryOrder,
        Payment? payment,
        IDeliveryNotificationService deliveryNotificationService,
        IDeliveryOrderService deliveryOrderService)
    {
        InitializeComponent();
        DeliveryText.Configure(this);
        _restaurant = restaurant;
        _order = order;
        _deliveryOrder = deliveryOrder;
        _payment = payment;
        _deliveryNotificationService = deliveryNotificationService;
        _deliveryOrderService = deliveryOrderService;
        TaxNumberText.Text = ReceiptFormatting.TaxNumber(_restaurant);
        // The tax number text is set first because TestReceiptFooter.Attach receives that same
        // control together with the order id.
        TestReceiptFooter.Attach(this, TaxNumberText, _order.Id);
        // Runs last because it reads every field assigned above.
        LoadReceipt();
    }

    /// <summary>
    /// A non-blank payment currency code wins; with no payment, or a blank code, the restaurant's
    /// code is used. The null-forgiving access is reached only when the payment has a non-blank
    /// code.
    /// </summary>
    private string Currency => !string.IsNullOrWhiteSpace(_payment?.CurrencyCode) ? _payment!.CurrencyCode : _restaurant.CurrencyCode;
    /// <summary>
    /// Puts the currency code after the formatted amount, then passes the whole text through
    /// CurrencyInfo.Ltr.
    /// </summary>
    private string Money(decimal amount) => CurrencyInfo.Ltr(DeliveryText.Render($"{CurrencyInfo.Text(amount)} {Currency}"));

    private void LoadReceipt()
    {
        // Falls back to a localized text when the restaurant name is blank.
        RestaurantNameText.Text = string.IsNullOrWhiteSpace(_restaurant.Name) ? DeliveryText.Get("Delivery_1212EA9E2094") : _restaurant.Name;
        OrderNumberText.Text = DeliveryText.Format("Delivery_4CB0519337EF", _order.OrderNumber);
        // Prefers the payment time and uses the order creation time when there is no payment.
        PaidAtText.Text = ReceiptFormatting.DateTimeText(_payment?.PaidAt ?? _order.CreatedAt);

        ItemsList.ItemsSource = _order.Items.Select(item =>
        {
            // Gives "#" plus the number and a trailing space, or nothing, so product 12 "Pizza"
            // with variant "large" becomes "#12 Pizza (large)" before ReceiptFormatting.ItemName
            // is applied.
            var pn = string.IsNullOrWhiteSpace(item.ProductNumber) ? string.Empty : DeliveryText.Render($"#{item.ProductNumber} ");
            var variant = string.IsNullOrWhiteSpace(item.VariantLabel) ? string.Empty : DeliveryText.Render($" ({item.VariantLabel})");
            return new ItemRow { Name = ReceiptFormatting.ItemName(item, DeliveryText.Render($"{pn}{item.ProductName}{variant}")), Detail = CurrencyInfo.Ltr(DeliveryText.Render($"{item.Quantity} x {Money(item.UnitPrice)}")), Total = Money(item.TotalPrice) };
        }).ToList();

        // Summed from item totals, so this is the amount before the discount and the delivery fee.
        var subtotal = _order.Items.Sum(x => x.TotalPrice);
        SubtotalText.Text = DeliveryText.Format("Delivery_2A0922A27FD5", Money(subtotal));
        // Only a positive discount makes the line visible; otherwise it keeps its default
        // visibility from the XAML.
        if (_order.DiscountAmount > 0)
        {
            DiscountText.Visibility = Visibility.Visible;
            DiscountText.Text = DeliveryText.Format("Delivery_4B79259EC468", _order.DiscountPercentage) + DeliveryText.Render($"-{Money(_order.DiscountAmount)}");
        }
        DeliveryFeeText.Text = DeliveryText.Format("Delivery_656DEF0C4289", Money(_deliveryOrder.DeliveryFee));
        // Because ?? binds looser than +, the fallback is TotalAmount + DeliveryFee: with no
        // payment, a total of 20 and a fee of 3 show 23, while a payment amount of 25 is shown as
        // is, with no fee added.
        TotalText.Text = DeliveryText.Format("Delivery_EF7086EF2864", Money(_payment?.Amount ?? _order.TotalAmount + _deliveryOrder.DeliveryFee));

        // The breakdown covers only the items and the discount; the delivery fee is not part of
        // any tax group.
        var taxBreakdown = _taxCalculator.Calculate(_order.Items, _order.DiscountPercentage);
        VatList.ItemsSource = taxBreakdown.TaxGroups
            .Select(group => DeliveryText.Format("Delivery_9EB29F339C43", group.TaxRate) + DeliveryText.Format("Delivery_1944D14DF7F9", Money(group.GrossAmount)) + DeliveryText.Format("Delivery_048F5DA2DDE0", Money(group.TaxAmount)))
            .ToList();
        LegacyVatText.Visibility = taxBreakdown.HasLegacyItems ? Visibility.Visible : Visibility.Collapsed;
        DeliveryFeeVatNote.Visibility = _deliveryOrder.DeliveryFee > 0 ? Visibility.Visible : Visibility.Collapsed;

        PaymentMethodText.Text = DeliveryText.Payment(_deliveryOrder.PaymentProvider);
        // Cash received and change are always hidden in this window.
        CashReceivedText.Visibility = Visibility.Collapsed;
        ChangeText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Being async void, this handler catches everything in the outer catch. The button stays
    /// disabled while printing and emailing so a second click cannot start a parallel run, and
    /// finally turns it back on.
    /// </summary>
    private async void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        var printButton = sender as System.Windows.Controls.Button;
        if (printButton is not null)
            printButton.IsEnabled = false;

        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();
            // A cancelled dialog ends the handler here, with nothing printed or sent.
            if (dialog.ShowDialog() != true)
                return;

            // The printer's printable width is passed in so the page can be narrowed to fit it.
            var document = CreatePrintDocument(dialog.PrintableAreaWidth);
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator, DeliveryText.Format("Delivery_F8F003F3AEB8", _order.OrderNumber));
            // Without a payment the receipt is only printed; no confirmation is sent.
            if (_payment is null)
                return;

            // A recorded confirmation time skips the email, so reprints do not resend it.
            if (_deliveryOrder.ConfirmationSentAtUtc is not null)
                return;

            // With no customer address, an information box explains this and nothing is sent.
            if (string.IsNullOrWhiteSpace(_deliveryOrder.CustomerEmail))
            {
                System.Windows.MessageBox.Show(
                    DeliveryText.Get("Delivery_DB5F5AB559EF") + DeliveryText.Get("Delivery_977BE35634F7"),
                    DeliveryText.Get("Delivery_18580FE05998"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            ReservationNotificationResult emailResult;
            // A separate try makes send failures show a warning instead of the outer error
            // message.
            try
            {
                emailResult = await _deliveryNotificationService.SendConfirmationAsync(
                    _deliveryOrder,
                    _order,
                    _payment,
                    _restaurant);
            }
            catch (Exception emailException)
            {
                System.Windows.MessageBox.Show(
                    DeliveryText.Get("Delivery_255EAC01F6B5") + DeliveryText.Format("Delivery_15D6EA0A9BE7", emailException.Message),
                    DeliveryText.Get("Delivery_18580FE05998"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The service can also report failure without throwing; its error text is appended
            // only when it is not blank.
            if (!emailResult.Succeeded)
            {
                System.Windows.MessageBox.Show(
                    DeliveryText.Get("Delivery_255EAC01F6B5") +
                    DeliveryText.Get("Delivery_B2B09BD296F7") +
                    (string.IsNullOrWhiteSpace(emailResult.ErrorMessage)
                        ? string.Empty
                        : DeliveryText.Render($"\n\n{emailResult.ErrorMessage}")),
                    DeliveryText.Get("Delivery_18580FE05998"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The local timestamp is set only after the service call returns, so a later print
                // in this window skips the email. If the call throws, the local value stays unset.
                await _deliveryOrderService.MarkConfirmationSentAsync(_restaurant.Id, _deliveryOrder.Id);
                _deliveryOrder.ConfirmationSentAtUtc = DateTime.UtcNow;
            }
            catch (Exception markException)
            {
                System.Windows.MessageBox.Show(
                    DeliveryText.Get("Delivery_E13F4ABD757C") +
                    DeliveryText.Get("Delivery_2CACAD0DE65C") +
                    DeliveryText.Render($"\n\n{markException.Message}"),
                    DeliveryText.Get("Delivery_18580FE05998"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            System.Windows.MessageBox.Show(
                DeliveryText.Get("Delivery_BF433595AF41") +
                DeliveryText.Get("Delivery_17BC0AE1C45F"),
                DeliveryText.Get("Delivery_18580FE05998"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(DeliveryText.Format("Delivery_B770C48E80A2", exception.Message), DeliveryText.Get("Delivery_18580FE05998"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (printButton is not null)
                printButton.IsEnabled = true;
        }
    }

    private FlowDocument CreatePrintDocument(double printableWidth)
    {
        // Widths are in WPF's device-independent units of 1/96 inch; any size other than the two
        // named ones uses 302.
        var paperWidth = _restaurant.ReceiptPaperSize switch
        {
            ReceiptPaperSize.Thermal58mm => 219d,
            ReceiptPaperSize.A4 => 793d,
            _ => 302d
        };
        // The body size is 12 for A4 and 10 otherwise, and headings add 1, 2 or 4 to it.
        var bodySize = _restaurant.ReceiptPaperSize == ReceiptPaperSize.A4 ? 12d : 10d;
        // A positive printable width caps the page, so paper 302 with a printable width of 280
        // gives 280. An infinite column width keeps the text in one column.
        var document = new FlowDocument
        {
            PageWidth = printableWidth > 0 ? Math.Min(paperWidth, printableWidth) : paperWidth,
            PagePadding = new Thickness(_restaurant.ReceiptPaperSize == ReceiptPaperSize.A4 ? 45 : 8),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Arial"),
            FontSize = bodySize
        };
        DeliveryText.Configure(document);
        AddCenter(document, RestaurantNameText.Text, bodySize + 4, true);
        AddCenter(document, DeliveryText.Get("Delivery_433EC650970E"), bodySize + 1, true);
        AddLine(document, DeliveryText.Format("Delivery_B8FA710CDCF2", _order.OrderNumber));
        AddLine(document, ReceiptFormatting.DateTimeText(_payment?.PaidAt ?? _order.CreatedAt));
        Separator(document);

        foreach (var item in _order.Items)
        {
            var pn = string.IsNullOrWhiteSpace(item.ProductNumber) ? string.Empty : DeliveryText.Render($"#{item.ProductNumber} ");
            var variant = string.IsNullOrWhiteSpace(item.VariantLabel) ? string.Empty : DeliveryText.Render($" ({item.VariantLabel})");
            // Each item prints on two lines: quantity and name, then unit price = line total.
            AddLine(document, DeliveryText.Render($"{item.Quantity} x ") + ReceiptFormatting.ItemName(item, DeliveryText.Render($"{pn}{item.ProductName}{variant}")));
            AddLine(document, DeliveryText.Render($"  {Money(item.UnitPrice)} = ") + DeliveryText.Render($"{Money(item.TotalPrice)}"));
        }

        Separator(document);
        var subtotal = _order.Items.Sum(x => x.TotalPrice);
        AddLine(document, DeliveryText.Format("Delivery_2A0922A27FD5", Money(subtotal)));
        if (_order.DiscountAmount > 0)
        {
            // The percentage shows up to two decimals, so 12.5 prints as "12.5" and 10 as "10".
            AddLine(document, DeliveryText.Format("Delivery_E120ECD5419F") + DeliveryText.Render($"({_order.DiscountPercentage:0.##}%): ") + DeliveryText.Render($"-{Money(_order.DiscountAmount)}"));
        }

        AddLine(document, DeliveryText.Format("Delivery_2ABBAF74359A") + DeliveryText.Render($"{Money(_deliveryOrder.DeliveryFee)}"));
        AddBold(document, DeliveryText.Format("Delivery_EF7086EF2864", Money(_payment?.Amount ?? _order.TotalAmount + _deliveryOrder.DeliveryFee)), bodySize + 2);

        var taxBreakdown = _taxCalculator.Calculate(_order.Items, _order.DiscountPercentage);
        // Unlike the screen, which always binds the list, the paper tax section appears only when
        // some tax is known or legacy items exist.
        if (taxBreakdown.HasKnownTax || taxBreakdown.HasLegacyItems)
        {
            Separator(document);
            AddBold(document, DeliveryText.Get("Delivery_9638B526866E"), bodySize);
            foreach (var group in taxBreakdown.TaxGroups)
            {
                AddLine(
                    document,
                    DeliveryText.Format("Delivery_9EB29F339C43", group.TaxRate) +
                    DeliveryText.Format("Delivery_1944D14DF7F9", Money(group.GrossAmount)) +
                    DeliveryText.Format("Delivery_048F5DA2DDE0", Money(group.TaxAmount)));
            }

            if (taxBreakdown.HasLegacyItems)
                AddLine(document, DeliveryText.Get("Delivery_4351FF959AEF"));
        }
        if (_deliveryOrder.DeliveryFee > 0)
            AddLine(document, DeliveryText.Get("Delivery_B4F3A4745456"));

        Separator(document);
        AddLine(document, DeliveryText.Payment(_deliveryOrder.PaymentProvider));
        Separator(document);
        AddLine(document, ReceiptFormatting.TaxNumber(_restaurant));
        AddCenter(document, DeliveryText.Get("Delivery_3AFDDA2C098F"), bodySize + 1, true);
        // The test footer is added after ReceiptTextLayout.Apply, so that call does not handle the
        // footer line.
        ReceiptTextLayout.Apply(document);
        // The footer line is printed only when FiskalyTestMode.Enabled is true.
        if (FiskalyTestMode.Enabled)
            AddLine(document, TestReceiptFooter.Get(_order.Id));
        return document;
    }

    /// <summary>
    /// Plain paragraph with a 2-unit margin above and below.
    /// </summary>
    private static void AddLine(FlowDocument document, string text) => document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)) { Margin = new Thickness(0, 2, 0, 2) });
    /// <summary>
    /// Bold paragraph at the given size, with wider 4-unit margins to set totals and headings
    /// apart.
    /// </summary>
    private static void AddBold(FlowDocument document, string text, double fontSize)
    {
        var paragraph = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)) { Margin = new Thickness(0, 4, 0, 4) };
        paragraph.FontWeight = FontWeights.Bold;
        paragraph.FontSize = fontSize;
        document.Blocks.Add(paragraph);
    }
    /// <summary>
    /// Centered paragraph used for the restaurant name, the title and the closing line.
    /// </summary>
    private static void AddCenter(FlowDocument document, string text, double fontSize, bool bold)
    {
        var paragraph = new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(text)) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 3), FontSize = fontSize, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal };
        document.Blocks.Add(paragraph);
    }
    /// <summary>
    /// A fixed run of 32 dashes, centered; it does not scale with the page width.
    /// </summary>
    private static void Separator(FlowDocument document) => document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("--------------------------------")) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 5, 0, 5) });
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Holds pre-formatted strings for the on-screen item list; the values are set once through
    /// init.
    /// </summary>
    private sealed class ItemRow
    {
        public string Name { get; init; } = string.Empty;
        public string Detail { get; init; } = string.Empty;
        public string Total { get; init; } = string.Empty;
    }
}
