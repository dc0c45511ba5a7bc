/*
 * Shows a one-day summary for the first restaurant that the restaurant service returns. On load it
 * picks that restaurant. LoadDashboardAsync then fetches order history, active orders and today's
 * payments, works out the day's figures and writes them into the named text elements.
 * LoadRecentOrders lists the newest orders. FormatMoney and GetCurrencyDisplay add a currency
 * label taken from _currentRestaurant, so every money value depends on that field being set before
 * formatting. All labels come from application resources through L.
 */
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

public partial class DashboardView : UserControl
{
    private readonly IRestaurantService _restaurantService;
    private readonly IOrderService _orderService;
    private readonly IPaymentService _paymentService;
    /// <summary>
    /// Set once on load. It stays null when no restaurant exists, which makes LoadDashboardAsync
    /// return early and GetCurrencyDisplay return an empty label.
    /// </summary>
    private Restaurant? _currentRestaurant;

    public DashboardView(IServiceProvider serviceProvider)
    {
        InitializeComponent();

        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _orderService = serviceProvider.GetRequiredService<IOrderService>();
        _paymentService = serviceProvider.GetRequiredService<IPaymentService>();

        Loaded += DashboardView_Loaded;
    }

    /// <summary>
    /// Looks the key up in application resources and returns the key itself when nothing is found,
    /// so a missing entry shows its key instead of blank text.
    /// </summary>
    private static string L(string key) =>
        System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

    /// <summary>
    /// This is an async void event handler, so the catch block is the only place load errors
    /// surface; they are shown in a message box instead of propagating.
    /// </summary>
    private async void DashboardView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var restaurants = await _restaurantService.GetAllAsync();
            // Only the first restaurant in the returned sequence is shown; any others are ignored.
            _currentRestaurant = restaurants.FirstOrDefault();

            if (_currentRestaurant is null)
            {
                DashboardStatusText.Text = L("Dashboard_NoRestaurant");
                return;
            }

            await LoadDashboardAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"{L("Dashboard_LoadError")}\n\n{ex.Message}",
                L("Dashboard_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async Task LoadDashboardAsync()
    {
        if (_currentRestaurant is null)
            return;

        // The day is defined in local time and then converted to UTC for comparison with stored
        // timestamps. For example, at UTC+2 the range runs from 22:00 UTC the previous day to
        // 22:00 UTC today.
        var todayLocal = DateTime.Today;
        var tomorrowLocal = todayLocal.AddDays(1);

        var fromUtc = todayLocal.ToUniversalTime();
        var toUtc = tomorrowLocal.ToUniversalTime();

        var historyOrders = (await _orderService
            .GetOrderHistoryByRestaurantAsync(_currentRestaurant.Id))
            .ToList();

        var openOrders = (await _orderService
            .GetActiveOrdersByRestaurantAsync(_currentRestaurant.Id))
            .ToList();

        var todayPayments = (await _paymentService
            .GetByRestaurantAndDateRangeAsync(
                _currentRestaurant.Id,
                fromUtc,
                toUtc))
            .ToList();

        // The window is half-open, so a cancellation exactly at the next local midnight belongs to
        // tomorrow.
        var todayCancelledOrders = historyOrders
            .Where(order => order.Status == OrderStatus.Cancelled &&
                            order.CancelledAt.HasValue &&
                            order.CancelledAt.Value >= fromUtc &&
                            order.CancelledAt.Value < toUtc)
            .ToList();

        var todaySales = todayPayments.Sum(payment => payment.Amount);

        // Counting distinct order IDs means an order paid in several payments counts once. For
        // example, payments of 20 and 30 on one order plus 50 on another give sales of 100, two
        // orders and an average of 50.
        var paidOrdersCount = todayPayments
            .Select(payment => payment.OrderId)
            .Distinct()
            .Count();

        // Avoids division by zero when there are no payments today.
        var averageOrderValue = paidOrdersCount > 0
            ? todaySales / paidOrdersCount
            : 0m;

        // Orders without a table are skipped, and several open orders on one table count as one
        // occupied table.
        var occupiedTablesCount = openOrders
            .Where(order => order.TableId is not null)
            .Select(order => order.TableId!.Value)
            .Distinct()
            .Count();

        TodaySalesText.Text = FormatMoney(todaySales);
        PaidOrdersText.Text = paidOrdersCount.ToString();
        AverageOrderValueText.Text = FormatMoney(averageOrderValue);

        OpenOrdersText.Text = openOrders.Count.ToString();
        OccupiedTablesText.Text = occupiedTablesCount.ToString();
        CancelledOrdersText.Text = todayCancelledOrders.Count.ToString();

        DashboardDateText.Text = DateTime.Now.ToString("dd.MM.yyyy");
        DashboardStatusText.Text = $"{L("Dashboard_RestaurantPrefix")}: {_currentRestaurant.Name}";

        LoadRecentOrders(historyOrders, openOrders);
    }

    private void LoadRecentOrders(
        List<Order> historyOrders,
        List<Order> openOrders)
    {
        // Merges both lists, keeps the eight newest by creation time and turns each into display
        // text. Creation time is shown in local time, and any status without a resource label
        // falls back to its enum name.
        var recentOrders = historyOrders
            .Concat(openOrders)
            .OrderByDescending(order => order.CreatedAt)
            .Take(8)
            .Select(order => new RecentOrderItem
            {
                OrderText = $"{L("Dashboard_OrderPrefix")} #{order.OrderNumber}",
                StatusText = order.Status switch
                {
                    OrderStatus.Open => L("OrderStatus_Open"),
                    OrderStatus.Paid => L("OrderStatus_Paid"),
                    OrderStatus.Cancelled => L("OrderStatus_Cancelled"),
                    _ => order.Status.ToString()
                },
                TimeText = order.CreatedAt.ToLocalTime().ToString("dd.MM HH:mm"),
                TotalText = FormatMoney(order.TotalAmount)
            })
            .ToList();

        RecentOrdersList.ItemsSource = recentOrders;
    }

    private string FormatMoney(decimal amount)
    {
        return CurrencyInfo.Ltr($"{CurrencyInfo.Text(amount)} {GetCurrencyDisplay()}");
    }

    private string GetCurrencyDisplay()
    {
        if (_currentRestaurant is null)
            return string.Empty;

        // Only EUR is replaced by a symbol; every other code, including the listed ones, is shown
        // as its upper-case code.
        return _currentRestaurant.CurrencyCode.ToUpperInvariant() switch
        {
            "EUR" => "€",
            "SYP" => "SYP",
            "IQD" => "IQD",
            _ => _currentRestaurant.CurrencyCode.ToUpperInvariant()
        };
    }

    /// <summary>
    /// A display-only row bound to RecentOrdersList, where each property holds preformatted text.
    /// </summary>
    private class RecentOrderItem
    {
        public string OrderText { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        public string TimeText { get; set; } = string.Empty;
        public string TotalText { get; set; } = string.Empty;
    }
}
