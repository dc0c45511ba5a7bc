/*
 * Runs the delivery screen of the point of sale. An embedded POSView holds the order itself, and
 * this control captures the customer, address, fee, payment, driver and status for the delivery
 * record attached to that order. On load it takes the first restaurant, then fills the driver
 * list, the fee mode and the payment boxes; every handler that reaches a service first checks that
 * restaurant and returns or warns while it is null. The new-delivery form shares fields for the
 * current customer, delivery record, route and zone, and ResetDeliveryForm clears them together.
 * The active list builds cards from the delivery service and can load one back into the form,
 * after which the status, driver, cancel, close and print handlers act on the POS view's current
 * order id.
 */
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Helpers;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RestaurantPOS.POS.Views;

public partial class DeliveryView : UserControl
{
    /// <summary>
    /// Kept so later code can resolve services that are not held in fields, such as the payment,
    /// notification and kitchen ticket services used by the print handlers.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Embedded point-of-sale view created for the delivery order type. Its CurrentOrderId is what
    /// the save, status, cancel, close, driver and print handlers act on, and it supplies orders by
    /// id for the active list and the tickets.
    /// </summary>
    private readonly POSView _deliveryPosView;
    /// <summary>
    /// These services are resolved once in the constructor with GetRequiredService, which throws if
    /// a registration is missing, so a missing service fails when the view is built rather than on
    /// first use.
    /// </summary>
    private readonly ICustomerService _customerService;
    private readonly IDeliveryDriverService _deliveryDriverService;
    private readonly IDeliveryOrderService _deliveryOrderService;
    private readonly IRestaurantService _restaurantService;
    private readonly IDeliveryRouteService _deliveryRouteService;
    private readonly IDeliveryZoneService _deliveryZoneService;

    /// <summary>
    /// First restaurant returned on load. While it is null, the handlers either return silently or
    /// show a warning, so the screen does nothing useful when no restaurant exists.
    /// </summary>
    private Restaurant? _currentRestaurant;
    /// <summary>
    /// Customer last written into the form by FillCustomerFields, or found by phone when an active
    /// order is opened. Its Id links the delivery record to the customer when saving.
    /// </summary>
    private Customer? _currentCustomer;
    /// <summary>
    /// Delivery record the form is working on. Handlers use it before falling back to a lookup by
    /// the POS order id, and several refresh it after a service call so later actions see the
    /// stored state; ResetDeliveryForm clears it.
    /// </summary>
    private DeliveryOrder? _currentDeliveryOrder;
    /// <summary>
    /// Result of the last successful route calculation; the map button reads its coordinates, and a
    /// failed calculation leaves it as it was.
    /// </summary>
    private DeliveryRouteResult? _lastDeliveryRoute;
    /// <summary>
    /// Zone chosen in zone mode. Its fee replaces the typed fee when a new delivery is created, and
    /// its id and name are stored with that delivery; reapplying the fee mode or resetting the form
    /// clears it.
    /// </summary>
    private DeliveryZone? _selectedDeliveryZone;
    /// <summary>
    /// Cancellation source for the current debounced phone search; each keystroke cancels and
    /// replaces it, so only the most recent text reaches the search.
    /// </summary>
    private CancellationTokenSource? _phoneSearchCancellation;
    /// <summary>
    /// Set while code writes into the customer fields, so the phone TextChanged handler does not
    /// start a search for text the user did not type. Each writer resets it in a finally block.
    /// </summary>
    private bool _isFillingCustomer;

    public DeliveryView(IServiceProvider serviceProvider)
    {
        // InitializeComponent must run first so the named controls exist before anything touches
        // them, including the POS host assigned at the end.
        InitializeComponent();
        DeliveryText.Configure(this);

        _serviceProvider = serviceProvider;

        _customerService = serviceProvider.GetRequiredService<ICustomerService>();
        _deliveryDriverService = serviceProvider.GetRequiredService<IDeliveryDriverService>();
        _deliveryOrderService = serviceProvider.GetRequiredService<IDeliveryOrderService>();
        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _deliveryRouteService = serviceProvider.GetRequiredService<IDeliveryRouteService>();
        _deliveryZoneService = serviceProvider.GetRequiredService<IDeliveryZoneService>();

        // Data loading is tied to Loaded because it awaits service calls, which a constructor
        // cannot do. WPF can raise Loaded again each time the control re-enters the visual tree,
        // and each time the restaurant, drivers and fee mode are loaded again.
        Loaded += DeliveryView_Loaded;

        // The POS view gets the same service provider and the delivery order type. It is kept in a
        // field because the delivery handlers read its current order and call its delivery
        // methods.
        _deliveryPosView = new POSView(
            serviceProvider,
            OrderType.Delivery,
            null,
            true);

        DeliveryPosHost.Content = _deliveryPosView;
    }

    /// <summary>
    /// Exceptions are caught inside because an async void handler has no caller to observe them; an
    /// exception that escaped would go to the dispatcher instead.
    /// </summary>
    private async void DeliveryView_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            // Only the first restaurant returned is used. If there is none, the method returns
            // with _currentRestaurant still null and the rest of the setup is skipped.
            var restaurants = await _restaurantService.GetAllAsync();
            _currentRestaurant = restaurants.FirstOrDefault();
            if (_currentRestaurant is null)
            {
                return;
            }
            // Drivers load before the fee mode is applied. The payment type is set to its first
            // entry last, and then the provider list is rebuilt to match it so a provider is
            // preselected.
            await LoadDeliveryDriversAsync();
            await ApplyDeliveryCalculationModeAsync();
            DeliveryPaymentTypeComboBox.SelectedIndex = 0;
            UpdateDeliveryPaymentProviders();
        }
        catch (Exception ex)
        {
            // Any failure during setup is shown in a dialog; steps that finished before the
            // exception keep their effect.
            MessageBox.Show(
                DeliveryText.Format("Delivery_1A0766C5DC2B", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void NewDeliveryModeButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Clearing the form also clears the cached customer, delivery, route and zone and calls
        // the POS view's ResetDeliveryOrder, so nothing from a previously opened delivery carries
        // into the next one.
        ResetDeliveryForm();

        // The save status is cleared here because ResetDeliveryForm leaves that text as it is.
        DeliverySaveStatusText.Text = string.Empty;

        ActiveDeliveriesPanel.Visibility = Visibility.Collapsed;
        NewDeliveryPanel.Visibility = Visibility.Visible;

        // BringIntoView scrolls the phone box into sight within any enclosing scroll viewer, and
        // the box then takes focus so typing starts the customer search.
        PhoneTextBox.BringIntoView();
        PhoneTextBox.Focus();
    }

    private async void ActiveDeliveriesModeButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The panels switch before loading, so the list is already visible while it shows its
        // loading text.
        NewDeliveryPanel.Visibility = Visibility.Collapsed;
        ActiveDeliveriesPanel.Visibility = Visibility.Visible;

        await LoadActiveDeliveriesAsync();
    }

    private async void RefreshActiveDeliveriesButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await LoadActiveDeliveriesAsync();
    }

    /// <summary>
    /// Rebuilds the active-deliveries list from scratch. It fetches the restaurant's active
    /// deliveries and updates the per-status counters and the mode button count. If any deliveries
    /// exist, it then loads the active drivers and the matching POS orders and builds one card per
    /// delivery in code.
    /// </summary>
    private async Task LoadActiveDeliveriesAsync()
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        try
        {
            // The loading text is set and the old cards are removed before the first await, so
            // stale cards are not shown while the call runs.
            ActiveDeliveriesSummaryText.Text = DeliveryText.Get("Delivery_B9CDEAEE44D4");
            ActiveDeliveriesList.Children.Clear();

            // ToList materialises the result once, because it is counted several times and then
            // enumerated for the order lookup and the cards.
            var activeDeliveries = (await _deliveryOrderService.GetActiveAsync(
                _currentRestaurant.Id)).ToList();

            // Each counter covers a single status, and a delivery in a status not listed here
            // counts only toward the total. For example, New 2, Preparing 1, Ready 0 and OnTheWay
            // 1 out of four active deliveries gives 2, 1, 0 and 1, with a total of 4.
            DeliveryNewCountText.Text = DeliveryText.Format(
                "Delivery_483166D9EABB",
                activeDeliveries.Count(x => x.Status == DeliveryStatus.New));
            DeliveryPreparingCountText.Text = DeliveryText.Format(
                "Delivery_53362213580D",
                activeDeliveries.Count(x =>
                    x.Status == DeliveryStatus.Preparing));
            DeliveryReadyCountText.Text = DeliveryText.Format(
                "Delivery_A9356AECE624",
                activeDeliveries.Count(x => x.Status == DeliveryStatus.Ready));
            DeliveryOnRoadCountText.Text = DeliveryText.Format(
                "Delivery_117CEB02DBF5",
                activeDeliveries.Count(x =>
                    x.Status == DeliveryStatus.OnTheWay));

            ActiveDeliveriesModeButton.Content = DeliveryText.Format(
                "Delivery_D2DE602FF3C5",
                activeDeliveries.Count);

            // Exactly one delivery uses a text without a count. Any other number, including zero,
            // is formatted with the count, so 3 deliveries passes 3.
            ActiveDeliveriesSummaryText.Text = activeDeliveries.Count == 1
                ? DeliveryText.Get("Delivery_C6AEF1A53CF7")
                : DeliveryText.Format(
                    "Delivery_9DF890C9B2C5",
                    activeDeliveries.Count);

            // With no deliveries, a gray placeholder is added and the method returns before the
            // driver and order lookups, which would have nothing to match.
            if (activeDeliveries.Count == 0)
            {
                ActiveDeliveriesList.Children.Add(
                    new TextBlock
                    {
                        Text = DeliveryText.Get("Delivery_9C011B04471E"),
                        Foreground = System.Windows.Media.Brushes.Gray,
                        FontSize = 15,
                        Margin = new Thickness(0, 15, 0, 0)
                    });

                return;
            }

            // Drivers are fetched with activeOnly: true and turned into an id-to-name map. A
            // delivery whose driver is not in the map, whether unassigned or no longer active,
            // shows the default driver text. ToDictionary throws if two drivers share an id.
            var drivers = (await _deliveryDriverService.GetAllAsync(
                    _currentRestaurant.Id,
                    activeOnly: true))
                .ToDictionary(x => x.Id, x => x.Name);

            // The POS view returns orders keyed by order id for all listed deliveries in one call.
            // A delivery whose order is not in the result still gets a card, with an order-missing
            // text and a disabled open button.
            var orders = await _deliveryPosView.GetDeliveryOrdersAsync(
                activeDeliveries.Select(delivery => delivery.OrderId));

            foreach (var delivery in activeDeliveries)
            {
                // TryGetValue leaves order null on a miss, and each later use handles that through
                // a null check or the null-conditional status test.
                orders.TryGetValue(delivery.OrderId, out var order);
                var driverName = delivery.DriverId is Guid driverId &&
                                 drivers.TryGetValue(driverId, out var name)
                    ? name
                    : DeliveryText.Get("Delivery_13075C233611");

                // OnTheWay is shown through its own text key instead of the generic status text,
                // the same choice FormatDeliveryStatus makes.
                var statusText = delivery.Status == DeliveryStatus.OnTheWay
                    ? DeliveryText.Get("Delivery_586A3FE97310")
                    : DeliveryText.Status(delivery.Status);

                // Each card is a white bordered box holding a two-column grid. The details stretch
                // in the star column, and the status badge and open button sit in the auto-sized
                // column on the right.
                var border = new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(
                            229,
                            231,
                            235)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(14),
                    Margin = new Thickness(0, 0, 0, 10)
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = GridLength.Auto });

                var leftPanel = new StackPanel();

                leftPanel.Children.Add(
                    new TextBlock
                    {
                        Text = delivery.CustomerFullName,
                        FontSize = 16,
                        FontWeight = FontWeights.SemiBold
                    });

                // The displayed total adds the delivery fee to the order total. For example, an
                // order of 24.50 with a fee of 3.00 shows 27.50 with the restaurant's currency
                // code. Without an order the value is 0 and is not displayed, because the
                // order-missing text is used instead.
                var totalWithFee = order is null
                    ? 0m
                    : order.TotalAmount + delivery.DeliveryFee;

                leftPanel.Children.Add(
                    new TextBlock
                    {
                        Text = order is null
                            ? DeliveryText.Get("Delivery_85513642BEA2")
                            : DeliveryText.Format(
                                "Delivery_08888B53A897",
                                order.OrderNumber,
                                totalWithFee,
                                _currentRestaurant.CurrencyCode),
                        Margin = new Thickness(0, 4, 0, 0),
                        FontWeight = FontWeights.SemiBold
                    });

                // Creation time is stored in UTC and converted to local time, then shown as hours
                // and minutes.
                leftPanel.Children.Add(
                    new TextBlock
                    {
                        Text = DeliveryText.Render(
                            $"{delivery.CustomerPhone}   |   {delivery.CreatedAtUtc.ToLocalTime():HH:mm}"),
                        Margin = new Thickness(0, 4, 0, 0),
                        Foreground = System.Windows.Media.Brushes.DimGray
                    });

                leftPanel.Children.Add(
                    new TextBlock
                    {
                        Text = DeliveryText.Render(
                            $"{delivery.Street} {delivery.HouseNumber}, {delivery.PostalCode} {delivery.City}"),
                        Margin = new Thickness(0, 4, 0, 0),
                        Foreground = System.Windows.Media.Brushes.DimGray
                    });

                // Driver name and estimated minutes share one formatted line.
                leftPanel.Children.Add(
                    new TextBlock
                    {
                        Text = DeliveryText.Format(
                            "Delivery_FC878EB16F28",
                            driverName,
                            delivery.EstimatedDeliveryMinutes),
                        Margin = new Thickness(0, 4, 0, 0),
                        Foreground = System.Windows.Media.Brushes.DimGray
                    });

                Grid.SetColumn(leftPanel, 0);
                grid.Children.Add(leftPanel);

                var rightPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    MinWidth = 120
                };

                var statusBorder = new Border
                {
                    Background =
                        new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(
                                243,
                                244,
                                246)),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(10, 6, 10, 6),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = statusText,
                        FontWeight = FontWeights.SemiBold
                    }
                };

                rightPanel.Children.Add(statusBorder);

                // The order id travels in Tag so the shared click handler knows which order to
                // open. The button is enabled only when the order was found, is still Pending and
                // has the Delivery type; a missing order gives a null status, and the comparison
                // is then false.
                var openOrderButton = new Button
                {
                    Content = DeliveryText.Get("Delivery_65FECD9CA6D5"),
                    Width = 120,
                    Height = 32,
                    Margin = new Thickness(0, 8, 0, 0),
                    Tag = delivery.OrderId,
                    IsEnabled = order?.Status == OrderStatus.Pending &&
                                order.Type == OrderType.Delivery
                };

                // FindResource searches up the element tree and then the application resources,
                // and throws if the style key is not found.
                openOrderButton.Style = (Style)FindResource(
                    "DeliveryActiveButton");
                // Every card's button shares this one handler; the order id in Tag tells them
                // apart.
                openOrderButton.Click +=
                    ActiveDeliveryOpenOrderButton_Click;

                rightPanel.Children.Add(openOrderButton);

                Grid.SetColumn(rightPanel, 1);
                grid.Children.Add(rightPanel);

                border.Child = grid;
                ActiveDeliveriesList.Children.Add(border);
            }
        }
        catch (Exception ex)
        {
            // On failure the summary switches to an error text; any cards added before the
            // exception stay in the list.
            ActiveDeliveriesSummaryText.Text =
                DeliveryText.Get("Delivery_0E66A2B83885");

            MessageBox.Show(
                DeliveryText.Format(
                    "Delivery_429990D9C461",
                    ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens an active delivery for editing. It checks that a delivery record exists for the order
    /// and asks the POS view to load the order, then copies the stored delivery data into the form
    /// and switches to the new-delivery panel.
    /// </summary>
    private async void ActiveDeliveryOpenOrderButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The sender must be one of the card buttons carrying a Guid in Tag; anything else is
        // ignored.
        if (_currentRestaurant is null ||
            sender is not Button button ||
            button.Tag is not Guid orderId)
        {
            return;
        }

        // The button is disabled while the loads run, so a second click cannot start another load
        // of the same order; the finally block re-enables it.
        button.IsEnabled = false;

        try
        {
            var deliveryOrder = await _deliveryOrderService.GetByOrderIdAsync(
                _currentRestaurant.Id,
                orderId);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_14DE7DBB035D"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The POS view decides whether the order can be loaded. If it refuses, the list is
            // reloaded so the cards reflect current data, and the form is left untouched.
            var loaded = await _deliveryPosView.LoadExistingDeliveryOrderAsync(orderId);

            if (!loaded)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_63BB0DB0C809"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                await LoadActiveDeliveriesAsync();
                return;
            }

            // The delivery record is cached first, and then the customer is looked up by the phone
            // stored on the delivery. That lookup can return null if no customer has that phone,
            // and _currentCustomer then stays null until a customer is saved.
            _currentDeliveryOrder = deliveryOrder;
            _currentCustomer = await _customerService.FindByPhoneAsync(
                _currentRestaurant.Id,
                deliveryOrder.CustomerPhone);

            // The fields are filled under _isFillingCustomer, so setting the phone text does not
            // trigger the debounced search and open the suggestion list.
            _isFillingCustomer = true;
            try
            {
            PhoneTextBox.Text = deliveryOrder.CustomerPhone;
            FullNameTextBox.Text = deliveryOrder.CustomerFullName;
            EmailTextBox.Text = deliveryOrder.CustomerEmail ?? string.Empty;
            StreetTextBox.Text = deliveryOrder.Street;
            HouseNumberTextBox.Text = deliveryOrder.HouseNumber;
            PostalCodeTextBox.Text = deliveryOrder.PostalCode;
            CityTextBox.Text = deliveryOrder.City;
            CustomerNotesTextBox.Text = deliveryOrder.CustomerNotes ?? string.Empty;
            }
            finally
            {
                _isFillingCustomer = false;
            }
            // The fee is written with the invariant culture, so its decimal separator is a dot,
            // which is the form TryGetDeliveryDetails parses.
            DeliveryFeeTextBox.Text = deliveryOrder.DeliveryFee.ToString(
                CurrencyInfo.InputFormat,
                CultureInfo.InvariantCulture);
            EstimatedDeliveryMinutesTextBox.Text = deliveryOrder.EstimatedDeliveryMinutes.ToString();
            SetDeliveryStatusSelection(deliveryOrder.Status);

            // The driver is matched by id among the combo box items. If the delivery has no
            // driver, or the driver is not in the loaded active list, the selection becomes null.
            DeliveryDriverComboBox.SelectedItem = DeliveryDriverComboBox.Items
                .OfType<DeliveryDriver>()
                .FirstOrDefault(driver =>
                    deliveryOrder.DriverId.HasValue &&
                    driver.Id == deliveryOrder.DriverId.Value);

            // Payment is restored through the helper, which sets the type before the provider
            // because the provider list depends on the type.
            SelectDeliveryPayment(
                deliveryOrder.PaymentType,
                deliveryOrder.PaymentProvider);

            ActiveDeliveriesPanel.Visibility = Visibility.Collapsed;
            NewDeliveryPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format("Delivery_AA13A0AE9C25", ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Selects the combo box item whose Tag text equals the payment type's enum name, rebuilds the
    /// provider list for that type, and then selects the provider item whose Tag equals the given
    /// provider. If no type item matches, the type box keeps its selection; if no provider matches,
    /// the provider picked during the rebuild stays.
    /// </summary>
    private void SelectDeliveryPayment(
        DeliveryPaymentType paymentType,
        DeliveryPaymentProvider paymentProvider)
    {
        foreach (var item in DeliveryPaymentTypeComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(
                    item.Tag?.ToString(),
                    paymentType.ToString(),
                    StringComparison.Ordinal))
            {
                DeliveryPaymentTypeComboBox.SelectedItem = item;
                break;
            }
        }

        // The rebuild must run between the two loops. Otherwise the provider items would still
        // belong to the previous payment type, and the wanted provider might be missing.
        UpdateDeliveryPaymentProviders();

        foreach (var item in DeliveryPaymentProviderComboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is DeliveryPaymentProvider provider &&
                provider == paymentProvider)
            {
                DeliveryPaymentProviderComboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Debounced live search. Each change cancels the previous pending search, waits 250 ms, and
    /// then asks for up to 8 customers whose phone matches the trimmed text. For example, typing
    /// three digits quickly cancels the first two waits, so only the three-digit text is searched.
    /// </summary>
    private async void PhoneTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // Programmatic fills set _isFillingCustomer and must not start a search.
        if (_isFillingCustomer || _currentRestaurant is null)
        {
            return;
        }

        var phone = PhoneTextBox.Text.Trim();

        // The previous source is cancelled before it is disposed, so a handler still waiting on
        // its token stops. A local copy of the new source is kept because the next keystroke may
        // replace the field while this call is awaiting.
        _phoneSearchCancellation?.Cancel();
        _phoneSearchCancellation?.Dispose();
        _phoneSearchCancellation = new CancellationTokenSource();
        var cancellation = _phoneSearchCancellation;

        // Empty text hides the list and returns after the cancellation, so a pending search for
        // earlier text is stopped as well.
        if (string.IsNullOrWhiteSpace(phone))
        {
            HidePhoneSuggestions();
            return;
        }

        try
        {
            // Task.Delay throws OperationCanceledException if a newer keystroke cancels during the
            // wait, and the empty catch below swallows it.
            await Task.Delay(250, cancellation.Token);

            var customers = (await _customerService.SearchByPhoneAsync(
                _currentRestaurant.Id,
                phone,
                limit: 8)).ToList();

            // The search call itself gets no token, so a keystroke that arrives during the search
            // is caught here and its results are dropped rather than overwriting newer ones.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            PhoneSuggestionsList.ItemsSource = customers;
            // The suggestion list shows only when there is at least one match.
            PhoneSuggestionsBorder.Visibility = customers.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures hide the list and show a dialog that includes the exception message.
            HidePhoneSuggestions();

            MessageBox.Show(
                DeliveryText.Format(
                    "Delivery_3F33CF528DAF",
                    ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void PhoneTextBox_LostFocus(
        object sender,
        RoutedEventArgs e)
    {
        // Leaving the phone box tries an exact lookup, so a known customer's details fill in even
        // when no suggestion was picked.
        await TryLoadCustomerByPhoneAsync();
    }

    private async void PhoneTextBox_KeyDown(
        object sender,
        KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is marked handled so the key is not processed further. The exact lookup then runs,
        // and focus moves to the name box after it finishes.
        e.Handled = true;

        await TryLoadCustomerByPhoneAsync();
        FullNameTextBox.Focus();
    }

    private void PhoneSuggestionsList_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Selection and double-click both fill the form. The double-click path covers clicking an
        // item that is already selected, which raises no selection change.
        if (PhoneSuggestionsList.SelectedItem is not Customer customer)
        {
            return;
        }

        SelectSuggestedCustomer(customer);
    }

    private void PhoneSuggestionsList_MouseDoubleClick(
        object sender,
        MouseButtonEventArgs e)
    {
        if (PhoneSuggestionsList.SelectedItem is not Customer customer)
        {
            return;
        }

        SelectSuggestedCustomer(customer);
    }

    /// <summary>
    /// Cancelling first stops a pending search, so it cannot reopen the list after the pick. The
    /// phone text is replaced with the stored phone under _isFillingCustomer, and then the list is
    /// hidden and focus moves to the name box.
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
    /// Clears the items and the selection as well as hiding the list, so the same customer can
    /// later be selected again and raise a selection change.
    /// </summary>
    private void HidePhoneSuggestions()
    {
        PhoneSuggestionsList.ItemsSource = null;
        PhoneSuggestionsList.SelectedItem = null;
        PhoneSuggestionsBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Looks up one customer by the exact trimmed phone and fills the form if one is found.
    /// </summary>
    private async Task TryLoadCustomerByPhoneAsync()
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        var phone = PhoneTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(phone))
        {
            return;
        }

        try
        {
            var customer = await _customerService.FindByPhoneAsync(
                _currentRestaurant.Id,
                phone);

            // After the await, the phone box is compared with the phone that was searched. If the
            // user changed it in the meantime, the result belongs to old text and is ignored; a
            // missing customer also leaves the form as typed.
            if (customer is null ||
                !string.Equals(
                    PhoneTextBox.Text.Trim(),
                    phone,
                    StringComparison.Ordinal))
            {
                return;
            }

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
                DeliveryText.Format(
                    "Delivery_4BC76734B88F",
                    ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void UpdateDeliveryRouteButtonState()
    {
        // The route button needs the restaurant address plus street, postal code and city; the
        // house number is optional.
        CalculateDeliveryRouteButton.IsEnabled =
            _currentRestaurant is not null
            && !string.IsNullOrWhiteSpace(_currentRestaurant.Address)
            && !string.IsNullOrWhiteSpace(StreetTextBox.Text)
            && !string.IsNullOrWhiteSpace(PostalCodeTextBox.Text)
            && !string.IsNullOrWhiteSpace(CityTextBox.Text);
    }

    private void DeliveryAddressTextBox_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // Any address edit makes the shown distance and time outdated, so both return to their
        // default texts and the route button state is rechecked.
        DeliveryDistanceText.Text = DeliveryText.Get("Delivery_87FA501E1052");
        DeliveryDrivingTimeText.Text = DeliveryText.Get("Delivery_ABCEB02A64D7");
        UpdateDeliveryRouteButtonState();
    }

    /// <summary>
    /// Opens the settings dialog modally, then reloads the restaurant and reapplies the fee mode so
    /// the form follows what is now stored. The mode is reapplied only if the reload returns a
    /// restaurant.
    /// </summary>
    private async void DeliverySettingsButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            MessageBox.Show(DeliveryText.Get("Delivery_C64E8C01CE43"), DeliveryText.Get("Delivery_084563113E92"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new DeliverySettingsWindow(
            _restaurantService,
            _serviceProvider.GetRequiredService<IDeliveryZoneService>(),
            _currentRestaurant.Id)
        {
            Owner = Window.GetWindow(this)
        };

        // ShowDialog blocks until the dialog closes, so the reload below sees data stored while
        // the dialog was open.
        window.ShowDialog();

        try
        {
            var refreshed = await _restaurantService.GetByIdAsync(
                _currentRestaurant.Id);
            if (refreshed is not null)
            {
                _currentRestaurant = refreshed;
                await ApplyDeliveryCalculationModeAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Switches the form between zone mode and route mode based on the restaurant's calculation
    /// mode. Zone mode hides the route panel, loads the restaurant's zones and makes the fee
    /// read-only. Any other mode shows the route panel, empties the zone list and lets the fee be
    /// typed.
    /// </summary>
    private async Task ApplyDeliveryCalculationModeAsync()
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        var zoneMode = _currentRestaurant.DeliveryCalculationMode ==
            DeliveryCalculationMode.DeliveryZone;

        DeliveryRoutePanel.Visibility = zoneMode
            ? Visibility.Collapsed
            : Visibility.Visible;
        DeliveryZonePanel.Visibility = zoneMode
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The zone is cleared in both modes, so a zone chosen before a settings change cannot
        // price a new delivery.
        _selectedDeliveryZone = null;
        DeliveryZoneComboBox.SelectedItem = null;

        if (zoneMode)
        {
            var zones = await _deliveryZoneService.GetByRestaurantIdAsync(
                _currentRestaurant.Id);
            DeliveryZoneComboBox.ItemsSource = zones;
            DeliveryFeeTextBox.IsReadOnly = true;
            DeliveryFeeTextBox.Text = CurrencyInfo.InputFormat;
            // An empty zone list gets a different hint text from a non-empty one.
            DeliveryZoneHintText.Text = zones.Count == 0
                ? DeliveryText.Get("Delivery_E573DB3823BF")
                : DeliveryText.Get("Delivery_34232095517E");
        }
        else
        {
            DeliveryZoneComboBox.ItemsSource = null;
            DeliveryFeeTextBox.IsReadOnly = false;
            DeliveryZoneHintText.Text = string.Empty;
            UpdateDeliveryRouteButtonState();
        }
    }

    private void DeliveryZoneComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (DeliveryZoneComboBox.SelectedItem is not DeliveryZone zone)
        {
            // Clearing the selection also clears _selectedDeliveryZone; in zone mode the save
            // handler then reports a missing zone.
            _selectedDeliveryZone = null;
            return;
        }

        _selectedDeliveryZone = zone;
        // The zone's fee is written into the read-only fee box with the invariant culture, so the
        // fee parse in TryGetDeliveryDetails accepts it.
        DeliveryFeeTextBox.Text = zone.DeliveryFee.ToString(
            CurrencyInfo.InputFormat,
            CultureInfo.InvariantCulture);
        DeliveryZoneHintText.Text = DeliveryText.Format(
            "Delivery_FF871ACA1626",
            zone.DeliveryFee);
    }

    /// <summary>
    /// Asks the route service for a route from the restaurant address to a customer address built
    /// from the form. It shows the distance and driving minutes and keeps the result for the map
    /// button.
    /// </summary>
    private async void CalculateDeliveryRouteButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_currentRestaurant is null || string.IsNullOrWhiteSpace(_currentRestaurant.Address))
        {
            MessageBox.Show(DeliveryText.Get("Delivery_CB9392DBCD8F"), DeliveryText.Get("Delivery_C5EE35BBBEF2"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Blank parts are dropped before joining, so street S, an empty house number, postal code
        // P and city C give "S, P, C". The street-and-house part is trimmed after rendering, so a
        // missing house number leaves no trailing space.
        var customerAddress = string.Join(", ", new[]
        {
            DeliveryText.Render($"{StreetTextBox.Text.Trim()} {HouseNumberTextBox.Text.Trim()}").Trim(),
            PostalCodeTextBox.Text.Trim(),
            CityTextBox.Text.Trim()
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // Only all-blank parts reach this return, because any single non-blank part makes the
        // joined text non-blank.
        if (string.IsNullOrWhiteSpace(customerAddress))
        {
            return;
        }

        // The button is disabled and both results show dots during the call. The finally block
        // recomputes the button state rather than simply enabling it, in case the address fields
        // were cleared meanwhile.
        CalculateDeliveryRouteButton.IsEnabled = false;
        DeliveryDistanceText.Text = "...";
        DeliveryDrivingTimeText.Text = "...";

        try
        {
            var route = await _deliveryRouteService.GetRouteAsync(_currentRestaurant.Address, customerAddress);

            // A null route means no route was found. The default texts return and an information
            // dialog is shown instead of an error.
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

            DeliveryDistanceText.Text =
                DeliveryText.Format("Delivery_0BB86DA1E3BF", route.DistanceKilometers);
            DeliveryDrivingTimeText.Text =
                DeliveryText.Format("Delivery_02AEE88761CF", route.DrivingMinutes);
            // The route is stored only after a success, and this is also the only place the map
            // button is enabled.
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
    /// Opens the last calculated route in the default browser, as an OpenStreetMap directions link
    /// using the car routing engine.
    /// </summary>
    private void ShowDeliveryMapButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_lastDeliveryRoute is null)
        {
            return;
        }

        // Coordinates are formatted with the invariant culture so the decimal separator is a dot;
        // a comma from another culture would be read as the separator between latitude and
        // longitude in the link.
        var restaurantLatitude = _lastDeliveryRoute.RestaurantLatitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var restaurantLongitude = _lastDeliveryRoute.RestaurantLongitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var customerLatitude = _lastDeliveryRoute.CustomerLatitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var customerLongitude = _lastDeliveryRoute.CustomerLongitude.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // %2C and %3B are the percent-encoded comma and semicolon. Each point is written as
        // latitude,longitude, and the two points are separated by a semicolon.
        var url =
            "https://www.openstreetmap.org/directions?engine=fossgis_osrm_car" +
            DeliveryText.Render($"&route={restaurantLatitude}%2C{restaurantLongitude}%3B") +
            DeliveryText.Render($"{customerLatitude}%2C{customerLongitude}");

        // UseShellExecute must be true for a URL to open in the default browser; without it,
        // Process.Start tries to run the URL as an executable.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
    }

    /// <summary>
    /// Checks phone and name, saves a customer built from the form, and writes the stored version
    /// back into the fields. Returns true only after a successful save; each failure shows a dialog
    /// and returns false, and the callers then stop.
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

        // A status text is shown before the service call, and it is replaced by a success text or
        // cleared on failure.
        CustomerSaveStatusText.Text = DeliveryText.Get("Delivery_85E91D3C8CDC");

        try
        {
            // A fresh Customer is built from the form on every save. Email and notes become null
            // when blank, and the other fields are trimmed.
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

            // The returned customer is written back under _isFillingCustomer. This also sets
            // _currentCustomer through FillCustomerFields, so callers can read its Id afterwards.
            var savedCustomer = await _customerService.SaveAsync(customer);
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
    /// Turns blank input into null and trims the rest; for example, "  note  " gives "note" and "
    /// " gives null.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Stores the customer as current and copies its fields into the form. The phone box is not
    /// touched, so callers set it themselves when needed, and each caller wraps this in
    /// _isFillingCustomer.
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
    }

    /// <summary>
    /// Parses and checks the fee and the estimated minutes from the form. On the first invalid
    /// value it warns, focuses and selects that box, and returns false.
    /// </summary>
    private bool TryGetDeliveryDetails(out decimal deliveryFee, out int estimatedDeliveryMinutes)
    {
        deliveryFee = 0;
        estimatedDeliveryMinutes = 0;

        // A comma is turned into a dot before the invariant parse, so 3,5 and 3.5 both give 3.5.
        // Because of this, a grouped value such as 1,234.50 becomes 1.234.50 and fails. Negative
        // fees are rejected, and zero is allowed.
        if (!decimal.TryParse(
                DeliveryFeeTextBox.Text.Trim().Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out deliveryFee) ||
            deliveryFee < 0)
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

        // Rounding to cents uses away-from-zero at the midpoint, so 2.345 becomes 2.35 and 2.344
        // becomes 2.34.
        deliveryFee = Math.Round(deliveryFee, 2, MidpointRounding.AwayFromZero);

        // Minutes must be a whole number from 20 to 120 inclusive; 19, 121 and 45.5 are rejected.
        if (!int.TryParse(
                EstimatedDeliveryMinutesTextBox.Text.Trim(),
                out estimatedDeliveryMinutes) ||
            estimatedDeliveryMinutes is < 20 or > 120)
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
    /// Saves the delivery for the POS view's current order. If a delivery already exists for that
    /// order, only its customer and payment are updated. Otherwise the customer is saved, a
    /// delivery is created with the fee, minutes, payment and zone, and the chosen driver is
    /// assigned.
    /// </summary>
    private async void SaveDeliveryOrderButton_Click(
        object sender,
        RoutedEventArgs e)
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

        // The POS view must already hold an order, because the delivery record is attached to that
        // order id.
        var orderId = _deliveryPosView.CurrentOrderId;

        if (orderId is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_F4BBA5505135"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Fee and minutes are checked before any service call, in both the update path and the
        // create path.
        if (!TryGetDeliveryDetails(out var deliveryFee, out var estimatedDeliveryMinutes))
        {
            return;
        }

        if (DeliveryPaymentTypeComboBox.SelectedItem is not ComboBoxItem paymentTypeItem ||
            DeliveryPaymentProviderComboBox.SelectedItem is not ComboBoxItem paymentProviderItem)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_A062A77C1B6B"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Only a Tag equal to the PaidOnline name maps to online payment; any other tag is treated
        // as collect on delivery.
        var paymentType = paymentTypeItem.Tag?.ToString() == nameof(DeliveryPaymentType.PaidOnline)
            ? DeliveryPaymentType.PaidOnline
            : DeliveryPaymentType.CollectOnDelivery;

        if (paymentProviderItem.Tag is not DeliveryPaymentProvider paymentProvider)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_0CBD1F371BE4"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // The button is disabled and the status turns gray with a saving text. The finally block
        // re-enables the button on every path, including the early returns inside the try.
        SaveDeliveryOrderButton.IsEnabled = false;
        DeliverySaveStatusText.Foreground = System.Windows.Media.Brushes.DimGray;
        DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_D650CF5B1E28");

        try
        {
            // The existing-record check chooses between updating and creating, so saving twice for
            // one order updates the first record instead of creating another.
            var existingDelivery =
                await _deliveryOrderService.GetByOrderIdAsync(
                    _currentRestaurant.Id,
                    orderId.Value);

            if (existingDelivery is not null)
            {
                if (!await SaveDeliveryCustomerAsync() || _currentCustomer is null)
                {
                    DeliverySaveStatusText.Text =
                        DeliveryText.Get("Delivery_E035E7DA40C5");
                    return;
                }

                // The customer link and the payment are updated by two separate calls. If the
                // second throws, the first is already stored, and the catch reports the error.
                await _deliveryOrderService.UpdateCustomerAsync(
                    _currentRestaurant.Id,
                    existingDelivery.Id,
                    _currentCustomer.Id);

                await _deliveryOrderService.UpdatePaymentAsync(
                    _currentRestaurant.Id,
                    existingDelivery.Id,
                    paymentType,
                    paymentProvider);

                // After an update the form is reset, and focus returns to the phone box for the
                // next delivery.
                ResetDeliveryForm();

                DeliverySaveStatusText.Foreground =
                    System.Windows.Media.Brushes.DarkGreen;
                DeliverySaveStatusText.Text =
                    DeliveryText.Get("Delivery_12816452E2C1");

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
            {
                throw new InvalidOperationException(DeliveryText.Get("Delivery_C64E8C01CE43"));
            }

            // In zone mode a zone is required. Its fee replaces whatever fee was parsed, and the
            // fee box is updated to show it.
            if (_currentRestaurant.DeliveryCalculationMode == DeliveryCalculationMode.DeliveryZone)
            {
                if (_selectedDeliveryZone is null)
                {
                    MessageBox.Show(DeliveryText.Get("Delivery_D96057FED1C1"), DeliveryText.Get("Delivery_626DE36EF7B7"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                deliveryFee = _selectedDeliveryZone.DeliveryFee;
                DeliveryFeeTextBox.Text = deliveryFee.ToString(CurrencyInfo.InputFormat, CultureInfo.InvariantCulture);
            }

            // The customer is saved only after the zone check, so a missing zone does not write a
            // customer record.
            var saved = await SaveDeliveryCustomerAsync();

            if (!saved || _currentCustomer is null)
            {
                DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_E6B217A4B96B");
                return;
            }

            // Creation passes the calculation mode, plus the zone id and name. Those two are null
            // in route mode, because no zone can be selected there.
            var deliveryOrder = await _deliveryOrderService.CreateAsync(
                orderId.Value,
                _currentCustomer.Id,
                deliveryFee,
                estimatedDeliveryMinutes,
                paymentType,
                paymentProvider,
                _currentRestaurant.DeliveryCalculationMode,
                _selectedDeliveryZone?.Id,
                _selectedDeliveryZone?.Name);

            // The new record is cached and its status shown before the driver is assigned.
            _currentDeliveryOrder = deliveryOrder;
            SetDeliveryStatusSelection(deliveryOrder.Status);

            // A driver selected in the combo box is assigned in a separate call after creation;
            // loading the drivers preselects the first active one. If this call throws, the
            // delivery already exists and the catch shows the error.
            if (DeliveryDriverComboBox.SelectedItem is DeliveryDriver selectedDriver)
            {
                await _deliveryOrderService.AssignDriverAsync(
                    _currentRestaurant.Id,
                    deliveryOrder.Id,
                    selectedDriver.Id);
            }

            DeliverySaveStatusText.Foreground =
                System.Windows.Media.Brushes.DarkGreen;

            // The status shows the first eight characters of the new delivery id, which is the
            // first group of the Guid's default text.
            DeliverySaveStatusText.Text = DeliveryText.Format(
                "Delivery_D9E5E6823704",
                deliveryOrder.Id.ToString()[..8]);

            // The form is reset after the status text is set. Reset does not clear
            // DeliverySaveStatusText, so the id stays visible.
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
            DeliverySaveStatusText.Foreground =
                System.Windows.Media.Brushes.DarkRed;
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
    /// Returns the form to an empty new-delivery state. It cancels a pending phone search and
    /// clears the customer and address fields, suggestions, cached state, zone, driver, payment,
    /// fee and minutes. It also resets the status and route texts and calls the POS view's
    /// ResetDeliveryOrder. Everything runs under _isFillingCustomer, so clearing the phone box
    /// starts no search.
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
            _currentDeliveryOrder = null;
            _lastDeliveryRoute = null;
            _selectedDeliveryZone = null;
            // Index -1 plus empty text clears both the zone selection and any text shown in the
            // box.
            DeliveryZoneComboBox.SelectedIndex = -1;
            DeliveryZoneComboBox.Text = string.Empty;
            DeliveryZoneHintText.Text = DeliveryText.Get("Delivery_34232095517E");
            DeliveryDriverComboBox.SelectedIndex = -1;
            // Both payment boxes are left with no selection, so the next save requires choosing a
            // payment type and provider again.
            DeliveryPaymentTypeComboBox.SelectedIndex = -1;
            DeliveryPaymentProviderComboBox.SelectedIndex = -1;

            DeliveryFeeTextBox.Clear();
            EstimatedDeliveryMinutesTextBox.Clear();

            // The status selection goes back to the first item.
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
    /// Cancels the delivery for the current POS order after a confirmation. Settled or already
    /// cancelled deliveries are refused. After the cancel call, the record is reloaded so the
    /// status box shows what was stored.
    /// </summary>
    private async void CancelDeliveryButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        var restaurantOrderId = _deliveryPosView.CurrentOrderId;
        if (restaurantOrderId is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_27F6972F5449"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The cached record is used if present; otherwise the record is looked up by the POS
            // order id.
            var deliveryOrder = _currentDeliveryOrder ??
                await _deliveryOrderService.GetByOrderIdAsync(
                    _currentRestaurant.Id,
                    restaurantOrderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_530F593D37FA"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _currentDeliveryOrder = deliveryOrder;

            // Settled and cancelled deliveries cannot be cancelled here; an information dialog is
            // shown and nothing changes.
            if (deliveryOrder.Status is DeliveryStatus.Settled or DeliveryStatus.Cancelled)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_7FAC4E47D933"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                DeliveryText.Get("Delivery_1177D4FBD185"),
                DeliveryText.Get("Delivery_425A3D02DE31"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes returns without changes.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The button is disabled only after the user confirms, so a No answer returns with the
            // button untouched.
            CancelDeliveryButton.IsEnabled = false;

            await _deliveryOrderService.CancelAsync(
                _currentRestaurant.Id,
                deliveryOrder.Id);

            // Reloading after CancelAsync shows the stored status instead of assuming it became
            // Cancelled.
            _currentDeliveryOrder = await _deliveryOrderService.GetByIdAsync(
                _currentRestaurant.Id,
                deliveryOrder.Id);

            if (_currentDeliveryOrder is not null)
            {
                SetDeliveryStatusSelection(_currentDeliveryOrder.Status);
            }

            DeliverySaveStatusText.Text =
                DeliveryText.Get("Delivery_46D959A8A484");

            MessageBox.Show(
                DeliveryText.Get("Delivery_6C797FE606A6"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            CancelDeliveryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Stores the chosen payment on the delivery and closes the form without changing the delivery
    /// status. The active list is then reloaded.
    /// </summary>
    private async void CloseDeliveryButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        var restaurantOrderId = _deliveryPosView.CurrentOrderId;
        if (restaurantOrderId is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_27F6972F5449"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            var deliveryOrder = _currentDeliveryOrder ??
                await _deliveryOrderService.GetByOrderIdAsync(
                    _currentRestaurant.Id,
                    restaurantOrderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E907B411F493"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // Both boxes need a selection, and the provider item must carry a provider in its Tag.
            if (DeliveryPaymentTypeComboBox.SelectedItem is not ComboBoxItem paymentTypeItem ||
                DeliveryPaymentProviderComboBox.SelectedItem is not ComboBoxItem paymentProviderItem ||
                paymentProviderItem.Tag is not DeliveryPaymentProvider paymentProvider)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_F24A1D9B0DE5"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var paymentType =
                paymentTypeItem.Tag?.ToString() == nameof(DeliveryPaymentType.PaidOnline)
                    ? DeliveryPaymentType.PaidOnline
                    : DeliveryPaymentType.CollectOnDelivery;

            // The cached record is updated in memory before the service call, so it holds the
            // chosen payment even if that call fails.
            deliveryOrder.PaymentType = paymentType;
            deliveryOrder.PaymentProvider = paymentProvider;
            _currentDeliveryOrder = deliveryOrder;

            CloseDeliveryButton.IsEnabled = false;

            await _deliveryOrderService.UpdatePaymentAsync(
                _currentRestaurant.Id,
                deliveryOrder.Id,
                paymentType,
                paymentProvider);

            // Reset clears the cached record, and then the list is reloaded from the service.
            ResetDeliveryForm();
            await LoadActiveDeliveriesAsync();
            PhoneTextBox.BringIntoView();
            PhoneTextBox.Focus();

            MessageBox.Show(
                DeliveryText.Get("Delivery_ClosedPending"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            CloseDeliveryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Applies the status chosen in the status box. Cancelled is refused here and the box reverts.
    /// Settled needs a confirmation, first stores the chosen payment and then the status, and
    /// finally resets the form. Any other status is stored, the list is reloaded, and the record is
    /// read back.
    /// </summary>
    private async void UpdateDeliveryStatusButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        var restaurantOrderId = _deliveryPosView.CurrentOrderId;

        if (restaurantOrderId is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_27F6972F5449"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        try
        {
            var deliveryOrder = _currentDeliveryOrder ??
                                await _deliveryOrderService.GetByOrderIdAsync(
                                    _currentRestaurant.Id,
                                    restaurantOrderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_7BEC77A9EB93"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            _currentDeliveryOrder = deliveryOrder;

            if (DeliveryStatusComboBox.SelectedItem is not ComboBoxItem selectedStatusItem)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_89A569EC375F"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // The item's Tag text must parse as a DeliveryStatus; an item without a usable tag is
            // reported.
            if (!Enum.TryParse(
                    selectedStatusItem.Tag?.ToString(),
                    out DeliveryStatus selectedStatus))
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_3CBAC707D8E0"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // Cancellation has its own button with its own checks and confirmation, so choosing it
            // here only shows a message and restores the box to the delivery's current status.
            if (selectedStatus == DeliveryStatus.Cancelled)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_286AC9BB76F3"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                SetDeliveryStatusSelection(deliveryOrder.Status);
                return;
            }

            if (selectedStatus == DeliveryStatus.Settled)
            {
                var confirm = MessageBox.Show(
                    DeliveryText.Get("Delivery_ConfirmSettlement"),
                    DeliveryText.Get("Delivery_52BFE584A5FC"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The button is disabled only after the confirmation, so declining leaves it enabled.
            UpdateDeliveryStatusButton.IsEnabled = false;

            if (selectedStatus == DeliveryStatus.Settled)
            {
                // A missing payment selection when settling is thrown as an exception, so the
                // catch shows it with the status-update error text.
                if (DeliveryPaymentTypeComboBox.SelectedItem is not ComboBoxItem paymentTypeItem ||
                    DeliveryPaymentProviderComboBox.SelectedItem is not ComboBoxItem paymentProviderItem ||
                    paymentProviderItem.Tag is not DeliveryPaymentProvider paymentProvider)
                {
                    throw new InvalidOperationException(DeliveryText.Get("Delivery_F24A1D9B0DE5"));
                }

                var paymentType =
                    paymentTypeItem.Tag?.ToString() == nameof(DeliveryPaymentType.PaidOnline)
                        ? DeliveryPaymentType.PaidOnline
                        : DeliveryPaymentType.CollectOnDelivery;

                // Payment is stored before the status so the settled record carries the chosen
                // payment; if the payment call throws, the status is not changed.
                await _deliveryOrderService.UpdatePaymentAsync(
                    _currentRestaurant.Id,
                    deliveryOrder.Id,
                    paymentType,
                    paymentProvider);
            }

            await _deliveryOrderService.UpdateStatusAsync(
                _currentRestaurant.Id,
                deliveryOrder.Id,
                selectedStatus);

            // After settling, the form is reset, so the record is not read back.
            if (selectedStatus == DeliveryStatus.Settled)
            {
                ResetDeliveryForm();
                await LoadActiveDeliveriesAsync();
                return;
            }

            // For the other statuses, the list reloads first. The record is then read back and its
            // stored status selected, and the status text is set from the chosen status.
            await LoadActiveDeliveriesAsync();

            var refreshedDelivery = await _deliveryOrderService.GetByIdAsync(
                _currentRestaurant.Id,
                deliveryOrder.Id);

            if (refreshedDelivery is not null)
            {
                _currentDeliveryOrder = refreshedDelivery;
                SetDeliveryStatusSelection(refreshedDelivery.Status);
            }

            DeliveryStatusText.Foreground = System.Windows.Media.Brushes.DarkGreen;
            DeliveryStatusText.Text = DeliveryText.Format(
                "Delivery_93FDCE9C8063",
                FormatDeliveryStatus(selectedStatus));
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format(
                    "Delivery_F0F39EA97EB8",
                    ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            UpdateDeliveryStatusButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Selects the status item whose Tag text equals the enum name. If none matches, the selection
    /// is left unchanged, but the status text is still updated.
    /// </summary>
    private void SetDeliveryStatusSelection(DeliveryStatus status)
    {
        var expectedTag = status.ToString();

        foreach (var item in DeliveryStatusComboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), expectedTag, StringComparison.Ordinal))
            {
                DeliveryStatusComboBox.SelectedItem = item;
                break;
            }
        }

        DeliveryStatusText.Text = DeliveryText.Format(
            "Delivery_93FDCE9C8063",
            FormatDeliveryStatus(status));
    }

    /// <summary>
    /// OnTheWay uses its own text key; every other status goes through DeliveryText.Status.
    /// </summary>
    private static string FormatDeliveryStatus(DeliveryStatus status)
    {
        return status == DeliveryStatus.OnTheWay
            ? DeliveryText.Get("Delivery_586A3FE97310")
            : DeliveryText.Status(status);
    }
    /// <summary>
    /// Assigns the driver chosen in the combo box to the delivery of the current POS order and
    /// refreshes the cached record. A missing restaurant, order, driver or record is reported
    /// before any change is made.
    /// </summary>
    private async void AssignDeliveryDriverButton_Click(
        object sender,
        RoutedEventArgs e)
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

        var restaurantOrderId = _deliveryPosView.CurrentOrderId;

        if (restaurantOrderId is null)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_27F6972F5449"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // The driver is checked before any service call, so no lookup runs when none is chosen.
        if (DeliveryDriverComboBox.SelectedItem is not DeliveryDriver selectedDriver)
        {
            MessageBox.Show(
                DeliveryText.Get("Delivery_84F7CEABE244"),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        AssignDeliveryDriverButton.IsEnabled = false;

        try
        {
            var deliveryOrder = _currentDeliveryOrder ??
                                await _deliveryOrderService.GetByOrderIdAsync(
                                    _currentRestaurant.Id,
                                    restaurantOrderId.Value);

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

            // The refreshed record replaces the cache only when it is found; otherwise the earlier
            // one stays.
            var refreshedDelivery = await _deliveryOrderService.GetByIdAsync(
                _currentRestaurant.Id,
                deliveryOrder.Id);

            if (refreshedDelivery is not null)
            {
                _currentDeliveryOrder = refreshedDelivery;
            }

            DeliverySaveStatusText.Foreground =
                System.Windows.Media.Brushes.DarkGreen;
            DeliverySaveStatusText.Text = DeliveryText.Format(
                "Delivery_090E78E76AAA",
                selectedDriver.Name);
        }
        catch (Exception ex)
        {
            DeliverySaveStatusText.Foreground =
                System.Windows.Media.Brushes.DarkRed;
            DeliverySaveStatusText.Text = DeliveryText.Get("Delivery_8F417567FCD4");

            MessageBox.Show(
                DeliveryText.Format(
                    "Delivery_63B86F0C6A53",
                    ex.Message),
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            AssignDeliveryDriverButton.IsEnabled = true;
        }
    }

    private async void ManageDeliveryDriversButton_Click(
        object sender,
        RoutedEventArgs e)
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

        // Opens the driver management dialog modally and then reloads the active drivers. The
        // reload replaces the list and selects the first driver, so an earlier selection is not
        // kept.
        var window = new DeliveryDriverManagementWindow(
            _deliveryDriverService,
            _currentRestaurant.Id)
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
            MessageBox.Show(
                ex.Message,
                DeliveryText.Get("Delivery_52BFE584A5FC"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the active drivers into the combo box and selects the first one, or none when the list
    /// is empty; with no restaurant, the list is emptied.
    /// </summary>
    private async Task LoadDeliveryDriversAsync()
    {
        if (_currentRestaurant is null)
        {
            DeliveryDriverComboBox.ItemsSource = null;
            return;
        }

        var drivers = (await _deliveryDriverService.GetActiveAsync(
                _currentRestaurant.Id))
            .ToList();

        DeliveryDriverComboBox.ItemsSource = drivers;
        DeliveryDriverComboBox.SelectedIndex = drivers.Count > 0 ? 0 : -1;
    }

    private void DeliveryPaymentTypeComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // Every payment type change rebuilds the provider list.
        UpdateDeliveryPaymentProviders();
    }

    /// <summary>
    /// Rebuilds the provider choices for the selected payment type: online gives PayPal only, and
    /// any other type or no type gives cash and card. The previous provider is kept if it is still
    /// offered; otherwise the first item is chosen. For example, switching from collect with Card
    /// to online gives PayPal, and switching back gives Cash, the first item.
    /// </summary>
    private void UpdateDeliveryPaymentProviders()
    {
        // Returns early if the provider box has not been created yet.
        if (DeliveryPaymentProviderComboBox is null)
        {
            return;
        }

        // Without a previous provider, the enum's default value is used, and it is reselected only
        // if an item carries that same value.
        var previousProvider = (DeliveryPaymentProviderComboBox.SelectedItem as ComboBoxItem)?.Tag
            is DeliveryPaymentProvider provider
            ? provider
            : default;

        DeliveryPaymentProviderComboBox.Items.Clear();

        var isPaidOnline = string.Equals(
            (DeliveryPaymentTypeComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString(),
            nameof(DeliveryPaymentType.PaidOnline),
            StringComparison.Ordinal);

        if (isPaidOnline)
        {
            DeliveryPaymentProviderComboBox.Items.Add(new ComboBoxItem
            {
                Content = "PayPal",
                Tag = DeliveryPaymentProvider.PayPal
            });
        }
        else
        {
            DeliveryPaymentProviderComboBox.Items.Add(new ComboBoxItem
            {
                Content = DeliveryText.Get("Delivery_E2DA108F6300"),
                Tag = DeliveryPaymentProvider.Cash
            });

            DeliveryPaymentProviderComboBox.Items.Add(new ComboBoxItem
            {
                Content = DeliveryText.Get("Delivery_BE3702E3F1AF"),
                Tag = DeliveryPaymentProvider.Card
            });
        }

        var selectedProvider = DeliveryPaymentProviderComboBox.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(item => item.Tag is DeliveryPaymentProvider provider && provider == previousProvider);

        // Items[0] exists because both branches add at least one item.
        DeliveryPaymentProviderComboBox.SelectedItem =
            selectedProvider ?? DeliveryPaymentProviderComboBox.Items[0];
    }

    /// <summary>
    /// Shows the customer receipt dialog for the current POS order, with its delivery record and
    /// latest payment. The button stays disabled through the whole check sequence and is re-enabled
    /// in the finally block, including after each early return.
    /// </summary>
    private async void PrintCustomerReceiptButton_Click(
        object sender,
        RoutedEventArgs e)
    {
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

            var restaurantOrderId = _deliveryPosView.CurrentOrderId;
            if (restaurantOrderId is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_3BA322ACD1FF"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var deliveryOrder = _currentDeliveryOrder ??
                                await _deliveryOrderService.GetByOrderIdAsync(
                                    _currentRestaurant.Id,
                                    restaurantOrderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_4CCAE538E2A8"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Cancelled deliveries get no customer receipt.
            if (deliveryOrder.Status == DeliveryStatus.Cancelled)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E3701D7543B1"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The order comes from the same POS view lookup the active list uses, asked here for a
            // single id.
            var orders = await _deliveryPosView.GetDeliveryOrdersAsync(
                [restaurantOrderId.Value]);

            if (!orders.TryGetValue(restaurantOrderId.Value, out var order))
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E21BB486F04B"),
                    DeliveryText.Get("Delivery_FDC505161597"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var paymentService =
                _serviceProvider.GetRequiredService<IPaymentService>();

            // The latest payment for the order is passed to the dialog as found, together with the
            // notification and delivery order services.
            var latestPayment = await paymentService.GetLatestByOrderIdAsync(order.Id);

            var window = new DeliveryCustomerReceiptWindow(
                _currentRestaurant,
                order,
                deliveryOrder,
                latestPayment,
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
                DeliveryText.Format(
                    "Delivery_3D21C466B244",
                    ex.Message),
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
    /// Shows the kitchen ticket for the current POS order. The order must be found, still Pending
    /// and have at least one item, and the kitchen ticket service must return at least one food
    /// item; each failed check shows a message and stops.
    /// </summary>
    private async void PrintKitchenTicketButton_Click(
        object sender,
        RoutedEventArgs e)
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

            var restaurantOrderId = _deliveryPosView.CurrentOrderId;
            if (restaurantOrderId is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_3BA322ACD1FF"),
                    DeliveryText.Get("Delivery_D7107313613B"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var orders = await _deliveryPosView.GetDeliveryOrdersAsync(
                [restaurantOrderId.Value]);

            if (!orders.TryGetValue(restaurantOrderId.Value, out var order))
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E21BB486F04B"),
                    DeliveryText.Get("Delivery_D7107313613B"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (order.Status != OrderStatus.Pending)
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

            // The kitchen ticket service picks the food items, so a non-empty order can still
            // yield none.
            var foodItems =
                await _serviceProvider.GetRequiredService<IKitchenTicketService>()
                    .GetFoodItemsAsync(order);

            if (foodItems.Count == 0)
            {
                MessageBox.Show(DeliveryText.Get("Kitchen_NoFood"));
                return;
            }

            // The paper size comes from the restaurant settings.
            var window = new DeliveryKitchenTicketWindow(
                order,
                _currentRestaurant.ReceiptPaperSize,
                foodItems)
            {
                Owner = Window.GetWindow(this)
            };

            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format(
                    "Delivery_BCE491C9B7FA",
                    ex.Message),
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
    /// Shows the driver ticket for the current POS order, with its delivery record and driver name;
    /// cancelled deliveries are refused.
    /// </summary>
    private async void PrintDriverTicketButton_Click(
        object sender,
        RoutedEventArgs e)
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

            var restaurantOrderId = _deliveryPosView.CurrentOrderId;
            if (restaurantOrderId is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_3BA322ACD1FF"),
                    DeliveryText.Get("Delivery_58075B1EB46A"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var deliveryOrder = _currentDeliveryOrder ??
                                await _deliveryOrderService.GetByOrderIdAsync(
                                    _currentRestaurant.Id,
                                    restaurantOrderId.Value);

            if (deliveryOrder is null)
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_F3A9E5AD285D"),
                    DeliveryText.Get("Delivery_58075B1EB46A"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The found record is cached, even when the cancelled check below stops the method.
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

            var orders = await _deliveryPosView.GetDeliveryOrdersAsync(
                [restaurantOrderId.Value]);

            if (!orders.TryGetValue(restaurantOrderId.Value, out var order))
            {
                MessageBox.Show(
                    DeliveryText.Get("Delivery_E21BB486F04B"),
                    DeliveryText.Get("Delivery_58075B1EB46A"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The driver name defaults to the same text the active list uses for unassigned cards.
            // Unlike the active list, this lookup includes inactive drivers, so a driver
            // deactivated after assignment is still named on the ticket.
            var driverName = DeliveryText.Get("Delivery_13075C233611");

            if (deliveryOrder.DriverId is Guid driverId)
            {
                var drivers = await _deliveryDriverService.GetAllAsync(
                    _currentRestaurant.Id,
                    activeOnly: false);

                var selectedDriver = drivers.FirstOrDefault(item => item.Id == driverId);

                if (selectedDriver is not null)
                {
                    driverName = selectedDriver.Name;
                }
            }

            var window = new DeliveryDriverTicketWindow(
                order,
                deliveryOrder,
                driverName,
                _currentRestaurant.ReceiptPaperSize)
            {
                Owner = Window.GetWindow(this)
            };

            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                DeliveryText.Format(
                    "Delivery_4226C533771F",
                    ex.Message),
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
