/*
 * Runs the delivery screen: a form for taking or editing a delivery around an embedded POS view
 * that holds the order items, and a board of active deliveries that reloads every 20 seconds while
 * it is visible. The form needs _currentRestaurant, which Loaded fills with the first restaurant
 * returned; most handlers return early while it is null. Every form action works on the POS view's
 * CurrentOrderId and on _currentDeliveryOrder when it is set, falling back to a lookup by order
 * id. Board buttons go through RunAsync, which calls a service and then rebuilds the board.
 * _isFillingCustomer stops the phone search while code writes into the customer text boxes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class DeliveryView : UserControl
{
    /// <summary>
    /// Returns one of the English, German and Arabic texts; the choice among them is made inside
    /// ReportUi.T.
    /// </summary>
    private static string T(string en, string de, string ar)
    {
        // Every board label goes through this helper, so all three texts must be supplied at each
        // call.
        return ReportUi.T(en, de, ar);
    }

    /// <summary>
    /// Turns a hex colour string into a brush with WPF's BrushConverter. A new converter and a new
    /// brush are built on every call, so each board element gets its own brush instance.
    /// </summary>
    private static Brush B(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Formats an amount in the restaurant's currency, or in EUR while no restaurant is loaded. EUR
    /// is shown with the € sign and any other code is shown as the code itself, for example "usd"
    /// becomes the suffix "USD" after CurrencyInfo.Text has formatted the number.
    /// </summary>
    private string Money(decimal amount)
    {
        // Upper-casing first means "eur" also gets the € sign on the next line.
        var code = (_currentRestaurant?.CurrencyCode ?? "EUR").ToUpperInvariant();
        var symbol = code == "EUR" ? "€" : code;
        // The formatted number and the symbol are joined with a single space and passed through
        // CurrencyInfo.Ltr as one string.
        return CurrencyInfo.Ltr(CurrencyInfo.Text(amount, code) + " " + symbol);
    }

    /// <summary>
    /// Maps a POS order id to the number shown on its board card. It is rebuilt on every board load
    /// and read by Card and Number, which both fall back to 0 for ids that are not in it.
    /// </summary>
    private readonly Dictionary<Guid, int> _deliveryPosNumbers = new();

    /// <summary>
    /// Created on the first board load by StartBoardTimer and then reused for the life of the
    /// control.
    /// </summary>
    private DispatcherTimer? _boardTimer;
    /// <summary>
    /// Set while a board load is running, so a timer tick, a refresh click and a RunAsync reload
    /// cannot rebuild the board at the same time. A call made during a load is dropped, not queued.
    /// </summary>
    private bool _boardLoading;

    /// <summary>
    /// Starts the 20-second board refresh once. Because LoadActiveDeliveriesAsync calls this on
    /// every load, the null check makes later calls do nothing. Ticks only reload when the board
    /// panel is shown and the control is visible, so the form view does not poll.
    /// </summary>
    private void StartBoardTimer()
    {
        if (_boardTimer is not null) return;
        // The timer is a DispatcherTimer, so its Tick handler runs on the UI thread and may touch
        // the board controls directly.
        _boardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _boardTimer.Tick += async (_, _) =>
        {
            // Both checks are needed: the panel can be visible inside a control that is itself
            // hidden, and the reverse.
            if (ActiveDeliveriesPanel.Visibility == Visibility.Visible && IsVisible)
                await LoadActiveDeliveriesAsync();
        };
        _boardTimer.Start();
        // These handlers are attached only once, together with the timer. The timer stops when the
        // control leaves the visual tree and restarts when it is loaded again.
        Unloaded += (_, _) => _boardTimer?.Stop();
        Loaded += (_, _) => _boardTimer?.Start();
    }

    /// <summary>
    /// Rebuilds the whole board. It fetches the active deliveries and drivers, reads the POS orders
    /// for their numbers and totals, and splits the deliveries into kitchen, ready, on-the-road and
    /// cash-waiting groups. It then fills the summary, the per-driver cash strip and the four
    /// columns. Any exception is shown in the summary text, and the loading flag is cleared in
    /// finally.
    /// </summary>
    private async Task LoadActiveDeliveriesAsync()
    {
        // A skipped call is not repeated later; the board catches up on the next tick or click.
        if (_currentRestaurant is null || _boardLoading) return;
        _boardLoading = true;
        // The first successful entry starts the periodic refresh, so the timer never runs before
        // the board has been opened once.
        StartBoardTimer();
        try
        {
            var deliveries = (await _deliveryOrderService.GetActiveAsync(_currentRestaurant.Id)).ToList();
            // The full driver list is kept for the Name lookups. Only active, undeleted drivers,
            // sorted by name, are offered in the Ready column's picker.
            var drivers = (await _deliveryDriverService.GetAllAsync(_currentRestaurant.Id, true)).ToList();
            var activeDrivers = drivers.Where(d => d.IsActive && !d.IsDeleted).OrderBy(d => d.Name).ToList();

            // The result is a dictionary keyed by POS order id. A delivery whose order is not in
            // it gets no card number, and Owed falls back to the delivery fee alone.
            var orders = await _deliveryPosView.GetDeliveryOrdersAsync(deliveries.Select(d => d.OrderId));
            // The map is cleared before it is refilled, so numbers of deliveries that are no
            // longer active do not linger.
            _deliveryPosNumbers.Clear();
            // The cash-period number is preferred and the overall order number is the fallback.
            // For example, cash-period number 7 with order number 1234 shows #7; a null
            // cash-period number shows #1234.
            foreach (var (id, order) in orders)
                _deliveryPosNumbers[id] = order.CashPeriodOrderNumber ?? order.OrderNumber;

            // What a driver is owed when he returns: the goods plus the delivery charge.
            decimal Owed(DeliveryOrder d)
                => orders.TryGetValue(d.OrderId, out var o) ? o.TotalAmount + d.DeliveryFee : d.DeliveryFee;
            // A null driver id gives an empty string, which makes Card leave out the driver line.
            // An id that is not in the list gives "?".
            string Name(Guid? id) => id is null ? "" : drivers.FirstOrDefault(x => x.Id == id)?.Name ?? "?";

            // New and Preparing orders share the kitchen column.
            var awaiting = deliveries.Where(d => d.Status is DeliveryStatus.New or DeliveryStatus.Preparing).ToList();
            var ready = deliveries.Where(d => d.Status == DeliveryStatus.Ready).ToList();
            var onTheWay = deliveries.Where(d => d.Status == DeliveryStatus.OutForDelivery).ToList();
            // This group is chosen by the AwaitsCash flag, not by status, and it is not part of
            // the open count below.
            var settling = deliveries.Where(d => d.AwaitsCash).ToList();

            // The mode button shows the count of every active delivery returned, whatever its
            // status.
            ActiveDeliveriesModeButton.Content = DeliveryText.Format("Delivery_D2DE602FF3C5", deliveries.Count);

            // Only the three status groups count as open. For example, 2 in the kitchen, 1 ready
            // and 3 on the road give 6.
            var open = awaiting.Count + ready.Count + onTheWay.Count;
            // The cash part is appended only when some delivery awaits cash; its amount is Owed
            // summed over all of them. Only the German text switches to the singular for exactly
            // one open delivery.
            ActiveDeliveriesSummaryText.Text = settling.Count == 0
                ? T($"{open} open deliveries", open == 1 ? "1 offene Lieferung" : $"{open} offene Lieferungen", $"{open} توصيلات مفتوحة")
                : T($"{open} open deliveries · {settling.Count} still to be paid in by the driver ({Money(settling.Sum(Owed))})",
                    $"{open} offene Lieferungen · {settling.Count} noch vom Fahrer abzurechnen ({Money(settling.Sum(Owed))})",
                    $"{open} توصيلات مفتوحة · {settling.Count} لم يُستلم مالها من السائق بعد ({Money(settling.Sum(Owed))})");
            // Exposes the four group sizes to UI automation as one pipe-separated string, in the
            // order kitchen, ready, road, cash — for example "2|1|3|1".
            AutomationProperties.SetItemStatus(ActiveDeliveriesSummaryText, $"{awaiting.Count}|{ready.Count}|{onTheWay.Count}|{settling.Count}");

            // Each driver is counted out separately.
            DriverCashStrip.Children.Clear();
            // One chip is made per driver who still holds money. Deliveries with a null DriverId
            // form their own group, shown with an empty name.
            foreach (var group in settling.GroupBy(d => d.DriverId))
            {
                var driverName = Name(group.Key);
                // Sums goods plus fee per delivery. For example, orders of 18.40 and 22.00 with a
                // 2.50 fee each give 45.40.
                var total = group.Sum(Owed);

                // The chip's Border, icon row and text stack are all built in code, because the
                // number of chips changes from one reload to the next.
                var chip = new Border
                {
                    Background = B("#FFF4DC"), BorderBrush = B("#E0B55A"),
                    BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(14, 8, 8, 8), Margin = new Thickness(0, 0, 10, 10)
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock
                {
                    Text = "\uE8C7", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18,
                    Foreground = B("#9A6A12"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
                });
                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                info.Children.Add(new TextBlock { Text = driverName, FontWeight = FontWeights.Bold, FontSize = 15, Foreground = B("#2A241F") });
                info.Children.Add(new TextBlock
                {
                    Text = group.Count() == 1
                        ? T($"1 delivery · {Money(total)} to hand in", $"1 Lieferung · {Money(total)} abzugeben", $"توصيلة واحدة · {Money(total)} للتسليم")
                        : T($"{group.Count()} deliveries · {Money(total)} to hand in",
                            $"{group.Count()} Lieferungen · {Money(total)} abzugeben",
                            $"{group.Count()} توصيلات · {Money(total)} للتسليم"),
                    FontSize = 13, Foreground = B("#7A5A1F")
                });
                row.Children.Add(info);
                // The chip's settle button copies the visibility of DriverSettlementButton. The
                // constructor shows that button only to users holding the ManageSettings
                // permission.
                var settle = BoardButton(T("Settle", "Abrechnen", "محاسبة"), "#9A6A12", "\uE8EF");
                settle.Margin = new Thickness(14, 0, 0, 0);
                settle.Visibility = DriverSettlementButton.Visibility;
                // The automation id is built from the driver's name, so two drivers with the same
                // name share an id.
                AutomationProperties.SetAutomationId(settle, "SettleDriver_" + driverName);
                settle.Click += async (_, _) =>
                {
                    // DriverSettlementButton_Click opens the settlement window with ShowDialog, so
                    // the board reloads only after that window is closed.
                    DriverSettlementButton_Click(settle, new RoutedEventArgs());
                    await LoadActiveDeliveriesAsync();
                };
                row.Children.Add(settle);
                chip.Child = row;
                DriverCashStrip.Children.Add(chip);
            }
            // The strip is collapsed when no driver holds money, so it takes no space.
            DriverCashStrip.Visibility = DriverCashStrip.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Each column gets its own factory for the card's action element. The Owed and Name
            // helpers are passed along so the cards show the same totals and driver names as the
            // summary.
            FillColumn(BoardKitchen, BoardKitchenCount, awaiting, d => KitchenAction(d), Owed, Name, activeDrivers);
            FillColumn(BoardReady, BoardReadyCount, ready, d => ReadyAction(d, activeDrivers), Owed, Name, activeDrivers);
            FillColumn(BoardRoad, BoardRoadCount, onTheWay, d => RoadAction(d), Owed, Name, activeDrivers);
            // The cash column's button receives the owed amount so it can print it in its label.
            FillColumn(BoardCash, BoardCashCount, settling, d => CashAction(d, Owed(d)), Owed, Name, activeDrivers);
        }
        catch (Exception ex)
        {
            // On failure only the summary shows the error; the strip and the columns keep whatever
            // state they had reached before the exception.
            ActiveDeliveriesSummaryText.Text = ReportUi.Error(ex);
        }
        finally
        {
            // Cleared on every path, including exceptions, so the next tick or click can load
            // again.
            _boardLoading = false;
        }
    }

    /// <summary>
    /// Replaces a column's cards and its count label. An empty list shows a placeholder text
    /// instead of cards. Otherwise, the cards are added oldest first, with the amount, driver name
    /// and action element for each one taken from the delegates.
    /// </summary>
    private void FillColumn(StackPanel column, TextBlock count, List<DeliveryOrder> items,
        Func<DeliveryOrder, FrameworkElement> action, Func<DeliveryOrder, decimal> total,
        Func<Guid?, string> driverName, List<RestaurantPOS.Domain.DeliveryDriver> activeDrivers)
    {
        column.Children.Clear();
        // The count label is set before the empty check, so an empty column reads 0.
        count.Text = items.Count.ToString();
        if (items.Count == 0)
        {
            column.Children.Add(new TextBlock
            {
                Text = T("Nothing here", "Nichts da", "لا شيء هنا"), FontSize = 13.5, Foreground = B("#9A8F82"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18, 0, 18)
            });
            return;
        }
        // Sorting by CreatedAtUtc puts the longest-waiting delivery at the top of each column.
        foreach (var d in items.OrderBy(x => x.CreatedAtUtc))
            column.Children.Add(Card(d, total(d), driverName(d.DriverId), action(d)));
    }

    /// <summary>
    /// Builds one board card. It holds a header with the #number and minutes elapsed, the customer
    /// name, the address, any notes, the amount with a payment badge, the driver, the column's
    /// action element and an "Open order" link. A card that is late gets a stronger, tinted border
    /// and red elapsed text.
    /// </summary>
    private FrameworkElement Card(DeliveryOrder d, decimal total, string driver, FrameworkElement action)
    {
        const double estimateMinutesLoaded = 0;
        // Whole minutes since creation. Math.Max with 0 keeps a creation time in the future from
        // showing a negative count, and the int cast truncates, so 14.9 minutes shows 14.
        var elapsed = (int)Math.Max(estimateMinutesLoaded, (DateTime.UtcNow - d.CreatedAtUtc).TotalMinutes);
        // A card is late once elapsed exceeds the estimate; with an estimate of 45, 46 minutes is
        // late and 45 is not. Cards awaiting the driver's cash are never marked late.
        var late = !d.AwaitsCash && elapsed > d.EstimatedDeliveryMinutes;

        var card = new Border
        {
            Background = Brushes.White, BorderBrush = B(late ? "#E0A39A" : "#D8CFC2"),
            BorderThickness = new Thickness(late ? 1.5 : 1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10)
        };
        var stack = new StackPanel();
        card.Child = stack;

        var header = new DockPanel();
        // The number is 0 when the order had no entry. The header then shows no number, and the
        // automation ids end in _0.
        var pos = _deliveryPosNumbers.TryGetValue(d.OrderId, out var n) ? n : 0;
        // The tooltip shows the creation time converted to local time as HH:mm.
        var elapsedText = new TextBlock
        {
            Text = T($"{elapsed} min", $"{elapsed} Min.", $"{elapsed} د"), FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = B(late ? "#B0412F" : "#6E645A"), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = d.CreatedAtUtc.ToLocalTime().ToString("HH:mm")
        };
        // The dock must be set before the element is added. The number text is added last, so it
        // fills the remaining width, because a DockPanel's last child fills by default.
        DockPanel.SetDock(elapsedText, Dock.Right);
        header.Children.Add(elapsedText);
        header.Children.Add(new TextBlock
        {
            Text = pos > 0 ? CurrencyInfo.Ltr("#" + pos) : "", FontSize = 17, FontWeight = FontWeights.Bold, Foreground = B("#1F6B5E")
        });
        stack.Children.Add(header);

        stack.Children.Add(new TextBlock
        {
            Text = d.CustomerFullName, FontSize = 15.5, FontWeight = FontWeights.SemiBold, Foreground = B("#2A241F"),
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0)
        });
        // The address is joined as "Street HouseNumber, PostalCode City" and then trimmed of
        // spaces and commas at both ends. With street and house number empty, "  , 12345 Town"
        // becomes "12345 Town"; with all parts empty, the line is blank.
        stack.Children.Add(new TextBlock
        {
            Text = $"{d.Street} {d.HouseNumber}, {d.PostalCode} {d.City}".Trim(' ', ','), FontSize = 13,
            Foreground = B("#6E645A"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
        });

        // The notes line is added only when the notes contain more than whitespace.
        if (!string.IsNullOrWhiteSpace(d.CustomerNotes))
        {
            stack.Children.Add(new TextBlock
            {
                Text = d.CustomerNotes, FontSize = 12.5, FontStyle = FontStyles.Italic, Foreground = B("#8C6A2E"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
            });
        }

        var amounts = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        amounts.Children.Add(new TextBlock
        {
            Text = Money(total), FontSize = 16, FontWeight = FontWeights.Bold, Foreground = B("#2A241F"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
        });
        // Online payment takes priority for the badge. Otherwise, any provider except Card is
        // labelled cash, and Card is labelled card at the door.
        var paid = d.PaymentType == DeliveryPaymentType.PaidOnline;
        // The tuple carries the label, the text colour and the background colour, so the three
        // branches share one Border below. For an online payment, the provider's name is appended
        // only for the two providers named here.
        var (text, fg, bg) = paid
            ? (T("Paid online", "Online bezahlt", "مدفوع أونلاين") + (d.PaymentProvider == DeliveryPaymentProvider.PayPal ? " · PayPal" : d.PaymentProvider == DeliveryPaymentProvider.Lieferando ? " · Lieferando" : ""), "#1F6B5E", "#E3F0EC")
            : d.PaymentProvider != DeliveryPaymentProvider.Card
                ? (T("Cash", "Bar", "نقداً"), "#9A6A12", "#FFF4DC")
                : (T("Card at the door", "Karte an der Tür", "بطاقة عند الباب"), "#4C5C6B", "#E4E8EC");
        amounts.Children.Add(new Border
        {
            Background = B(bg), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = B(fg) }
        });
        stack.Children.Add(amounts);

        // A card that belongs with a driver shows which one, whatever column it is in.
        if (driver.Length > 0)
        {
            // The driver is empty when the delivery has no DriverId, so unassigned cards skip this
            // line; an unknown driver shows as "?".
            stack.Children.Add(new TextBlock
            {
                Text = T("Driver: ", "Fahrer: ", "السائق: ") + driver, FontSize = 13, Foreground = B("#4D453D"),
                Margin = new Thickness(0, 6, 0, 0)
            });
        }

        // Setting the margin here overrides any margin the action factory gave its element.
        action.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(action);

        // Anyone seeing this should be able to look at the order itself.
        var openOrder = new Button
        {
            Content = T("Open order", "Bestellung öffnen", "فتح الطلب"), Tag = d.OrderId, Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = B("#1F6B5E"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(6, 2, 6, 2)
        };
        // The automation id is built from the card's number, so every card with number 0 shares
        // the same id.
        AutomationProperties.SetAutomationId(openOrder, "OpenDelivery_" + pos);
        // The Tag holds the POS order id, which ActiveDeliveryOpenOrderButton_Click reads back to
        // load the order into the form.
        openOrder.Click += ActiveDeliveryOpenOrderButton_Click;
        stack.Children.Add(openOrder);

        AutomationProperties.SetAutomationId(card, "DeliveryCard_" + pos);
        return card;
    }

    /// <summary>
    /// Builds the full-width board button, at least 42 high, and leaves its icon and colour styling
    /// to ReportUi.StyleButton.
    /// </summary>
    private static Button BoardButton(string text, string color, string glyph)
    {
        var button = new Button { Content = text, MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Stretch };
        ReportUi.StyleButton(button, glyph, color);
        return button;
    }

    /// <summary>
    /// The kitchen column's action moves a delivery straight to Ready. RunAsync disables the button
    /// during the call and reloads the board afterwards.
    /// </summary>
    private Button KitchenAction(DeliveryOrder d)
    {
        var button = BoardButton(T("Ready to go", "Fertig zur Abfahrt", "جاهز للانطلاق"), "#1F6B5E", "\uE73E");
        AutomationProperties.SetAutomationId(button, "BoardReady_" + Number(d));
        // The restaurant cannot be null here, because the board only builds cards after
        // LoadActiveDeliveriesAsync has checked it.
        button.Click += async (_, _) => await RunAsync(button, () => _deliveryOrderService.UpdateStatusAsync(_currentRestaurant!.Id, d.Id, DeliveryStatus.Ready));
        return button;
    }

    /// <summary>
    /// The Ready column's action. With no active drivers it shows a hint and a button that opens
    /// driver management and then reloads the board. Otherwise it offers a driver picker and a send
    /// button that assigns the chosen driver and marks the delivery out for delivery.
    /// </summary>
    private FrameworkElement ReadyAction(DeliveryOrder d, List<RestaurantPOS.Domain.DeliveryDriver> drivers)
    {
        var panel = new StackPanel();
        if (drivers.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = T("No driver yet – add one under “Drivers”.", "Noch kein Fahrer – unter „Fahrer“ anlegen.", "لا يوجد سائق بعد – أضفه من «السائقون»."), FontSize = 13,
                Foreground = B("#B0412F"), TextWrapping = TextWrapping.Wrap
            });
            var manage = BoardButton(T("Drivers", "Fahrer", "السائقون"), "#4C5C6B", "\uE716");
            manage.Margin = new Thickness(0, 6, 0, 0);
            manage.Click += async (_, _) =>
            {
                // ManageDeliveryDriversButton_Click opens its window with ShowDialog before its
                // first await, so the board reload starts only after that window is closed.
                ManageDeliveryDriversButton_Click(manage, new RoutedEventArgs());
                await LoadActiveDeliveriesAsync();
            };
            panel.Children.Add(manage);
            return panel;
        }

        var choose = new ComboBox { Height = 38, FontSize = 14, Margin = new Thickness(0, 0, 0, 6) };
        AutomationProperties.SetAutomationId(choose, "BoardDriver_" + Number(d));
        foreach (var driver in drivers)
            choose.Items.Add(new ComboBoxItem { Content = driver.Name, Tag = driver });
        // The picker starts on the driver already assigned, if that driver is still active.
        // Failing that, it starts on the sole driver when there is exactly one, and otherwise on
        // nothing. For example, a deactivated assigned driver with three active drivers leaves
        // nothing selected.
        var currentDriver = drivers.FirstOrDefault(x => x.Id == d.DriverId) ?? (drivers.Count == 1 ? drivers[0] : null);
        // IndexOf lines up with the picker's items because they were added in the same order as
        // the drivers list.
        choose.SelectedIndex = currentDriver is null ? -1 : drivers.IndexOf(currentDriver);
        panel.Children.Add(choose);

        var send = BoardButton(T("Send out", "Losschicken", "إرسال مع السائق"), "#2E6E80", "\uE806");
        AutomationProperties.SetAutomationId(send, "BoardSend_" + Number(d));
        send.Click += async (_, _) =>
        {
            // The pattern both checks that something is selected and pulls out the driver stored
            // in the item's Tag.
            if (choose.SelectedItem is not ComboBoxItem { Tag: RestaurantPOS.Domain.DeliveryDriver driver })
            {
                MessageBox.Show(T("Please choose a driver.", "Bitte einen Fahrer wählen.", "اختر السائق أولاً."),
                    DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The two calls run in order. If the assignment throws, the status stays unchanged; if
            // the status change throws, the driver stays assigned. Either way, RunAsync shows the
            // error and reloads the board.
            await RunAsync(send, async () =>
            {
                await _deliveryOrderService.AssignDriverAsync(_currentRestaurant!.Id, d.Id, driver.Id);
                await _deliveryOrderService.UpdateStatusAsync(_currentRestaurant!.Id, d.Id, DeliveryStatus.OutForDelivery);
            });
        };
        panel.Children.Add(send);
        return panel;
    }

    /// <summary>
    /// The road column's action marks a delivery Delivered after a confirmation. A cash-on-delivery
    /// order gets a longer question, which tells the user the order will wait in the cash column
    /// until the driver hands the money in.
    /// </summary>
    private Button RoadAction(DeliveryOrder d)
    {
        var button = BoardButton(T("Delivered", "Zugestellt", "تم التوصيل"), "#2F7A4A", "\uE930");
        AutomationProperties.SetAutomationId(button, "BoardDelivered_" + Number(d));
        button.Click += async (_, _) =>
        {
            var question = d.PaymentType == DeliveryPaymentType.PayOnDelivery && d.PaymentProvider == DeliveryPaymentProvider.Cash
                ? T("Was the order handed over and paid in cash to the driver? The order then waits under “Money with driver” until he hands the money in.", "Wurde die Bestellung übergeben und dem Fahrer bar bezahlt? Sie wartet dann unter „Geld beim Fahrer“, bis er das Geld abgibt.", "هل سُلّم الطلب ودفع الزبون نقداً للسائق؟ سيبقى الطلب في «المال مع السائق» حتى يسلّم المال.")
                : T("Was the order handed over to the customer?", "Wurde die Bestellung an den Kunden übergeben?", "هل سُلّم الطلب للزبون؟");
            // When the environment variable is exactly "yes", the dialog is skipped and the status
            // change runs directly. Any other value, or none, requires a Yes answer.
            if (System.Environment.GetEnvironmentVariable("RESTAURANTPOS_TEST_CONFIRM") != "yes"
                && MessageBox.Show(question, DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            await RunAsync(button, () => _deliveryOrderService.UpdateStatusAsync(_currentRestaurant!.Id, d.Id, DeliveryStatus.Delivered));
        };
        return button;
    }

    /// <summary>
    /// The cash column's action records that the driver has handed in this delivery's money. The
    /// amount appears only in the button text and the confirmation; CollectAsync receives just the
    /// restaurant and delivery ids.
    /// </summary>
    private Button CashAction(DeliveryOrder d, decimal amount)
    {
        var button = BoardButton(T("Money received ", "Geld erhalten ", "استلمت المال ") + Money(amount), "#9A6A12", "\uE8C7");
        AutomationProperties.SetAutomationId(button, "BoardCollect_" + Number(d));
        button.Click += async (_, _) =>
        {
            // The same environment variable as in RoadAction skips the confirmation when it is
            // "yes".
            if (System.Environment.GetEnvironmentVariable("RESTAURANTPOS_TEST_CONFIRM") != "yes"
                && MessageBox.Show(T("Did you receive " + Money(amount) + " from the driver for this order?",
                        "Haben Sie " + Money(amount) + " vom Fahrer für diese Bestellung erhalten?",
                        "هل استلمت " + Money(amount) + " من السائق لهذا الطلب؟"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                    != MessageBoxResult.Yes)
                return;
            await RunAsync(button, () => _deliveryDriverService.CollectAsync(_currentRestaurant!.Id, d.Id));
        };
        return button;
    }

    /// <summary>
    /// Gives the number shown on a delivery's card, or 0 when it has none; it is used to build the
    /// board automation ids.
    /// </summary>
    private int Number(DeliveryOrder d) => _deliveryPosNumbers.TryGetValue(d.OrderId, out var n) ? n : 0;

    /// <summary>
    /// Runs one board action with its button disabled, shows any exception as a warning, and
    /// re-enables the button. It then reloads the board whether the action succeeded or failed. If
    /// a load is already running, that reload is dropped.
    /// </summary>
    private async Task RunAsync(Button button, Func<Task> work)
    {
        button.IsEnabled = false;
        try { await work(); }
        catch (Exception ex) { MessageBox.Show(ReportUi.Error(ex), DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { button.IsEnabled = true; }
        // The reload runs after finally, so even a failed action refreshes the columns.
        await LoadActiveDeliveriesAsync();
    }

    /// <summary>
    /// Hides the driver settlement button unless the logged-in user holds ManageSettings, and
    /// collapses it when no user is logged in. It then resolves the services and attaches the
    /// Loaded handler. Finally, it creates the embedded POS view in delivery mode, whose
    /// CurrentOrderId every form action uses.
    /// </summary>
    public DeliveryView(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        DeliveryText.Configure(this);
        DriverSettlementButton.Visibility =
            CurrentUserSession.User is { } user
            && RolePermissions.HasPermission(user, AppPermission.ManageSettings)
                ? Visibility.Visible : Visibility.Collapsed;

        _serviceProvider = serviceProvider;
        // GetRequiredService throws when a service is not registered, so a missing registration
        // makes the constructor fail.
        _customerService = ServiceProviderServiceExtensions.GetRequiredService<ICustomerService>(serviceProvider);
        _deliveryDriverService = ServiceProviderServiceExtensions.GetRequiredService<IDeliveryDriverService>(serviceProvider);
        _deliveryOrderService = ServiceProviderServiceExtensions.GetRequiredService<IDeliveryOrderService>(serviceProvider);
        _restaurantService = ServiceProviderServiceExtensions.GetRequiredService<IRestaurantService>(serviceProvider);
        _deliveryRouteService = ServiceProviderServiceExtensions.GetRequiredService<IDeliveryRouteService>(serviceProvider);
        _deliveryZoneService = ServiceProviderServiceExtensions.GetRequiredService<IDeliveryZoneService>(serviceProvider);

        Loaded += DeliveryView_Loaded;

        // The POS view lives as long as this control, and ResetDeliveryForm restarts its order
        // instead of replacing it.
        _deliveryPosView = new POSView(serviceProvider, OrderType.Delivery, embeddedDeliveryMode: true);
        DeliveryPosHost.Content = _deliveryPosView;
    }

    private readonly IServiceProvider _serviceProvider;
    private readonly POSView _deliveryPosView;
    private readonly ICustomerService _customerService;
    private readonly IDeliveryDriverService _deliveryDriverService;
    private readonly IDeliveryOrderService _deliveryOrderService;
    private readonly IRestaurantService _restaurantService;
    private readonly IDeliveryRouteService _deliveryRouteService;
    private readonly IDeliveryZoneService _deliveryZoneService;

    /// <summary>
    /// Null until Loaded has fetched a restaurant. DeliverySettingsButton_Click replaces it with a
    /// fresh copy, and CustomerCardButton_Click updates its loyalty rule.
    /// </summary>
    private Restaurant? _currentRestaurant;
    /// <summary>
    /// Set by FillCustomerFields and by opening an order from the board; cleared by
    /// ResetDeliveryForm. Saving a delivery needs it to be non-null after the customer is saved.
    /// </summary>
    private Customer? _currentCustomer;
    /// <summary>
    /// The delivery record the form is working on. The cancel, close, status, driver and print
    /// handlers use it ahead of a lookup by the POS order id.
    /// </summary>
    private DeliveryOrder? _currentDeliveryOrder;
    /// <summary>
    /// Set only by a successful route calculation and read by the map button.
    /// </summary>
    private DeliveryRouteResult? _lastDeliveryRoute;
    /// <summary>
    /// Set by the zone picker's SelectionChanged and cleared whenever the picker loses its
    /// selection; in zone mode a new delivery cannot be saved without it.
    /// </summary>
    private DeliveryZone? _selectedDeliveryZone;
    /// <summary>
    /// Each phone keystroke replaces this source, which cancels the previous search's delay.
    /// </summary>
    private CancellationTokenSource? _phoneSearchCancellation;
    /// <summary>
    /// True while code writes into the customer text boxes, so PhoneTextBox_TextChanged neither
    /// searches nor hides the customer card.
    /// </summary>
    private bool _isFillingCustomer;

    /// <summary>
    /// Runs on each Loaded event. It takes the first restaurant returned, loads the driver picker,
    /// applies the fee mode, and preselects the first payment type. Any failure is shown in an
    /// error dialog.
    /// </summary>
    private async void DeliveryView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _currentRestaurant = (await _restaurantService.GetAllAsync()).FirstOrDefault();
            if (_currentRestaurant is not null)
            {
                await LoadDeliveryDriversAsync();
                await ApplyDeliveryCalculationModeAsync();

                // Setting the index raises SelectionChanged, which rebuilds the providers when the
                // index changes. The explicit call below covers the case where index 0 was already
                // selected and no event fires.
                DeliveryPaymentTypeComboBox.SelectedIndex = 0;
                UpdateDeliveryPaymentProviders();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_1A0766C5DC2B", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Switches to the form with empty fields and a fresh POS order, and puts the cursor in the
    /// phone box.
    /// </summary>
    private void NewDeliveryModeButton_Click(object sender, RoutedEventArgs e)
    {
        ResetDeliveryForm();
        DeliverySaveStatusText.Text = string.Empty;
        ActiveDeliveriesPanel.Visibility = Visibility.Collapsed;
        NewDeliveryPanel.Visibility = Visibility.Visible;
        PhoneTextBox.BringIntoView();
        PhoneTextBox.Focus();
    }

    /// <summary>
    /// Switches to the board and rebuilds it straight away instead of waiting for the timer.
    /// </summary>
    private async void ActiveDeliveriesModeButton_Click(object sender, RoutedEventArgs e)
    {
        NewDeliveryPanel.Visibility = Visibility.Collapsed;
        ActiveDeliveriesPanel.Visibility = Visibility.Visible;
        await LoadActiveDeliveriesAsync();
    }

    private async void RefreshActiveDeliveriesButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadActiveDeliveriesAsync();
    }

    /// <summary>
    /// Loads a board card's order into the form. The delivery record is fetched by POS order id,
    /// and the order is loaded into the embedded POS view. Only then are the customer, fee,
    /// minutes, status, driver and payment fields filled and the form shown. The button is disabled
    /// for the whole run.
    /// </summary>
    private async void ActiveDeliveryOpenOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;
        if (sender is not Button button || button.Tag is not Guid orderId) return;

        button.IsEnabled = false;
        try
        {
            var opened = await _deliveryOrderService.GetByOrderIdAsync(_currentRestaurant.Id, orderId);
            if (opened is null)
            {
                MessageBox.Show(DeliveryText.Get("Delivery_14DE7DBB035D"), DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The POS load comes before any field is written, so a failure leaves the form as it
            // was and only refreshes the board.
            if (!await _deliveryPosView.LoadExistingDeliveryOrderAsync(orderId))
            {
                MessageBox.Show(DeliveryText.Get("Delivery_63BB0DB0C809"), DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                await LoadActiveDeliveriesAsync();
                return;
            }

            _currentDeliveryOrder = opened;
            // The customer is looked up by phone and assigned directly, without
            // FillCustomerFields, so the text boxes below take their values from the delivery
            // record.
            _currentCustomer = await _customerService.FindByPhoneAsync(_currentRestaurant.Id, opened.CustomerPhone);

            // The flag stops PhoneTextBox_TextChanged from starting a search or hiding the card
            // while the fields are written.
            _isFillingCustomer = true;
            try
            {
                PhoneTextBox.Text = opened.CustomerPhone;
                FullNameTextBox.Text = opened.CustomerFullName;
                EmailTextBox.Text = opened.CustomerEmail ?? string.Empty;
                StreetTextBox.Text = opened.Street;
                HouseNumberTextBox.Text = opened.HouseNumber;
                PostalCodeTextBox.Text = opened.PostalCode;
                CityTextBox.Text = opened.City;
                CustomerNotesTextBox.Text = opened.CustomerNotes ?? string.Empty;
            }
            finally
            {
                _isFillingCustomer = false;
            }

            // The fee is written with the invariant culture and CurrencyInfo.InputFormat, so
            // TryGetDeliveryDetails can parse it back.
            DeliveryFeeTextBox.Text = opened.DeliveryFee.ToString(CurrencyInfo.InputFormat, CultureInfo.InvariantCulture);
            EstimatedDeliveryMinutesTextBox.Text = opened.EstimatedDeliveryMinutes.ToString();
            SetDeliveryStatusSelection(opened.Status);

            // The driver picker's items are DeliveryDriver objects, so the match is by id. Nothing
            // is selected when the delivery is unassigned or its driver is not in the active list.
            DeliveryDriverComboBox.SelectedItem = DeliveryDriverComboBox.Items.OfType<RestaurantPOS.Domain.DeliveryDriver>()
                .FirstOrDefault(driver => opened.DriverId.HasValue && driver.Id == opened.DriverId.Value);

            SelectDeliveryPayment(opened.PaymentType, opened.PaymentProvider);

            ActiveDeliveriesPanel.Visibility = Visibility.Collapsed;
            NewDeliveryPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            MessageBox.Show(DeliveryText.Format("Delivery_AA13A0AE9C25", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Selects the payment type whose Tag matches the enum name, rebuilds the provider list for
    /// that type, and then selects the matching provider. If the provider is not in the rebuilt
    /// list, the fallback chosen by UpdateDeliveryPaymentProviders stays selected.
    /// </summary>
    private void SelectDeliveryPayment(DeliveryPaymentType paymentType, DeliveryPaymentProvider paymentProvider)
    {
        foreach (var item in DeliveryPaymentTypeComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), paymentType.ToString(), StringComparison.Ordinal))
            {
                DeliveryPaymentTypeComboBox.SelectedItem = item;
                break;
            }
        }

        // This must run between the two loops, because the provider list depends on the selected
        // type.
        UpdateDeliveryPaymentProviders();

        foreach (var item in DeliveryPaymentProviderComboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is DeliveryPaymentProvider provider && provider == paymentProvider)
            {
                DeliveryPaymentProviderComboBox.SelectedItem = item;
                break;
            }
        }
    }

    /// <summary>
    /// Debounced phone search. It runs 250 ms after the last keystroke and shows matching customers
    /// as suggestions. Only a change in the digits of the number hides the customer card shown so
    /// far.
    /// </summary>
    private async void PhoneTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isFillingCustomer || _currentRestaurant is null) return;

        var phone = PhoneTextBox.Text.Trim();

        if (_currentCustomer is not null)
        {
            // Only digits are compared, so "0171 234" and "0171234" count as the same number and
            // the card stays.
            var currentDigits = new string(phone.Where(char.IsDigit).ToArray());
            var shownDigits = new string(_currentCustomer.Phone.Where(char.IsDigit).ToArray());

            // Only drop the shown customer when the digits of the number really changed.
            if (currentDigits != shownDigits)
                HideCustomerCard();
        }

        // The previous search is cancelled before its source is disposed, and a new source is
        // created for this keystroke.
        _phoneSearchCancellation?.Cancel();
        _phoneSearchCancellation?.Dispose();
        _phoneSearchCancellation = new CancellationTokenSource();
        // A local copy is kept so the checks below refer to this keystroke's source, even after a
        // later keystroke has replaced the field.
        var cancellation = _phoneSearchCancellation;

        // A blank box hides the suggestions without searching.
        if (string.IsNullOrWhiteSpace(phone))
        {
            HidePhoneSuggestions();
            return;
        }

        try
        {
            // A keystroke during this delay cancels it. The resulting OperationCanceledException
            // is caught by the empty catch below.
            await Task.Delay(250, cancellation.Token);

            var matches = (await _customerService.SearchByPhoneAsync(
                _currentRestaurant.Id, phone, 8)).ToList();

            // The search call itself receives no token, so results that belong to an earlier
            // keystroke are discarded here.
            if (cancellation.IsCancellationRequested) return;

            PhoneSuggestionsList.ItemsSource = matches;
            // The suggestion box is shown only when something matched.
            PhoneSuggestionsBorder.Visibility =
                matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Other failures hide the suggestions and show an error dialog.
            HidePhoneSuggestions();
            MessageBox.Show(DeliveryText.Format("Delivery_3F33CF528DAF", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Leaving the phone box tries an exact lookup, so a complete number fills the form without
    /// picking a suggestion.
    /// </summary>
    private async void PhoneTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        await TryLoadCustomerByPhoneAsync();
    }

    /// <summary>
    /// Tab is marked handled so the default focus move does not happen. The lookup finishes before
    /// focus goes to the name box.
    /// </summary>
    private async void PhoneTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Tab) return;

        e.Handled = true;
        await TryLoadCustomerByPhoneAsync();
        FullNameTextBox.Focus();
    }

    /// <summary>
    /// HidePhoneSuggestions sets SelectedItem to null, which raises this event again; the type
    /// check returns on that second call.
    /// </summary>
    private void PhoneSuggestionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PhoneSuggestionsList.SelectedItem is not Customer customer) return;
        SelectSuggestedCustomer(customer);
    }

    /// <summary>
    /// A double click takes the same path as a selection change.
    /// </summary>
    private void PhoneSuggestionsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (PhoneSuggestionsList.SelectedItem is not Customer customer) return;
        SelectSuggestedCustomer(customer);
    }

    /// <summary>
    /// Fills the form from a picked suggestion. The pending search is cancelled first, so its
    /// results cannot reopen the list. Writing the phone box under the flag stops a new search from
    /// starting.
    /// </summary>
    private void SelectSuggestedCustomer(Customer customer)
    {
        _phoneSearchCancellation?.Cancel();

        _isFillingCustomer = true;
        try
        {
            PhoneTextBox.Text = customer.Phone;
            FillCustomerFields(customer);
        }
        finally
        {
            _isFillingCustomer = false;
        }

        HidePhoneSuggestions();
        FullNameTextBox.Focus();
    }

    /// <summary>
    /// Clears both the items and the selection, so reopening the list starts with nothing selected.
    /// </summary>
    private void HidePhoneSuggestions()
    {
        PhoneSuggestionsList.ItemsSource = null;
        PhoneSuggestionsList.SelectedItem = null;
        PhoneSuggestionsBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Exact phone lookup used on Tab and when focus leaves the box. It does nothing for a blank
    /// box or when no customer matches. Any failure is shown in an error dialog.
    /// </summary>
    private async Task TryLoadCustomerByPhoneAsync()
    {
        if (_currentRestaurant is null)
            return;

        var phone = PhoneTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(phone))
            return;

        try
        {
            var customer = await _customerService.FindByPhoneAsync(_currentRestaurant.Id, phone);
            // If the box was edited while the lookup ran, the result is dropped; the trimmed text
            // must match ordinally.
            if (customer is null || !string.Equals(PhoneTextBox.Text.Trim(), phone, StringComparison.Ordinal))
                return;

            _isFillingCustomer = true;
            try
            {
                FillCustomerFields(customer);
            }
            finally
            {
                _isFillingCustomer = false;
            }

            HidePhoneSuggestions();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_4BC76734B88F", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Route calculation needs the restaurant's address plus street, postal code and city. The
    /// house number is optional.
    /// </summary>
    private void UpdateDeliveryRouteButtonState()
    {
        CalculateDeliveryRouteButton.IsEnabled =
            _currentRestaurant is not null &&
            !string.IsNullOrWhiteSpace(_currentRestaurant.Address) &&
            !string.IsNullOrWhiteSpace(StreetTextBox.Text) &&
            !string.IsNullOrWhiteSpace(PostalCodeTextBox.Text) &&
            !string.IsNullOrWhiteSpace(CityTextBox.Text);
    }

    /// <summary>
    /// Any edit to the address resets the distance and driving-time labels and re-checks the route
    /// button.
    /// </summary>
    private void DeliveryAddressTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        DeliveryDistanceText.Text = DeliveryText.Get("Delivery_87FA501E1052");
        DeliveryDrivingTimeText.Text = DeliveryText.Get("Delivery_ABCEB02A64D7");

        UpdateDeliveryRouteButtonState();
    }

    /// <summary>
    /// Opens the delivery settings dialog, then re-reads the restaurant and applies its fee mode
    /// again, so a change between zone and route mode takes effect at once.
    /// </summary>
    private async void DeliverySettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_C64E8C01CE43"),
                DeliveryText.Get("Delivery_084563113E92"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var settingsWindow = new DeliverySettingsWindow(
            _restaurantService,
            _serviceProvider.GetRequiredService<IDeliveryZoneService>(),
            _currentRestaurant.Id)
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog blocks until the window closes, so the refresh below sees the saved settings.
        settingsWindow.ShowDialog();

        try
        {
            var refreshedRestaurant = await _restaurantService.GetByIdAsync(_currentRestaurant.Id);
            if (refreshedRestaurant is not null)
            {
                _currentRestaurant = refreshedRestaurant;
                await ApplyDeliveryCalculationModeAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Switches the fee entry between zone mode and route mode. Zone mode shows the zone picker,
    /// loads this restaurant's zones and makes the fee box read-only. Route mode shows the route
    /// panel and lets the fee be typed. Any previous zone choice is cleared in both modes.
    /// </summary>
    private async Task ApplyDeliveryCalculationModeAsync()
    {
        if (_currentRestaurant is null) return;

        var isZoneMode = _currentRestaurant.DeliveryCalculationMode == DeliveryCalculationMode.Zone;

        DeliveryRoutePanel.Visibility = isZoneMode ? Visibility.Collapsed : Visibility.Visible;
        DeliveryZonePanel.Visibility = isZoneMode ? Visibility.Visible : Visibility.Collapsed;

        // Clearing the picker's selection raises SelectionChanged, which also sets the field to
        // null.
        _selectedDeliveryZone = null;
        DeliveryZoneComboBox.SelectedItem = null;

        if (isZoneMode)
        {
            var zones = await _deliveryZoneService.GetByRestaurantIdAsync(_currentRestaurant.Id);
            DeliveryZoneComboBox.ItemsSource = zones;

            DeliveryFeeTextBox.IsReadOnly = true;
            DeliveryFeeTextBox.Text = CurrencyInfo.InputFormat;

            // The hint differs depending on whether the restaurant has any zones.
            DeliveryZoneHintText.Text = zones.Count > 0
                ? DeliveryText.Get("Delivery_34232095517E")
                : DeliveryText.Get("Delivery_E573DB3823BF");
        }
        else
        {
            DeliveryZoneComboBox.ItemsSource = null;

            DeliveryFeeTextBox.IsReadOnly = false;
            DeliveryZoneHintText.Text = string.Empty;

            UpdateDeliveryRouteButtonState();
        }
    }

    /// <summary>
    /// Stores the picked zone and writes its fee into the read-only fee box, using the invariant
    /// format that TryGetDeliveryDetails parses. Losing the selection clears the field.
    /// </summary>
    private void DeliveryZoneComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DeliveryZoneComboBox.SelectedItem is not DeliveryZone selectedZone)
        {
            _selectedDeliveryZone = null;
            return;
        }

        _selectedDeliveryZone = selectedZone;

        DeliveryFeeTextBox.Text = selectedZone.DeliveryFee.ToString(
            CurrencyInfo.InputFormat,
            System.Globalization.CultureInfo.InvariantCulture);

        DeliveryZoneHintText.Text = DeliveryText.Format("Delivery_FF871ACA1626", selectedZone.DeliveryFee);
    }

    /// <summary>
    /// Asks the route service for distance and driving time from the restaurant's address to the
    /// customer's. Blank address parts are left out of the joined text. For example, street "Main
    /// St", number "5", an empty postal code and city "Town" give "Main St 5, Town".
    /// </summary>
    private async void CalculateDeliveryRouteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null || string.IsNullOrWhiteSpace(_currentRestaurant.Address))
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_CB9392DBCD8F"),
                DeliveryText.Get("Delivery_C5EE35BBBEF2"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var customerAddress = string.Join(", ", new[]
        {
            DeliveryText.Render($"{StreetTextBox.Text.Trim()} {HouseNumberTextBox.Text.Trim()}").Trim(),
            PostalCodeTextBox.Text.Trim(),
            CityTextBox.Text.Trim()
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        if (string.IsNullOrWhiteSpace(customerAddress))
            return;

        // The button is disabled during the request. In finally it is re-evaluated by
        // UpdateDeliveryRouteButtonState, not simply re-enabled.
        CalculateDeliveryRouteButton.IsEnabled = false;
        DeliveryDistanceText.Text = "...";
        DeliveryDrivingTimeText.Text = "...";

        try
        {
            var route = await _deliveryRouteService.GetRouteAsync(
                _currentRestaurant.Address,
                customerAddress);

            // A null route resets the labels and shows an information dialog; _lastDeliveryRoute
            // is left unchanged.
            if (route is null)
            {
                DeliveryDistanceText.Text = DeliveryText.Get("Delivery_87FA501E1052");
                DeliveryDrivingTimeText.Text = DeliveryText.Get("Delivery_ABCEB02A64D7");

                MessageBox.Show(
                    DeliveryText.Get("Delivery_78F2C70180D8"),
                    DeliveryText.Get("Delivery_C5EE35BBBEF2"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            DeliveryDistanceText.Text = DeliveryText.Format("Delivery_0BB86DA1E3BF", route.DistanceKilometers);
            DeliveryDrivingTimeText.Text = DeliveryText.Format("Delivery_02AEE88761CF", route.DrivingMinutes);
            // Storing the route is what makes the map button usable.
            _lastDeliveryRoute = route;
            ShowDeliveryMapButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            DeliveryDistanceText.Text = DeliveryText.Get("Delivery_87FA501E1052");
            DeliveryDrivingTimeText.Text = DeliveryText.Get("Delivery_ABCEB02A64D7");

            MessageBox.Show(
                DeliveryText.Format("Delivery_A905AC30F954", ex.Message),
                DeliveryText.Get("Delivery_C5EE35BBBEF2"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            UpdateDeliveryRouteButtonState();
        }
    }

    /// <summary>
    /// Opens the computed route in the browser on openstreetmap.org, using the car engine. The
    /// coordinates are written with the invariant culture so they always use a decimal point.
    /// </summary>
    private void ShowDeliveryMapButton_Click(object sender, RoutedEventArgs e)
    {
        if (_lastDeliveryRoute is null) return;

        var restaurantLat = _lastDeliveryRoute.RestaurantLatitude.ToString(CultureInfo.InvariantCulture);
        var restaurantLon = _lastDeliveryRoute.RestaurantLongitude.ToString(CultureInfo.InvariantCulture);
        var customerLat = _lastDeliveryRoute.CustomerLatitude.ToString(CultureInfo.InvariantCulture);
        var customerLon = _lastDeliveryRoute.CustomerLongitude.ToString(CultureInfo.InvariantCulture);

        // %2C is a URL-encoded comma between latitude and longitude, and %3B is a semicolon
        // between the two points.
        var url =
            "https://www.openstreetmap.org/directions?engine=fossgis_osrm_car" +
            DeliveryText.Render($"&route={restaurantLat}%2C{restaurantLon}%3B") +
            DeliveryText.Render($"{customerLat}%2C{customerLon}");

        // With UseShellExecute the URL is handed to the system, which opens it in the default
        // browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Validates the restaurant, phone and name, and stops at the first missing one with a message
    /// and focus. It then saves a Customer built from the form and refills the form from the
    /// returned record. It returns true only when the save succeeded.
    /// </summary>
    private async Task<bool> SaveDeliveryCustomerAsync()
    {
        if (_currentRestaurant is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_D877CEB4E350"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        var phone = PhoneTextBox.Text.Trim();
        var fullName = FullNameTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(phone))
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_A89D669B1A8C"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            PhoneTextBox.Focus();
            return false;
        }

        if (string.IsNullOrWhiteSpace(fullName))
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_4993AA98AE21"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            FullNameTextBox.Focus();
            return false;
        }

        CustomerSaveStatusText.Text = DeliveryText.Get("Delivery_85E91D3C8CDC");

        try
        {
            // Email and notes become null when blank; the other text fields are trimmed as typed.
            var customer = new Customer
            {
                RestaurantId = _currentRestaurant.Id,
                Phone = phone,
                FullName = fullName,
                Email = NullIfWhiteSpace(EmailTextBox.Text),
                Street = StreetTextBox.Text.Trim(),
                HouseNumber = HouseNumberTextBox.Text.Trim(),
                PostalCode = PostalCodeTextBox.Text.Trim(),
                City = CityTextBox.Text.Trim(),
                Notes = NullIfWhiteSpace(CustomerNotesTextBox.Text)
            };

            var savedCustomer = await _customerService.SaveAsync(customer);

            // The form and _currentCustomer are refilled from the saved record under the flag, so
            // no phone search starts.
            _isFillingCustomer = true;
            try
            {
                PhoneTextBox.Text = savedCustomer.Phone;
                FillCustomerFields(savedCustomer);
            }
            finally
            {
                _isFillingCustomer = false;
            }

            HidePhoneSuggestions();

            CustomerSaveStatusText.Text = DeliveryText.Get("Delivery_FFF0240B53A7");
            return true;
        }
        catch (Exception ex)
        {
            CustomerSaveStatusText.Text = string.Empty;

            MessageBox.Show(
                DeliveryText.Format("Delivery_A413CA8AAAF8", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            return false;
        }
    }

    /// <summary>
    /// Blank or whitespace gives null; otherwise the text is trimmed, so "  " gives null and " a "
    /// gives "a".
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Ticket counter for customer-card loads. Each hide or show increments it, so a load that
    /// finishes late can tell it is stale.
    /// </summary>
    private int _customerCardRequest;

    /// <summary>
    /// Incrementing the counter makes any card load still in flight discard its result.
    /// </summary>
    private void HideCustomerCard()
    {
        _customerCardRequest++;
        CustomerCardPanel.Visibility = Visibility.Collapsed;
        CustomerCardChips.Children.Clear();
    }

    /// <summary>
    /// Shows the customer's summary chips and a blocked banner. It takes a ticket, awaits the stats
    /// and gives up if a newer hide or show has run in the meantime. Any exception collapses the
    /// panel without a message.
    /// </summary>
    private async Task ShowCustomerCardAsync(Customer customer)
    {
        if (_currentRestaurant is null) return;
        var request = ++_customerCardRequest;
        try
        {
            var stats = await _customerService.GetStatsAsync(_currentRestaurant.Id, customer.Id, 0);
            // Stale results are dropped before they can overwrite a newer card.
            if (request != _customerCardRequest) return;

            CustomerCardChips.Children.Clear();
            // The chip builder is told whether loyalty is switched on, which here means the
            // restaurant's LoyaltyAmountPerPoint is above zero.
            foreach (var (text, tone) in CustomerCardText.Chips(
                         customer, stats, _currentRestaurant.LoyaltyAmountPerPoint > 0))
                CustomerCardChips.Children.Add(CustomerCardText.Chip(text, tone));

            CustomerBlockedBanner.Visibility =
                customer.IsBlocked ? Visibility.Visible : Visibility.Collapsed;
            CustomerBlockedText.Text = customer.IsBlocked
                ? CustomerCardText.T("Blocked customer", "Gesperrter Kunde", "زبون محظور")
                  + (string.IsNullOrWhiteSpace(customer.BlockReason) ? "" : ": " + customer.BlockReason)
                : "";

            CustomerCardButton.Content = CustomerCardText.T("Customer file", "Kundenakte", "ملف الزبون");
            CustomerCardPanel.Visibility = Visibility.Visible;
        }
        catch
        {
            CustomerCardPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Opens the customer file dialog. Afterwards it copies the window's loyalty rule into the
    /// restaurant and reloads the customer. It then copies the discount, birth date, block state,
    /// block reason and used points onto _currentCustomer and redraws the card.
    /// </summary>
    private async void CustomerCardButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentCustomer is null || _currentRestaurant is null) return;
        var window = new CustomerCardWindow(_serviceProvider, _currentRestaurant, _currentCustomer.Id)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        // The rule is read after the dialog closes, so the redrawn chips use the value the user
        // left in the window.
        _currentRestaurant.LoyaltyAmountPerPoint = window.LoyaltyRule;

        var refreshed = await _customerService.GetByIdAsync(_currentRestaurant.Id, _currentCustomer.Id);
        if (refreshed is not null)
        {
            _currentCustomer.DiscountPercent = refreshed.DiscountPercent;
            _currentCustomer.BirthDate = refreshed.BirthDate;
            _currentCustomer.IsBlocked = refreshed.IsBlocked;
            _currentCustomer.BlockReason = refreshed.BlockReason;
            _currentCustomer.LoyaltyPointsUsed = refreshed.LoyaltyPointsUsed;
            await ShowCustomerCardAsync(_currentCustomer);
        }
    }

    /// <summary>
    /// Makes the given customer current and copies their details into the form, without the phone
    /// box. Callers set _isFillingCustomer around this call.
    /// </summary>
    private void FillCustomerFields(Customer customer)
    {
        _currentCustomer = customer;

        FullNameTextBox.Text = customer.FullName;
        EmailTextBox.Text = customer.Email ?? string.Empty;
        StreetTextBox.Text = customer.Street;
        HouseNumberTextBox.Text = customer.HouseNumber;
        PostalCodeTextBox.Text = customer.PostalCode;
        CityTextBox.Text = customer.City;
        CustomerNotesTextBox.Text = customer.Notes ?? string.Empty;

        // The card load is not awaited. ShowCustomerCardAsync handles its own failures, and its
        // ticket drops results that arrive too late.
        _ = ShowCustomerCardAsync(customer);
    }

    /// <summary>
    /// Parses and checks the fee and the estimated minutes. On failure it shows a message, focuses
    /// the bad box and selects its text. The fee accepts a comma or a point as the decimal mark, so
    /// "3,5" becomes 3.5, and a negative fee is rejected.
    /// </summary>
    private bool TryGetDeliveryDetails(out decimal deliveryFee, out int estimatedDeliveryMinutes)
    {
        deliveryFee = 0;
        estimatedDeliveryMinutes = 0;

        if (!decimal.TryParse(
                DeliveryFeeTextBox.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out deliveryFee) || deliveryFee < 0)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_5DFAA80AF9F4"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            DeliveryFeeTextBox.Focus();
            DeliveryFeeTextBox.SelectAll();
            return false;
        }

        // Rounds away from zero to two places: 2.345 becomes 2.35 and 2.344 becomes 2.34.
        deliveryFee = decimal.Round(deliveryFee, 2, MidpointRounding.AwayFromZero);

        // Minutes must lie between 20 and 120 inclusive: 19 is rejected and 120 is accepted.
        if (!int.TryParse(EstimatedDeliveryMinutesTextBox.Text.Trim(), out estimatedDeliveryMinutes) ||
            estimatedDeliveryMinutes < 20 ||
            estimatedDeliveryMinutes > 120)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_D6DBF3925242"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            EstimatedDeliveryMinutesTextBox.Focus();
            EstimatedDeliveryMinutesTextBox.SelectAll();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Saves the delivery for the order in the embedded POS view. An order that already has a
    /// delivery record only gets its customer and payment updated. A new one goes through zone
    /// check, customer save, block confirmation and customer discount. Only then is the delivery
    /// created, with the picked driver assigned if any.
    /// </summary>
    private async void SaveDeliveryOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_D877CEB4E350"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Without a POS order there is nothing to attach a delivery to.
        var posOrderId = _deliveryPosView.CurrentOrderId;

        if (posOrderId is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_F4BBA5505135"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Everything needed to save the delivery must be complete and valid before
        // anything is written.
        if (!TryGetDeliveryDetails(out var deliveryFee, out var estimatedDeliveryMinutes))
            return;

        // Both pickers must hold a ComboBoxItem before anything is saved.
        if (DeliveryPaymentTypeComboBox.SelectedItem is not ComboBoxItem selectedPaymentTypeItem ||
            DeliveryPaymentProviderComboBox.SelectedItem is not ComboBoxItem selectedPaymentProviderItem)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_A062A77C1B6B"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Any Tag other than "PaidOnline" counts as pay on delivery.
        var deliveryPaymentType =
            selectedPaymentTypeItem.Tag?.ToString() == "PaidOnline"
                ? DeliveryPaymentType.PaidOnline
                : DeliveryPaymentType.PayOnDelivery;

        // The provider item's Tag must be a DeliveryPaymentProvider value.
        if (selectedPaymentProviderItem.Tag is not DeliveryPaymentProvider deliveryPaymentProvider)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_0CBD1F371BE4"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // The button is disabled here and re-enabled in finally, which also runs on the early
        // returns inside try.
        SaveDeliveryOrderButton.IsEnabled = false;
        DeliverySaveStatusText.Foreground = Brushes.DimGray;
        DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_D650CF5B1E28");

        try
        {
            // An order reopened from the board already has its delivery record, so
            // save the changes instead of creating a second delivery for the same order.
            var existing = await _deliveryOrderService.GetByOrderIdAsync(_currentRestaurant.Id, posOrderId.Value);
            if (existing is not null)
            {
                // On this path, the customer must save and be current before the record is
                // updated; only the customer link and the payment are written.
                if (!await SaveDeliveryCustomerAsync() || _currentCustomer is null)
                {
                    DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_E035E7DA40C5");
                    return;
                }

                await _deliveryOrderService.UpdateCustomerAsync(
                    _currentRestaurant.Id, existing.Id, _currentCustomer.Id);

                await _deliveryOrderService.UpdatePaymentAsync(
                    _currentRestaurant.Id, existing.Id, deliveryPaymentType, deliveryPaymentProvider);

                ResetDeliveryForm();
                DeliverySaveStatusText.Foreground = Brushes.DarkGreen;
                DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_12816452E2C1");

                MessageBox.Show(
                    DeliveryText.Get("Delivery_12816452E2C1"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                PhoneTextBox.BringIntoView();
                PhoneTextBox.Focus();
                return;
            }

            if (_currentRestaurant is null)
                throw new InvalidOperationException(DeliveryText.Get("Delivery_C64E8C01CE43"));

            // In zone mode the zone's fee replaces whatever the fee box held and is written back
            // into it.
            if (_currentRestaurant.DeliveryCalculationMode == DeliveryCalculationMode.Zone)
            {
                if (_selectedDeliveryZone is null)
                {
                    MessageBox.Show(DeliveryText.Get("Delivery_D96057FED1C1"), DeliveryText.Get("Delivery_626DE36EF7B7"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                deliveryFee = _selectedDeliveryZone.DeliveryFee;
                DeliveryFeeTextBox.Text = deliveryFee.ToString(CurrencyInfo.InputFormat, CultureInfo.InvariantCulture);
            }

            // The customer is saved before the block check, so answering No still leaves the
            // customer saved.
            if (!await SaveDeliveryCustomerAsync() || _currentCustomer is null)
            {
                DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_E6B217A4B96B");
                return;
            }

            // The dialog's default button is No, so pressing Enter keeps the delivery from being
            // saved.
            if (_currentCustomer.IsBlocked &&
                MessageBox.Show(
                        CustomerCardText.T(
                            "This customer is blocked.\n" + _currentCustomer.BlockReason +
                            "\n\nSave the delivery anyway?",
                            "Dieser Kunde ist gesperrt.\n" + _currentCustomer.BlockReason +
                            "\n\nLieferung trotzdem speichern?",
                            "هذا الزبون محظور.\n" + _currentCustomer.BlockReason +
                            "\n\nهل تريد حفظ التوصيل رغم ذلك؟"),
                        DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.YesNo,
                        MessageBoxImage.Warning, MessageBoxResult.No)
                    != MessageBoxResult.Yes)
            {
                DeliverySaveStatusText.Text = string.Empty;
                return;
            }

            // The customer's discount is applied only when the order has none yet. With a 10%
            // customer and an undiscounted order, 10% is applied; an order that already has 5%
            // keeps 5%.
            if (_currentCustomer.DiscountPercent > 0)
            {
                var orderService = _serviceProvider.GetRequiredService<IOrderService>();
                var order = await orderService.GetByIdAsync(posOrderId.Value);
                if (order is not null && order.DiscountPercentage == 0)
                    await orderService.ApplyDiscountAsync(posOrderId.Value, _currentCustomer.DiscountPercent);
            }

            // The zone id and name are null when no zone is selected.
            var deliveryOrder = await _deliveryOrderService.CreateAsync(
                posOrderId.Value,
                _currentCustomer.Id,
                deliveryFee,
                estimatedDeliveryMinutes,
                deliveryPaymentType,
                deliveryPaymentProvider,
                _currentRestaurant.DeliveryCalculationMode,
                _selectedDeliveryZone?.Id,
                _selectedDeliveryZone?.Name);

            _currentDeliveryOrder = deliveryOrder;
            SetDeliveryStatusSelection(deliveryOrder.Status);

            // A driver picked in the form is assigned right after creation. If that call throws,
            // the delivery exists without a driver and the catch shows the error.
            if (DeliveryDriverComboBox.SelectedItem is RestaurantPOS.Domain.DeliveryDriver selectedDriver)
            {
                await _deliveryOrderService.AssignDriverAsync(
                    _currentRestaurant.Id,
                    deliveryOrder.Id,
                    selectedDriver.Id);
            }

            DeliverySaveStatusText.Foreground = Brushes.DarkGreen;
            // The status shows the first eight characters of the delivery id, which are the hex
            // digits before the first hyphen.
            DeliverySaveStatusText.Text = DeliveryText.Format("Delivery_D9E5E6823704", deliveryOrder.Id.ToString()[..8]);

            // ResetDeliveryForm does not touch DeliverySaveStatusText, so the success text stays
            // visible after the reset.
            ResetDeliveryForm();

            MessageBox.Show(
                DeliveryText.Get("Delivery_754887EE7510"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            PhoneTextBox.BringIntoView();
            PhoneTextBox.Focus();
        }
        catch (Exception ex)
        {
            DeliverySaveStatusText.Foreground = Brushes.DarkRed;
            DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_19AEFC1F35A1");

            MessageBox.Show(
                DeliveryText.Format("Delivery_70C1A86E5CD5", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SaveDeliveryOrderButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Clears the form for the next customer and starts a fresh order in the embedded POS view. Any
    /// pending phone search is cancelled, and the flag keeps clearing the phone box from starting a
    /// new one. The customer, the delivery record, the route and the zone are all forgotten.
    /// </summary>
    private void ResetDeliveryForm()
    {
        _phoneSearchCancellation?.Cancel();
        _isFillingCustomer = true;

        try
        {
            PhoneTextBox.Clear();
            FullNameTextBox.Clear();
            EmailTextBox.Clear();
            StreetTextBox.Clear();
            HouseNumberTextBox.Clear();
            PostalCodeTextBox.Clear();
            CityTextBox.Clear();
            CustomerNotesTextBox.Clear();

            HidePhoneSuggestions();
            _currentCustomer = null;
            HideCustomerCard();

            _currentDeliveryOrder = null;
            _lastDeliveryRoute = null;
            _selectedDeliveryZone = null;
            // Clearing the zone picker raises SelectionChanged, which also sets
            // _selectedDeliveryZone to null.
            DeliveryZoneComboBox.SelectedIndex = -1;
            DeliveryZoneComboBox.Text = string.Empty;
            DeliveryZoneHintText.Text = DeliveryText.Get("Delivery_34232095517E");

            DeliveryDriverComboBox.SelectedIndex = -1;
            // Clearing the type rebuilds the provider list, which selects an entry, so the
            // provider is cleared on the next line, after the type.
            DeliveryPaymentTypeComboBox.SelectedIndex = -1;
            DeliveryPaymentProviderComboBox.SelectedIndex = -1;
            DeliveryFeeTextBox.Clear();
            EstimatedDeliveryMinutesTextBox.Clear();
            // The status picker goes back to its first entry, not to a value matched by tag.
            DeliveryStatusComboBox.SelectedIndex = 0;
            DeliveryStatusText.Text = DeliveryText.Get("Delivery_ED27DF8B4A42");
            CustomerSaveStatusText.Text = string.Empty;

            DeliveryDistanceText.Text = DeliveryText.Get("Delivery_87FA501E1052");
            DeliveryDrivingTimeText.Text = DeliveryText.Get("Delivery_ABCEB02A64D7");
            ShowDeliveryMapButton.IsEnabled = false;
            UpdateDeliveryRouteButtonState();

            _deliveryPosView.ResetDeliveryOrder();
        }
        finally
        {
            _isFillingCustomer = false;
        }
    }

    /// <summary>
    /// Cancels the delivery being edited after a confirmation. Deliveries already cancelled or
    /// delivered are refused with a message. After cancelling, the record is re-read so the status
    /// picker shows the stored status.
    /// </summary>
    private async void CancelDeliveryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
            return;

        var orderId = _deliveryPosView.CurrentOrderId;

        if (orderId is null)
        {
            MessageBox.Show(DeliveryText.Get("Delivery_27F6972F5449"),
                DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The cached record is used first; the lookup by POS order id is only a fallback.
            var deliveryOrder = _currentDeliveryOrder
                ?? await _deliveryOrderService.GetByOrderIdAsync(_currentRestaurant.Id, orderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(DeliveryText.Get("Delivery_530F593D37FA"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _currentDeliveryOrder = deliveryOrder;

            if (deliveryOrder.Status is DeliveryStatus.Cancelled or DeliveryStatus.Delivered)
            {
                MessageBox.Show(DeliveryText.Get("Delivery_7FAC4E47D933"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(DeliveryText.Get("Delivery_1177D4FBD185"),
                DeliveryText.Get("Delivery_425A3D02DE31"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            // The button is disabled only after the user has confirmed; finally re-enables it on
            // every path.
            CancelDeliveryButton.IsEnabled = false;

            await _deliveryOrderService.CancelAsync(_currentRestaurant.Id, deliveryOrder.Id);

            _currentDeliveryOrder = await _deliveryOrderService.GetByIdAsync(_currentRestaurant.Id, deliveryOrder.Id);

            if (_currentDeliveryOrder is not null)
            {
                SetDeliveryStatusSelection(_currentDeliveryOrder.Status);
            }

            DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_46D959A8A484");

            MessageBox.Show(DeliveryText.Get("Delivery_6C797FE606A6"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            CancelDeliveryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Stores the payment chosen in the form on the delivery record, then clears the form and
    /// reloads the board. No status change is made here. Both payment pickers must hold a
    /// selection.
    /// </summary>
    private async void CloseDeliveryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;
        var orderId = _deliveryPosView.CurrentOrderId;
        if (orderId is null)
        {
            MessageBox.Show(DeliveryText.Get("Delivery_27F6972F5449"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var deliveryOrder = _currentDeliveryOrder
                                   ?? await _deliveryOrderService.GetByOrderIdAsync(_currentRestaurant.Id, orderId.Value);
            if (deliveryOrder is null)
            {
                MessageBox.Show(DeliveryText.Get("Delivery_E907B411F493"),
                        DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (DeliveryPaymentTypeComboBox.SelectedItem is not ComboBoxItem t
                || DeliveryPaymentProviderComboBox.SelectedItem is not ComboBoxItem { Tag: DeliveryPaymentProvider provider })
            {
                MessageBox.Show(DeliveryText.Get("Delivery_F24A1D9B0DE5"),
                        DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var type = t.Tag?.ToString() == "PaidOnline"
                ? DeliveryPaymentType.PaidOnline
                : DeliveryPaymentType.PayOnDelivery;

            // The cached record is updated in memory as well, so it matches what is sent to the
            // service.
            deliveryOrder.PaymentType = type;
            deliveryOrder.PaymentProvider = provider;
            _currentDeliveryOrder = deliveryOrder;
            CloseDeliveryButton.IsEnabled = false;

            await _deliveryOrderService.UpdatePaymentAsync(_currentRestaurant.Id, deliveryOrder.Id,
                type, provider);
            // The form is reset before the board reloads, so the next customer can be taken while
            // the board refreshes.
            ResetDeliveryForm();
            await LoadActiveDeliveriesAsync();
            PhoneTextBox.BringIntoView();
            PhoneTextBox.Focus();
            MessageBox.Show(DeliveryText.Get("Delivery_ClosedPending"),
                DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { CloseDeliveryButton.IsEnabled = true; }
    }

    /// <summary>
    /// Applies the status picked in the form. Cancelled is refused here and the picker is set back,
    /// since cancelling has its own button. Delivered asks for confirmation, stores the chosen
    /// payment first and then clears the form. Any other status refreshes the board and shows the
    /// stored status.
    /// </summary>
    private async void UpdateDeliveryStatusButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;
        var orderId = _deliveryPosView.CurrentOrderId;
        if (orderId is null)
        {
            MessageBox.Show(DeliveryText.Get("Delivery_27F6972F5449"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var deliveryOrder = _currentDeliveryOrder
                                   ?? await _deliveryOrderService.GetByOrderIdAsync(_currentRestaurant.Id, orderId.Value);
            if (deliveryOrder is null)
            {
                MessageBox.Show(DeliveryText.Get("Delivery_7BEC77A9EB93"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            _currentDeliveryOrder = deliveryOrder;

            if (DeliveryStatusComboBox.SelectedItem is not ComboBoxItem selectedStatusItem)
            {
                MessageBox.Show(DeliveryText.Get("Delivery_89A569EC375F"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            if (!Enum.TryParse<DeliveryStatus>(selectedStatusItem.Tag?.ToString(), out var selectedStatus))
            {
                MessageBox.Show(DeliveryText.Get("Delivery_3CBAC707D8E0"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);

                return;
            }

            // The picker is set back to the stored status so it does not keep showing Cancelled.
            if (selectedStatus == DeliveryStatus.Cancelled)
            {
                MessageBox.Show(DeliveryText.Get("Delivery_286AC9BB76F3"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                SetDeliveryStatusSelection(deliveryOrder.Status);
                return;
            }

            // Declining the confirmation returns before the button is disabled or anything is
            // written.
            if (selectedStatus == DeliveryStatus.Delivered &&
                MessageBox.Show(DeliveryText.Get("Delivery_ConfirmSettlement"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"), MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            UpdateDeliveryStatusButton.IsEnabled = false;

            // On delivery the chosen payment is stored first, so the stored one
            // matches the selection.
            if (selectedStatus == DeliveryStatus.Delivered)
            {
                // A missing payment selection is thrown as an exception, so the catch below shows
                // it as an error.
                if (DeliveryPaymentTypeComboBox.SelectedItem is not ComboBoxItem selectedPaymentTypeItem
                    || DeliveryPaymentProviderComboBox.SelectedItem is not ComboBoxItem selectedPaymentProviderItem
                    || selectedPaymentProviderItem.Tag is not DeliveryPaymentProvider selectedPaymentProvider)
                    throw new InvalidOperationException(DeliveryText.Get("Delivery_F24A1D9B0DE5"));

                var selectedPaymentType =
                    selectedPaymentTypeItem.Tag?.ToString() == "PaidOnline"
                        ? DeliveryPaymentType.PaidOnline
                        : DeliveryPaymentType.PayOnDelivery;

                await _deliveryOrderService.UpdatePaymentAsync(_currentRestaurant.Id, deliveryOrder.Id,
                    selectedPaymentType, selectedPaymentProvider);
            }

            await _deliveryOrderService.UpdateStatusAsync(_currentRestaurant.Id, deliveryOrder.Id, selectedStatus);

            // Once handed over, the form gives way to the next customer.
            if (selectedStatus == DeliveryStatus.Delivered)
            {
                // After a handover the form is cleared and the board reloaded; no status text is
                // written.
                ResetDeliveryForm();
                await LoadActiveDeliveriesAsync();
                return;
            }

            await LoadActiveDeliveriesAsync();

            // The record is re-read so the picker shows the status as the service stored it.
            var refreshedOrder = await _deliveryOrderService.GetByIdAsync(_currentRestaurant.Id, deliveryOrder.Id);

            if (refreshedOrder is not null)
            {
                _currentDeliveryOrder = refreshedOrder;
                SetDeliveryStatusSelection(refreshedOrder.Status);
            }

            DeliveryStatusText.Foreground = Brushes.DarkGreen;
            DeliveryStatusText.Text = DeliveryText.Format("Delivery_93FDCE9C8063", FormatDeliveryStatus(selectedStatus));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_F0F39EA97EB8", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { UpdateDeliveryStatusButton.IsEnabled = true; }
    }

    /// <summary>
    /// Selects the status item whose Tag equals the enum name, compared ordinally. If no item
    /// matches, the selection stays as it was, but the status text is still updated.
    /// </summary>
    private void SetDeliveryStatusSelection(DeliveryStatus status)
    {
        var expectedTag = status.ToString();

        foreach (var item in DeliveryStatusComboBox.Items)
        {
            if (item is ComboBoxItem comboBoxItem &&
                string.Equals(comboBoxItem.Tag?.ToString(), expectedTag, StringComparison.Ordinal))
            {
                DeliveryStatusComboBox.SelectedItem = comboBoxItem;
                break;
            }
        }

        DeliveryStatusText.Text = DeliveryText.Format("Delivery_93FDCE9C8063", FormatDeliveryStatus(status));
    }

    /// <summary>
    /// Out for delivery has its own text; every other status is named by DeliveryText.Status.
    /// </summary>
    private static string FormatDeliveryStatus(DeliveryStatus status)
    {
        return status switch
        {
            DeliveryStatus.OutForDelivery => DeliveryText.Get("Delivery_586A3FE97310"),
            _ => DeliveryText.Status(status),
        };
    }

    /// <summary>
    /// Assigns the driver picked in the form to the current delivery. It needs a restaurant, a POS
    /// order and a selected driver, and stops with a message when one is missing. The record is
    /// re-read after the assignment, and the result is written to the save status line.
    /// </summary>
    private async void AssignDeliveryDriverButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_D877CEB4E350"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var orderId = _deliveryPosView.CurrentOrderId;

        if (orderId is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_27F6972F5449"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        if (DeliveryDriverComboBox.SelectedItem is not RestaurantPOS.Domain.DeliveryDriver selectedDriver)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_84F7CEABE244"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // The button is disabled only after the checks above have passed; finally re-enables it.
        AssignDeliveryDriverButton.IsEnabled = false;

        try
        {
            var deliveryOrder = _currentDeliveryOrder
                                   ?? await _deliveryOrderService.GetByOrderIdAsync(_currentRestaurant.Id, orderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_CE00AB05103A"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            await _deliveryOrderService.AssignDriverAsync(
                _currentRestaurant.Id,
                deliveryOrder.Id,
                selectedDriver.Id);

            var refreshedOrder = await _deliveryOrderService.GetByIdAsync(_currentRestaurant.Id, deliveryOrder.Id);

            if (refreshedOrder is not null)
                _currentDeliveryOrder = refreshedOrder;

            DeliverySaveStatusText.Foreground = Brushes.DarkGreen;
            DeliverySaveStatusText.Text = DeliveryText.Format("Delivery_090E78E76AAA", selectedDriver.Name);
        }
        catch (Exception ex)
        {
            DeliverySaveStatusText.Foreground = Brushes.DarkRed;
            DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_8F417567FCD4");

            MessageBox.Show(
                DeliveryText.Format("Delivery_63B86F0C6A53", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            AssignDeliveryDriverButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the driver settlement window for this restaurant and waits until it closes. The
    /// board's cash chips call this handler too.
    /// </summary>
    private void DriverSettlementButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;
        new DriverSettlementWindow(_deliveryDriverService, _currentRestaurant.Id)
        { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// Opens driver management, then reloads the form's driver picker once the window closes.
    /// </summary>
    private async void ManageDeliveryDriversButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_D877CEB4E350"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var window = new DeliveryDriverManagementWindow(_deliveryDriverService, _currentRestaurant.Id)
        {
            Owner = Window.GetWindow(this)
        };

        window.ShowDialog();

        try
        {
            await LoadDeliveryDriversAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fills the form's driver picker with the active drivers and preselects the first one; with no
    /// drivers, nothing is selected.
    /// </summary>
    private async Task LoadDeliveryDriversAsync()
    {
        if (_currentRestaurant is null)
        {
            DeliveryDriverComboBox.ItemsSource = null;
            return;
        }

        var drivers = (await _deliveryDriverService.GetActiveAsync(_currentRestaurant.Id)).ToList();

        DeliveryDriverComboBox.ItemsSource = drivers;

        // Preselecting the first driver means a save made right after loading assigns that driver
        // unless the user changes it; ResetDeliveryForm clears the selection again.
        DeliveryDriverComboBox.SelectedIndex = drivers.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// A change of payment type rebuilds the provider list.
    /// </summary>
    private void DeliveryPaymentTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateDeliveryPaymentProviders();
    }

    /// <summary>
    /// Rebuilds the provider list for the chosen payment type and keeps the previous provider when
    /// it is still offered. For example, Card with a switch to online leaves only PayPal, so PayPal
    /// is selected. Switching back offers Cash and Card; PayPal is gone, so the first item, Cash,
    /// is selected.
    /// </summary>
    private void UpdateDeliveryPaymentProviders()
    {
        // The provider picker can still be null if the type picker raises SelectionChanged while
        // the XAML is loading.
        if (DeliveryPaymentProviderComboBox is null) return;

        // With no previous selection, the enum's default value is used; it is kept only if the new
        // list contains it.
        var previousProvider = (DeliveryPaymentProviderComboBox.SelectedItem as ComboBoxItem)?.Tag as DeliveryPaymentProvider?
            ?? default(DeliveryPaymentProvider);

        DeliveryPaymentProviderComboBox.Items.Clear();

        var isPaidOnline = (DeliveryPaymentTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "PaidOnline";

        if (isPaidOnline)
        {
            DeliveryPaymentProviderComboBox.Items.Add(new ComboBoxItem { Content = "PayPal", Tag = DeliveryPaymentProvider.PayPal });
        }
        else
        {
            DeliveryPaymentProviderComboBox.Items.Add(new ComboBoxItem { Content = DeliveryText.Get("Delivery_E2DA108F6300"), Tag = DeliveryPaymentProvider.Cash });
            DeliveryPaymentProviderComboBox.Items.Add(new ComboBoxItem { Content = DeliveryText.Get("Delivery_BE3702E3F1AF"), Tag = DeliveryPaymentProvider.Card });
        }

        var keep = DeliveryPaymentProviderComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag is DeliveryPaymentProvider p && p == previousProvider);
        // The first item is used when the previous provider is not offered, so a provider is
        // always selected after a rebuild.
        DeliveryPaymentProviderComboBox.SelectedItem = keep ?? DeliveryPaymentProviderComboBox.Items[0];
    }

    /// <summary>
    /// Opens the customer receipt window for the current delivery. It needs a delivery record that
    /// is not cancelled and a POS order that can be loaded. The latest payment for the order is
    /// passed along.
    /// </summary>
    private async void PrintCustomerReceiptButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled before any check, and finally re-enables it on every return.
        PrintCustomerReceiptButton.IsEnabled = false;

        try
        {
            if (_currentRestaurant is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_D877CEB4E350"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var posOrderId = _deliveryPosView.CurrentOrderId;

            if (posOrderId is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_3BA322ACD1FF"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var deliveryOrder = _currentDeliveryOrder
                                   ?? await _deliveryOrderService.GetByOrderIdAsync(
                                       _currentRestaurant.Id,
                                       posOrderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_4CCAE538E2A8"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (deliveryOrder.Status == DeliveryStatus.Cancelled)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E3701D7543B1"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var orders = await _deliveryPosView.GetDeliveryOrdersAsync(new[] { posOrderId.Value });

            if (!orders.TryGetValue(posOrderId.Value, out var order))
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E21BB486F04B"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The payment service is resolved from the provider only when a receipt is opened.
            var payment = await _serviceProvider
                .GetRequiredService<IPaymentService>()
                .GetLatestByOrderIdAsync(order.Id);

            var window = new DeliveryCustomerReceiptWindow(
                _currentRestaurant,
                order,
                deliveryOrder,
                payment,
                _serviceProvider.GetRequiredService<IDeliveryNotificationService>(),
                _deliveryOrderService)
            {
                Owner = Window.GetWindow(this)
            };

            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_3D21C466B244", ex.Message),
                DeliveryText.Get("Delivery_FDC505161597"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            PrintCustomerReceiptButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the kitchen ticket for the current POS order. The order must still be open and must
    /// have items. Only the items the kitchen ticket service returns as food are printed; when none
    /// are, a message is shown instead.
    /// </summary>
    private async void PrintKitchenTicketButton_Click(object sender, RoutedEventArgs e)
    {
        PrintKitchenTicketButton.IsEnabled = false;

        try
        {
            if (_currentRestaurant is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_D877CEB4E350"),
                    DeliveryText.Get("Delivery_D7107313613B"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var posOrderId = _deliveryPosView.CurrentOrderId;

            if (posOrderId is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_3BA322ACD1FF"),
                    DeliveryText.Get("Delivery_D7107313613B"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var orders = await _deliveryPosView.GetDeliveryOrdersAsync(new[] { posOrderId.Value });

            if (!orders.TryGetValue(posOrderId.Value, out var order))
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E21BB486F04B"),
                    DeliveryText.Get("Delivery_D7107313613B"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // A ticket is only offered while the order's status is Open.
            if (order.Status != OrderStatus.Open)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_C75CCB7E57EC"),
                    DeliveryText.Get("Delivery_D7107313613B"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (order.Items.Count == 0)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_2444BF74C583"),
                    DeliveryText.Get("Delivery_D7107313613B"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var kitchenTicketService = _serviceProvider.GetRequiredService<IKitchenTicketService>();
            // An order with items can still give an empty food list, which is handled separately
            // below.
            var kitchenItems = await kitchenTicketService.GetFoodItemsAsync(order);

            if (kitchenItems.Count == 0)
            {
                MessageBox.Show(DeliveryText.Get("Kitchen_NoFood"));
                return;
            }

            var dialog = new DeliveryKitchenTicketWindow(
                order,
                _currentRestaurant.ReceiptPaperSize,
                kitchenItems)
            {
                Owner = Window.GetWindow(this)
            };

            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_BCE491C9B7FA", ex.Message),
                DeliveryText.Get("Delivery_D7107313613B"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            PrintKitchenTicketButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the driver ticket for the current delivery, which must exist and not be cancelled. The
    /// driver's name is shown when one is assigned and found; otherwise the default driver text is
    /// used.
    /// </summary>
    private async void PrintDriverTicketButton_Click(object sender, RoutedEventArgs e)
    {
        PrintDriverTicketButton.IsEnabled = false;

        try
        {
            if (_currentRestaurant is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_D877CEB4E350"),
                    DeliveryText.Get("Delivery_58075B1EB46A"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var posOrderId = _deliveryPosView.CurrentOrderId;

            if (posOrderId is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_3BA322ACD1FF"),
                    DeliveryText.Get("Delivery_58075B1EB46A"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var deliveryOrder = _currentDeliveryOrder
                                   ?? await _deliveryOrderService.GetByOrderIdAsync(
                                       _currentRestaurant.Id,
                                       posOrderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_F3A9E5AD285D"),
                    DeliveryText.Get("Delivery_58075B1EB46A"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The record found here is cached for the form's later actions.
            _currentDeliveryOrder = deliveryOrder;

            if (deliveryOrder.Status == DeliveryStatus.Cancelled)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_A5A44B47A8DB"),
                    DeliveryText.Get("Delivery_58075B1EB46A"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var orders = await _deliveryPosView.GetDeliveryOrdersAsync(new[] { posOrderId.Value });

            if (!orders.TryGetValue(posOrderId.Value, out var order))
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E21BB486F04B"),
                    DeliveryText.Get("Delivery_58075B1EB46A"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var driverName = DeliveryText.Get("Delivery_13075C233611");

            if (deliveryOrder.DriverId is not null)
            {
                // The assigned driver is looked up by id in the list from GetAllAsync; when it is
                // not found, the default text stays.
                var driver = (await _deliveryDriverService.GetAllAsync(_currentRestaurant.Id, false))
                             .FirstOrDefault(item => item.Id == deliveryOrder.DriverId.Value);

                if (driver is not null)
                    driverName = driver.Name;
            }

            var dialog = new DeliveryDriverTicketWindow(
                order,
                deliveryOrder,
                driverName,
                _currentRestaurant.ReceiptPaperSize)
            {
                Owner = Window.GetWindow(this)
            };

            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_4226C533771F", ex.Message),
                DeliveryText.Get("Delivery_58075B1EB46A"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            PrintDriverTicketButton.IsEnabled = true;
        }
    }
}
