/*
 * Lets staff pay part of an order: the source order's lines are loaded into a remaining list and
 * moved one unit at a time into a selected list, whose discounted total is charged through the
 * payment service. The two observable collections are the shared state, and every change to them
 * is followed by RefreshLists and UpdateTotal so the lists and the pay button stay current. After
 * each payment and receipt, the source order is reloaded by id and either rebuilds both lists or
 * closes the window with a true dialog result.
 */
using System.Collections.ObjectModel;
using System.Windows;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class SplitPaymentWindow : Window
{
    /// <summary>
    /// Unpaid rows. Moving a unit shifts quantity between this list and _selectedItems, so for each
    /// OrderItemId the two lists together keep the quantity they started with.
    /// </summary>
    private readonly ObservableCollection<SplitDisplayItem> _remainingItems = [];
    private readonly ObservableCollection<SplitDisplayItem> _selectedItems = [];
    private readonly IOrderService _orderService;
    private readonly IPaymentService _paymentService;
    private readonly Restaurant _restaurant;
    /// <summary>
    /// Only the id and a few scalars of the order are kept, because after each payment the current
    /// state is fetched again by this id.
    /// </summary>
    private readonly Guid _sourceOrderId;
    private readonly decimal _discountPercentage;
    private readonly int _orderNumber;
    private readonly int? _tableNumber;
    private readonly string _currencyDisplay;

    /// <summary>
    /// Becomes true as soon as any split payment succeeds and never resets, so a caller can tell
    /// money was taken even when the window later closes with a false dialog result.
    /// </summary>
    public bool HasCompletedPayment { get; private set; }

    public SplitPaymentWindow(
        Restaurant restaurant,
        Order sourceOrder,
        IOrderService orderService,
        IPaymentService paymentService,
        string currencyDisplay)
    {
        InitializeComponent();

        _restaurant = restaurant;
        _sourceOrderId = sourceOrder.Id;
        _discountPercentage = sourceOrder.DiscountPercentage;
        _orderNumber = sourceOrder.OrderNumber;
        _tableNumber = sourceOrder.TableNumber;
        _orderService = orderService;
        _paymentService = paymentService;
        // A blank display string falls back to the restaurant's currency code.
        _currencyDisplay = string.IsNullOrWhiteSpace(currencyDisplay)
            ? restaurant.CurrencyCode
            : currencyDisplay;

        RemainingList.ItemsSource = _remainingItems;
        SelectedList.ItemsSource = _selectedItems;

        LoadFromOrder(sourceOrder);
    }

    private void LoadFromOrder(Order order)
    {
        // Both lists are cleared because this also runs after each payment to rebuild from the
        // remaining order.
        _remainingItems.Clear();
        _selectedItems.Clear();

        foreach (OrderItem item in order.Items)
        {
            _remainingItems.Add(new SplitDisplayItem(
                item.Id,
                item.ProductNumber,
                item.ProductName,
                item.VariantLabel,
                item.Quantity,
                item.UnitPrice,
                _currencyDisplay));
        }

        RefreshLists();
        UpdateTotal();
    }

    private void MoveRightButton_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected the click does nothing.
        if (RemainingList.SelectedItem is not SplitDisplayItem item)
            return;

        MoveOne(item, _remainingItems, _selectedItems);

        RefreshLists();
        UpdateTotal();
    }

    private void MoveLeftButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedList.SelectedItem is not SplitDisplayItem item)
            return;

        MoveOne(item, _selectedItems, _remainingItems);

        RefreshLists();
        UpdateTotal();
    }

    // Transfers one unit of the item's quantity from one list to the other.
    private static void MoveOne(
        SplitDisplayItem source,
        ObservableCollection<SplitDisplayItem> from,
        ObservableCollection<SplitDisplayItem> to)
    {
        // Matching by OrderItemId makes repeated moves add to one row instead of creating
        // duplicates. Example: a line of quantity 3 moved three times gives one selected row of 3,
        // and the source row is removed on the third move when it reaches 0.
        var existing = to.FirstOrDefault(item => item.OrderItemId == source.OrderItemId);

        if (existing is null)
            to.Add(source.CopyWithQuantity(1));
        else
            existing.Quantity += 1;

        source.Quantity -= 1;

        if (source.Quantity <= 0)
            from.Remove(source);
    }

    private void RefreshLists()
    {
        // SplitDisplayItem raises no change notifications, so without these refreshes the quantity
        // and total texts would keep showing their old values after MoveOne edits them in place.
        RemainingList.Items.Refresh();
        SelectedList.Items.Refresh();
    }

    private decimal CalculateSelectedTotal()
    {
        // Example: a subtotal of 45.00 at 10% gives a rounded discount of 4.50 and a total of
        // 40.50. Math.Max keeps the result at 0 or above when the percentage exceeds 100.
        var subtotal = _selectedItems.Sum(item => item.Quantity * item.UnitPrice);

        var discountAmount = MoneyRounding.Round(
            subtotal * (_discountPercentage / 100m));

        return Math.Max(0, subtotal - discountAmount);
    }

    private void UpdateTotal()
    {
        var selectedTotal = CalculateSelectedTotal();

        SelectedTotalText.Text = CurrencyInfo.Ltr($"{CurrencyInfo.Text(selectedTotal)} {_currencyDisplay}");

        // A selection whose discounted total is 0 cannot be paid from this window.
        PaySelectedButton.IsEnabled = _selectedItems.Count > 0 && selectedTotal > 0;
    }

    private sealed class SplitDisplayItem
    {
        public Guid OrderItemId { get; }
        public string ProductNumber { get; }
        public string ProductName { get; }
        public string VariantLabel { get; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; }
        public string CurrencyDisplay { get; }

        /// <summary>
        /// Example: number "12", name "Pizza" and label "Large" give "#12  Pizza • Large". A blank
        /// number or label drops that part.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var name = string.IsNullOrWhiteSpace(VariantLabel)
                    ? ProductName
                    : $"{ProductName} • {VariantLabel}";
                return string.IsNullOrWhiteSpace(ProductNumber) ? name : $"#{ProductNumber}  {name}";
            }
        }
        public string QuantityText => $"× {Quantity}";
        public string FormattedTotal => CurrencyInfo.Ltr($"{CurrencyInfo.Text(Quantity * UnitPrice)} {CurrencyDisplay}");

        public SplitDisplayItem(
            Guid orderItemId,
            string productNumber,
            string productName,
            string variantLabel,
            int quantity,
            decimal unitPrice,
            string currencyDisplay)
        {
            OrderItemId = orderItemId;
            ProductNumber = productNumber;
            ProductName = productName;
            VariantLabel = variantLabel;
            Quantity = quantity;
            UnitPrice = unitPrice;
            CurrencyDisplay = currencyDisplay;
        }

        public SplitDisplayItem CopyWithQuantity(int quantity)
        {
            return new SplitDisplayItem(OrderItemId, ProductNumber, ProductName, VariantLabel, quantity, UnitPrice, CurrencyDisplay);
        }
    }

    private async void PaySelectedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItems.Count == 0)
            return;

        var selectedTotal = CalculateSelectedTotal();

        var paymentWindow = new PaymentWindow(_orderNumber, selectedTotal, _currencyDisplay)
        {
            Owner = this
        };

        // Cancelling the payment dialog leaves both lists untouched.
        if (paymentWindow.ShowDialog() != true)
            return;

        // Disabled while the payment is awaited so it cannot be submitted twice. UpdateTotal,
        // called from LoadFromOrder or a catch block, sets it again.
        PaySelectedButton.IsEnabled = false;
        // Marks the point after which the money has been taken. The catch blocks use it to decide
        // whether the selection still reflects unpaid lines.
        var paymentDone = false;

        try
        {
            // The cash amount is sent only for cash payments.
            decimal? cashReceived = paymentWindow.SelectedPaymentMethod == PaymentMethod.Cash
                ? paymentWindow.CashReceived
                : null;

            // Each selected row becomes one split line carrying the quantity moved into it.
            var splitLines = _selectedItems
                .Select(item => new SplitPaymentItem(item.OrderItemId, item.Quantity))
                .ToList();

            // The tip recipient defaults to BusinessOwner when the payment window returns none.
            Payment payment = await _paymentService.ProcessSplitPaymentAsync(
                _sourceOrderId,
                splitLines,
                paymentWindow.SelectedPaymentMethod,
                cashReceived,
                new TipPaymentRequest(paymentWindow.TipAmount, paymentWindow.TipRecipient ?? TipRecipient.BusinessOwner));

            HasCompletedPayment = true;
            paymentDone = true;

            // The receipt is built from the order recorded on the payment, not from the source
            // order.
            var paidOrder = await _orderService.GetByIdAsync(payment.OrderId);

            if (paidOrder is null)
                throw new InvalidOperationException("Paid split order could not be loaded.");

            var receiptWindow = new ReceiptWindow(_restaurant, paidOrder, payment,
                _restaurant.ReceiptPaperSize, _tableNumber)
            {
                Owner = this
            };

            receiptWindow.ShowDialog();

            // If the source order is gone, no longer open, or has no lines left, nothing remains
            // to split, so the window closes as successful. Otherwise the lists are rebuilt from
            // what is still unpaid.
            var remainingOrder = await _orderService.GetByIdAsync(_sourceOrderId);

            if (remainingOrder is null || remainingOrder.Status != OrderStatus.Open || remainingOrder.Items.Count == 0)
            {
                DialogResult = true;
                Close();
                return;
            }

            LoadFromOrder(remainingOrder);
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException, including a paid order that cannot be loaded after the
            // payment, is shown as a warning. Other exceptions are shown as errors below.
            MessageBox.Show(
                ex.Message,
                System.Windows.Application.Current.TryFindResource("SplitPayment_Title")?.ToString() ?? "Split Payment",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // Lines already paid are dropped from the selection; otherwise the lists are left as
            // they were so the staff can retry or change the selection.
            if (paymentDone)
                _selectedItems.Clear();

            RefreshLists();
            UpdateTotal();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                System.Windows.Application.Current.TryFindResource("SplitPayment_Title")?.ToString() ?? "Split Payment",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            // This follows the same rule as the warning branch above.
            if (paymentDone)
                _selectedItems.Clear();

            RefreshLists();
            UpdateTotal();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // This returns false even after earlier split payments, so callers must check
        // HasCompletedPayment.
        DialogResult = false;
        Close();
    }
}
