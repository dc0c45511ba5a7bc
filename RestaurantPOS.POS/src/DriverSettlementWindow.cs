/*
 * Shows a per-driver cash settlement report for one restaurant and one selected day, in a WPF
 * window built entirely in code. Each load asks the driver service for that day's figures and
 * rebuilds one card per driver, plus a footer of totals. A load's result is thrown away if a newer
 * load started while it was waiting. A card's Settle button opens the nested dialog, which
 * prefills the expected cash, shows the difference while the user types and asks for a note when
 * the amounts differ. The window then records the settlement through the service and reloads.
 * TryParseAmount accepts comma or dot decimals and Arabic-Indic digits, and the dialog uses it
 * both for its live difference and for confirming.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

/// <summary>Driver settlement report: per driver and day, hand-over and cash balance.</summary>
public sealed class DriverSettlementWindow : Window
{
    /// <summary>
    /// Service that supplies each driver's figures for a day and records settlements; LoadAsync and
    /// every card's Settle handler call it.
    /// </summary>
    private readonly IDeliveryDriverService _drivers;
    /// <summary>
    /// Restaurant whose drivers are reported; it is passed unchanged on every service call.
    /// </summary>
    private readonly Guid _restaurantId;
    /// <summary>
    /// Selected day, starting at the local calendar date when the window is built; the day buttons
    /// change it and every load reads it.
    /// </summary>
    private DateOnly _day = DateOnly.FromDateTime(DateTime.Now);
    private readonly TextBlock _dayText = new()
    {
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        MinWidth = 260,
        TextAlignment = TextAlignment.Center,
        Foreground = CustomerCardText.Brush("#2A241F")
    };
    /// <summary>
    /// Kept as a field so LoadAsync can disable it while today is selected; it is only assigned in
    /// the constructor.
    /// </summary>
    private Button? _next;
    /// <summary>
    /// Holds the driver cards; it is cleared and refilled on every load that survives the version
    /// check.
    /// </summary>
    private readonly StackPanel _cards = new();
    private readonly TextBlock _footer = new()
    {
        FontSize = 15,
        Foreground = CustomerCardText.Brush("#F5EFE6"),
        TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Ids of drivers whose delivery list is expanded. Cards are rebuilt on every load, and this
    /// set is what keeps a list open after a refresh or a settlement.
    /// </summary>
    private readonly HashSet<Guid> _open = [];
    /// <summary>
    /// Every LoadAsync call increments this; a load only touches the cards if its number is still
    /// the latest when the service call returns.
    /// </summary>
    private int _loadVersion;

    /// <summary>
    /// Builds the whole layout and schedules the first load for the Loaded event; the constructor
    /// itself fetches no data.
    /// </summary>
    public DriverSettlementWindow(IDeliveryDriverService drivers, Guid restaurantId)
    {
        _drivers = drivers;
        _restaurantId = restaurantId;

        Title = CustomerCardText.T("Driver Settlement", "Fahrerabrechnung", "حساب السائقين");
        Width = 980;
        Height = 760;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = CustomerCardText.Brush("#EDE5D8");
        CustomerCardText.Directions(this);

        // The header is docked to the top and the footer to the bottom; the scroller is added last
        // and fills the remaining space, because a DockPanel fills with its last child by default.
        var outer = new DockPanel { Margin = new Thickness(22) };

        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        header.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            Foreground = CustomerCardText.Brush("#2A241F")
        });
        header.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T(
                "Cash collected by each driver, what was handed in and what is still open.",
                "Bargeld, das jeder Fahrer kassiert hat – was schon abgegeben wurde und was noch offen ist.",
                "النقود التي حصّلها كل سائق: ما سلّمه وما بقي معه."),
            Foreground = CustomerCardText.Brush("#6E645A"),
            FontSize = 14,
            Margin = new Thickness(0, 4, 0, 12),
            TextWrapping = TextWrapping.Wrap
        });

        var dayBar = new WrapPanel();
        var previous = SmallButton("‹", CustomerCardText.T("Previous day", "Vorheriger Tag", "اليوم السابق"));
        // Each day button changes _day before reloading, so LoadAsync reads the new day. Rapid
        // clicks start overlapping loads, and the version check keeps only the newest.
        previous.Click += async (_, _) => { _day = _day.AddDays(-1); await LoadAsync(); };
        _next = SmallButton("›", CustomerCardText.T("Next day", "Nächster Tag", "اليوم التالي"));
        _next.Click += async (_, _) => { _day = _day.AddDays(1); await LoadAsync(); };
        var today = Button(CustomerCardText.T("Today", "Heute", "اليوم"), "ModernButton");
        today.Margin = new Thickness(12, 0, 0, 0);
        // Jumps to the local current date as read at click time, not the date the window was
        // opened on.
        today.Click += async (_, _) => { _day = DateOnly.FromDateTime(DateTime.Now); await LoadAsync(); };
        var refresh = Button(CustomerCardText.T("Refresh", "Aktualisieren", "تحديث"), "ModernButton");
        refresh.Margin = new Thickness(8, 0, 0, 0);
        refresh.Click += async (_, _) => await LoadAsync();
        dayBar.Children.Add(previous);
        dayBar.Children.Add(_dayText);
        dayBar.Children.Add(_next);
        dayBar.Children.Add(today);
        dayBar.Children.Add(refresh);
        header.Children.Add(dayBar);
        DockPanel.SetDock(header, Dock.Top);
        outer.Children.Add(header);

        var footerBar = new Border
        {
            Background = CustomerCardText.Brush("#2A241F"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 14, 0, 0)
        };
        var footerGrid = new Grid();
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footerGrid.Children.Add(_footer);
        var close = Button(CustomerCardText.T("Close", "Schließen", "إغلاق"), "ModernButton");
        close.IsCancel = true;
        close.Margin = new Thickness(16, 0, 0, 0);
        Grid.SetColumn(close, 1);
        footerGrid.Children.Add(close);
        footerBar.Child = footerGrid;
        DockPanel.SetDock(footerBar, Dock.Bottom);
        outer.Children.Add(footerBar);

        // Horizontal scrolling is disabled so cards take the viewport width and their wrap panels
        // wrap instead of growing sideways.
        var scroller = new ScrollViewer
        {
            Content = _cards,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        outer.Children.Add(scroller);

        Content = outer;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Updates the day label and the next button, fetches the day's figures and, if this is still
    /// the newest load, rebuilds all cards and the footer. On a service error it shows the message
    /// and returns before clearing anything, so the previous cards and footer stay visible while
    /// the label already names the new day.
    /// </summary>
    private async Task LoadAsync()
    {
        // The version is taken before the await so the check afterwards can spot a newer load.
        // Example: two quick clicks start versions 4 and 5; if version 4's call returns last, it
        // leaves the cards alone.
        var version = ++_loadVersion;
        var today = (_day == DateOnly.FromDateTime(DateTime.Now));
        _dayText.Text = DayName(_day);
        // Next is disabled only while the selected day equals today, so that button cannot move
        // the report past the current date.
        if (_next is not null) _next.IsEnabled = !today;

        IReadOnlyList<DriverDay> days;
        try { days = await _drivers.GetDayAsync(_restaurantId, _day); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); return; }
        if (version != _loadVersion) return;

        _cards.Children.Clear();
        // With no drivers only the hint is shown. The loop below adds no cards, and all sums are
        // zero, so the footer shows zero amounts and no on-the-road part.
        if (days.Count == 0)
        {
            _cards.Children.Add(new TextBlock
            {
                Text = CustomerCardText.T(
                    "No drivers yet. Add drivers on the delivery screen («Drivers»).",
                    "Noch keine Fahrer. Fahrer werden in der Lieferung angelegt («Fahrer»).",
                    "لا يوجد سائقون بعد. أضف السائقين من شاشة التوصيل («السائقون»)."),
                FontSize = 16,
                Foreground = CustomerCardText.Brush("#6E645A"),
                Margin = new Thickness(4, 20, 4, 0),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // The index is the card's position in this load and feeds the automation ids, so the ids
        // follow the order in which the service returns drivers.
        var index = 0;
        foreach (var day in days)
            _cards.Children.Add(Card(day, index++));

        // The totals are plain sums over all drivers, so a negative balance from a driver who
        // handed in too much lowers the outstanding total. Example: balances of 30 and −5 give 25.
        var totalOutstanding = days.Sum(d => d.StillToHandIn);
        var totalHandedIn = days.Sum(d => d.HandedIn);
        var totalOnRoad = days.Sum(d => d.OnTheRoadCount);
        _footer.Text = CustomerCardText.T(
            "All drivers – still to hand in: " + CustomerCardText.Money(totalOutstanding)
                + "   ·   handed in: " + CustomerCardText.Money(totalHandedIn)
                + (totalOnRoad > 0 ? $"   ·   on the road: {totalOnRoad}" : string.Empty),
            "Alle Fahrer – noch abzugeben: " + CustomerCardText.Money(totalOutstanding)
                + "   ·   abgegeben: " + CustomerCardText.Money(totalHandedIn)
                + (totalOnRoad > 0 ? $"   ·   unterwegs: {totalOnRoad}" : string.Empty),
            "كل السائقين – باقي للتسليم: " + CustomerCardText.Money(totalOutstanding)
                + "   ·   تم التسليم: " + CustomerCardText.Money(totalHandedIn)
                + (totalOnRoad > 0 ? $"   ·   في الطريق: {totalOnRoad}" : string.Empty));
    }

    /// <summary>
    /// Builds one driver's card: the name with status chips, the balance and Settle button on the
    /// right, a row of figure chips, one line per recorded settlement and, if there are deliveries,
    /// a collapsible delivery list. The card's handlers hold this DriverDay, so new figures only
    /// appear once LoadAsync rebuilds the card.
    /// </summary>
    private Border Card(DriverDay day, int index)
    {
        // Any non-zero balance, positive or negative, gets the thicker, alternate border so open
        // cases stand out from settled ones.
        var card = new Border
        {
            Background = CustomerCardText.Brush("#FBF8F3"),
            BorderBrush = CustomerCardText.Brush(day.StillToHandIn != 0 ? "#B7791F" : "#CFC3B1"),
            BorderThickness = new Thickness(day.StillToHandIn != 0 ? 2 : 1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14, 18, 14),
            Margin = new Thickness(0, 0, 0, 12)
        };
        var stack = new StackPanel();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var names = new StackPanel();
        var headline = new WrapPanel();
        headline.Children.Add(new TextBlock
        {
            Text = day.DriverName,
            FontSize = 21,
            FontWeight = FontWeights.Bold,
            Foreground = CustomerCardText.Brush("#2A241F"),
            Margin = new Thickness(0, 0, 12, 4)
        });
        if (!day.IsActive)
            headline.Children.Add(CustomerCardText.Chip(CustomerCardText.T("inactive", "inaktiv", "غير نشط"), CustomerCardText.Tone.Plain));
        headline.Children.Add(StatusChip(day));
        names.Children.Add(headline);
        grid.Children.Add(names);

        var money = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        var balance = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        balance.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("Cash to hand in", "Bar abzugeben", "نقود للتسليم"),
            Foreground = CustomerCardText.Brush("#6E645A"),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right
        });
        // The balance colour has three cases: positive, negative and zero.
        var balancePrice = new TextBlock
        {
            Text = CustomerCardText.Money(day.StillToHandIn),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = CustomerCardText.Brush(day.StillToHandIn > 0 ? "#7A4F10"
                : day.StillToHandIn < 0 ? "#B0412F" : "#2F7A4A")
        };
        AutomationProperties.SetAutomationId(balancePrice, $"DriverOpen{index}");
        balance.Children.Add(balancePrice);
        money.Children.Add(balance);

        var settle = Button(CustomerCardText.T("Settle", "Abrechnen", "تسوية"), "ModernPrimaryButton");
        settle.VerticalAlignment = VerticalAlignment.Center;
        // Settling is offered only while the balance is non-zero, and negative balances can be
        // settled too; the dialog then prefills a negative expected amount.
        settle.IsEnabled = day.StillToHandIn != 0;
        var cardDay = _day;
        AutomationProperties.SetAutomationId(settle, $"DriverSettle{index}");
        settle.Click += async (_, _) =>
        {
            // The dialog gets this card's DriverDay, so its expected cash is the balance from the
            // load that built the card.
            var dialog = new SettleDialog(day) { Owner = this };
            // Cancel, Escape or closing the window gives false or null, and nothing is sent to the
            // service.
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The day is the one the card was built for, not the one selected at click time.
                await _drivers.SettleAsync(_restaurantId, day.DriverId, cardDay, dialog.HandedIn, dialog.Note);
            }
            catch (Exception ex)
            {
                // A failed settlement is shown as a warning; the reload below runs either way.
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Reloads the currently selected day, which rebuilds every card, this one included.
            await LoadAsync();
        };
        money.Children.Add(settle);
        Grid.SetColumn(money, 1);
        grid.Children.Add(money);
        stack.Children.Add(grid);

        var chips = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T($"Deliveries: {day.DeliveredCount}", $"Lieferungen: {day.DeliveredCount}", $"التوصيلات: {day.DeliveredCount}"), CustomerCardText.Tone.Plain));
        chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T("Total: " + CustomerCardText.Money(day.DeliveredTotal), "Umsatz: " + CustomerCardText.Money(day.DeliveredTotal), "المجموع: " + CustomerCardText.Money(day.DeliveredTotal)), CustomerCardText.Tone.Plain));
        chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T("Cash: " + CustomerCardText.Money(day.Cash), "Bar: " + CustomerCardText.Money(day.Cash), "نقداً: " + CustomerCardText.Money(day.Cash)), CustomerCardText.Tone.Accent));
        // The card, online, tip and handed-in chips appear only when their amount is non-zero. The
        // deliveries, total and cash chips are always shown, even at zero.
        if (day.Card != 0)
            chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T("Card: " + CustomerCardText.Money(day.Card), "Karte: " + CustomerCardText.Money(day.Card), "بطاقة: " + CustomerCardText.Money(day.Card)), CustomerCardText.Tone.Plain));
        if (day.Online != 0)
            chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T("Paid online: " + CustomerCardText.Money(day.Online), "Online bezahlt: " + CustomerCardText.Money(day.Online), "مدفوع أونلاين: " + CustomerCardText.Money(day.Online)), CustomerCardText.Tone.Plain));
        if (day.DriverTips != 0)
            chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T("Driver's tips: " + CustomerCardText.Money(day.DriverTips), "Trinkgeld Fahrer: " + CustomerCardText.Money(day.DriverTips), "إكرامية السائق: " + CustomerCardText.Money(day.DriverTips)), CustomerCardText.Tone.Good));
        if (day.HandedIn != 0)
            chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T("Handed in: " + CustomerCardText.Money(day.HandedIn), "Abgegeben: " + CustomerCardText.Money(day.HandedIn), "تم تسليمه: " + CustomerCardText.Money(day.HandedIn)), CustomerCardText.Tone.Good));
        // Shows how many deliveries are still out and their combined value.
        if (day.OnTheRoadCount > 0)
            chips.Children.Add(CustomerCardText.Chip(CustomerCardText.T($"On the road: {day.OnTheRoadCount} ({CustomerCardText.Money(day.OnTheRoadValue)})", $"Unterwegs: {day.OnTheRoadCount} ({CustomerCardText.Money(day.OnTheRoadValue)})", $"في الطريق: {day.OnTheRoadCount} ({CustomerCardText.Money(day.OnTheRoadValue)})"), CustomerCardText.Tone.Warn));
        stack.Children.Add(chips);

        // Settlements are listed in the order the service supplies them.
        foreach (var settlement in day.Settlements)
            stack.Children.Add(SettlementLine(settlement));

        if (day.Deliveries.Count > 0)
        {
            // The list starts visible only if this driver was expanded before the reload;
            // otherwise it starts collapsed.
            var list = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Visibility = _open.Contains(day.DriverId) ? Visibility.Visible : Visibility.Collapsed };
            foreach (var delivery in day.Deliveries)
                list.Children.Add(DeliveryLine(delivery));

            var toggle = new Button
            {
                Content = ToggleText(day, list.Visibility == Visibility.Visible),
                Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0, 4, 0, 4),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = CustomerCardText.Brush("#1F6B5E"),
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            AutomationProperties.SetAutomationId(toggle, $"DriverDeliveries{index}");
            // The toggle flips visibility and updates _open in step, so the next LoadAsync
            // rebuilds the card in the same state.
            toggle.Click += (_, _) =>
            {
                var open = list.Visibility != Visibility.Visible;
                list.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                if (open) _open.Add(day.DriverId); else _open.Remove(day.DriverId);
                toggle.Content = ToggleText(day, open);
            };
            stack.Children.Add(toggle);
            stack.Children.Add(list);
        }

        card.Child = stack;
        return card;
    }

    /// <summary>
    /// The collapsed label includes the delivery count; the expanded label does not.
    /// </summary>
    private static string ToggleText(DriverDay day, bool open) =>
        open
            ? CustomerCardText.T("▴ Hide deliveries", "▴ Lieferungen ausblenden", "▴ إخفاء التوصيلات")
            : CustomerCardText.T($"▾ Show deliveries ({day.Deliveries.Count})", $"▾ Lieferungen anzeigen ({day.Deliveries.Count})", $"▾ عرض التوصيلات ({day.Deliveries.Count})");

    /// <summary>
    /// The checks run in order: positive balance, negative balance, zero balance with at least one
    /// settlement, and otherwise nothing to settle. Example: a balance of 0 with two settlements
    /// gives Settled, and 0 with none gives Nothing to settle.
    /// </summary>
    private static Border StatusChip(DriverDay day)
    {
        if (day.StillToHandIn > 0)
            return CustomerCardText.Chip(CustomerCardText.T("Cash open", "Bargeld offen", "نقود لم تُسلّم"), CustomerCardText.Tone.Warn);
        if (day.StillToHandIn < 0)
            return CustomerCardText.Chip(CustomerCardText.T("Handed in more than collected", "Mehr abgegeben als kassiert", "سلّم أكثر مما حصّل"), CustomerCardText.Tone.Bad);
        if (day.Settlements.Count > 0)
            return CustomerCardText.Chip(CustomerCardText.T("Settled", "Abgerechnet", "تمت التسوية"), CustomerCardText.Tone.Good);
        return CustomerCardText.Chip(CustomerCardText.T("Nothing to settle", "Nichts abzurechnen", "لا شيء للتسوية"), CustomerCardText.Tone.Plain);
    }

    /// <summary>
    /// Builds one wrapped chip per settlement. It holds the local time, the handed-in and expected
    /// amounts, and an optional difference, author and note. The tone stays good unless the
    /// difference is non-zero.
    /// </summary>
    private static FrameworkElement SettlementLine(DriverSettlement settlement)
    {
        // The stored time is UTC; it is converted to local time and formatted with the invariant
        // culture as 24-hour hours and minutes.
        var time = settlement.CreatedAtUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        var text = CustomerCardText.T(
            $"{time} – handed in {CustomerCardText.Money(settlement.HandedIn)} (expected {CustomerCardText.Money(settlement.ExpectedCash)})",
            $"{time} Uhr – abgegeben {CustomerCardText.Money(settlement.HandedIn)} (erwartet {CustomerCardText.Money(settlement.ExpectedCash)})",
            $"{time} – سلّم {CustomerCardText.Money(settlement.HandedIn)} (المتوقع {CustomerCardText.Money(settlement.ExpectedCash)})");
        var tone = CustomerCardText.Tone.Good;
        if (settlement.Difference != 0)
        {
            // The sign is written on its own and Money gets the absolute value, so a difference of
            // −2.5 becomes "−" followed by Money(2.5). Ltr keeps the sign and the amount together
            // inside right-to-left text.
            var difference = Ltr((settlement.Difference > 0 ? "+" : "−") + CustomerCardText.Money(Math.Abs(settlement.Difference)));
            text += CustomerCardText.T(" · difference " + difference, " · Differenz " + difference, " · الفرق " + difference);
            tone = CustomerCardText.Tone.Bad;
        }
        if (!string.IsNullOrWhiteSpace(settlement.CreatedByName))
            text += CustomerCardText.T(" · by " + settlement.CreatedByName, " · von " + settlement.CreatedByName, " · بواسطة " + settlement.CreatedByName);
        if (!string.IsNullOrWhiteSpace(settlement.Note))
            text += CustomerCardText.T(" · “" + settlement.Note + "”", " · „" + settlement.Note + "“", " · «" + settlement.Note + "»");

        // The chip's child is cast to TextBlock to turn on wrapping and normal weight; the cast
        // throws if Chip ever returns a different child.
        var chip = CustomerCardText.Chip(text, tone);
        chip.Margin = new Thickness(0, 8, 0, 0);
        chip.HorizontalAlignment = HorizontalAlignment.Left;
        ((TextBlock)chip.Child).TextWrapping = TextWrapping.Wrap;
        ((TextBlock)chip.Child).FontWeight = FontWeights.Normal;
        return chip;
    }

    /// <summary>
    /// Lays out one delivery as five cells: time, order number, customer with address, status or
    /// payment, and amount.
    /// </summary>
    private static FrameworkElement DeliveryLine(DriverDelivery delivery)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        // A width of 0 marks the star column, so the customer and address cell takes whatever
        // width the four fixed columns leave.
        foreach (var width in new[] { 60d, 70d, 0d, 120d, 110d })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(width) });

        // A delivery that is still out shows On the road instead of its payment kind, and all its
        // cells use the alternate text colour.
        var status = delivery.Status == DeliveryStatus.OutForDelivery;
        string[] cells =
        [
            delivery.TimeUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture),
            "\u200E#" + delivery.OrderNumber.ToString(CultureInfo.InvariantCulture) + "\u200E",
            delivery.CustomerName + " – " + delivery.Address,
            status ? CustomerCardText.T("On the road", "Unterwegs", "في الطريق") : PaymentName(delivery),
            CustomerCardText.Money(delivery.Amount)
        ];
        // Every cell is trimmed with an ellipsis. Only the customer and address cell gets a
        // tooltip with the full text, and only the amount column is right-aligned and semi-bold.
        for (var column = 0; column < cells.Length; column++)
        {
            var cell = new TextBlock
            {
                Text = cells[column],
                Foreground = CustomerCardText.Brush(status ? "#7A4F10" : "#2A241F"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = column == 4 ? FontWeights.SemiBold : FontWeights.Normal,
                TextAlignment = column == 4 ? TextAlignment.Right : TextAlignment.Left,
                Margin = new Thickness(0, 4, 8, 4),
                ToolTip = column == 2 ? cells[column] : null
            };
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        return new Border
        {
            BorderBrush = CustomerCardText.Brush("#E5DCCE"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
    }

    /// <summary>
    /// Online payments are named by provider, with a generic label for any other provider. For
    /// other payment types, the Card provider gives Card and every other provider gives Cash.
    /// </summary>
    private static string PaymentName(DriverDelivery delivery) =>
        delivery.PaymentType == DeliveryPaymentType.PaidOnline
            ? delivery.Provider switch
            {
                DeliveryPaymentProvider.Lieferando => "Lieferando",
                DeliveryPaymentProvider.PayPal => "PayPal",
                _ => CustomerCardText.T("Paid online", "Online bezahlt", "مدفوع أونلاين")
            }
            : delivery.Provider == DeliveryPaymentProvider.Card
                ? CustomerCardText.T("Card", "Karte", "بطاقة")
                : CustomerCardText.T("Cash", "Bar", "نقداً");

    /// <summary>Keeps Latin amounts readable inside an Arabic line.</summary>
    private static string Ltr(string text) => CurrencyInfo.Ltr(text);

    /// <summary>
    /// The weekday name comes from the current language's culture, while the numeric date always
    /// uses the invariant dd.MM.yyyy pattern. Today and yesterday get a prefix, and any language
    /// other than Arabic or German falls back to the en-GB culture.
    /// </summary>
    private static string DayName(DateOnly day)
    {
        var culture = LocalizationManager.CurrentLanguage switch
        {
            "ar" => ArabicGregorian(),
            "de" => new CultureInfo("de-DE"),
            _ => new CultureInfo("en-GB")
        };
        var date = day.ToDateTime(TimeOnly.MinValue);
        var formatted = date.ToString("dddd", culture) + " " + date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        // Today is read again here, so a window left open past midnight labels days against the
        // new date.
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (day == today) return CustomerCardText.T("Today, ", "Heute, ", "اليوم، ") + formatted;
        if (day == today.AddDays(-1)) return CustomerCardText.T("Yesterday, ", "Gestern, ", "أمس، ") + formatted;
        return formatted;
    }

    /// <summary>
    /// Clones the Arabic culture to get a writable copy and sets its calendar to Gregorian, so the
    /// weekday name is taken from the Gregorian calendar.
    /// </summary>
    internal static CultureInfo ArabicGregorian()
    {
        var culture = (CultureInfo)new CultureInfo("ar-SY").Clone();
        culture.DateTimeFormat.Calendar = new GregorianCalendar();
        return culture;
    }

    /// <summary>
    /// Creates a button with a fixed height and a minimum width. The named style is applied only if
    /// this window can resolve it; otherwise the button keeps the default look.
    /// </summary>
    private Button Button(string text, string style)
    {
        var button = new Button { Content = text, Height = 40, MinWidth = 110, Padding = new Thickness(16, 0, 16, 0) };
        if (TryFindResource(style) is Style resourceStyle)
            button.Style = resourceStyle;
        return button;
    }

    /// <summary>
    /// Square variant used for the arrow buttons: 44 wide, no padding, a larger glyph, and the
    /// descriptive text as a tooltip.
    /// </summary>
    private Button SmallButton(string text, string tip)
    {
        var button = Button(text, "ModernButton");
        button.MinWidth = 44;
        button.Width = 44;
        button.Padding = new Thickness(0);
        button.FontSize = 22;
        button.ToolTip = tip;
        return button;
    }

    /// <summary>Parses amounts like "5", "5.5", "5,50" and locale digits (10.000,00 / 1,000.00).</summary>
    internal static bool TryParseAmount(string? text, out decimal amount)
    {
        // amount stays zero whenever the method returns false before parsing.
        amount = 0m;
        // Maps Arabic-Indic digits (U+0660–U+0669) to ASCII digits, the Arabic decimal and
        // thousands separators to comma and dot, and U+2212 minus to '-'. It then drops everything
        // else, such as spaces, letters or currency symbols.
        var raw = new string((text ?? string.Empty).Trim()
            .Select(c => c switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),
                '\u066B' => ',',
                '\u066C' => '.',
                '\u2212' => '-',
                _ => c
            })
            .Where(c => char.IsDigit(c) || c is ',' or '.' or '-').ToArray());
        // Input that keeps no digit, mark or sign, such as empty or whitespace, fails here.
        if (raw.Length == 0) return false;

        // Both marks present: the later one is the decimal separator. A single mark is the decimal separator
        // if it occurs once, unless three digits follow it in a currency without decimals.
        var lastComma = raw.LastIndexOf(',');
        var lastDot = raw.LastIndexOf('.');
        var decimalSep = -1;
        // With both marks the later one wins. Example: "10.000,00" has its last comma at index 6
        // and last dot at index 2, so index 6 is the separator; "1,000.00" picks the dot at index
        // 5.
        if (lastComma >= 0 && lastDot >= 0) decimalSep = Math.Max(lastComma, lastDot);
        else if (lastComma >= 0 || lastDot >= 0)
        {
            var last = Math.Max(lastComma, lastDot);
            var mark = raw[last];
            var after = raw.Length - last - 1;
            // With a single kind of mark: "5,50" has one comma with two digits after it, so the
            // comma is decimal and the result is 5.50. "1.000.000" has three dots, so all are
            // grouping and it gives 1000000. "1.000" gives 1000 only when the active currency has
            // no decimals, and 1.000 otherwise.
            var isGrouping = raw.Count(c => c == mark) != 1
                || (after == 3 && CurrencyInfo.Decimals(CurrencyInfo.ActiveCode) == 0);
            decimalSep = isGrouping ? -1 : last;
        }
        // Keeps digits, '-' and only the chosen separator, then turns that separator into '.' for
        // invariant parsing; every other mark is dropped as grouping.
        var normalized = new string(raw.Where((c, i) => char.IsDigit(c) || c == '-' || i == decimalSep).ToArray()).Replace(',', '.');
        // Only a leading sign and a decimal point are allowed, so a '-' anywhere but at the start,
        // or a lone "-", makes the parse fail.
        return decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out amount);
    }

    /// <summary>Small dialog: how much cash the driver hands in for a day, with a difference warning.</summary>
    private sealed class SettleDialog : Window
    {
        /// <summary>
        /// Cash the driver still has to hand in, copied from the card's balance; every difference
        /// check compares against it.
        /// </summary>
        private readonly decimal _expected;
        private readonly TextBox _amount = new()
        {
            Height = 42,
            FontSize = 20,
            Width = 200,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        private readonly TextBox _note = new()
        {
            Height = 40,
            FontSize = 15,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        private readonly TextBlock _difference = new()
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        private readonly TextBlock _error = new()
        {
            Foreground = CustomerCardText.Brush("#B0412F"),
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        /// <summary>
        /// Set only when Confirm succeeds, just before DialogResult becomes true.
        /// </summary>
        public decimal HandedIn { get; private set; }
        /// <summary>
        /// Null when no note was typed, otherwise the trimmed note.
        /// </summary>
        public string? Note { get; private set; }

        /// <summary>
        /// Builds the form, prefills the amount with the expected cash and wires live difference
        /// updates. Enter triggers Confirm through IsDefault, and the cancel button closes the
        /// dialog without a result.
        /// </summary>
        public SettleDialog(DriverDay day)
        {
            _expected = day.StillToHandIn;
            Title = CustomerCardText.T("Settle: " + day.DriverName, "Abrechnen: " + day.DriverName, "تسوية: " + day.DriverName);
            Width = 480;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = CustomerCardText.Brush("#F5EFE6");
            CustomerCardText.Directions(this);
            if (TryFindResource("ModernTextBox") is Style inputStyle)
            {
                _amount.Style = inputStyle;
                _note.Style = inputStyle;
            }
            AutomationProperties.SetAutomationId(_amount, "SettleAmount");
            AutomationProperties.SetAutomationId(_note, "SettleNote");

            var stack = new StackPanel { Margin = new Thickness(24) };
            stack.Children.Add(new TextBlock
            {
                Text = day.DriverName,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = CustomerCardText.Brush("#2A241F")
            });
            stack.Children.Add(new TextBlock
            {
                Text = CustomerCardText.T("Expected cash: " + CustomerCardText.Money(_expected),
                        "Erwartetes Bargeld: " + CustomerCardText.Money(_expected),
                        "النقود المتوقعة: " + CustomerCardText.Money(_expected)),
                FontSize = 16,
                Foreground = CustomerCardText.Brush("#4D453D"),
                Margin = new Thickness(0, 6, 0, 16)
            });

            stack.Children.Add(Label(CustomerCardText.T("Amount handed in", "Abgegebener Betrag", "المبلغ المُسلَّم")));
            var amountRow = new StackPanel { Orientation = Orientation.Horizontal };
            amountRow.Children.Add(_amount);
            amountRow.Children.Add(new TextBlock
            {
                Text = CurrencyInfo.ActiveCode,
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0),
                Foreground = CustomerCardText.Brush("#4D453D")
            });
            stack.Children.Add(amountRow);

            stack.Children.Add(_difference);
            stack.Children.Add(Label(CustomerCardText.T("Note (required if the amount differs)", "Notiz (Pflicht bei Differenz)", "ملاحظة (إلزامية عند وجود فرق)"), 14));
            stack.Children.Add(_note);
            stack.Children.Add(_error);

            var buttons = new WrapPanel { Margin = new Thickness(0, 18, 0, 0) };
            var confirm = new Button
            {
                Content = CustomerCardText.T("Confirm", "Abrechnung bestätigen", "تأكيد التسوية"),
                Height = 42,
                MinWidth = 150,
                Padding = new Thickness(16, 0, 16, 0),
                Margin = new Thickness(0, 0, 10, 0),
                IsDefault = true
            };
            if (TryFindResource("ModernPrimaryButton") is Style primaryStyle)
                confirm.Style = primaryStyle;
            AutomationProperties.SetAutomationId(confirm, "SettleConfirm");
            confirm.Click += (_, _) => Confirm();
            var cancel = new Button { Content = CustomerCardText.T("Cancel", "Abbrechen", "إلغاء"), Height = 42, MinWidth = 120, Padding = new Thickness(16, 0, 16, 0), IsCancel = true };
            if (TryFindResource("ModernButton") is Style normalStyle)
                cancel.Style = normalStyle;
            buttons.Children.Add(confirm);
            buttons.Children.Add(cancel);
            stack.Children.Add(buttons);

            Content = stack;
            // The amount is prefilled with CurrencyInfo.InputFormat in the current culture, so an
            // unchanged field is the figure the user is asked to confirm.
            _amount.Text = _expected.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture);
            // TextChanged is hooked after the prefill, so the explicit call below produces the
            // first difference text.
            _amount.TextChanged += (_, _) => ShowDifference();
            ShowDifference();
            // Selecting everything on load lets typing replace the prefilled amount.
            Loaded += (_, _) => { _amount.Focus(); _amount.SelectAll(); };
        }

        /// <summary>
        /// The optional top margin separates the note label from the difference line above it.
        /// </summary>
        private static TextBlock Label(string text, double top = 0) => new()
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = CustomerCardText.Brush("#4D453D"),
            Margin = new Thickness(0, top, 0, 6)
        };

        /// <summary>
        /// Unparsable input clears the line instead of showing an error; only Confirm reports
        /// errors. Example: expected 42.50 and typed "40" give a difference of −2.50, shown as
        /// Missing with Money(2.50).
        /// </summary>
        private void ShowDifference()
        {
            if (!TryParseAmount(_amount.Text, out var amount))
            {
                _difference.Text = string.Empty;
                return;
            }
            var diff = amount - _expected;
            if (diff == 0)
            {
                _difference.Text = CustomerCardText.T("✓ Matches the expected cash.", "✓ Stimmt mit dem erwarteten Betrag überein.", "✓ يطابق المبلغ المتوقع.");
                _difference.Foreground = CustomerCardText.Brush("#2F7A4A");
            }
            else
            {
                var amountText = CustomerCardText.Money(Math.Abs(diff));
                _difference.Text = diff < 0
                    ? CustomerCardText.T("Missing: " + amountText, "Fehlbetrag: " + amountText, "ناقص: " + amountText)
                    : CustomerCardText.T("Surplus: " + amountText, "Überschuss: " + amountText, "زائد: " + amountText);
                _difference.Foreground = CustomerCardText.Brush("#B0412F");
            }
        }

        /// <summary>
        /// Validates in order: the amount must parse, and a differing amount then needs a non-blank
        /// note. Only after both checks are HandedIn and Note set and DialogResult set to true,
        /// which closes the dialog and makes ShowDialog return true.
        /// </summary>
        private void Confirm()
        {
            if (!TryParseAmount(_amount.Text, out var amount))
            {
                _error.Text = CustomerCardText.T("Please enter a valid amount.", "Bitte einen gültigen Betrag eingeben.", "يرجى إدخال مبلغ صحيح.");
                return;
            }
            var note = _note.Text.Trim();
            // Decimal equality ignores trailing zeros, so 42.5 equals 42.50, but any cent of
            // difference requires a note.
            if (amount != _expected && note.Length == 0)
            {
                _error.Text = CustomerCardText.T("The amount differs: please write a short note (e.g. why money is missing).",
                    "Der Betrag weicht ab: bitte eine kurze Notiz schreiben (z. B. warum Geld fehlt).",
                    "يوجد فرق في المبلغ: اكتب ملاحظة قصيرة (مثلاً سبب النقص).");
                // Focus moves to the note so the reason can be typed right away.
                _note.Focus();
                return;
            }
            HandedIn = amount;
            Note = note.Length == 0 ? null : note;
            DialogResult = true;
        }
    }
}
