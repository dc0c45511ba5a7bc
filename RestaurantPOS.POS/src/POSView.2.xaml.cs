/*
 * Runs point-of-sale ordering in a WPF control for one of three order types: restaurant, take-away
 * or delivery. The type is fixed at construction, together with an optional fixed table and an
 * embedded delivery layout. The constructor reshapes the layout and resolves the services. Loaded
 * then fetches the first restaurant and fills the category filters, products, open orders and, for
 * restaurant orders, the tables. Adding products, changing quantities or prices, discounts,
 * payments and cancellations each call the order or payment service and then reload the current
 * order, open orders and tables. In fixed-table mode a snapshot of the order is kept as a
 * confirmed baseline, which PrepareToLeaveTableAsync uses to discard or restore unconfirmed
 * changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Kitchen.Views;

namespace RestaurantPOS.POS.Views;

public partial class POSView : UserControl
{
    /// <summary>
    /// When a handler is attached, opening a table (double-click, tap or Enter/Space) raises this
    /// with the table instead of showing a modal TableOrderWindow from inside this control.
    /// </summary>
    public event EventHandler<Table>? TableOpenRequested;

    /// <summary>
    /// Bound to ProductsList and holding only the visible subset; ApplyProductSearch clears and
    /// refills it from _allProductDisplayItems on every category or search change.
    /// </summary>
    private readonly ObservableCollection<ProductDisplayItem> _products = new();
    private readonly ObservableCollection<CategoryFilterItem> _categoryFilters = new();
    /// <summary>
    /// Full list of available products built by LoadProductsAsync; it is never filtered itself and
    /// is the source for both the product list and the search suggestions.
    /// </summary>
    private readonly List<ProductDisplayItem> _allProductDisplayItems = new();

    /// <summary>
    /// Rows of the order being edited, always rebuilt as a whole from an Order by
    /// LoadCurrentOrderItems; its count drives the "last item" checks in the decrease and remove
    /// handlers.
    /// </summary>
    private readonly ObservableCollection<CurrentOrderItem> _currentOrderItems = new();
    private readonly ObservableCollection<OpenOrderItem> _openOrders = new();

    /// <summary>
    /// One entry per main table, with merged secondary tables folded in; also the lookup used to
    /// map an order's TableId back to a Table.
    /// </summary>
    private readonly ObservableCollection<TableDisplayItem> _tables = new();

    private readonly IRestaurantService _restaurantService;
    private readonly IProductService _productService;
    private readonly IKitchenTicketService _kitchenTicketService;
    private readonly IProductCategoryService _productCategoryService;
    private readonly IProductPriceVariantService _productPriceVariantService;
    private readonly IOrderService _orderService;
    private readonly IPaymentService _paymentService;
    private readonly ITableService _tableService;
    private readonly IReservationService _reservationService;

    /// <summary>
    /// First restaurant returned by the service, set in Loaded; while it is null most loaders and
    /// actions return early and currency text is empty.
    /// </summary>
    private Restaurant? _currentRestaurant;
    /// <summary>
    /// Order being edited; null means no order exists yet, and the next product added creates one
    /// in the database.
    /// </summary>
    private Order? _currentOrder;
    /// <summary>
    /// Table the current order belongs to; a new restaurant order takes its TableId from here, and
    /// the order title shows its number.
    /// </summary>
    private Table? _selectedTable;

    /// <summary>
    /// Chosen once in the constructor; it selects which product price is used and which open orders
    /// are listed.
    /// </summary>
    private readonly OrderType _orderType;
    /// <summary>
    /// When set, the control edits only this table's order, and the snapshot rules for leaving the
    /// table apply.
    /// </summary>
    private readonly Guid? _initialTableId;

    /// <summary>
    /// Copy of the fixed table's order at its last confirmed point: reopening an occupied table,
    /// saving, printing a kitchen ticket or a completed split payment. Null means nothing was
    /// confirmed, so leaving discards the order.
    /// </summary>
    private Order? _tableSessionSnapshot;
    /// <summary>
    /// Set once PrepareToLeaveTableAsync has finished, so later calls return true without touching
    /// the database again.
    /// </summary>
    private bool _tableSessionFinished;

    /// <summary>
    /// Pointer position at the last press on either the products or the tables list; TappedItem
    /// compares the release against it.
    /// </summary>
    private Point _listPressPoint;

    public Guid? CurrentOrderId => _currentOrder?.Id;

    /// <summary>
    /// Other order types ignore the call, so a host cannot clear a restaurant or take-away order
    /// through it.
    /// </summary>
    public void ResetDeliveryOrder()
    {
        if (_orderType == OrderType.Delivery)
            ResetCurrentOrder();
    }

    /// <summary>
    /// Returns an empty map without calling the service outside delivery mode. Ids that resolve to
    /// non-delivery orders are dropped, and ToDictionary would throw if the service returned the
    /// same order twice.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, Order>> GetDeliveryOrdersAsync(IEnumerable<Guid> orderIds)
    {
        if (_orderType != OrderType.Delivery)
            return new Dictionary<Guid, Order>();

        var orders = await _orderService.GetByIdsAsync(orderIds);

        return orders
            .Where(order => order.Type == OrderType.Delivery)
            .ToDictionary(order => order.Id);
    }

    /// <summary>
    /// Accepts only an open delivery order of the loaded restaurant with no table; returns false
    /// before Loaded has set the restaurant.
    /// </summary>
    public async Task<bool> LoadExistingDeliveryOrderAsync(Guid orderId)
    {
        if (_orderType != OrderType.Delivery || _currentRestaurant is null)
            return false;

        var order = await _orderService.GetByIdAsync(orderId);

        if (order is null ||
            order.RestaurantId != _currentRestaurant.Id ||
            order.Type != OrderType.Delivery ||
            order.Status != OrderStatus.Open ||
            order.TableId is not null)
        {
            return false;
        }

        // OpenOrderAsync returns quietly if the order vanished between the two reads, which the id
        // comparison below turns into false.
        await OpenOrderAsync(orderId);

        return _currentOrder?.Id == orderId;
    }

    /// <summary>
    /// Three layouts come out of this: restaurant without a table shows only the table overview;
    /// restaurant with a table edits that table's order with the header hidden; take-away and
    /// delivery show products, the current order and, unless hidden, open orders. Embedded delivery
    /// mode further hides the payment and cancel actions.
    /// </summary>
    public POSView(
        IServiceProvider serviceProvider,
        OrderType orderType = OrderType.Restaurant,
        Guid? initialTableId = null,
        bool embeddedDeliveryMode = false)
    { 
        // Must run first, because every following line reads or changes named elements created
        // from the XAML.
        InitializeComponent();
        _kitchenTicketService = serviceProvider.GetRequiredService<IKitchenTicketService>();

        _orderType = orderType;
        _initialTableId = initialTableId;
        // Table overview: product and order areas are collapsed to zero size and the tables
        // section is stretched over the whole left column.
        if (orderType == OrderType.Restaurant && !initialTableId.HasValue)
        {
            ProductsSection.Visibility = Visibility.Collapsed;
            OrderSection.Visibility = Visibility.Collapsed;

            ProductsRow.Height = new GridLength(0);
            LeftGapRow.Height = new GridLength(0);

            ContentGapColumn.Width = new GridLength(0);
            OrderContentColumn.Width = new GridLength(0);

            LeftContentColumn.Width = new GridLength(1, GridUnitType.Star);
            TablesRow.Height = new GridLength(1, GridUnitType.Star);
            TablesSection.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            TablesSection.VerticalAlignment = VerticalAlignment.Stretch;
            
        }
        // Tables are shown only in the overview; a fixed-table view edits one table and take-away
        // or delivery have none.
        TablesSection.Visibility = _orderType == OrderType.Restaurant && !_initialTableId.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Pre-bill and save belong to the fixed-table view only.
        PreBillButton.Visibility = _orderType == OrderType.Restaurant && _initialTableId.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;

        SaveTableButton.Visibility = _orderType == OrderType.Restaurant && _initialTableId.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Moves the content grid and products section up to row 0 so they take over the space
        // freed by the hidden header and the zeroed table rows.
        if (_orderType == OrderType.Restaurant && _initialTableId.HasValue)
        {
            PosHeaderPanel.Visibility = Visibility.Collapsed;

            PosContentGrid.SetValue(Grid.RowProperty, 0);
            PosContentGrid.SetValue(Grid.RowSpanProperty, 2);

            ProductsSection.SetValue(Grid.RowProperty, 0);
            ProductsSection.SetValue(Grid.RowSpanProperty, 3);

            TablesRow.Height = new GridLength(0);
            LeftGapRow.Height = new GridLength(0);
        }
        // && binds tighter than ||, so this reads (restaurant with table) or take-away; delivery
        // never shows the kitchen ticket button here.
        KitchenTicketButton.Visibility = _orderType == OrderType.Restaurant && _initialTableId.HasValue ||
                                 _orderType == OrderType.TakeAway
        ? Visibility.Visible
        : Visibility.Collapsed;
        // A fixed-table view works on one order only, so the open-orders list and its rows are
        // removed.
        if (_initialTableId.HasValue)
        {
            OpenOrdersTitle.Visibility = Visibility.Collapsed;
            OpenOrdersList.Visibility = Visibility.Collapsed;

            OpenOrdersTitleRow.Height = new GridLength(0);
            OpenOrdersListRow.Height = new GridLength(0);
        }
        // Take-away gets its own header text and also hides open orders.
        if (_orderType == OrderType.TakeAway)
        {
            PosHeaderTitle.Text = L("TakeAway_Title");
            PosHeaderDescription.Text = L("TakeAway_Description");
            
            OpenOrdersTitle.Visibility = Visibility.Collapsed;
            OpenOrdersList.Visibility = Visibility.Collapsed;

            OpenOrdersTitleRow.Height = new GridLength(0);
            OpenOrdersListRow.Height = new GridLength(0);
        }
        var isEmbeddedDeliveryMode = embeddedDeliveryMode;

        // The order-list height cap is applied before the type check, but an exception from the
        // check aborts construction anyway.
        if (isEmbeddedDeliveryMode)
        {
            CurrentOrderScrollViewer.MaxHeight = 330;
            if (_orderType != OrderType.Delivery)
            {
                throw new InvalidOperationException("Embedded delivery mode requires OrderType.Delivery.");
            }

            // Payment, split, discount, cancel and pre-bill are hidden, so in this layout the
            // control only builds the order and those actions stay with the host.
            OpenOrdersTitle.Visibility = Visibility.Collapsed;
            OpenOrdersList.Visibility = Visibility.Collapsed;

            OpenOrdersTitleRow.Height = new GridLength(0);
            OpenOrdersListRow.Height = new GridLength(0);

            PaymentButton.Visibility = Visibility.Collapsed;
            SplitPaymentButton.Visibility = Visibility.Collapsed;
            DiscountButton.Visibility = Visibility.Collapsed;
            CancelOrderButton.Visibility = Visibility.Collapsed;
            PreBillButton.Visibility = Visibility.Collapsed;

            TablesSection.Visibility = Visibility.Collapsed;

            PosHeaderTitle.Text = "Delivery";
            PosHeaderDescription.Text = "Create and manage delivery orders.";
        }
        // GetRequiredService throws when a service is not registered, which fails construction of
        // the control.
        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _productService = serviceProvider.GetRequiredService<IProductService>();
        _productCategoryService =
            serviceProvider.GetRequiredService<IProductCategoryService>();
        _productPriceVariantService =
            serviceProvider.GetRequiredService<IProductPriceVariantService>();
        _orderService = serviceProvider.GetRequiredService<IOrderService>();
        _paymentService = serviceProvider.GetRequiredService<IPaymentService>();
        _tableService = serviceProvider.GetRequiredService<ITableService>();
        _reservationService =
            serviceProvider.GetRequiredService<IReservationService>();


        // The collections stay the same instances for the life of the control, so these bindings
        // follow every later Clear and Add.
        ProductsList.ItemsSource = _products;
        CategoryFilterList.ItemsSource = _categoryFilters;
        CurrentOrderList.ItemsSource = _currentOrderItems;
        OpenOrdersList.ItemsSource = _openOrders;
        TablesList.ItemsSource = _tables;

        // Data loading is async and needs the restaurant, so it waits for Loaded rather than
        // running in the constructor.
        Loaded += POSView_Loaded;
    }
    /// <summary>
    /// The order of steps matters: categories load before products so the filter already points at
    /// the "All" entry when LoadProductsAsync applies the search, and tables load before
    /// InitializeTableWindowAsync because that method looks the table up in _tables. Any exception
    /// stops the remaining steps and shows one error.
    /// </summary>
    private async void POSView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only the first restaurant from the service is used; with none, a message is shown
            // and nothing else loads.
            _currentRestaurant = (await _restaurantService.GetAllAsync()).FirstOrDefault();

            if (_currentRestaurant is null)
            {
                MessageBox.Show(
                    L("POS_NoRestaurant"),
                    L("POS_Title"));
                return;
            }

            await LoadCategoriesAsync();
            await LoadProductsAsync();
            await LoadOpenOrdersAsync();

            // TakeAway is not a table workflow. It must not show or require a table.
            if (_orderType == OrderType.Restaurant)
                await LoadTablesAsync();

            if (_initialTableId.HasValue)
                await InitializeTableWindowAsync();

            UpdateOrderTotal();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("POS_LoadError") + "\n\n" + ex.Message,
                L("POS_ErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// If the table is not in _tables, for example because it is merged into another and hidden,
    /// _selectedTable stays null. An occupied table opens its active order and snapshots it as the
    /// baseline, so leaving without changes restores nothing. A free table only gets its title; its
    /// order is created by the first product added.
    /// </summary>
    private async Task InitializeTableWindowAsync()
    {
        if (!_initialTableId.HasValue)
            return;

        var tableItem = _tables.FirstOrDefault(item => item.Table.Id == _initialTableId.Value);

        if (tableItem is null)
            return;

        _selectedTable = tableItem.Table;

        if (tableItem.IsOccupied && tableItem.ActiveOrderId.HasValue)
        {
            await OpenOrderAsync(tableItem.ActiveOrderId.Value);
            CaptureTableSessionSnapshot();
            return;
        }

        UpdateCurrentOrderTitle();
    }
    /// <summary>
    /// Keeps active categories sorted by SortOrder, then Name, behind a leading entry with a null
    /// CategoryId that means all categories. Setting SelectedIndex to 0 raises SelectionChanged,
    /// which reapplies the product filter.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        if (_currentRestaurant is null)
            return;

        var categories = (await _productCategoryService
                .GetByRestaurantIdAsync(_currentRestaurant.Id))
            .Where(category => category.IsActive)
            .OrderBy(category => category.SortOrder)
            .ThenBy(category => category.Name)
            .ToList();

        _categoryFilters.Clear();

        _categoryFilters.Add(new CategoryFilterItem
        {
            CategoryId = null,
            DisplayName = TryFindResource("POS_AllCategories") as string ?? "All"
        });

        foreach (var category in categories)
        {
            _categoryFilters.Add(new CategoryFilterItem
            {
                CategoryId = category.Id,
                DisplayName = category.Name
            });
        }

        CategoryFilterList.SelectedIndex = 0;
    }
    /// <summary>
    /// Keeps only available products and picks the price that matches the order type. An unknown
    /// type throws and aborts the load. The full list is copied into _allProductDisplayItems before
    /// ApplyProductSearch replaces _products with the filtered view.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        if (_currentRestaurant is null)
            return;

        var products = (await _productService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .Where(p => p.IsAvailable)
            .ToList();

        _products.Clear();

        foreach (var product in products)
        {
            _products.Add(new ProductDisplayItem
            {
                Product = product,
                Name = product.Name,
                ProductNumberText = product.ProductNumber.HasValue
                    ? CurrencyInfo.Ltr($"#{product.ProductNumber.Value}")
                    : string.Empty,
                Category = product.Category,
                CategoryId = product.CategoryId,
                Price = _orderType switch
                {
                    OrderType.Restaurant => product.Price,
                    OrderType.TakeAway => product.TakeAwayPrice,
                    OrderType.Delivery => product.DeliveryPrice,
                    _ => throw new InvalidOperationException("Unsupported order type.")
                },
                FormattedPrice = FormatMoney(_orderType switch
                {
                    OrderType.Restaurant => product.Price,
                    OrderType.TakeAway => product.TakeAwayPrice,
                    OrderType.Delivery => product.DeliveryPrice,
                    _ => throw new InvalidOperationException("Unsupported order type.")
                })
            });
        }

        _allProductDisplayItems.Clear();
        _allProductDisplayItems.AddRange(_products);

        ApplyProductSearch();
    }
    /// <summary>
    /// Category changes only refilter; they do not touch the suggestion popup.
    /// </summary>
    private void CategoryFilterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyProductSearch();
    }

    /// <summary>
    /// Typing both refilters the product list and rebuilds the suggestion popup.
    /// </summary>
    private void ProductSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyProductSearch();
        UpdateProductSearchSuggestions();
    }

    /// <summary>
    /// The named elements are checked for null so the handler does nothing if it runs before they
    /// are assigned.
    /// </summary>
    private void UpdateProductSearchSuggestions()
    {
        if (ProductSearchTextBox is null || ProductSearchSuggestionsList is null || ProductSearchSuggestionsPopup is null)
            return;

        var searchText = ProductSearchTextBox.Text.Trim();

        // Blank or whitespace text empties and closes the popup instead of suggesting every
        // product.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            ProductSearchSuggestionsList.ItemsSource = null;
            ProductSearchSuggestionsPopup.IsOpen = false;
            return;
        }

        // Suggestions are prefix matches on name or product number across all products, ignoring
        // the category filter, with an exact number match first, then by name, and at most 8. For
        // text "12", product #12 comes first, followed by #120 and names starting with "12" in
        // name order.
        var suggestions = _allProductDisplayItems
            .Where(item =>
                item.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase) ||
                (item.Product.ProductNumber?.ToString() ?? string.Empty).StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => (item.Product.ProductNumber?.ToString() ?? string.Empty).Equals(searchText, StringComparison.OrdinalIgnoreCase))
            .ThenBy(item => item.Name)
            .Take(8)
            .ToList();

        ProductSearchSuggestionsList.ItemsSource = suggestions;
        // The popup opens only when there is at least one suggestion.
        ProductSearchSuggestionsPopup.IsOpen = suggestions.Count > 0;
    }

    private void ProductSearchSuggestionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Down moves focus into the suggestions on their first entry, so Enter there can activate it.
    /// Escape only closes the popup and leaves the typed text.
    /// </summary>
    private void ProductSearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down &&
            ProductSearchSuggestionsPopup.IsOpen &&
            ProductSearchSuggestionsList.Items.Count > 0)
        {
            ProductSearchSuggestionsList.SelectedIndex = 0;
            ProductSearchSuggestionsList.Focus();
            ProductSearchSuggestionsList.ScrollIntoView(ProductSearchSuggestionsList.SelectedItem);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            ProductSearchSuggestionsPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Reads SelectedItem, which the list has already set on the press, so releasing over a
    /// suggestion activates it; a release with nothing selected is left alone.
    /// </summary>
    private async void ProductSearchSuggestionsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ProductSearchSuggestionsList.SelectedItem is not ProductDisplayItem selected)
            return;

        e.Handled = true;
        await ActivateSearchSuggestionAsync(selected);
    }

    /// <summary>
    /// Enter activates the highlighted suggestion. Escape closes the popup and hands focus back to
    /// the search box.
    /// </summary>
    private async void ProductSearchSuggestionsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter &&
            ProductSearchSuggestionsList.SelectedItem is ProductDisplayItem selected)
        {
            e.Handled = true;
            await ActivateSearchSuggestionAsync(selected);
            return;
        }

        if (e.Key == Key.Escape)
        {
            ProductSearchSuggestionsPopup.IsOpen = false;
            ProductSearchTextBox.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// If the chosen product is hidden by the category filter, the filter is reset to "All" so the
    /// item is in _products and can be selected. It is then added through the same handler a
    /// double-click uses, which ignores its event argument, so null is passed.
    /// </summary>
    private async Task ActivateSearchSuggestionAsync(ProductDisplayItem selected)
    {
        ProductSearchSuggestionsPopup.IsOpen = false;

        if (!_products.Contains(selected))
            CategoryFilterList.SelectedIndex = 0;
        ProductsList.SelectedItem = selected;
        ProductsList.ScrollIntoView(selected);

        ProductsList_MouseDoubleClick(ProductsList, null!);

        // The add handler is async void and is not awaited; yielding returns once to the
        // dispatcher before the search text is cleared and focus goes back to the search box.
        await Task.Yield();

        ProductSearchSuggestionsList.SelectedItem = null;
        ProductSearchTextBox.Clear();
        ProductSearchTextBox.Focus();
    }

    /// <summary>
    /// Only the category filter removes products. Search text never hides any: it flags matches on
    /// name or number through IsSearchMatch and moves items whose name starts with the text to the
    /// front, with the rest following by name. For "pi", "Pita" and "Pizza" lead, and "Spinach pie"
    /// follows among the others.
    /// </summary>
    private void ApplyProductSearch()
    {
        if (ProductSearchTextBox is null)
            return;

        var searchText = ProductSearchTextBox.Text.Trim();
        var selectedCategory = CategoryFilterList?.SelectedItem as CategoryFilterItem;

        IEnumerable<ProductDisplayItem> filteredProducts = _allProductDisplayItems;

        if (selectedCategory?.CategoryId is Guid categoryId)
        {
            filteredProducts = filteredProducts
                .Where(item => item.CategoryId == categoryId);
        }

        // Every flag is cleared first, so products outside the current category or a previous
        // search keep no stale highlight.
        foreach (var product in _allProductDisplayItems)
            product.IsSearchMatch = false;

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            foreach (var item in filteredProducts)
            {
                item.IsSearchMatch =
                    item.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (item.Product.ProductNumber?.ToString() ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase);
            }

            filteredProducts = filteredProducts
                .OrderByDescending(item => item.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
                .ThenBy(item => item.Name);
        }

        // The query is lazy over _allProductDisplayItems, not _products, so clearing _products
        // before it is enumerated does not affect the result.
        _products.Clear();

        foreach (var product in filteredProducts)
        {
            _products.Add(product);
        }

        // The items have no change notification, so a refresh is needed for the new IsSearchMatch
        // values to show.
        ProductsList?.Items.Refresh();
    }
    /// <summary>
    /// Lists active orders of this view's order type only. An order whose table is found shows the
    /// table number; every other order, including one whose table is missing, gets the order-number
    /// label with the take-away text.
    /// </summary>
    private async Task LoadOpenOrdersAsync()
    {
        if (_currentRestaurant is null)
            return;

        var orders = (await _orderService.GetActiveOrdersByRestaurantAsync(_currentRestaurant.Id))
            .Where(order => order.Type == _orderType)
            .ToList();

        var tables = (await _tableService.GetByRestaurantIdAsync(_currentRestaurant.Id)).ToList();

        _openOrders.Clear();

        foreach (var order in orders)
        {
            var table = order.TableId.HasValue
                ? tables.FirstOrDefault(t => t.Id == order.TableId.Value)
                : null;

            var displayName = table is null
                ? ($"{L("Common_Order")} #{order.OrderNumber} - {L("Common_Takeaway")}")
                : $"{L("Common_Table")} {table.TableNumber}";

            _openOrders.Add(new OpenOrderItem
            {
                OrderId = order.Id,
                TableId = order.TableId,
                DisplayName = displayName,
                TotalAmount = order.TotalAmount,
                FormattedTotal = FormatMoney(order.TotalAmount)
            });
        }
    }
    /// <summary>
    /// Builds one entry per main table with its merged secondaries folded in. It also writes the
    /// occupied flag back to the database whenever a table's stored flag differs from whether the
    /// main table has an active restaurant order, so reloading the list can change table records.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        if (_currentRestaurant is null)
            return;

        var tables = (await _tableService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .OrderBy(table => table.TableNumber)
            .ToList();

        var activeOrders = (await _orderService.GetActiveOrdersByRestaurantAsync(_currentRestaurant.Id))
            .Where(order => order.Type == OrderType.Restaurant)
            .ToList();
        // A reservation counts while it is confirmed or seated and its end (start plus duration)
        // has not passed; a 19:00 booking of 90 minutes is counted until 20:30.
        var now = DateTime.Now;
        var reservations = (await _reservationService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .Where(reservation =>
                reservation.Status is ReservationStatus.Confirmed or ReservationStatus.Seated &&
                reservation.ReservationDateTime.AddMinutes(reservation.DurationMinutes) >= now)
            .ToList();
        // The list is cleared before the loop, which awaits status updates, so the list fills
        // while those awaits run.
        _tables.Clear();
        // Tables merged into another are skipped as entries of their own; one whose main table is
        // not in the list shows up nowhere.
        var secondaryTableIds = tables
            .Where(table => table.MergedIntoTableId.HasValue)
            .Select(table => table.Id)
            .ToHashSet();

        foreach (var table in tables)
        {
            if (secondaryTableIds.Contains(table.Id))
                continue;

            var mergedTables = tables
                .Where(candidate => candidate.MergedIntoTableId == table.Id)
                .OrderBy(candidate => candidate.TableNumber)
                .ToList();

            // Occupancy is decided by the main table's active order alone, and that state is then
            // applied to every table of the group.
            var activeOrder = activeOrders
                .FirstOrDefault(order => order.TableId == table.Id);
            var isOccupied = activeOrder is not null;

            var groupTables = new[] { table }
                .Concat(mergedTables)
                .ToList();

            foreach (var groupTable in groupTables)
            {
                if (groupTable.IsOccupied != isOccupied)
                {
                    await _tableService.UpdateStatusAsync(groupTable.Id, isOccupied);
                    groupTable.IsOccupied = isOccupied;
                }
            }

            // Reservations are counted across the whole group, so a merged entry shows the
            // bookings of all its tables.
            var reservationTableIds = groupTables.Select(groupTable => groupTable.Id).ToHashSet();
            var reservationCount = reservations.Count(reservation => reservationTableIds.Contains(reservation.TableId));
            var groupNumbers = groupTables
                .OrderBy(groupTable => groupTable.TableNumber)
                .Select(groupTable => groupTable.TableNumber.ToString());

            // Merged groups are named by all their numbers in ascending order, for example "Table
            // 2 + 4 + 7".
            var displayName = mergedTables.Count > 0
                ? L("Common_Table") + " " + string.Join(" + ", groupNumbers)
                : $"{L("Common_Table")} {table.TableNumber}";

            _tables.Add(new TableDisplayItem
            {
                Table = table,
                DisplayName = displayName,
                StatusText = isOccupied ? L("Common_Occupied") : L("Common_Available"),
                IsOccupied = isOccupied,
                ReservationCount = reservationCount,
                ActiveOrderId = activeOrder?.Id
            });
        }
    }

    /// <summary>
    /// Statuses without their own text fall back to the enum name.
    /// </summary>
    private string GetReservationStatusText(ReservationStatus status)
    {
        return status switch
        {
            ReservationStatus.Confirmed => L("Reservations_StatusConfirmed"),
            ReservationStatus.Seated => L("Reservations_StatusSeated"),
            ReservationStatus.Cancelled => L("Reservations_StatusCancelled"),
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Shows the current and upcoming reservations of the selected entry's main table, sorted by
    /// start time. The panel is opened by giving the order column a share of the width: left 2*,
    /// gap 10, right 1*.
    /// </summary>
    private async void ReservationDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (TablesList.SelectedItem is not TableDisplayItem selectedTableItem)
        {
            MessageBox.Show(
                L("POS_SelectTableFirst"),
                L("POS_ReservationDetails"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            // The button is disabled while the request runs, so repeated clicks do not start
            // parallel loads.
            ReservationDetailsButton.IsEnabled = false;

            var now = DateTime.Now;

            var reservations = (await _reservationService.GetByTableIdAsync(selectedTableItem.Table.Id))
                .Where(reservation =>
                    reservation.Status is ReservationStatus.Confirmed or ReservationStatus.Seated &&
                    reservation.ReservationDateTime.AddMinutes(reservation.DurationMinutes) >= now)
                .OrderBy(reservation => reservation.ReservationDateTime)
                .ToList()
                .Select(reservation => new ReservationDetailsDisplayItem
                {
                    CustomerName = reservation.CustomerName,
                    ReservationNumberText = $"#{reservation.ReservationNumber}",
                    DateTimeText = $"{reservation.ReservationDateTime:dd.MM.yyyy HH:mm}  -  {reservation.DurationMinutes} {L("POS_ReservationDurationMinutes")}",
                    GuestsText = $"{L("POS_ReservationGuests")}: {reservation.GuestCount}",
                    PhoneText = string.IsNullOrWhiteSpace(reservation.Phone)
                        ? L("POS_ReservationPhone") + ": -"
                        : L("POS_ReservationPhone") + ": " + reservation.Phone,
                    EmailText = string.IsNullOrWhiteSpace(reservation.Email)
                        ? L("POS_ReservationEmail") + ": -"
                        : L("POS_ReservationEmail") + ": " + reservation.Email,
                    StatusText = L("POS_ReservationStatus") + ": " + GetReservationStatusText(reservation.Status),
                    PreOrderNotesText = string.IsNullOrWhiteSpace(reservation.Notes)
                        ? L("POS_ReservationNone")
                        : reservation.Notes
                })
                .ToList();

            ReservationDetailsList.ItemsSource = reservations;
            ReservationDetailsTableText.Text = $"Table {selectedTableItem.Table.TableNumber}";
            // An empty result shows the "no reservations" text in place of the list.
            NoReservationsText.Visibility = reservations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ReservationDetailsList.Visibility = reservations.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            ContentGapColumn.Width = new GridLength(10);
            LeftContentColumn.Width = new GridLength(2, GridUnitType.Star);
            OrderContentColumn.Width = new GridLength(1, GridUnitType.Star);
            ReservationDetailsPanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("POS_ReservationDetails"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            ReservationDetailsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Restores the overview widths from the constructor: order column and gap at zero, tables
    /// across the full width.
    /// </summary>
    private void CloseReservationDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        ReservationDetailsPanel.Visibility = Visibility.Collapsed;
        ReservationDetailsList.ItemsSource = null;
        NoReservationsText.Visibility = Visibility.Collapsed;
        ContentGapColumn.Width = new GridLength(0);
        OrderContentColumn.Width = new GridLength(0);
        LeftContentColumn.Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    /// The merge window does the merging through the table service itself; this only reloads the
    /// tables when it returns true.
    /// </summary>
    private async void MergeTablesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
            return;

        try
        {
            MergeTablesButton.IsEnabled = false;

            var tables = await _tableService.GetByRestaurantIdAsync(_currentRestaurant.Id);
            var mergeWindow = new TableMergeWindow(_tableService, tables)
            {
                Owner = Window.GetWindow(this)
            };

            if (mergeWindow.ShowDialog() == true)
            {
                await LoadTablesAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("TableMerge_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            MergeTablesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Collects merge groups by main table, drops groups whose main table is missing, and lets the
    /// user pick one in a dialog. A group whose main table has an active restaurant order is
    /// refused after it is picked. Otherwise the user confirms, the service unmerges it and the
    /// tables are reloaded.
    /// </summary>
    private async void UnmergeTablesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
            return;

        try
        {
            UnmergeTablesButton.IsEnabled = false;

            var tables = (await _tableService.GetByRestaurantIdAsync(_currentRestaurant.Id))
                .OrderBy(table => table.TableNumber)
                .ToList();
            var activeOrders = (await _orderService.GetActiveOrdersByRestaurantAsync(_currentRestaurant.Id))
                .Where(order => order.Type == OrderType.Restaurant)
                .ToList();

            var groups = tables
                .Where(table => table.MergedIntoTableId.HasValue)
                .GroupBy(table => table.MergedIntoTableId!.Value)
                .Select(group =>
                {
                    var main = tables.FirstOrDefault(table => table.Id == group.Key);
                    if (main is null)
                        return null;

                    var mergedTables = new[] { main }
                        .Concat(group)
                        .OrderBy(table => table.TableNumber)
                        .ToList();
                    // Only the main table is checked, since active orders of a merged group are
                    // tied to the main table.
                    var hasOpenOrder = activeOrders.Any(order => order.TableId == main.Id);

                    return new TableUnmergeGroup
                    {
                        MainTable = main,
                        DisplayName = L("Common_Table") + " " + string.Join(" + ", mergedTables.Select(table => table.TableNumber)),
                        StatusText = hasOpenOrder
                            ? L("Common_Occupied")
                            : L("Common_Available"),
                        HasOpenOrder = hasOpenOrder
                    };
                })
                .Where(group => group is not null)
                .Cast<TableUnmergeGroup>()
                .ToList();

            if (groups.Count == 0)
            {
                MessageBox.Show(
                    L("TableUnmerge_None"),
                    L("TableUnmerge_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var unmergeWindow = new TableUnmergeWindow(groups);
            var owner = Window.GetWindow(this);
            if (owner is not null)
                unmergeWindow.Owner = owner;

            if (unmergeWindow.ShowDialog() != true || unmergeWindow.SelectedGroup is null)
                return;

            var selectedGroup = unmergeWindow.SelectedGroup;
            if (selectedGroup.HasOpenOrder)
            {
                MessageBox.Show(
                    L("TableUnmerge_OpenOrder"),
                    L("TableUnmerge_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var confirmResult = MessageBox.Show(
                string.Format(
                    L("TableUnmerge_Confirm"),
                    selectedGroup.DisplayName),
                L("TableUnmerge_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmResult != MessageBoxResult.Yes)
                return;

            await _tableService.UnmergeTablesAsync(selectedGroup.MainTable.Id);
            await LoadTablesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("TableUnmerge_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            UnmergeTablesButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Also reached from the tap and keyboard handlers with a null event argument, which is never
    /// read. The list is disabled while the modal table window is open, and afterwards the current
    /// order is reset and both lists reloaded, because the window may have created, paid or
    /// cancelled orders.
    /// </summary>
    private async void TablesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TablesList.SelectedItem is not TableDisplayItem selectedTableItem)
            return;

        if (TableOpenRequested is not null)
        {
            TableOpenRequested.Invoke(this, selectedTableItem.Table);
            return;
        }

        TablesList.IsEnabled = false;

        try
        {
            var tableOrderWindow =
                new TableOrderWindow(App.ServiceProvider, selectedTableItem.Table)
                {
                    Owner = Window.GetWindow(this)
                };

            tableOrderWindow.ShowDialog();

            ResetCurrentOrder();
            await LoadOpenOrdersAsync();
            await LoadTablesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("POS_TableOpenError") + "\n\n" + ex.Message,
                L("POS_TableErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            TablesList.IsEnabled = true;
        }
    }

    /// <summary>
    /// Stores the press position relative to this control for TappedItem.
    /// </summary>
    private void ProductsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => _listPressPoint = e.GetPosition(this);

    /// <summary>
    /// A tap on a product selects it and adds it at once. TappedItem is called twice on the same
    /// event and returns the same container both times.
    /// </summary>
    private void ProductsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (TappedItem(ProductsList, e) is { DataContext: ProductDisplayItem })
        {
            ProductsList.SelectedItem = ((FrameworkElement)TappedItem(ProductsList, e)!).DataContext;
            ProductsList_MouseDoubleClick(ProductsList, e);
        }
    }

    private void TablesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        => _listPressPoint = e.GetPosition(this);

    /// <summary>
    /// Same single-tap behaviour for tables: select, then open as if double-clicked.
    /// </summary>
    private void TablesList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (TappedItem(TablesList, e) is { DataContext: TableDisplayItem })
        {
            TablesList.SelectedItem = ((FrameworkElement)TappedItem(TablesList, e)!).DataContext;
            TablesList_MouseDoubleClick(TablesList, e);
        }
    }

    // Focused list plus keyboard: Enter/Space opens the selected entry.
    private void ProductsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.Enter || e.Key == Key.Space) &&
            ProductsList.SelectedItem is ProductDisplayItem)
        {
            e.Handled = true;
            ProductsList_MouseDoubleClick(ProductsList, null!);
        }
    }

    private void TablesList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.Enter || e.Key == Key.Space) &&
            TablesList.SelectedItem is TableDisplayItem)
        {
            e.Handled = true;
            TablesList_MouseDoubleClick(TablesList, null!);
        }
    }

    // The container only counts as a tap when there was no drag: small pointer
    // travel between press and release. Returns null when the gesture started as
    // a drag or didn't end on a data item.
    private ListBoxItem? TappedItem(ListBox list, MouseButtonEventArgs e)
    {
        // Both axes allow up to 8 pixels: a press at (100,100) and release at (105,109) moves 9 in
        // Y, so it is not a tap.
        var p = e.GetPosition(this) - _listPressPoint;
        if (Math.Abs(p.X) > 8 || Math.Abs(p.Y) > 8) return null;
        // Climbs from the clicked element to its ListBoxItem; a click on empty list space gives
        // null.
        return ItemsControl.ContainerFromElement(list, e.OriginalSource as System.Windows.DependencyObject) as ListBoxItem;
    }

    /// <summary>
    /// Main path for adding one unit of a product. ProductsList.IsEnabled acts as a busy flag, so a
    /// second add while one is still awaiting is dropped. With no price variants the product's
    /// price for the order type is used, a single variant is used without asking, and several open
    /// a dialog whose cancel adds nothing.
    /// </summary>
    private async void ProductsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ProductsList.SelectedItem is not ProductDisplayItem selectedProductItem)
            return;

        var selectedProduct = selectedProductItem.Product;

        if (_currentRestaurant is null || !ProductsList.IsEnabled)
            return;

        ProductsList.IsEnabled = false;

        try
        {
            var variants = (await _productPriceVariantService
                    .GetByProductIdAsync(selectedProduct.Id))
                .ToList();

            ProductPriceVariant? selectedVariant = null;

            if (variants.Count == 1)
            {
                selectedVariant = variants[0];
            }
            else if (variants.Count > 1)
            {
                var variantWindow = new ProductVariantSelectionWindow(
                    selectedProduct.Name,
                    variants,
                    _orderType,
                    GetCurrencyDisplay());

                var owner = Window.GetWindow(this);
                if (owner is not null)
                    variantWindow.Owner = owner;

                var variantResult = variantWindow.ShowDialog();

                if (variantResult != true)
                    return;

                selectedVariant = variantWindow.SelectedVariant;

                if (selectedVariant is null)
                    return;
            }

            // The unit price comes from the variant when there is one, otherwise from the product,
            // each chosen by the order type.
            var orderItem = new OrderItem
            {
                ProductId = selectedProduct.Id,
                ProductPriceVariantId = selectedVariant?.Id,
                ProductName = selectedProduct.Name,
                Quantity = 1,
                UnitPrice = selectedVariant is null
                    ? _orderType switch
                    {
                        OrderType.Restaurant => selectedProduct.Price,
                        OrderType.TakeAway => selectedProduct.TakeAwayPrice,
                        OrderType.Delivery => selectedProduct.DeliveryPrice,
                        _ => throw new InvalidOperationException("Unsupported order type.")
                    }
                    : _orderType switch
                    {
                        OrderType.Restaurant => selectedVariant.RestaurantPrice,
                        OrderType.TakeAway => selectedVariant.TakeAwayPrice,
                        OrderType.Delivery => selectedVariant.DeliveryPrice,
                        _ => throw new InvalidOperationException("Unsupported order type.")
                    }
            };

            // First item: the order is built here, tied to the selected table only for restaurant
            // orders, and saved together with its first item in one call.
            if (_currentOrder is null)
            {
                _currentOrder = new Order
                {
                    RestaurantId = _currentRestaurant.Id,
                    Type = _orderType,
                    TableId = _orderType == OrderType.Restaurant
                        ? _selectedTable?.Id
                        : null
                };

                orderItem.OrderId = _currentOrder.Id;

                await _orderService.CreateOrderWithFirstItemAsync(
                    _currentOrder,
                    orderItem);

                // The local flag is set at once; LoadTablesAsync below then reconciles the stored
                // status from the active orders.
                if (_selectedTable is not null)
                    _selectedTable.IsOccupied = true;

                UpdateCurrentOrderTitle();
            }
            else
            {
                orderItem.OrderId = _currentOrder.Id;

                await _orderService.AddItemToOrderAsync(
                    _currentOrder.Id,
                    orderItem);
            }

            // Reloads the persisted order rather than trusting local objects, then refreshes open
            // orders and tables so totals and occupancy match.
            await RefreshCurrentOrderFromDatabaseAsync();
            await LoadOpenOrdersAsync();
            await LoadTablesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("POS_AddProductError") + "\n\n" + ex.Message,
                L("POS_OrderErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            ProductsList.IsEnabled = true;
        }
    }
    /// <summary>
    /// The list is disabled while the order loads, so double-clicks in a row do not load in
    /// parallel.
    /// </summary>
    private async void OpenOrdersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (OpenOrdersList.SelectedItem is not OpenOrderItem selectedOrder)
            return;

        OpenOrdersList.IsEnabled = false;

        try
        {
            await OpenOrderAsync(selectedOrder.OrderId);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("POS_OpenOrderError") + "\n\n" + ex.Message,
                L("POS_OrderErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            OpenOrdersList.IsEnabled = true;
        }
    }
    /// <summary>
    /// Loads the order without checking its status and makes it current. The table is looked up in
    /// _tables, so in views without loaded tables _selectedTable stays null and the title shows the
    /// order number. Exceptions go to the caller.
    /// </summary>
    private async Task OpenOrderAsync(Guid orderId)
    {
        var order = await _orderService.GetByIdAsync(orderId);

        if (order is null)
            return;

        _currentOrder = order;

        if (order.TableId.HasValue)
        {
            var tableItem = _tables.FirstOrDefault(item => item.Table.Id == order.TableId.Value);
            _selectedTable = tableItem?.Table;
        }
        else
        {
            _selectedTable = null;
        }

        LoadCurrentOrderItems(order);
        UpdateCurrentOrderTitle();
        UpdateOrderTotal();
    }
    /// <summary>
    /// Each row takes the product name, adds " - " and the variant label when there is one (for
    /// example "Pizza - Large"), and shows a fallback label when the name is blank. The currency
    /// text is read once per rebuild.
    /// </summary>
    private void LoadCurrentOrderItems(Order order)
    {
        _currentOrderItems.Clear();

        foreach (var item in order.Items)
        {
            _currentOrderItems.Add(new CurrentOrderItem
            {
                OrderItemId = item.Id,
                ProductId = item.ProductId,
                ProductNumber = item.ProductNumber,
                Name = string.IsNullOrWhiteSpace(item.ProductName)
                    ? L("Common_UnknownProduct")
                    : string.IsNullOrWhiteSpace(item.VariantLabel)
                    ? item.ProductName
                    : item.ProductName + " - " + item.VariantLabel,
                UnitPrice = item.UnitPrice,
                Quantity = item.Quantity,
                CurrencyCode = GetCurrencyDisplay()
            });
        }
    }
    /// <summary>
    /// Occupancy does not change with quantity, so only the order and open orders are reloaded, not
    /// the tables.
    /// </summary>
    private async void IncreaseQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null)
            return;

        if (sender is not Button button)
            return;

        if (button.DataContext is not CurrentOrderItem item)
            return;

        button.IsEnabled = false;

        try
        {
            await _orderService.IncreaseOrderItemQuantityAsync(
                _currentOrder.Id,
                item.OrderItemId);

            await RefreshCurrentOrderFromDatabaseAsync();
            await LoadOpenOrdersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("POS_IncreaseQuantityError") + "\n\n" + ex.Message,
                L("POS_OrderErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
    private async void DecreaseQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null)
            return;

        if (sender is not Button button)
            return;

        if (button.DataContext is not CurrentOrderItem item)
            return;

        button.IsEnabled = false;

        try
        {
            // Only a single row with quantity 1 counts as the last unit; decreasing it would leave
            // an empty order, so the whole order is cancelled after confirmation instead, and
            // declining changes nothing.
            var isLastItem = _currentOrderItems.Count == 1 && item.Quantity == 1;

            if (isLastItem)
            {
                if (!ConfirmWindow.Show(
                        Window.GetWindow(this),
                        L("POS_CancelEmptyMessage"),
                        L("POS_CancelEmptyTitle"),
                        showOrderNumber: false,
                        showWarningStyle: true))
                {
                    return;
                }

                await _orderService.CancelOrderAsync(_currentOrder.Id);
                ResetCurrentOrder();
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
                return;
            }

            await _orderService.DecreaseOrderItemQuantityAsync(
                _currentOrder.Id,
                item.OrderItemId);

            await RefreshCurrentOrderFromDatabaseAsync();
            await LoadOpenOrdersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("POS_DecreaseQuantityError") + "\n\n" + ex.Message,
                L("POS_OrderErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
    /// <summary>
    /// Negative prices become 0 and the value is rounded with MoneyRounding before it is saved.
    /// Exceptions go to the caller, which shows them.
    /// </summary>
    private async Task ChangeItemPriceAsync(CurrentOrderItem item, decimal newPrice)
    {
        if (_currentOrder is null)
            return;

        if (newPrice < 0)
            newPrice = 0;

        newPrice = MoneyRounding.Round(newPrice);

        await _orderService.UpdateOrderItemUnitPriceAsync(
            _currentOrder.Id,
            item.OrderItemId,
            newPrice);

        await RefreshCurrentOrderFromDatabaseAsync();
        await LoadOpenOrdersAsync();
        UpdateOrderTotal();
    }
    /// <summary>
    /// Raises the unit price by 0.50, so 3.20 becomes 3.70.
    /// </summary>
    private async void IncreasePriceButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not CurrentOrderItem item)
            return;

        button.IsEnabled = false;

        try
        {
            await ChangeItemPriceAsync(item, item.UnitPrice + 0.50m);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, L("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
    /// <summary>
    /// Lowers the unit price by 0.50 but not below 0, so 0.30 becomes 0.
    /// </summary>
    private async void DecreasePriceButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.DataContext is not CurrentOrderItem item)
            return;

        button.IsEnabled = false;

        try
        {
            await ChangeItemPriceAsync(
                item,
                Math.Max(0, item.UnitPrice - 0.50m));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, L("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
    private async void UnitPriceTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        await CommitTypedUnitPriceAsync(sender);
    }
    /// <summary>
    /// Enter commits the typed price and then clears keyboard focus; other keys are ignored.
    /// </summary>
    private async void UnitPriceTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        e.Handled = true;
        await CommitTypedUnitPriceAsync(sender);
        Keyboard.ClearFocus();
    }
    /// <summary>
    /// Commas become dots and the text is parsed with the invariant culture, so "4,5" and "4.5"
    /// both give 4.5, while "1,234.5" becomes "1.234.5" and fails. Unparsable or negative input
    /// puts the stored price back into the box without a service call. If saving fails, the stored
    /// price is restored after the error is shown.
    /// </summary>
    private async Task CommitTypedUnitPriceAsync(object sender)
    {
        if (sender is not TextBox textBox || textBox.DataContext is not CurrentOrderItem item)
            return;

        if (!decimal.TryParse(
                textBox.Text.Trim().Replace(',', '.'),
                NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var newPrice))
        {
            textBox.Text = item.UnitPrice.ToString(CurrencyInfo.InputFormat);
            return;
        }

        if (newPrice < 0)
        {
            textBox.Text = item.UnitPrice.ToString(CurrencyInfo.InputFormat);
            return;
        }

        try
        {
            await ChangeItemPriceAsync(item, newPrice);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, L("Common_Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            textBox.Text = item.UnitPrice.ToString(CurrencyInfo.InputFormat);
        }
    }
    private async void RemoveItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null)
            return;

        if (sender is not Button button)
            return;

        if (button.DataContext is not CurrentOrderItem item)
            return;

        button.IsEnabled = false;

        try
        {
            // Unlike decrease, removing the only row cancels the order whatever its quantity,
            // again after confirmation.
            var isLastItem = _currentOrderItems.Count == 1;

            if (isLastItem)
            {
                if (!ConfirmWindow.Show(
                        Window.GetWindow(this),
                        L("POS_CancelEmptyMessage"),
                        L("POS_CancelEmptyTitle"),
                        showOrderNumber: false,
                        showWarningStyle: true))
                {
                    return;
                }

                await _orderService.CancelOrderAsync(_currentOrder.Id);
                ResetCurrentOrder();
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
                return;
            }

            await _orderService.RemoveOrderItemAsync(_currentOrder.Id, item.OrderItemId);
            await RefreshCurrentOrderFromDatabaseAsync();
            await LoadOpenOrdersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("POS_RemoveItemError") + "\n\n" + ex.Message,
                L("POS_OrderErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }
    /// <summary>
    /// Only for table orders with items. The persisted order is read again and must still be open,
    /// on a table and not empty before the pre-bill window opens; nothing in the order is changed.
    /// </summary>
    private async void PreBillButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null ||
            _currentOrder is null ||
            !_currentOrder.TableId.HasValue ||
            !_currentOrderItems.Any())
        {
            MessageBox.Show(
                L("POS_OrderEmpty"),
                L("Payment_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        PreBillButton.IsEnabled = false;
        try
        {
            var order = await _orderService.GetByIdAsync(_currentOrder.Id);
            if (order is null || order.Status != OrderStatus.Open || order.TableId is null || order.Items.Count == 0)
            {
                MessageBox.Show(
                    L("POS_OrderEmpty"),
                    L("Payment_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var preBillWindow = new PreBillWindow(_currentRestaurant, order);
            var owner = Window.GetWindow(this);
            if (owner is not null)
                preBillWindow.Owner = owner;
            preBillWindow.ShowDialog();
        }
        catch (Exception preBillException)
        {
            MessageBox.Show(preBillException.Message, L("PreBill_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            PreBillButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// The split window gets the order and payment services and records payments itself. Restaurant
    /// orders without a table return without a message.
    /// </summary>
    private async void SplitPaymentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null || !_currentOrderItems.Any())
        {
            MessageBox.Show(
                L("POS_OrderEmpty"),
                L("Payment_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (_currentRestaurant is null || (_orderType == OrderType.Restaurant && _currentOrder.TableId is null))
            return;

        // The id is taken before the dialog and used to read the order again after it closes.
        var orderIdForSplit = _currentOrder.Id;
        SplitPaymentButton.IsEnabled = false;

        try
        {
            var splitWindow = new SplitPaymentWindow(
                _currentRestaurant,
                _currentOrder,
                _orderService,
                _paymentService,
                GetCurrencyDisplay());

            var owner = Window.GetWindow(this);
            if (owner is not null)
                splitWindow.Owner = owner;

            splitWindow.ShowDialog();

            var refreshedOrder = await _orderService.GetByIdAsync(orderIdForSplit);

            // A missing, no longer open or emptied order means the split settled it, so the view
            // resets and reloads the lists.
            if (refreshedOrder is null ||
                refreshedOrder.Status != OrderStatus.Open ||
                refreshedOrder.Items.Count == 0)
            {
                ResetCurrentOrder();
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
                return;
            }

            _currentOrder = refreshedOrder;
            LoadCurrentOrderItems(refreshedOrder);
            await LoadOpenOrdersAsync();
            await LoadTablesAsync();
            UpdateOrderTotal();

            // After a completed partial payment the remaining order becomes the new confirmed
            // baseline for leaving the table.
            if (splitWindow.HasCompletedPayment)
                CaptureTableSessionSnapshot();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Getrennt zahlen",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SplitPaymentButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// The dialog opens with the current percentage; on OK the service applies the new one and the
    /// order is read again to show the recalculated totals. Tables are not reloaded, since
    /// occupancy does not change.
    /// </summary>
    private async void DiscountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null || !_currentOrderItems.Any())
        {
            MessageBox.Show(
                L("POS_OrderEmpty"),
                L("Discount_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var discountWindow = new DiscountWindow(_currentOrder.DiscountPercentage);
        var owner = Window.GetWindow(this);
        if (owner is not null)
            discountWindow.Owner = owner;

        if (discountWindow.ShowDialog() != true)
            return;

        DiscountButton.IsEnabled = false;

        try
        {
            await _orderService.ApplyDiscountAsync(
                _currentOrder.Id,
                discountWindow.DiscountPercentage);

            var refreshedOrder = await _orderService.GetByIdAsync(_currentOrder.Id)
                ?? throw new InvalidOperationException("Order was not found after applying discount.");

            _currentOrder = refreshedOrder;
            LoadCurrentOrderItems(refreshedOrder);
            await LoadOpenOrdersAsync();
            UpdateOrderTotal();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("Discount_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            DiscountButton.IsEnabled = true;
        }
    }
    private async void PaymentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null)
        {
            MessageBox.Show(
                L("POS_SelectOrderForPayment"),
                L("Payment_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!_currentOrderItems.Any())
        {
            MessageBox.Show(
                L("POS_OrderEmpty"),
                L("Payment_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (_currentRestaurant is null)
        {
            MessageBox.Show(
                L("POS_RestaurantUnavailable"),
                L("Payment_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The dialog is shown the total of the order in memory, which the refreshes after each
        // change keep in line with the database.
        var originalTotal = _currentOrder.TotalAmount;

        var paymentWindow = new PaymentWindow(
            _currentOrder.OrderNumber,
            originalTotal,
            GetCurrencyDisplay());

        var ownerWindow = Window.GetWindow(this);

        if (ownerWindow is not null)
        {
            paymentWindow.Owner = ownerWindow;
        }

        var paymentDialogResult = paymentWindow.ShowDialog();

        if (paymentDialogResult != true)
        {
            return;
        }

        PaymentButton.IsEnabled = false;

        try
        {
            decimal? cashReceivedAmount = null;
            // The received cash amount is passed only for cash payments; other methods send null.
            if (paymentWindow.SelectedPaymentMethod == PaymentMethod.Cash)
                cashReceivedAmount = paymentWindow.CashReceived;

            Payment payment;

            try
            {
                // The tip recipient defaults to the shop when the dialog leaves it unset.
                payment = await _paymentService.ProcessPaymentAsync(
                    _currentOrder.Id,
                    paymentWindow.SelectedPaymentMethod,
                    cashReceivedAmount,
                    new TipPaymentRequest(
                        paymentWindow.TipAmount,
                        paymentWindow.TipRecipient ?? TipRecipient.Shop));
            }
            catch (InvalidOperationException paymentException)
            {
                MessageBox.Show(
                    paymentException.Message,
                    L("POS_PaymentErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            catch (Exception unexpectedPaymentException)
            {
                MessageBox.Show(
                    L("POS_UnexpectedError") + "\n" + unexpectedPaymentException.Message,
                    L("POS_PaymentErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            try
            {
                // The receipt is built from the order as read after payment. A failure here only
                // warns: the payment already stands, and the view is still reset and refreshed
                // below.
                var paidOrder = await _orderService.GetByIdAsync(_currentOrder.Id);

                if (paidOrder is null)
                {
                    throw new InvalidOperationException(
                        L("POS_PaidOrderLoadError"));
                }

                var receiptWindow = new ReceiptWindow(
                    _currentRestaurant,
                    paidOrder,
                    payment,
                    _currentRestaurant.ReceiptPaperSize,
                    paidOrder.TableNumber);

                if (ownerWindow is not null)
                {
                    receiptWindow.Owner = ownerWindow;
                }

                receiptWindow.ShowDialog();
            }
            catch (Exception receiptException)
            {
                MessageBox.Show(
                    L("POS_ReceiptDisplayError") + "\n\n" +
                    receiptException.Message,
                    L("POS_ReceiptErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            ResetCurrentOrder();

            try
            {
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
            }
            catch (Exception refreshException)
            {
                MessageBox.Show(
                    L("POS_PaymentRefreshError") + "\n\n" +
                    refreshException.Message,
                    L("POS_RefreshErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            PaymentButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Asks for confirmation with the order number. A failed cancellation keeps the order on
    /// screen, and the success message appears only when the refresh after it also worked.
    /// </summary>
    private async void CancelOrderButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null)
        {
            MessageBox.Show(
                L("POS_SelectOrderForCancel"),
                L("POS_CancelOrderTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirmed = ConfirmWindow.Show(
            Window.GetWindow(this),
            $"{L("POS_CancelOrderQuestion")}\n\n{L("Common_Order")} #{_currentOrder.OrderNumber}",
            L("POS_CancelOrderTitle"),
            showOrderNumber: true,
            showWarningStyle: false);

        if (!confirmed)
        {
            return;
        }

        CancelOrderButton.IsEnabled = false;

        try
        {
            try
            {
                await _orderService.CancelOrderAsync(_currentOrder.Id);
            }
            catch (Exception cancelException)
            {
                MessageBox.Show(
                    L("POS_CancelOrderError") + "\n\n" + cancelException.Message,
                    L("POS_CancelOrderErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            ResetCurrentOrder();

            try
            {
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
            }
            catch (Exception refreshException)
            {
                MessageBox.Show(
                    L("POS_CancelRefreshError") + "\n\n" + refreshException.Message,
                    L("POS_RefreshErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            MessageBox.Show(
                L("POS_CancelSuccess"),
                L("POS_CancelOrderTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        finally
        {
            CancelOrderButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// With an order on screen, starting a new one cancels that order in the database after
    /// confirmation, not just clears the screen; if the cancel fails nothing is reset. Without a
    /// current order it only resets and reloads.
    /// </summary>
    private async void NewOrderButton_Click(object sender, RoutedEventArgs e)
    {
        var cancelledExistingOrder = false;

        if (_currentOrder is not null)
        {
            var confirmed = ConfirmWindow.Show(
                Window.GetWindow(this),
                L("POS_StartNewOrderQuestion"),
                L("POS_StartNewOrderTitle"),
                showOrderNumber: false,
                showWarningStyle: false);

            if (!confirmed)
            {
                return;
            }

            try
            {
                await _orderService.CancelOrderAsync(_currentOrder.Id);
                cancelledExistingOrder = true;
            }
            catch (Exception cancelException)
            {
                MessageBox.Show(
                    L("POS_CurrentCancelError") + "\n\n" + cancelException.Message,
                    L("POS_NewOrderErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
        }

        ResetCurrentOrder();

        try
        {
            await LoadOpenOrdersAsync();
            await LoadTablesAsync();
        }
        catch (Exception refreshException)
        {
            MessageBox.Show(
                cancelledExistingOrder
                    ? L("POS_CurrentCancelRefreshError") + "\n\n" + refreshException.Message
                    : L("POS_RefreshError") + "\n\n" + refreshException.Message,
                L("POS_RefreshErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Copies the order header and builds a new item list with new item objects, so changes to the
    /// loaded order's items or list later do not reach the snapshot that HasTableSessionChanged
    /// compares.
    /// </summary>
    private static Order CloneOrderForTableSession(Order source)
    {
        return new Order
        {
            Id = source.Id,
            OrderNumber = source.OrderNumber,
            CreatedAt = source.CreatedAt,
            CancelledAt = source.CancelledAt,
            Status = source.Status,
            Type = source.Type,
            DiscountPercentage = source.DiscountPercentage,
            RestaurantId = source.RestaurantId,
            TableId = source.TableId,
            TableNumber = source.TableNumber,
            Items = source.Items.Select(item => new OrderItem
            {
                Id = item.Id,
                ProductId = item.ProductId,
                ProductPriceVariantId = item.ProductPriceVariantId,
                VariantLabel = item.VariantLabel,
                ProductNumber = item.ProductNumber,
                ProductName = item.ProductName,
                Quantity = item.Quantity,
                UnitPrice = item.UnitPrice,
                TaxRate = item.TaxRate,
                OrderId = item.OrderId
            }).ToList()
        };
    }

    /// <summary>
    /// Only a fixed-table restaurant view with a current order keeps snapshots.
    /// </summary>
    private void CaptureTableSessionSnapshot()
    {
        if (_orderType != OrderType.Restaurant || !_initialTableId.HasValue || _currentOrder is null)
            return;

        _tableSessionSnapshot = CloneOrderForTableSession(_currentOrder);
    }
    /// <summary>
    /// The button is shown only for a fixed-table restaurant view or take-away, and other modes
    /// return at once. The order is reloaded before printing so the ticket shows the stored items;
    /// if the reload finds the order closed, nothing is shown.
    /// </summary>
    private async void KitchenTicketButton_Click(object sender, RoutedEventArgs e)
    {
        var restaurantTableMode = _orderType == OrderType.Restaurant && _initialTableId.HasValue;
        var takeAway = _orderType == OrderType.TakeAway;
        if (!restaurantTableMode && !takeAway)
            return;

        KitchenTicketButton.IsEnabled = false;

        try
        {
            if (_currentOrder is null || _currentOrder.Items.Count == 0)
            {
                MessageBox.Show(
                    L("TakeAway_KitchenNoItems"),
                    L("KitchenTicket_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            await RefreshCurrentOrderFromDatabaseAsync();
            if (_currentOrder is null || _currentOrder.Items.Count == 0)
                return;

            if (_currentRestaurant is null)
            {
                MessageBox.Show(
                    L("TakeAway_KitchenNoRestaurant"),
                    L("KitchenTicket_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The kitchen ticket service picks the food items; an order with none shows a message
            // and no ticket.
            var foodItems = await _kitchenTicketService.GetFoodItemsAsync(_currentOrder);
            if (foodItems.Count == 0)
            {
                MessageBox.Show(L("Kitchen_NoFood"));
                return;
            }

            Window kitchenTicketWindow;
            if (restaurantTableMode)
            {
                // In a table view, printing a kitchen ticket confirms the order as the new
                // baseline before the window opens.
                CaptureTableSessionSnapshot();
                kitchenTicketWindow = new RestaurantKitchenTicketWindow(
                    _currentOrder,
                    _currentRestaurant.ReceiptPaperSize,
                    foodItems);
            }
            else
            {
                kitchenTicketWindow = new TakeAwayKitchenTicketWindow(
                    _currentOrder,
                    _currentRestaurant.ReceiptPaperSize,
                    foodItems);
            }

            var owner = Window.GetWindow(this);
            if (owner is not null)
                kitchenTicketWindow.Owner = owner;

            kitchenTicketWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("TakeAway_KitchenCreateError") + "\n\n" + ex.Message,
                L("KitchenTicket_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            KitchenTicketButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// The empty check uses the order in memory; saving then reloads it and takes the snapshot that
    /// makes the current contents survive leaving the table.
    /// </summary>
    private async void SaveTableButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orderType != OrderType.Restaurant || !_initialTableId.HasValue)
            return;

        try
        {
            if (_currentOrder is null || _currentOrder.Items.Count == 0)
            {
                new SaveTableMessageWindow(
                    L("SaveTable_Empty"),
                    SaveTableMessageType.Information)
                {
                    Owner = Window.GetWindow(this)
                }.ShowDialog();
                return;
            }

            await RefreshCurrentOrderFromDatabaseAsync();

            if (_currentOrder is null)
                return;

            CaptureTableSessionSnapshot();

            new SaveTableMessageWindow(
                L("SaveTable_Success"),
                SaveTableMessageType.Success)
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
        }
        catch (Exception ex)
        {
            new SaveTableMessageWindow(
                L("SaveTable_Error") + "\n\n" + ex.Message,
                SaveTableMessageType.Error)
            {
                Owner = Window.GetWindow(this)
            }.ShowDialog();
        }
    }
    /// <summary>
    /// Called by the host before leaving a fixed-table view; true means leaving may go ahead. With
    /// no order, or one that is missing or no longer open, there is nothing to undo. With no
    /// snapshot the open order was never confirmed and is discarded. With a snapshot that differs
    /// from the stored order, the order is restored to the snapshot. On failure it returns false
    /// and leaves the finished flag unset, so a later call tries again.
    /// </summary>
    public async Task<bool> PrepareToLeaveTableAsync()
    {
        if (_orderType != OrderType.Restaurant ||
            !_initialTableId.HasValue ||
            _tableSessionFinished)
            return true;

        try
        {
            if (_currentOrder is null)
            {
                _tableSessionFinished = true;
                return true;
            }

            var persisted = await _orderService.GetByIdAsync(_currentOrder.Id);

            if (persisted is null || persisted.Status != OrderStatus.Open)
            {
                _tableSessionFinished = true;
                return true;
            }

            if (_tableSessionSnapshot is null)
            {
                await _orderService.DiscardOpenOrderAsync(persisted.Id);
            }
            else if (HasTableSessionChanged(persisted, _tableSessionSnapshot))
            {
                await _orderService.RestoreOpenOrderAsync(_tableSessionSnapshot);
            }

            _tableSessionFinished = true;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Could not leave the table safely.\n\n" + ex.Message,
                "Restaurant",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Header fields and item count are checked first, then items are paired after sorting both
    /// lists by Id, so item order makes no difference. One item with quantity 2 in the snapshot and
    /// 3 now counts as changed; removing one item and adding another keeps the count but breaks the
    /// Id match. Status and creation time are not compared.
    /// </summary>
    private static bool HasTableSessionChanged(Order current, Order snapshot)
    {
        if (current.DiscountPercentage != snapshot.DiscountPercentage ||
            current.TableId != snapshot.TableId ||
            current.TableNumber != snapshot.TableNumber ||
            current.Items.Count != snapshot.Items.Count)
        {
            return true;
        }

        var currentItems = current.Items.OrderBy(item => item.Id).ToList();
        var snapshotItems = snapshot.Items.OrderBy(item => item.Id).ToList();

        for (var index = 0; index < currentItems.Count; index++)
        {
            var currentItem = currentItems[index];
            var snapshotItem = snapshotItems[index];

            if (currentItem.Id != snapshotItem.Id ||
                currentItem.ProductId != snapshotItem.ProductId ||
                currentItem.ProductPriceVariantId != snapshotItem.ProductPriceVariantId ||
                currentItem.VariantLabel != snapshotItem.VariantLabel ||
                currentItem.ProductNumber != snapshotItem.ProductNumber ||
                currentItem.ProductName != snapshotItem.ProductName ||
                currentItem.Quantity != snapshotItem.Quantity ||
                currentItem.UnitPrice != snapshotItem.UnitPrice ||
                currentItem.TaxRate != snapshotItem.TaxRate)
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// A missing or no longer open order resets the view, which also drops the table snapshot.
    /// Otherwise the view takes the stored order, its table, rows, title and total.
    /// </summary>
    private async Task RefreshCurrentOrderFromDatabaseAsync()
    {
        if (_currentOrder is null)
            return;

        var order = await _orderService.GetByIdAsync(_currentOrder.Id);

        if (order is null || order.Status != OrderStatus.Open)
        {
            ResetCurrentOrder();
            return;
        }

        _currentOrder = order;

        if (order.TableId.HasValue)
        {
            var tableItem = _tables.FirstOrDefault(item => item.Table.Id == order.TableId.Value);
            _selectedTable = tableItem?.Table;
        }
        else
        {
            _selectedTable = null;
        }

        LoadCurrentOrderItems(order);
        UpdateCurrentOrderTitle();
        UpdateOrderTotal();
    }
    /// <summary>
    /// A fixed-table view keeps its own table selected, so the next product added starts a new
    /// order on the same table. All other views forget the table. The snapshot is dropped together
    /// with the order.
    /// </summary>
    private void ResetCurrentOrder()
    {
        _currentOrder = null;
        _tableSessionSnapshot = null;

        if (_orderType == OrderType.Restaurant && _initialTableId.HasValue)
        {
            _selectedTable = _tables.FirstOrDefault(item => item.Table.Id == _initialTableId.Value)?.Table;
        }
        else
        {
            _selectedTable = null;
        }

        _currentOrderItems.Clear();

        CurrentOrderTitle.Text = L("POS_CurrentOrder");

        UpdateOrderTotal();

        ProductsList.SelectedItem = null;
        OpenOrdersList.SelectedItem = null;
        TablesList.SelectedItem = null;
    }
    /// <summary>
    /// The number in brackets is the sum of quantities, so 2 pizzas and 1 cola show (3). Take-away
    /// shows the cash-period number when set and otherwise the order number.
    /// </summary>
    private void UpdateCurrentOrderTitle()
    {
        var totalQuantity = _currentOrderItems.Sum(item => item.Quantity);

        if (_currentOrder is null)
        {
            CurrentOrderTitle.Text = _selectedTable is null
                ? L("POS_CurrentOrder")
                : $"{L("Common_Table")} {_selectedTable.TableNumber}    ({totalQuantity})";

            return;
        }

        if (_selectedTable is null)
        {
            var cashNumber = _orderType == OrderType.TakeAway
                ? _currentOrder.CashPeriodOrderNumber ?? _currentOrder.OrderNumber
                : _currentOrder.OrderNumber;

            var orderSource = _orderType == OrderType.Delivery
                ? "Delivery"
                : L("Common_Takeaway");

            CurrentOrderTitle.Text =
                $"{L("Common_Order")} #{cashNumber} - {orderSource}    ({totalQuantity})";
        }
        else
        {
            CurrentOrderTitle.Text =
                $"{L("Common_Table")} {_selectedTable.TableNumber}    ({totalQuantity})";
        }
    }
    /// <summary>
    /// The discount summary shows only when both the percentage and the amount are above zero. The
    /// 0.## format prints 12.5 as "12.5" and 10 as "10". Without a discount, ClearValue drops the
    /// local brush values so the button's style applies again, instead of writing fixed colours
    /// over it.
    /// </summary>
    private void UpdateOrderTotal()
    {
        var order = _currentOrder;
        var total = order?.TotalAmount ?? 0;
        OrderTotalText.Text = FormatMoney(total);

        var hasDiscount = order is not null && order.DiscountPercentage > 0 && order.DiscountAmount > 0;
        DiscountSummaryPanel.Visibility = hasDiscount ? Visibility.Visible : Visibility.Collapsed;
        if (!hasDiscount)
        {
            OrderSubtotalText.Text = string.Empty;
            OrderDiscountLabel.Text = string.Empty;
            OrderDiscountAmountText.Text = string.Empty;
            DiscountButton.Content = L("Discount_Title");
            DiscountButton.ClearValue(Control.BackgroundProperty);
            DiscountButton.ClearValue(Control.ForegroundProperty);
            return;
        }

        OrderSubtotalText.Text = FormatMoney(order!.SubtotalAmount);
        OrderDiscountLabel.Text = $"{L("Discount_Title")} {order.DiscountPercentage:0.##} %";
        OrderDiscountAmountText.Text = "-" + FormatMoney(order.DiscountAmount);
        DiscountButton.Content = L("Discount_ButtonActive");
        DiscountButton.Background = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        DiscountButton.Foreground = Brushes.White;
    }
    private string FormatMoney(decimal amount)
    {
        // The amount text and currency are joined with a space, so an amount in euros ends with "
        // €".
        return CurrencyInfo.Ltr(CurrencyInfo.Text(amount) + " " + GetCurrencyDisplay());
    }
    /// <summary>
    /// EUR is shown as the euro sign; every other code is shown uppercased, and SYP and IQD come
    /// out the same as the default branch. Before the restaurant loads the result is empty.
    /// </summary>
    private string GetCurrencyDisplay()
    {
        if (_currentRestaurant is null)
            return string.Empty;

        return _currentRestaurant.CurrencyCode.ToUpperInvariant() switch
        {
            "EUR" => "€",
            "SYP" => "SYP",
            "IQD" => "IQD",
            _ => _currentRestaurant.CurrencyCode.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Looks the key up in application resources and falls back to the key itself, so a missing
    /// translation shows the key instead of throwing.
    /// </summary>
    private static string L(string key)
    {
        return System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
    }

    /// <summary>
    /// Row model for the product grid. It has no change notification, which is why
    /// ApplyProductSearch refreshes the list after changing IsSearchMatch.
    /// </summary>
    private class ProductDisplayItem
    {
        /// <summary>
        /// Eight accent and soft colour pairs; each category is mapped to one pair.
        /// </summary>
        private static readonly (string Accent, string Soft)[] Palette =
        {
            ("#2563EB", "#DBEAFE"),
            ("#16A34A", "#DCFCE7"),
            ("#D97706", "#FEF3C7"),
            ("#7C3AED", "#EDE9FE"),
            ("#DB2777", "#FCE7F3"),
            ("#0891B2", "#CFFAFE"),
            ("#DC2626", "#FEE2E2"),
            ("#0F766E", "#CCFBF1")
        };

        public Product Product { get; set; } = null!;
        public Guid? CategoryId { get; set; }
        public decimal Price { get; set; }
        public bool IsSearchMatch { get; set; }
        public string Name { get; set; } = string.Empty;
        public string ProductNumberText { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string FormattedPrice { get; set; } = string.Empty;

        /// <summary>
        /// A string hash over the category name. Overflow wraps in the default unchecked context,
        /// so it can go negative, and Abs after the modulo keeps the index between 0 and 7. An
        /// empty category keeps the seed 17, and 17 % 8 gives 1. Every product of a category gets
        /// the same colours.
        /// </summary>
        private int PaletteIndex
        {
            get
            {
                var hash = 17;
                foreach (var character in Category ?? string.Empty)
                    hash = hash * 31 + character;

                return Math.Abs(hash % Palette.Length);
            }
        }

        public string AccentColor => Palette[PaletteIndex].Accent;
        public string AccentSoft => Palette[PaletteIndex].Soft;

        /// <summary>
        /// First character of the trimmed name, uppercased; a blank name gives "?".
        /// </summary>
        public string Initial => string.IsNullOrWhiteSpace(Name)
            ? "?"
            : Name.Trim().Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// Row model for one item of the current order, rebuilt after every change rather than updated
    /// in place.
    /// </summary>
    private class CurrentOrderItem
    {
        public Guid OrderItemId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductNumber { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public decimal UnitPrice { get; set; }
        public int Quantity { get; set; }
        public string QuantityDisplay { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = string.Empty;

        public string ProductNumberText => string.IsNullOrWhiteSpace(ProductNumber)
            ? string.Empty
            : CurrencyInfo.Ltr("#" + ProductNumber);

        /// <summary>
        /// Text put into the editable price box, in the same input format used to restore it after
        /// bad input.
        /// </summary>
        public string EditableUnitPrice => UnitPrice.ToString(CurrencyInfo.InputFormat);
        /// <summary>
        /// Computed on read, for example 3 × 4.50 = 13.50.
        /// </summary>
        public decimal TotalPrice => UnitPrice * Quantity;
        public string FormattedUnitPrice => CurrencyInfo.Ltr(CurrencyInfo.Text(UnitPrice) + " " + CurrencyCode);
        public string FormattedTotalPrice => CurrencyInfo.Ltr(CurrencyInfo.Text(TotalPrice) + " " + CurrencyCode);
    }

    private class OpenOrderItem
    {
        public Guid OrderId { get; set; }
        public Guid? TableId { get; set; }
        public decimal TotalAmount { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string FormattedTotal { get; set; } = string.Empty;
    }

    private class ReservationDetailsDisplayItem
    {
        public string CustomerName { get; set; } = string.Empty;
        public string ReservationNumberText { get; set; } = string.Empty;
        public string DateTimeText { get; set; } = string.Empty;
        public string GuestsText { get; set; } = string.Empty;
        public string PhoneText { get; set; } = string.Empty;
        public string EmailText { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        public string PreOrderNotesText { get; set; } = string.Empty;
        public string NotesText { get; set; } = string.Empty;
    }

    /// <summary>
    /// ActiveOrderId is what InitializeTableWindowAsync opens when a fixed table is already
    /// occupied.
    /// </summary>
    private class TableDisplayItem
    {
        public Table Table { get; set; } = null!;
        public bool IsOccupied { get; set; }
        public int ReservationCount { get; set; }
        public string ReservationDisplayText => $"Reservations ({ReservationCount})";
        public Guid? ActiveOrderId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
    }

    /// <summary>
    /// A null CategoryId is the leading "All" entry, which turns off the category filter in
    /// ApplyProductSearch.
    /// </summary>
    private class CategoryFilterItem
    {
        public Guid? CategoryId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }
}
