using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// The Overview tile: the payments of the current cash period (IOverviewService), newest first,
/// with the period's cash, card and tip totals. Voided payments stay in the list, marked, and
/// count in no total.
/// </summary>
public partial class OverviewView : UserControl
{
    private readonly IRestaurantService _restaurantService;
    private readonly ICashRegisterIdentityService _registerService;
    private readonly IOverviewService _overviewService;
    private Restaurant? _restaurant;

    public OverviewView(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _registerService = serviceProvider.GetRequiredService<ICashRegisterIdentityService>();
        _overviewService = serviceProvider.GetRequiredService<IOverviewService>();
        Loaded += OverviewView_Loaded;
    }

    /// <summary>
    /// A missing resource key is returned as is, so the key text shows instead of an error.
    /// </summary>
    private static string L(string key) =>
        System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

    private static string T(string en, string de, string ar) => ReportUi.T(en, de, ar);

    private async void OverviewView_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again whenever the control re-enters the visual tree. Detaching the handler
        // here keeps the services from being queried more than once per instance.
        Loaded -= OverviewView_Loaded;
        try
        {
            // Only the first restaurant is shown, as on the dashboard.
            _restaurant = (await _restaurantService.GetAllAsync()).FirstOrDefault();
            if (_restaurant is null)
            {
                PeriodText.Text = L("Dashboard_NoRestaurant");
                return;
            }

            var register = await _registerService.EnsureAsync(_restaurant.Id);
            // Before the register's first closing its period runs from the restaurant's setup.
            var firstPeriodStartUtc = DateTime.SpecifyKind(_restaurant.CreatedAt, DateTimeKind.Utc);
            var periodStartUtc = await _overviewService.GetCurrentPeriodStartUtcAsync(_restaurant.Id, register.Id, firstPeriodStartUtc);
            var payments = await _overviewService.GetCurrentPaymentsAsync(_restaurant.Id, register.Id, firstPeriodStartUtc, DateTime.UtcNow);
            Show(periodStartUtc, payments);
        }
        catch (Exception ex)
        {
            // A failure in any call leaves the texts set so far in place and shows the message as
            // a warning.
            MessageBox.Show(ex.Message, L("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Show(DateTime periodStartUtc, IReadOnlyList<OverviewPayment> payments)
    {
        // Voided payments are dropped before any sum, while the list below is built from every
        // payment.
        var counted = payments.Where(p => !p.IsVoided).ToList();
        PeriodText.Text = L("Overview_Since") + " " + ReceiptFormatting.DateTimeText(DateTime.SpecifyKind(periodStartUtc, DateTimeKind.Utc));
        // The total covers every counted payment whatever its method, while the cash and card
        // lines each filter on one method.
        TotalText.Text = Money(counted.Sum(p => p.Amount));
        CashText.Text = Money(counted.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount));
        CardText.Text = Money(counted.Where(p => p.Method == PaymentMethod.Card).Sum(p => p.Amount));
        TipsText.Text = Money(counted.Sum(p => p.TipAmount));

        // The rows are anonymous objects, so the XAML bindings depend on these exact property
        // names. The list keeps the order the service returns and includes voided rows. Times are
        // read as UTC and shown in local time. A zero tip shows nothing, and only Employee and
        // BusinessOwner add a recipient label.
        PaymentsList.ItemsSource = payments.Select(p => new
        {
            TimeText = DateTime.SpecifyKind(p.PaidAt, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm"),
            OrderText = $"#{p.OrderNumber}",
            PlaceText = Place(p.OrderType, p.TableNumber, null),
            MethodText = p.Method == PaymentMethod.Cash ? L("Payment_Cash") : L("Payment_Card"),
            AmountText = Money(p.Amount, p.CurrencyCode),
            TipText = p.TipAmount == 0 ? "" : Money(p.TipAmount, p.CurrencyCode) + p.TipRecipient switch
            {
                TipRecipient.Employee => " · " + T("Employee", "Mitarbeiter", "الموظف"),
                TipRecipient.BusinessOwner => " · " + T("Business owner", "Inhaber", "صاحب المطعم"),
                _ => ""
            },
            StatusText = p.IsVoided ? L("Overview_Voided") : L("OrderStatus_Paid")
        }).ToList();
    }

    private string Money(decimal amount, string? currencyCode = null)
    {
        // A blank payment code falls back to the restaurant's code. For example, " eur" becomes
        // "EUR" and is shown as "€". With no code at all, the text ends in a bare space.
        var code = (string.IsNullOrWhiteSpace(currencyCode) ? _restaurant?.CurrencyCode ?? "" : currencyCode).Trim().ToUpperInvariant();
        return CurrencyInfo.Ltr($"{CurrencyInfo.Text(amount)} {(code == "EUR" ? "€" : code)}");
    }

    /// <summary>Where the order was served: its table, take-away, or the delivery customer.</summary>
    internal static string Place(OrderType type, int? tableNumber, string? customerName) =>
        tableNumber is { } table ? $"{L("Common_Table")} {table}"
        : type == OrderType.TakeAway ? L("Common_Takeaway")
        : type == OrderType.Delivery ? T("Delivery", "Lieferung", "توصيل") + (string.IsNullOrWhiteSpace(customerName) ? "" : " · " + customerName)
        : "";
}
