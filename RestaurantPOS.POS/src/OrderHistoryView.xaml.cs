using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The Order History tile: the paid and cancelled orders of one day (IOrderService.GetHistoryRowsAsync),
/// with a receipt reprint and the payment corrections of IPaymentAdjustmentService (change the
/// method, void).
/// </summary>
public partial class OrderHistoryView : UserControl
{
    private readonly IRestaurantService _restaurantService;
    private readonly IOrderService _orderService;
    private readonly IPaymentService _paymentService;
    private readonly IPaymentAdjustmentService _adjustmentService;
    private Restaurant? _restaurant;

    public OrderHistoryView(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _orderService = serviceProvider.GetRequiredService<IOrderService>();
        _paymentService = serviceProvider.GetRequiredService<IPaymentService>();
        _adjustmentService = serviceProvider.GetRequiredService<IPaymentAdjustmentService>();
        Loaded += OrderHistoryView_Loaded;
    }

    private static string L(string key) =>
        System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);

    private async void OrderHistoryView_Loaded(object sender, RoutedEventArgs e)
    {
        Loaded -= OrderHistoryView_Loaded;
        try
        {
            // Only the first restaurant is shown, as on the dashboard.
            _restaurant = (await _restaurantService.GetAllAsync()).FirstOrDefault();
            if (_restaurant is null)
            {
                StatusText.Text = L("Dashboard_NoRestaurant");
                return;
            }
            // Setting the day raises SelectedDateChanged, which loads the rows.
            DayPicker.SelectedDate = DateTime.Today;
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void DayPicker_SelectedDateChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            await LoadRowsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>The chosen local day, from its midnight to the next, in UTC.</summary>
    private async Task LoadRowsAsync()
    {
        if (_restaurant is null || DayPicker.SelectedDate is not { } day)
            return;

        var fromUtc = day.Date.ToUniversalTime();
        var toUtc = day.Date.AddDays(1).ToUniversalTime();
        var rows = await _orderService.GetHistoryRowsAsync(_restaurant.Id, fromUtc, toUtc);
        HistoryList.ItemsSource = rows.Select(row => new HistoryItem(row, Money)).ToList();
        StatusText.Text = $"{rows.Count} · {L("POS_Total")} {Money(rows.Where(r => r.Status == OrderStatus.Paid).Sum(r => r.Total))}";
        UpdateButtons();
    }

    private void HistoryList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    /// <summary>Reprint and corrections apply to paid orders only; a voided order is cancelled.</summary>
    private void UpdateButtons()
    {
        var paid = HistoryList.SelectedItem is HistoryItem { Row.Status: OrderStatus.Paid };
        ReprintButton.IsEnabled = paid;
        ChangeMethodButton.IsEnabled = paid;
        VoidButton.IsEnabled = paid;
    }

    /// <summary>The selected order's latest payment; null (with a message) when there is none.</summary>
    private async Task<(OrderHistoryRow Row, Payment Payment)?> SelectedPaymentAsync()
    {
        if (HistoryList.SelectedItem is not HistoryItem item)
            return null;
        var payment = await _paymentService.GetLatestByOrderIdAsync(item.Row.OrderId);
        if (payment is null)
        {
            MessageBox.Show(T("This order has no payment.", "Diese Bestellung hat keine Zahlung.", "لا توجد دفعة لهذا الطلب."),
                L("OrderHistory_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        return (item.Row, payment);
    }

    private async void ReprintButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_restaurant is null || await SelectedPaymentAsync() is not { } selected)
                return;
            var order = await _orderService.GetByIdAsync(selected.Row.OrderId)
                ?? throw new InvalidOperationException(L("POS_PaidOrderLoadError"));
            new ReceiptWindow(_restaurant, order, selected.Payment, _restaurant.ReceiptPaperSize, order.TableNumber)
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void ChangeMethodButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (await SelectedPaymentAsync() is not { } selected)
                return;
            var window = new ChangePaymentMethodWindow(selected.Payment.Method, selected.Payment) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() != true)
                return;
            await _adjustmentService.ChangePaymentMethodAsync(selected.Payment.Id, window.SelectedPaymentMethod, window.Reason);
            await LoadRowsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private async void VoidButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (await SelectedPaymentAsync() is not { } selected)
                return;
            var payment = selected.Payment;
            var window = new VoidPaymentWindow(selected.Row.OrderNumber, payment.Method, payment.Amount,
                string.IsNullOrWhiteSpace(payment.CurrencyCode) ? _restaurant?.CurrencyCode ?? "" : payment.CurrencyCode)
            {
                Owner = Window.GetWindow(this)
            };
            if (window.ShowDialog() != true)
                return;
            await _adjustmentService.VoidPaymentAsync(payment.Id, window.Reason);
            await LoadRowsAsync();
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    private static void ShowError(Exception ex) =>
        MessageBox.Show(ex.Message, L("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Warning);

    private string Money(decimal amount)
    {
        var code = _restaurant?.CurrencyCode.Trim().ToUpperInvariant() ?? "";
        return CurrencyInfo.Ltr($"{CurrencyInfo.Text(amount)} {(code == "EUR" ? "€" : code)}");
    }

    /// <summary>One history row as the list shows it.</summary>
    private sealed class HistoryItem(OrderHistoryRow row, Func<decimal, string> money)
    {
        public OrderHistoryRow Row { get; } = row;
        public string OrderText => $"#{Row.OrderNumber}";
        public string TimeText => DateTime.SpecifyKind(Row.CreatedAtUtc, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm");
        public string PlaceText => OverviewView.Place(Row.Type, Row.TableNumber, Row.CustomerName);
        public string StatusText => Row.Status switch
        {
            OrderStatus.Paid => L("OrderStatus_Paid"),
            OrderStatus.Cancelled => L("OrderStatus_Cancelled"),
            _ => L("OrderStatus_Open")
        };
        public string TotalText => money(Row.Total);
        public string CashText => Row.CashPaid == 0 ? "" : money(Row.CashPaid);
        public string CardText => Row.CardPaid == 0 ? "" : money(Row.CardPaid);
        public string TipText => Row.Tips == 0 ? "" : money(Row.Tips);
    }
}
