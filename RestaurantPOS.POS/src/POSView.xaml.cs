/*
 * Runs the point-of-sale screen as a WPF control in one of three order modes: restaurant,
 * take-away or delivery. In restaurant mode it is either a table overview or a single-table
 * window, chosen by whether an initial table id is given. The constructor reshapes the layout for
 * the mode, resolves its services and binds its observable collections; on Loaded it takes the
 * first restaurant and loads categories, products, open orders and tables. Product taps go through
 * variant and add-on dialogs, and order edits are written through the order service before the
 * order is read back into _currentOrder and the cart lines. A single-table window keeps a copy of
 * the order and settles the open order against it in PrepareToLeaveTableAsync, while tips wait in
 * a static in-memory map until payment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views;

public partial class POSView : UserControl
{
    /// <summary>
    /// Bound list of product tiles. ApplyProductSearch rebuilds it from _allProductDisplayItems, so
    /// it holds only the products of the selected category, in search order.
    /// </summary>
    private readonly ObservableCollection<ProductDisplayItem> _products = new();
    private readonly ObservableCollection<CategoryFilterItem> _categoryFilters = new();
    /// <summary>
    /// Every available product loaded for this mode, in load order. It is the source for filtering,
    /// suggestions and exact barcode or number lookups, and it is only replaced by
    /// LoadProductsAsync.
    /// </summary>
    private readonly List<ProductDisplayItem> _allProductDisplayItems = new();
    /// <summary>
    /// Cart lines built from the items of _currentOrder. LoadCurrentOrderItems clears and refills
    /// this on every reload, so a row object lasts only until the next reload.
    /// </summary>
    private readonly ObservableCollection<CurrentOrderItem> _currentOrderItems = new();
    /// <summary>
    /// Active orders of this view's order type, rebuilt by LoadOpenOrdersAsync after each change
    /// that can add, close or re-total an order.
    /// </summary>
    private readonly ObservableCollection<OpenOrderItem> _openOrders = new();
    /// <summary>
    /// One entry per table group, holding main tables only. Tables merged into another table appear
    /// inside their main table's entry, not as entries of their own.
    /// </summary>
    private readonly ObservableCollection<TableDisplayItem> _tables = new();

    private readonly IRestaurantService _restaurantService;
    private readonly IProductService _productService;
    private readonly IMenuDetailsService _menuDetailsService;
    private readonly IKitchenTicketService _kitchenTicketService;
    private readonly IProductCategoryService _productCategoryService;
    private readonly IProductPriceVariantService _productPriceVariantService;
    private readonly IAddOnService _addOnService;
    private readonly IOrderService _orderService;
    private readonly IPaymentService _paymentService;
    private readonly ITableService _tableService;
    private readonly IReservationService _reservationService;

    /// <summary>
    /// The first restaurant returned on load. Most loaders and actions return early while it is
    /// null, so nothing works until POSView_Loaded has set it.
    /// </summary>
    private Restaurant? _currentRestaurant;
    /// <summary>
    /// The order being edited. It stays null until the first product is added or an order is
    /// opened, and ResetCurrentOrder sets it back to null. After each write it is replaced with a
    /// fresh copy from the order service.
    /// </summary>
    private Order? _currentOrder;
    /// <summary>
    /// The table of the current order, resolved from _tables by the order's table id. In a
    /// single-table window ResetCurrentOrder points it back at the initial table, so the next new
    /// order is created for that table.
    /// </summary>
    private Table? _selectedTable;
    /// <summary>
    /// Fixed at construction. It picks the price column for products and variants and decides which
    /// layout parts and actions exist.
    /// </summary>
    private readonly OrderType _orderType;
    /// <summary>
    /// When set together with restaurant mode, the view is a single-table window rather than the
    /// table overview. The snapshot and leave logic only run in that combination.
    /// </summary>
    private readonly Guid? _initialTableId;
    /// <summary>
    /// Deep copy of the table's order, taken when an occupied table is opened, after a completed
    /// split payment, when a kitchen ticket is created and on save. PrepareToLeaveTableAsync
    /// restores the order to this copy if it changed, and discards the order if no copy exists.
    /// </summary>
    private Order? _tableSessionSnapshot;
    /// <summary>
    /// Set once leaving the table has been settled, so later calls to PrepareToLeaveTableAsync
    /// return true without touching the order again.
    /// </summary>
    private bool _tableSessionFinished;
    /// <summary>
    /// Pointer position at the last left-button press on the products or tables list. TappedItem
    /// compares the release point against it to tell a tap from a scroll.
    /// </summary>
    private Point _listPressPoint;
    /// <summary>
    /// Id of the highlighted cart line. It is kept across reloads of the same order and cleared
    /// when a different order is loaded.
    /// </summary>
    private Guid? _selectedCartItemId;
    /// <summary>
    /// Id of the order the cart was last built from, so LoadCurrentOrderItems can tell a reload of
    /// the same order from a switch to another one.
    /// </summary>
    private Guid? _cartOrderId;
    /// <summary>
    /// Created lazily by UpdateReadyTime the first time a take-away ready time is shown, and never
    /// replaced afterwards.
    /// </summary>
    private DispatcherTimer? _readyClock;

    // Tips recorded before payment, keyed by order id. Held in
    // memory; lost on restart.
    private static readonly Dictionary<Guid, (decimal Amount, TipRecipient Recipient)> _pendingTips = new();

    public OrderType Mode => _orderType;
    /// <summary>
    /// When any handler is attached, opening a table raises this event with the main table and
    /// skips the built-in TableOrderWindow.
    /// </summary>
    public event EventHandler<Table>? TableOpenRequested;

    /// <summary>
    /// The delivery id check runs after the first layout changes, so a non-delivery embedded call
    /// throws from the constructor before any service other than the kitchen ticket service is
    /// resolved.
    /// </summary>
    public POSView(
        IServiceProvider serviceProvider,
        OrderType orderType = OrderType.Restaurant,
        Guid? initialTableId = null,
        bool embeddedDeliveryMode = false)
    {
        // Must run first: the named XAML elements that every line below changes are only assigned
        // by InitializeComponent.
        InitializeComponent();

        _kitchenTicketService = serviceProvider.GetRequiredService<IKitchenTicketService>();
        _orderType = orderType;
        _initialTableId = initialTableId;

        // Table overview, meaning restaurant mode with no table. Products and cart are collapsed
        // and their rows and columns set to zero, so the tables section fills the whole view.
        if (orderType == OrderType.Restaurant && initialTableId is null)
        {
            ProductsSection.Visibility = Visibility.Collapsed;
            OrderSection.Visibility = Visibility.Collapsed;
            ProductsRow.Height = new GridLength(0);
            LeftGapRow.Height = new GridLength(0);
            ContentGapColumn.Width = new GridLength(0);
            OrderContentColumn.Width = new GridLength(0);
            LeftContentColumn.Width = new GridLength(1, GridUnitType.Star);
            TablesRow.Height = new GridLength(1, GridUnitType.Star);
            TablesSection.HorizontalAlignment = HorizontalAlignment.Stretch;
            TablesSection.VerticalAlignment = VerticalAlignment.Stretch;
        }

        // The tables list only appears in the overview, while pre-bill and save-table only appear
        // in a single-table window.
        TablesSection.Visibility = orderType == OrderType.Restaurant && initialTableId is null
            ? Visibility.Visible
            : Visibility.Collapsed;
        PreBillButton.Visibility = orderType == OrderType.Restaurant && initialTableId.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;
        SaveTableButton.Visibility = orderType == OrderType.Restaurant && initialTableId.HasValue
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Single-table window: the header is hidden, and the content grid and products section
        // move up to row 0 with wider spans, taking over the header space.
        if (orderType == OrderType.Restaurant && initialTableId.HasValue)
        {
            PosHeaderPanel.Visibility = Visibility.Collapsed;
            Grid.SetRow(PosContentGrid, 0);
            Grid.SetRowSpan(PosContentGrid, 2);
            Grid.SetRow(ProductsSection, 0);
            Grid.SetRowSpan(ProductsSection, 3);
            TablesRow.Height = new GridLength(0);
            LeftGapRow.Height = new GridLength(0);
        }
        // The && binds tighter than ||, so the kitchen ticket button shows for a single-table
        // window or for take-away, never for the overview or delivery.
        KitchenTicketButton.Visibility =
            orderType == OrderType.Restaurant && initialTableId.HasValue ||
            orderType == OrderType.TakeAway
                ? Visibility.Visible
                : Visibility.Collapsed;

        // With an initial table the view is bound to one order, so the open orders list and its
        // rows are removed.
        if (initialTableId.HasValue)
        {
            OpenOrdersTitle.Visibility = Visibility.Collapsed;
            OpenOrdersList.Visibility = Visibility.Collapsed;
            OpenOrdersTitleRow.Height = new GridLength(0);
            OpenOrdersListRow.Height = new GridLength(0);
        }

        // Take-away gets its own header texts and also hides the open orders list.
        if (orderType == OrderType.TakeAway)
        {
            PosHeaderTitle.Text = L("TakeAway_Title");
            PosHeaderDescription.Text = L("TakeAway_Description");

            OpenOrdersTitle.Visibility = Visibility.Collapsed;
            OpenOrdersList.Visibility = Visibility.Collapsed;
            OpenOrdersTitleRow.Height = new GridLength(0);
            OpenOrdersListRow.Height = new GridLength(0);
        }

        // Embedded delivery mode only builds the order: the cart height is capped and the payment,
        // discount, cancel, tip, pre-bill and header parts are hidden.
        if (embeddedDeliveryMode)
        {
            CurrentOrderScrollViewer.MaxHeight = 330;

            if (orderType != OrderType.Delivery)
            {
                throw new InvalidOperationException(
                    "Embedded delivery mode requires OrderType.Delivery.");
            }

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
            PosHeaderPanel.Visibility = Visibility.Collapsed;
            TipButton.Visibility = Visibility.Collapsed;

            // Only the header texts differ here; the header panel itself was already collapsed
            // above.
            PosHeaderTitle.Text = L("Nav_Delivery");
            PosHeaderDescription.Text = T(
                "Create and manage delivery orders.",
                "Lieferbestellungen anlegen und verwalten.",
                "إنشاء وإدارة طلبات التوصيل.");
        }

        // GetRequiredService throws if a service is not registered, and that exception leaves the
        // constructor.
        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _productService = serviceProvider.GetRequiredService<IProductService>();
        _menuDetailsService = serviceProvider.GetRequiredService<IMenuDetailsService>();
        _productCategoryService = serviceProvider.GetRequiredService<IProductCategoryService>();
        _productPriceVariantService = serviceProvider.GetRequiredService<IProductPriceVariantService>();
        _addOnService = serviceProvider.GetRequiredService<IAddOnService>();
        _orderService = serviceProvider.GetRequiredService<IOrderService>();
        _paymentService = serviceProvider.GetRequiredService<IPaymentService>();
        _tableService = serviceProvider.GetRequiredService<ITableService>();
        _reservationService = serviceProvider.GetRequiredService<IReservationService>();

        // Bound once. Later code clears and refills these collections rather than replacing them,
        // so the bindings stay live.
        ProductsList.ItemsSource = _products;
        CategoryFilterList.ItemsSource = _categoryFilters;
        CurrentOrderList.ItemsSource = _currentOrderItems;
        OpenOrdersList.ItemsSource = _openOrders;
        TablesList.ItemsSource = _tables;

        // Data loading waits for Loaded, because it needs the restaurant and runs asynchronously.
        Loaded += POSView_Loaded;
    }

    /// <summary>
    /// Null while no order is loaded, for example after ResetCurrentOrder.
    /// </summary>
    public Guid? CurrentOrderId => _currentOrder?.Id;

    /// <summary>
    /// Does nothing outside delivery mode; otherwise it drops the current order from the view
    /// without touching the stored order.
    /// </summary>
    public void ResetDeliveryOrder()
    {
        if (_orderType != OrderType.Delivery)
        {
            return;
        }

        ResetCurrentOrder();
    }

    /// <summary>
    /// Returns only orders the service finds whose type is delivery, keyed by id. Other ids are
    /// missing from the result, and outside delivery mode the result is always empty.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, Order>> GetDeliveryOrdersAsync(
        IEnumerable<Guid> orderIds)
    {
        if (_orderType != OrderType.Delivery)
        {
            return new Dictionary<Guid, Order>();
        }

        var orders = await _orderService.GetByIdsAsync(orderIds);
        return orders
            .Where(order => order.Type == OrderType.Delivery)
            .ToDictionary(order => order.Id);
    }

    /// <summary>
    /// Returns false before the restaurant is loaded, and for any order that is not an open
    /// delivery order of this restaurant with no table.
    /// </summary>
    public async Task<bool> LoadExistingDeliveryOrderAsync(Guid orderId)
    {
        if (_orderType != OrderType.Delivery ||
            _currentRestaurant is null)
        {
            return false;
        }

        Order? order = await _orderService.GetByIdAsync(orderId);
        if (order is null ||
            order.RestaurantId != _currentRestaurant.Id ||
            order.Type != OrderType.Delivery ||
            order.Status != OrderStatus.Open ||
            order.TableId is not null)
        {
            return false;
        }

        // OpenOrderAsync leaves the state unchanged if the order is gone by now, so success is
        // judged by whether the current order id really changed.
        await OpenOrderAsync(orderId);
        return _currentOrder?.Id == orderId;
    }

    /// <summary>
    /// Every load step runs in this try, so one failure shows a single error and leaves the later
    /// steps undone. The handler is never detached, so each new Loaded event reloads everything.
    /// </summary>
    private async void POSView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only the first restaurant the service returns is used for the whole session.
            _currentRestaurant = (await _restaurantService.GetAllAsync()).FirstOrDefault();
            if (_currentRestaurant == null)
            {
                MessageBox.Show(L("POS_NoRestaurant"), L("POS_Title"));
                return;
            }

            // Categories load before products, so the "All" filter is already selected when
            // ApplyProductSearch first runs over the new products.
            await LoadCategoriesAsync();
            await LoadProductsAsync();
            await LoadOpenOrdersAsync();
            if (_orderType == OrderType.Restaurant)
            {
                await LoadTablesAsync();
            }

            // Tables must be loaded first, because InitializeTableWindowAsync looks up the initial
            // table in _tables.
            if (_initialTableId is not null)
            {
                await InitializeTableWindowAsync();
            }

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
    /// Opens the window's table. An occupied table loads its active order and takes the snapshot at
    /// once, so leaving unchanged does nothing. A free table only updates the title, and the
    /// snapshot stays null until save, kitchen ticket or split payment.
    /// </summary>
    private async Task InitializeTableWindowAsync()
    {
        if (_initialTableId is null)
        {
            return;
        }

        // _tables holds main tables only, so an initial id that belongs to a table merged into
        // another is not found and the window stays empty.
        var initialTable = _tables.FirstOrDefault(item => item.Table.Id == _initialTableId.Value);
        if (initialTable == null)
        {
            return;
        }

        _selectedTable = initialTable.Table;

        if (initialTable.IsOccupied && initialTable.ActiveOrderId is not null)
        {
            await OpenOrderAsync(initialTable.ActiveOrderId.Value);
            CaptureTableSessionSnapshot();
        }
        else
        {
            UpdateCurrentOrderTitle();
        }
    }

    /// <summary>
    /// Rebuilds the filter list. It holds a leading "All" entry with a null category id, then the
    /// active categories by sort order and then by name.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        if (_currentRestaurant == null)
        {
            return;
        }

        var categories = (await _productCategoryService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .Where(category => category.IsActive)
            .OrderBy(category => category.SortOrder)
            .ThenBy(category => category.Name)
            .ToList();

        _categoryFilters.Clear();
        // The fallback text is used when the resource key is missing.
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

        // Selecting the first entry raises SelectionChanged, which runs ApplyProductSearch.
        CategoryFilterList.SelectedIndex = 0;
    }

    /// <summary>
    /// Loads the available products of the restaurant and turns each one into a tile with its mode
    /// price, an optional picture and the menu badges. The full list and the filtered view are then
    /// rebuilt.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        if (_currentRestaurant == null)
        {
            return;
        }

        var products = (await _productService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .Where(p => p.IsAvailable)
            .ToList();

        _products.Clear();

        // Fallback display settings, used as they are when the menu details can't be read in the
        // try below.
        var display = new MenuDisplaySettings(true, true, false, false);
        IReadOnlyDictionary<Guid, byte[]> pictures = new Dictionary<Guid, byte[]>();
        try
        {
            display = await _menuDetailsService.GetDisplayAsync(_currentRestaurant.Id);
            // Images are only fetched when the display shows them and at least one product has an
            // image.
            if (display.ShowImages && products.Any(p => p.HasImage))
            {
                pictures = await _menuDetailsService.GetImagesAsync(_currentRestaurant.Id);
            }
        }
        catch
        {
            // The POS must keep working even when details can't be read.
        }

        // The price comes from the same order-type switch twice, once for sorting and binding and
        // once for the text. An order type outside the three throws here.
        foreach (var product in products)
        {
            _products.Add(new ProductDisplayItem
            {
                Product = product,
                Name = product.Name,
                ProductNumberText = product.ProductNumber is null
                    ? string.Empty
                    : CurrencyInfo.Ltr($"#{product.ProductNumber.Value}"),
                Category = product.Category,
                CategoryId = product.CategoryId,
                Picture = pictures.TryGetValue(product.Id, out var bytes)
                    ? ProductDetailsWindow.ToImage(bytes)
                    : null,
                Badges = display.ShowLabels ? MenuBadges(product) : string.Empty,
                BadgesTip = display.ShowLabels ? MenuBadgesTip(product) : null,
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

        // The master list is copied from the freshly filled view before filtering, so it holds
        // every available product regardless of the category selected.
        _allProductDisplayItems.Clear();
        _allProductDisplayItems.AddRange(_products);

        ApplyProductSearch();
    }

    /// <summary>
    /// Changing the category only re-filters, because the suggestions already ignore the category.
    /// </summary>
    private void CategoryFilterList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyProductSearch();
    }

    private void ProductSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyProductSearch();
        UpdateProductSearchSuggestions();
    }

    /// <summary>
    /// Fills the suggestion popup with up to 8 products whose name, product number or barcode
    /// starts with the search text, ignoring case and category. It returns quietly while any of the
    /// three controls is not yet assigned.
    /// </summary>
    private void UpdateProductSearchSuggestions()
    {
        if (ProductSearchTextBox is null ||
            ProductSearchSuggestionsList is null ||
            ProductSearchSuggestionsPopup is null)
        {
            return;
        }

        var searchText = ProductSearchTextBox.Text.Trim();

        // Blank text clears and closes the popup instead of listing everything.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            ProductSearchSuggestionsList.ItemsSource = null;
            ProductSearchSuggestionsPopup.IsOpen = false;
            return;
        }

        // Ranking example: for "12", products numbered 12, 120 and 125 and a name starting with
        // "12" all match. Number 12 equals the text exactly, so it comes first, and the rest
        // follow by name.
        var suggestions = _allProductDisplayItems
            .Where(item =>
                item.Name.StartsWith(searchText, StringComparison.OrdinalIgnoreCase) ||
                (item.Product.ProductNumber?.ToString() ?? string.Empty)
                    .StartsWith(searchText, StringComparison.OrdinalIgnoreCase) ||
                (item.Product.Barcode?.StartsWith(
                    searchText,
                    StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderByDescending(item =>
                (item.Product.ProductNumber?.ToString() ?? string.Empty)
                    .Equals(searchText, StringComparison.OrdinalIgnoreCase))
            .ThenBy(item => item.Name)
            .Take(8)
            .ToList();

        ProductSearchSuggestionsList.ItemsSource = suggestions;
        // The popup only opens when at least one product matched.
        ProductSearchSuggestionsPopup.IsOpen = suggestions.Count > 0;
    }

    private void ProductSearchSuggestionsList_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Keys in the search box. Enter adds an exact match if one exists, Down moves into the
    /// suggestion list and Escape closes the popup.
    /// </summary>
    private async void ProductSearchTextBox_PreviewKeyDown(
        object sender,
        KeyEventArgs e)
    {
        // An Enter with no exact match is left unhandled and falls through to the later checks.
        if (e.Key == Key.Enter)
        {
            var exactMatch = ExactSearchMatch(ProductSearchTextBox.Text);
            if (exactMatch is not null)
            {
                e.Handled = true;
                await ActivateSearchSuggestionAsync(exactMatch);
                return;
            }
        }

        // Down selects the first suggestion and moves keyboard focus into the list, so further
        // arrow keys go to the list.
        if (e.Key == Key.Down &&
            ProductSearchSuggestionsPopup.IsOpen &&
            ProductSearchSuggestionsList.Items.Count > 0)
        {
            ProductSearchSuggestionsList.SelectedIndex = 0;
            ProductSearchSuggestionsList.Focus();

            ProductSearchSuggestionsList.ScrollIntoView(
                ProductSearchSuggestionsList.SelectedItem);

            e.Handled = true;
            return;
        }

        // Escape only closes the popup and leaves the typed text in place.
        if (e.Key == Key.Escape)
        {
            ProductSearchSuggestionsPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Releasing the mouse on a suggestion adds it at once, with no second click.
    /// </summary>
    private async void ProductSearchSuggestionsList_PreviewMouseLeftButtonUp(
        object sender,
        MouseButtonEventArgs e)
    {
        if (ProductSearchSuggestionsList.SelectedItem is not ProductDisplayItem selected)
        {
            return;
        }

        e.Handled = true;
        await ActivateSearchSuggestionAsync(selected);
    }

    /// <summary>
    /// Enter adds the highlighted suggestion, and Escape returns focus to the search box.
    /// </summary>
    private async void ProductSearchSuggestionsList_PreviewKeyDown(
        object sender,
        KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (ProductSearchSuggestionsList.SelectedItem is ProductDisplayItem selected)
            {
                e.Handled = true;
                await ActivateSearchSuggestionAsync(selected);
                return;
            }
        }

        if (e.Key == Key.Escape)
        {
            ProductSearchSuggestionsPopup.IsOpen = false;
            ProductSearchTextBox.Focus();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Finds the one product a scanned or typed code means. A unique barcode wins, then a unique
    /// product number, then a popup showing exactly one suggestion; anything ambiguous returns
    /// null.
    /// </summary>
    private ProductDisplayItem? ExactSearchMatch(string text)
    {
        // Spaces are removed anywhere in the text, so a code typed in groups such as "40 12 7" is
        // looked up as "40127".
        var code = text.Replace(" ", string.Empty).Trim();
        if (code.Length == 0)
        {
            return null;
        }

        // Two products sharing a barcode give two matches, so the barcode step gives up and the
        // lookup falls through to product numbers.
        var matches = _allProductDisplayItems
            .Where(item => string.Equals(
                item.Product.Barcode,
                code,
                StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (matches.Count == 1)
        {
            return matches[0];
        }

        // Product numbers are compared in invariant culture, so digit grouping or culture formats
        // never get in the way.
        var idMatches = _allProductDisplayItems
            .Where(item => item.Product.ProductNumber?.ToString(
                System.Globalization.CultureInfo.InvariantCulture) == code)
            .ToList();

        if (idMatches.Count == 1)
        {
            return idMatches[0];
        }

        // Last resort: a popup showing a single suggestion counts as a match, so Enter picks it.
        if (ProductSearchSuggestionsPopup.IsOpen &&
            ProductSearchSuggestionsList.Items.Count == 1 &&
            ProductSearchSuggestionsList.Items[0] is ProductDisplayItem suggestion)
        {
            return suggestion;
        }

        return null;
    }

    /// <summary>
    /// Adds the chosen product through the normal product-tap path, then clears and refocuses the
    /// search box for the next entry.
    /// </summary>
    private async Task ActivateSearchSuggestionAsync(ProductDisplayItem selected)
    {
        ProductSearchSuggestionsPopup.IsOpen = false;
        // A product hidden by the category filter can't be selected, so the filter falls back to
        // "All", which puts every product back in _products.
        if (!_products.Contains(selected))
        {
            CategoryFilterList.SelectedIndex = 0;
        }
        ProductsList.SelectedItem = selected;
        ProductsList.ScrollIntoView(selected);

        // The product handler is async void: it runs up to its first await and returns, and the
        // add finishes in the background.
        ProductsList_MouseDoubleClick(ProductsList, null);

        // Yielding once lets the add start before the search box is cleared. Clearing re-runs
        // ApplyProductSearch and rebuilds _products.
        await Task.Yield();

        ProductSearchSuggestionsList.SelectedItem = null;
        ProductSearchTextBox.Clear();
        ProductSearchTextBox.Focus();
    }

    /// <summary>
    /// Filters _products by the selected category only. Search text never removes products; it sets
    /// IsSearchMatch on matching tiles and sorts names that start with the text first.
    /// </summary>
    private void ApplyProductSearch()
    {
        if (ProductSearchTextBox is null)
        {
            return;
        }

        var searchText = ProductSearchTextBox.Text.Trim();

        var selectedCategoryFilter = CategoryFilterList?.SelectedItem as CategoryFilterItem;
        Guid? selectedCategoryId = selectedCategoryFilter?.CategoryId;

        // With the "All" entry or no selection the category id is null, and every product stays in
        // the list.
        IEnumerable<ProductDisplayItem> query = _allProductDisplayItems;

        if (selectedCategoryId is not null)
        {
            query = query.Where(item => item.CategoryId == selectedCategoryId.Value);
        }

        // Flags are reset across all products, not only the filtered ones, so a product hidden by
        // the category can't keep a stale highlight.
        foreach (var item in _allProductDisplayItems)
        {
            item.IsSearchMatch = false;
        }

        // Matching uses Contains while ranking uses StartsWith. "ken" flags "Chicken" as a match,
        // but "Kenya Coffee" sorts ahead of it.
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            foreach (var item in query)
            {
                var nameMatches = item.Name.Contains(
                    searchText,
                    StringComparison.OrdinalIgnoreCase);

                var numberMatches = (item.Product.ProductNumber?.ToString() ?? string.Empty)
                    .Contains(searchText, StringComparison.OrdinalIgnoreCase);

                var barcodeMatches =
                    (item.Product.Barcode?.Contains(
                        searchText,
                        StringComparison.OrdinalIgnoreCase) ?? false);

                item.IsSearchMatch = nameMatches || numberMatches || barcodeMatches;
            }

            // Without search text the order stays as loaded.
            query = query
                .OrderByDescending(item =>
                    item.Name.StartsWith(
                        searchText,
                        StringComparison.OrdinalIgnoreCase))
                .ThenBy(item => item.Name);
        }

        // The view is cleared and refilled rather than replaced, so ProductsList keeps the same
        // bound collection.
        _products.Clear();

        foreach (var item in query)
        {
            _products.Add(item);
        }

        // IsSearchMatch raises no change event, so the item containers are refreshed to pick up
        // the new flags.
        ProductsList?.Items.Refresh();
    }

    /// <summary>
    /// Rebuilds the open orders list from the active orders of this view's type.
    /// </summary>
    private async Task LoadOpenOrdersAsync()
    {
        if (_currentRestaurant == null)
        {
            return;
        }

        // Only orders of the same type as this view are listed.
        var activeOrders = (await _orderService.GetActiveOrdersByRestaurantAsync(_currentRestaurant.Id))
            .Where(order => order.Type == _orderType)
            .ToList();

        var tables = (await _tableService.GetByRestaurantIdAsync(_currentRestaurant.Id)).ToList();

        _openOrders.Clear();

        foreach (var order in activeOrders)
        {
            // An order whose table id isn't found among the restaurant's tables gets the
            // order-number label instead of a table label.
            var orderTable = order.TableId.HasValue
                ? tables.FirstOrDefault(t => t.Id == order.TableId.Value)
                : null;

            var displayName = orderTable is not null
                ? $"{L("Common_Table")} {orderTable.TableNumber}"
                : $"{L("Common_Order")} #{order.OrderNumber} - {L("Common_Takeaway")}";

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
    /// Rebuilds the table groups. Each main table gets its secondaries, occupancy from an active
    /// restaurant order on the main table, and a count of upcoming reservations across the group.
    /// Stored occupancy flags are corrected on the way.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        if (_currentRestaurant == null)
        {
            return;
        }

        var tables = (await _tableService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .OrderBy(table => table.TableNumber)
            .ToList();

        // Occupancy is taken from the orders alone, and the stored IsOccupied flags are made to
        // agree with it below.
        var activeOrders = (await _orderService.GetActiveOrdersByRestaurantAsync(_currentRestaurant.Id))
            .Where(order => order.Type == OrderType.Restaurant)
            .ToList();

        // A reservation counts until its start time plus its duration passes. For example, 19:00
        // with 120 minutes still counts at 20:59 and stops after 21:00.
        var now = DateTime.Now;
        var activeReservations = (await _reservationService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .Where(reservation =>
                reservation.Status == ReservationStatus.Confirmed ||
                reservation.Status == ReservationStatus.Seated)
            .Where(reservation => reservation.ReservationDateTime.AddMinutes(reservation.DurationMinutes) >= now)
            .ToList();

        _tables.Clear();

        // Tables merged into another table are skipped as entries and only appear inside their
        // main table's group.
        var secondaryTableIds = tables
            .Where(table => table.MergedIntoTableId is not null)
            .Select(table => table.Id)
            .ToHashSet();

        foreach (var table in tables)
        {
            if (secondaryTableIds.Contains(table.Id))
            {
                continue;
            }

            // The secondaries of this main table, by table number.
            var mergedTables = tables
                .Where(candidate => candidate.MergedIntoTableId == table.Id)
                .OrderBy(candidate => candidate.TableNumber)
                .ToList();

            // Only an order on the main table's id marks the group occupied; the first such order
            // becomes the active order.
            var activeOrder = activeOrders.FirstOrDefault(
                order => order.TableId == table.Id);

            bool isOccupied = activeOrder is not null;
            var groupTables = new[] { table }.Concat(mergedTables).ToList();

            // Each table in the group whose stored flag differs is written back, so loading the
            // tables can update the database.
            foreach (var groupTable in groupTables)
            {
                if (groupTable.IsOccupied != isOccupied)
                {
                    await _tableService.UpdateStatusAsync(
                        groupTable.Id,
                        isOccupied);

                    groupTable.IsOccupied = isOccupied;
                }
            }

            // Reservations on any table of the group count toward the main entry.
            var reservationTableIds = groupTables
                .Select(groupTable => groupTable.Id)
                .ToHashSet();

            var reservationCount = activeReservations.Count(
                reservation => reservationTableIds.Contains(
                    reservation.TableId));

            // Example: main table 3 with tables 7 and 5 merged into it is labelled "Table 3 + 5 +
            // 7".
            var tableNumbers = groupTables
                .OrderBy(groupTable => groupTable.TableNumber)
                .Select(groupTable => groupTable.TableNumber.ToString());

            var displayName = mergedTables.Count > 0
                ? L("Common_Table") + " " + string.Join(" + ", tableNumbers)
                : $"{L("Common_Table")} {table.TableNumber}";

            _tables.Add(new TableDisplayItem
            {
                Table = table,
                DisplayName = displayName,
                StatusText = isOccupied
                    ? L("Common_Occupied")
                    : L("Common_Available"),
                IsOccupied = isOccupied,
                ReservationCount = reservationCount,
                ActiveOrderId = activeOrder?.Id
            });
        }
    }

    /// <summary>
    /// Statuses without a resource key fall back to the enum name.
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
    /// Shows the upcoming confirmed or seated reservations of the selected table in a side panel,
    /// opening a 2:1 split between the tables and the panel.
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
            // The button stays disabled while loading so repeated clicks don't stack requests;
            // finally enables it again.
            ReservationDetailsButton.IsEnabled = false;
            var now = DateTime.Now;

            // Only the selected main table's id is queried, so reservations on its merged tables
            // are not listed here, unlike the count in LoadTablesAsync.
            var reservations = (await _reservationService.GetByTableIdAsync(selectedTableItem.Table.Id))
                .Where(reservation =>
                    reservation.Status == ReservationStatus.Confirmed ||
                    reservation.Status == ReservationStatus.Seated)
                .Where(reservation => reservation.ReservationDateTime.AddMinutes(reservation.DurationMinutes) >= now)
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

            NoReservationsText.Visibility = reservations.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;

            ReservationDetailsList.Visibility = reservations.Count == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Re-opens the content columns that the overview layout zeroed in the constructor.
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
    /// Restores the overview layout: the right column and gap go back to zero and the tables take
    /// the full width.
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
    /// Opens the merge dialog with all tables of the restaurant and reloads the groups only if the
    /// dialog returns true.
    /// </summary>
    private async void MergeTablesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        try
        {
            MergeTablesButton.IsEnabled = false;

            var tables = await _tableService.GetByRestaurantIdAsync(
                _currentRestaurant.Id);

            var window = new TableMergeWindow(
                _tableService,
                tables)
            {
                Owner = Window.GetWindow(this)
            };

            var result = window.ShowDialog();

            if (result == true)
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
    /// Lists merged groups, refuses groups whose main table has an open order, asks for
    /// confirmation and then unmerges the group through its main table.
    /// </summary>
    private async void UnmergeTablesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        try
        {
            UnmergeTablesButton.IsEnabled = false;

            var tables = (await _tableService.GetByRestaurantIdAsync(
                    _currentRestaurant.Id))
                .OrderBy(table => table.TableNumber)
                .ToList();

            var activeOrders = (await _orderService.GetActiveOrdersByRestaurantAsync(
                    _currentRestaurant.Id))
                .Where(order => order.Type == OrderType.Restaurant)
                .ToList();

            // Groups are keyed by the main table id; a group whose main table is not in the list
            // is dropped.
            var groups = tables
                .Where(table => table.MergedIntoTableId is not null)
                .GroupBy(table => table.MergedIntoTableId!.Value)
                .Select(group =>
                {
                    var main = tables.FirstOrDefault(
                        table => table.Id == group.Key);

                    if (main is null)
                    {
                        return null;
                    }

                    var mergedTables = group
                        .OrderBy(table => table.TableNumber)
                        .ToList();

                    var groupTables = new[] { main }
                        .Concat(mergedTables)
                        .OrderBy(table => table.TableNumber)
                        .ToList();

                    // Occupancy is read once when the dialog opens and is not re-checked before
                    // unmerging.
                    var hasOpenOrder = activeOrders.Any(order => order.TableId == main.Id);

                    return new TableUnmergeGroup
                    {
                        MainTable = main,
                        DisplayName = L("Common_Table") + " " + string.Join(
                            " + ",
                            groupTables.Select(table => table.TableNumber)),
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

            var window = new TableUnmergeWindow(groups);

            var owner = Window.GetWindow(this);
            if (owner is not null)
            {
                window.Owner = owner;
            }

            if (window.ShowDialog() != true || window.SelectedGroup is null)
            {
                return;
            }

            var selectedGroup = window.SelectedGroup;

            // A group with an open order can't be split.
            if (selectedGroup.HasOpenOrder)
            {
                MessageBox.Show(
                    L("TableUnmerge_OpenOrder"),
                    L("TableUnmerge_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var confirmation = MessageBox.Show(
                string.Format(L("TableUnmerge_Confirm"), selectedGroup.DisplayName),
                L("TableUnmerge_Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            // Unmerging is called with the main table's id, and the table list is reloaded
            // afterwards.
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
    /// Also called from a tap or a key with a null event argument, which this handler never reads.
    /// </summary>
    private async void TablesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TablesList.SelectedItem is not TableDisplayItem selectedTable)
        {
            return;
        }

        // With an attached handler the host opens the table, and this view does nothing more.
        if (TableOpenRequested is not null)
        {
            TableOpenRequested(this, selectedTable.Table);
            return;
        }

        TablesList.IsEnabled = false;

        try
        {
            // Shown modally; after it closes, the cart is reset and lists are reloaded because the
            // table window may have changed orders and occupancy.
            var orderWindow = new TableOrderWindow(
                App.ServiceProvider,
                selectedTable.Table)
            {
                Owner = Window.GetWindow(this)
            };

            orderWindow.ShowDialog();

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
    /// Press position for TappedItem's tap-versus-scroll test.
    /// </summary>
    private void ProductsList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _listPressPoint = e.GetPosition(this);
    }

    /// <summary>
    /// A single tap on a product tile adds it, the same as a double click.
    /// </summary>
    private void ProductsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = TappedItem(ProductsList, e);
        if (item?.DataContext is not ProductDisplayItem)
        {
            return;
        }

        ProductsList.SelectedItem = item.DataContext;
        ProductsList_MouseDoubleClick(ProductsList, e);
    }

    private void TablesList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _listPressPoint = e.GetPosition(this);
    }

    private void TablesList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = TappedItem(TablesList, e);
        if (item?.DataContext is not TableDisplayItem)
        {
            return;
        }

        TablesList.SelectedItem = item.DataContext;
        TablesList_MouseDoubleClick(TablesList, e);
    }

    /// <summary>
    /// Enter or Space adds the selected product through the same handler.
    /// </summary>
    private void ProductsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((e.Key == Key.Enter || e.Key == Key.Space) &&
            ProductsList.SelectedItem is ProductDisplayItem)
        {
            e.Handled = true;
            // The handler never reads its event argument, so null is passed.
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

    /// <summary>
    /// Returns the list item under a release that is a tap, or null for a scroll or a release on
    /// empty space.
    /// </summary>
    private ListBoxItem? TappedItem(ListBox list, MouseButtonEventArgs e)
    {
        var end = e.GetPosition(this);
        var travel = end - _listPressPoint;
        // A release more than 8 units away on either axis counts as a scroll. For example, press
        // at (100,200) and release at (103,215) moves 15 vertically and returns null.
        if (Math.Abs(travel.X) > 8 || Math.Abs(travel.Y) > 8)
        {
            return null; // the finger moved, so it scrolled rather than tapped
        }

        // ContainerFromElement walks up from the clicked element to its ListBoxItem, and gives
        // null when the release was not on an item.
        return ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) as ListBoxItem;
    }

    /// <summary>
    /// Adds the selected product to the current order. It picks a variant and add-ons through
    /// dialogs, then creates the order with its first item or appends to it, and finally reloads
    /// order, open orders and tables.
    /// </summary>
    private async void ProductsList_MouseDoubleClick(object sender, MouseButtonEventArgs? e)
    {
        if (ProductsList.SelectedItem is not ProductDisplayItem selectedDisplayItem)
        {
            return;
        }

        var selectedProduct = selectedDisplayItem.Product;

        // A disabled list means an add is still running; returning here keeps fast repeat taps
        // from adding twice.
        if (_currentRestaurant == null || !ProductsList.IsEnabled)
        {
            return;
        }

        // Disabled until finally, which also covers the early returns when a dialog is cancelled.
        ProductsList.IsEnabled = false;

        try
        {
        var variants = (await _productPriceVariantService.GetByProductIdAsync(selectedProduct.Id)).ToList();
        ProductPriceVariant? selectedVariant = null;

        // One variant is used without asking; no variants means the product's own price is used.
        if (variants.Count == 1)
        {
            selectedVariant = variants[0];
        }
        else if (variants.Count > 1)
        {
            // With several variants a cancelled or empty choice aborts before anything is written.
            var variantWindow = new ProductVariantSelectionWindow(
                selectedProduct.Name,
                variants,
                _orderType,
                GetCurrencyDisplay());

            if (Window.GetWindow(this) is { } variantOwner)
            {
                variantWindow.Owner = variantOwner;
            }

            var variantResult = variantWindow.ShowDialog();

            if (variantResult != true)
            {
                return;
            }

            selectedVariant = variantWindow.SelectedVariant;
            if (selectedVariant is null)
            {
                return;
            }
        }

        List<Guid>? addOnOptionIds = null;

        var availableAddOnGroups = await _addOnService.GetForProductAsync(selectedProduct.Id);

        // The add-on dialog only appears when the product has add-on groups, and cancelling it
        // aborts the add.
        if (availableAddOnGroups.Count > 0)
        {
            // The base price is passed to the dialog for display; here any type other than
            // restaurant or take-away uses the delivery price.
            decimal basePriceForAddOns = selectedVariant is null
                ? _orderType switch
                {
                    OrderType.Restaurant => selectedProduct.Price,
                    OrderType.TakeAway => selectedProduct.TakeAwayPrice,
                    _ => selectedProduct.DeliveryPrice
                }
                : _orderType switch
                {
                    OrderType.Restaurant => selectedVariant.RestaurantPrice,
                    OrderType.TakeAway => selectedVariant.TakeAwayPrice,
                    _ => selectedVariant.DeliveryPrice
                };

            var addOnWindow = new AddOnSelectionWindow(
                selectedVariant is null
                    ? selectedProduct.Name
                    : $"{selectedProduct.Name} - {selectedVariant.Label}",
                availableAddOnGroups,
                basePriceForAddOns)
            {
                Owner = Window.GetWindow(this)
            };

            var addOnResult = addOnWindow.ShowDialog();
            if (addOnResult != true)
            {
                return;
            }

            addOnOptionIds = addOnWindow.SelectedOptionIds;
        }
        // Quantity starts at 1 and the unit price follows the order type, from the variant when
        // one was chosen.
        var orderItem = new OrderItem
        {
            ProductId = selectedProduct.Id,
            ProductPriceVariantId = selectedVariant?.Id,
            AddOnOptionIds = addOnOptionIds,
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

        // With no current order the order is built here and stored together with its first item in
        // one service call.
        if (_currentOrder == null)
        {
            // Only restaurant orders carry the table, and only take-away orders get a ready time
            // of now plus PrepMinutes, in UTC.
            _currentOrder = new Order
            {
                RestaurantId = _currentRestaurant.Id,
                Type = _orderType,
                TableId = _orderType == OrderType.Restaurant
                    ? _selectedTable?.Id
                    : null,
                ReadyAt = _orderType == OrderType.TakeAway
                    ? DateTime.UtcNow.AddMinutes(PrepMinutes)
                    : null
            };

            // The item is linked to the new order's id before both are saved together.
            orderItem.OrderId = _currentOrder.Id;

            await _orderService.CreateOrderWithFirstItemAsync(_currentOrder, orderItem);

            // The local table is marked occupied now; LoadTablesAsync below then reads the state
            // back from the orders.
            if (_selectedTable != null)
            {
                _selectedTable.IsOccupied = true;
            }

            UpdateCurrentOrderTitle();
        }
        else
        {
            // Existing order: the item is appended through the service.
            orderItem.OrderId = _currentOrder.Id;
            await _orderService.AddItemToOrderAsync(_currentOrder.Id, orderItem);
        }

            // The order is re-read so the cart, totals and numbers come from the stored state
            // rather than the local objects.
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
    /// Opens the double-clicked open order; the list is disabled while it loads.
    /// </summary>
    private async void OpenOrdersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (OpenOrdersList.SelectedItem is not OpenOrderItem selectedOpenOrder)
        {
            return;
        }

        OpenOrdersList.IsEnabled = false;

        try
        {
            await OpenOrderAsync(selectedOpenOrder.OrderId);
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
    /// Makes a stored order current and shows it. An order that no longer exists leaves everything
    /// unchanged.
    /// </summary>
    private async Task OpenOrderAsync(Guid orderId)
    {
        var order = await _orderService.GetByIdAsync(orderId);

        if (order is null)
        {
            return;
        }

        _currentOrder = order;
        // The tip button is refreshed for the new order before the cart is drawn.
        ShowPendingTip();

        // The table is looked up among the main tables, so an id that is not a main table leaves
        // no table selected.
        if (order.TableId.HasValue)
        {
            var openTableItem = _tables.FirstOrDefault(
                item => item.Table.Id == order.TableId.Value);

            _selectedTable = openTableItem?.Table;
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
    /// Clicking a cart row makes it the only highlighted line.
    /// </summary>
    private void CartRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: CurrentOrderItem item })
        {
            return;
        }

        // OrderItemId identifies a line uniquely within the cart -
        // two lines can be the same product with different add-ons.
        _selectedCartItemId = item.OrderItemId;

        foreach (var line in _currentOrderItems)
        {
            line.IsSelected = line.OrderItemId == item.OrderItemId;
        }
    }

    /// <summary>
    /// Rebuilds the cart rows from the order's items. Within the same order it keeps the
    /// highlighted line, and when a reload brings a new line it selects that line and scrolls to
    /// it.
    /// </summary>
    private void LoadCurrentOrderItems(Order order)
    {
        // Scroll to the newest item only when a row is actually
        // added - in-place changes and reloads must keep the
        // viewport.
        var known = _currentOrderItems.Select(x => x.OrderItemId).ToHashSet();

        // The current line follows its order across reloads, but an
        // opened order has none until the cashier clicks one.
        var sameOrder = _cartOrderId == order.Id;
        // Example: reloading order A after adding a product keeps sameOrder true, while opening
        // order B sets it false and clears the highlight.
        _cartOrderId = order.Id;
        if (!sameOrder)
        {
            _selectedCartItemId = null;
        }

        // Rows are rebuilt rather than updated, so any line object held before this call is stale
        // afterwards.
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
                        : $"{item.ProductName} - {item.VariantLabel}",
                AddOns = item.AddOns,
                UnitPrice = item.UnitPrice,
                Quantity = item.Quantity,
                CurrencyCode = GetCurrencyDisplay()
            });
        }

        // The newest unseen line id is the one just added. Lines A and B before and A, B, C after
        // select C, while a quantity change adds no id and selects nothing new.
        var added = sameOrder
            ? _currentOrderItems.LastOrDefault(x => !known.Contains(x.OrderItemId))
            : null;

        if (added is not null)
        {
            _selectedCartItemId = added.OrderItemId;
        }

        // Every row is set, so at most one row stays highlighted, or none when the id is gone.
        foreach (var line in _currentOrderItems)
        {
            line.IsSelected = line.OrderItemId == _selectedCartItemId;
        }

        if (added is not null)
        {
            // Runs at Loaded priority so the row's container has been generated before
            // BringIntoView.
            CurrentOrderList.Dispatcher.BeginInvoke(new Action(() =>
            {
                (CurrentOrderList.ItemContainerGenerator.ContainerFromItem(added)
                    as FrameworkElement)?.BringIntoView();
            }), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Adds one unit to the clicked line on the server and reloads the cart and open orders; tables
    /// are not reloaded, because occupancy doesn't change.
    /// </summary>
    private async void IncreaseQuantityButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder == null)
        {
            return;
        }

        if (sender is not Button button)
        {
            return;
        }

        if (button.DataContext is not CurrentOrderItem currentOrderItem)
        {
            return;
        }

        button.IsEnabled = false;

        try
        {
            await _orderService.IncreaseOrderItemQuantityAsync(
                _currentOrder.Id,
                currentOrderItem.OrderItemId);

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
        if (_currentOrder == null)
        {
            return;
        }

        if (sender is not Button button)
        {
            return;
        }

        if (button.DataContext is not CurrentOrderItem currentOrderItem)
        {
            return;
        }

        button.IsEnabled = false;

        try
        {
            // Removing the last unit of the only line would leave an empty order, so the user is
            // asked to cancel the whole order instead.
            if (_currentOrderItems.Count == 1 && currentOrderItem.Quantity == 1)
            {
                var confirm = ConfirmWindow.Show(
                    Window.GetWindow(this),
                    L("POS_CancelEmptyMessage"),
                    L("POS_CancelEmptyTitle"),
                    danger: false,
                    tall: true);

                if (!confirm)
                {
                    return;
                }

                await _orderService.CancelOrderAsync(_currentOrder.Id);
                ResetCurrentOrder();
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
                return;
            }

            // In every other case the service lowers the quantity and the cart is reloaded.
            await _orderService.DecreaseOrderItemQuantityAsync(
                _currentOrder.Id,
                currentOrderItem.OrderItemId);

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

    // The +/- buttons step a line's unit price by 0.50.
    private async Task ChangeItemPriceAsync(CurrentOrderItem item, decimal newPrice)
    {
        if (_currentOrder == null)
        {
            return;
        }

        // A negative price is raised to zero before rounding.
        if (newPrice < 0)
        {
            newPrice = 0;
        }

        // MoneyRounding decides the stored precision of the new unit price.
        newPrice = MoneyRounding.Round(newPrice);

        // Stored first, then read back, so the cart shows the service's value.
        await _orderService.UpdateOrderItemUnitPriceAsync(
            _currentOrder.Id,
            item.OrderItemId,
            newPrice);

        await RefreshCurrentOrderFromDatabaseAsync();
        await LoadOpenOrdersAsync();
        UpdateOrderTotal();
    }

    /// <summary>
    /// Raises the clicked line's unit price by 0.50; the button is disabled while the write runs.
    /// </summary>
    private async void IncreasePriceButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button
            || button.DataContext is not CurrentOrderItem item)
        {
            return;
        }

        button.IsEnabled = false;

        try
        {
            await ChangeItemPriceAsync(item, item.UnitPrice + 0.50m);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("Common_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private async void DecreasePriceButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button
            || button.DataContext is not CurrentOrderItem item)
        {
            return;
        }

        button.IsEnabled = false;

        try
        {
            // The floor at zero is applied here and again in ChangeItemPriceAsync. For example
            // 0.30 minus 0.50 gives 0.
            await ChangeItemPriceAsync(item, Math.Max(0m, item.UnitPrice - 0.50m));
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("Common_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    // The unit price can also be typed directly.
    private async void UnitPriceTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Leaving the price box commits whatever was typed.
        await CommitTypedUnitPriceAsync(sender);
    }

    /// <summary>
    /// Enter commits the typed price and then drops keyboard focus from the box.
    /// </summary>
    private async void UnitPriceTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;

        await CommitTypedUnitPriceAsync(sender);
        Keyboard.ClearFocus();
    }

    /// <summary>
    /// Parses the typed unit price and stores it. Invalid or negative input puts the line's current
    /// price back into the box, and a failed write does the same after showing the error.
    /// </summary>
    private async Task CommitTypedUnitPriceAsync(object sender)
    {
        if (sender is not TextBox textBox
            || textBox.DataContext is not CurrentOrderItem item)
        {
            return;
        }

        // Commas become dots before an invariant parse, so "4,5" is read as 4.50, but "1,234.5"
        // becomes "1.234.5" and fails.
        var parsed = decimal.TryParse(
            textBox.Text.Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var newPrice);

        // NumberStyles.Number accepts a leading minus sign, so "-3" parses and is turned back
        // here.
        if (!parsed || newPrice < 0)
        {
            textBox.Text = item.UnitPrice.ToString(CurrencyInfo.InputFormat);
            return;
        }

        try
        {
            // Any valid entry is written, including one equal to the current price.
            await ChangeItemPriceAsync(item, newPrice);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("Common_Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            textBox.Text = item.UnitPrice.ToString(CurrencyInfo.InputFormat);
        }
    }

    /// <summary>
    /// Removes the clicked line from the order; removing the only line cancels the whole order
    /// after confirmation.
    /// </summary>
    private async void RemoveItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder == null)
        {
            return;
        }

        if (sender is not Button button)
        {
            return;
        }

        if (button.DataContext is not CurrentOrderItem currentOrderItem)
        {
            return;
        }

        button.IsEnabled = false;

        try
        {
            // Any quantity on the only remaining line still leads to the cancel question.
            if (_currentOrderItems.Count == 1)
            {
                var confirm = ConfirmWindow.Show(
                    Window.GetWindow(this),
                    L("POS_CancelEmptyMessage"),
                    L("POS_CancelEmptyTitle"),
                    danger: false,
                    tall: true);

                if (!confirm)
                {
                    return;
                }

                await _orderService.CancelOrderAsync(_currentOrder.Id);
                ResetCurrentOrder();
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
                return;
            }

            await _orderService.RemoveOrderItemAsync(
                _currentOrder.Id,
                currentOrderItem.OrderItemId);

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
    /// Shows a pre-bill for a table order. The order is re-read first so the bill shows the stored,
    /// still open state.
    /// </summary>
    private async void PreBillButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null || _currentOrder is null ||
            !_currentOrder.TableId.HasValue || !_currentOrderItems.Any())
        {
            MessageBox.Show(L("POS_OrderEmpty"), L("Payment_Title"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        PreBillButton.IsEnabled = false;
        try
        {
            // The stored order is checked again, because another window may have paid, emptied or
            // moved it.
            var order = await _orderService.GetByIdAsync(_currentOrder.Id);
            if (order is null || order.Status != OrderStatus.Open ||
                !order.TableId.HasValue || order.Items.Count == 0)
            {
                MessageBox.Show(L("POS_OrderEmpty"), L("Payment_Title"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var window = new PreBillWindow(_currentRestaurant, order);
            if (Window.GetWindow(this) is { } owner)
            {
                window.Owner = owner;
            }

            window.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("PreBill_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            PreBillButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens split payment for the current order, then re-reads it. A fully settled or emptied
    /// order resets the cart; otherwise the remaining items are shown.
    /// </summary>
    private async void SplitPaymentButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null || _currentOrderItems.Count == 0)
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
            return;
        }

        // A restaurant order without a table is not split.
        if (_orderType == OrderType.Restaurant && _currentOrder.TableId is null)
        {
            return;
        }

        var orderId = _currentOrder.Id;
        SplitPaymentButton.IsEnabled = false;

        try
        {
            var splitWindow = new SplitPaymentWindow(
                _currentRestaurant,
                _currentOrder,
                _orderService,
                _paymentService,
                GetCurrencyDisplay());

            if (Window.GetWindow(this) is { } owner)
            {
                splitWindow.Owner = owner;
            }

            // The dialog processes payments through the services passed to it; this view only
            // reacts once it closes.
            splitWindow.ShowDialog();

            // Fully paid, cancelled or emptied orders are no longer open, so the cart is reset and
            // the lists reloaded.
            var updatedOrder = await _orderService.GetByIdAsync(orderId);
            if (updatedOrder is null ||
                updatedOrder.Status != Domain.OrderStatus.Open ||
                updatedOrder.Items.Count == 0)
            {
                ResetCurrentOrder();
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
                return;
            }

            _currentOrder = updatedOrder;
            LoadCurrentOrderItems(updatedOrder);
            await LoadOpenOrdersAsync();
            await LoadTablesAsync();
            UpdateOrderTotal();

            // After a partial payment the snapshot is retaken, so leaving the table keeps the
            // post-payment state instead of restoring items that were already paid.
            if (splitWindow.HasCompletedPayment)
            {
                CaptureTableSessionSnapshot();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("SplitPayment_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            SplitPaymentButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Asks for a discount percentage, stores it and reloads the order so subtotal, discount and
    /// total come from the service.
    /// </summary>
    private async void DiscountButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null || _currentOrderItems.Count == 0)
        {
            MessageBox.Show(
                L("POS_OrderEmpty"),
                L("Discount_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The dialog starts with the order's current percentage.
        var window = new DiscountWindow(_currentOrder.DiscountPercentage);

        if (Window.GetWindow(this) is { } owner)
        {
            window.Owner = owner;
        }

        var result = window.ShowDialog();

        if (result != true)
        {
            return;
        }

        DiscountButton.IsEnabled = false;

        try
        {
            await _orderService.ApplyDiscountAsync(
                _currentOrder.Id,
                window.DiscountPercentage);

            // The order must still exist after the discount; if it doesn't, the thrown error is
            // shown by the catch below.
            var updatedOrder = await _orderService.GetByIdAsync(_currentOrder.Id);

            if (updatedOrder is null)
            {
                throw new InvalidOperationException(
                    "Order was not found after applying discount.");
            }

            _currentOrder = updatedOrder;
            LoadCurrentOrderItems(updatedOrder);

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

    /// <summary>
    /// Records or clears a tip for the current order in the in-memory map; nothing is stored
    /// through a service until payment.
    /// </summary>
    private void TipButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentOrder is null || _currentOrderItems.Count == 0)
        {
            MessageBox.Show(
                L("POS_OrderEmpty"),
                L("POS_Tip"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // A missing key leaves current as the default tuple, so its Amount is 0.
        _pendingTips.TryGetValue(
            _currentOrder.Id, out var current);

        // Without a recorded tip the dialog starts at 0 with BusinessOwner as the recipient.
        var window = new TipWindow(
            current.Amount,
            current.Amount > 0 ? current.Recipient : TipRecipient.BusinessOwner)
        {
            Owner = Window.GetWindow(this)
        };

        if (window.ShowDialog() != true)
        {
            return;
        }

        // A zero entry clears any previously recorded tip.
        if (window.TipAmount > 0)
        {
            // Held in memory until the payment is processed.
            _pendingTips[_currentOrder.Id] =
                (window.TipAmount, window.SelectedRecipient);
        }
        else
        {
            _pendingTips.Remove(_currentOrder.Id);
        }

        ShowPendingTip();
    }

    /// <summary>
    /// Shows the pending tip on the tip button, or resets the button to its plain label.
    /// </summary>
    private void ShowPendingTip()
    {
        if (_currentOrder is not null &&
            _pendingTips.TryGetValue(
                _currentOrder.Id, out var pending))
        {
            // Example: a pending tip of 5 shows as the tip label followed by the formatted amount
            // with the currency suffix.
            TipButtonText.Text =
                $"{L("POS_Tip")} {FormatTipMoney(pending.Amount)}";
            // The amount is also exposed as an invariant string through automation, for example
            // "12.5".
            AutomationProperties.SetItemStatus(
                TipButton,
                pending.Amount.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
            return;
        }

        // A resource reference, not a one-time lookup, so the plain label follows later resource
        // changes.
        TipButtonText.SetResourceReference(
            TextBlock.TextProperty,
            "POS_Tip");
        AutomationProperties.SetItemStatus(TipButton, "");
    }

    /// <summary>
    /// Same format as FormatMoney: the amount, then the currency display.
    /// </summary>
    private string FormatTipMoney(decimal amount)
    {
        return CurrencyInfo.Ltr($"{CurrencyInfo.Text(amount)} {GetCurrencyDisplay()}");
    }

    /// <summary>
    /// Takes payment for the current order. It shows the payment dialog with any pending tip,
    /// processes the payment, removes the tip, shows the receipt and then resets the cart and
    /// reloads the lists.
    /// </summary>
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

        if (_currentOrderItems.Count == 0)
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

        // The amount comes from the order as last loaded into the view.
        var amountToPay = _currentOrder.TotalAmount;

        var paymentWindow = new PaymentWindow(_currentOrder.OrderNumber, amountToPay, GetCurrencyDisplay());

        var ownerWindow = Window.GetWindow(this);
        if (ownerWindow is not null)
        {
            paymentWindow.Owner = ownerWindow;
        }

        // A tip recorded earlier through the tip button is preset in the dialog.
        if (_pendingTips.TryGetValue(_currentOrder.Id, out var presetTip))
        {
            paymentWindow.PresetTip(presetTip.Amount, presetTip.Recipient);
        }

        var paymentResult = paymentWindow.ShowDialog();

        if (paymentResult != true)
        {
            return;
        }

        PaymentButton.IsEnabled = false;

        try
        {
            // Cash received is only passed for cash payments and is null for every other method.
            decimal? cashReceived = paymentWindow.SelectedPaymentMethod == PaymentMethod.Cash
                ? paymentWindow.CashReceived
                : null;

            Payment payment;

            try
            {
                // If the dialog has no tip recipient, the tip goes to BusinessOwner.
                payment = await _paymentService.ProcessPaymentAsync(
                    _currentOrder.Id,
                    paymentWindow.SelectedPaymentMethod,
                    cashReceived,
                    new TipPaymentRequest(
                        paymentWindow.TipAmount,
                        paymentWindow.TipRecipient ?? TipRecipient.BusinessOwner));

                // Removed only after the payment succeeded, so a failed payment keeps the tip for
                // the next try.
                _pendingTips.Remove(payment.OrderId);
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException is shown as a warning and any other failure as an
                // error; either way the order stays current and nothing is reset.
                MessageBox.Show(
                    ex.Message,
                    L("POS_PaymentErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("POS_UnexpectedError") + "\n" + ex.Message,
                    L("POS_PaymentErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            try
            {
                // The receipt is built from the order as stored after payment.
                var orderForReceipt = await _orderService.GetByIdAsync(_currentOrder.Id);

                if (orderForReceipt is null)
                {
                    throw new InvalidOperationException(L("POS_PaidOrderLoadError"));
                }

                var receiptWindow = new ReceiptWindow(
                    _currentRestaurant,
                    orderForReceipt,
                    payment,
                    _currentRestaurant.ReceiptPaperSize,
                    orderForReceipt.TableNumber);

                if (ownerWindow is not null)
                {
                    receiptWindow.Owner = ownerWindow;
                }

                receiptWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // A receipt failure is only a warning, because the payment is already recorded,
                // and the cart is still reset below.
                MessageBox.Show(
                    L("POS_ReceiptDisplayError") + "\n\n" + ex.Message,
                    L("POS_ReceiptErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // After a successful payment the cart is always reset, even when the receipt failed.
            ResetCurrentOrder();

            try
            {
                await LoadOpenOrdersAsync();
                await LoadTablesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("POS_PaymentRefreshError") + "\n\n" + ex.Message,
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
    /// Cancels the current order after a danger-styled confirmation, resets the cart and reloads
    /// the lists.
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

        var confirm = ConfirmWindow.Show(
            Window.GetWindow(this),
            $"{L("POS_CancelOrderQuestion")}\n\n{L("Common_Order")} #{_currentOrder.OrderNumber}",
            L("POS_CancelOrderTitle"),
            danger: true);

        if (!confirm)
        {
            return;
        }

        CancelOrderButton.IsEnabled = false;

        try
        {
            // A failed cancel stops here, and the order stays current.
            try
            {
                await _orderService.CancelOrderAsync(_currentOrder.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("POS_CancelOrderError") + "\n\n" + ex.Message,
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
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("POS_CancelRefreshError") + "\n\n" + ex.Message,
                    L("POS_RefreshErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // When the refresh fails, the success message is skipped, though the order is
                // already cancelled.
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
    /// Starts over: a current order is cancelled after confirmation. No new order is created here;
    /// the next product added creates one.
    /// </summary>
    private async void NewOrderButton_Click(object sender, RoutedEventArgs e)
    {
        var cancelledExistingOrder = false;

        if (_currentOrder is not null)
        {
            var answer = ConfirmWindow.Show(
                Window.GetWindow(this),
                L("POS_StartNewOrderQuestion"),
                L("POS_StartNewOrderTitle"));

            if (!answer)
            {
                return;
            }

            try
            {
                // A cancel failure returns before the reset, so the old order stays on screen.
                await _orderService.CancelOrderAsync(_currentOrder.Id);
                cancelledExistingOrder = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("POS_CurrentCancelError") + "\n\n" + ex.Message,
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
        catch (Exception ex)
        {
            // The message says whether an order was cancelled before the refresh failed.
            MessageBox.Show(
                cancelledExistingOrder
                    ? L("POS_CurrentCancelRefreshError") + "\n\n" + ex.Message
                    : L("POS_RefreshError") + "\n\n" + ex.Message,
                L("POS_RefreshErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a separate copy of the order and its items, so later edits to _currentOrder can't
    /// change the snapshot. Only the fields listed here are copied; any other field keeps the
    /// default of a new Order.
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
                AddOns = item.AddOns,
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
    /// Takes a snapshot only in a single-table window with a current order; anywhere else it does
    /// nothing.
    /// </summary>
    private void CaptureTableSessionSnapshot()
    {
        if (_orderType != OrderType.Restaurant ||
            _initialTableId is null ||
            _currentOrder is null)
        {
            return;
        }

        _tableSessionSnapshot = CloneOrderForTableSession(_currentOrder);
    }

    /// <summary>
    /// Prints a kitchen ticket with the food items of the current order, in a single-table window
    /// or in take-away mode.
    /// </summary>
    private async void KitchenTicketButton_Click(object sender, RoutedEventArgs e)
    {
        var restaurantTableMode = _orderType == OrderType.Restaurant
            && _initialTableId is not null;
        var takeAwayMode = _orderType == OrderType.TakeAway;

        if (!restaurantTableMode && !takeAwayMode)
        {
            return;
        }

        KitchenTicketButton.IsEnabled = false;

        try
        {
            // Quick check on the loaded order before asking the service.
            if (_currentOrder is null || _currentOrder.Items.Count == 0)
            {
                MessageBox.Show(
                    L("TakeAway_KitchenNoItems"),
                    L("KitchenTicket_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The refresh resets the cart if the order is no longer open, so the same check is
            // repeated below.
            await RefreshCurrentOrderFromDatabaseAsync();

            if (_currentOrder is null || _currentOrder.Items.Count == 0)
            {
                return;
            }

            if (_currentRestaurant is null)
            {
                MessageBox.Show(
                    L("TakeAway_KitchenNoRestaurant"),
                    L("KitchenTicket_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // Only food items go to the kitchen; an order without any gets a message and no
            // ticket.
            var kitchenItems = await _kitchenTicketService.GetFoodItemsAsync(_currentOrder);

            if (kitchenItems.Count == 0)
            {
                MessageBox.Show(L("Kitchen_NoFood"));
                return;
            }

            // A table's snapshot is captured when the ticket is created.
            Window ticketWindow;

            // The snapshot is taken before the ticket window opens, so items sent to the kitchen
            // are kept when the table is left.
            if (restaurantTableMode)
            {
                CaptureTableSessionSnapshot();
                ticketWindow = new RestaurantKitchenTicketWindow(
                    _currentOrder,
                    _currentRestaurant.ReceiptPaperSize,
                    kitchenItems);
            }
            else
            {
                ticketWindow = new TakeAwayKitchenTicketWindow(
                    _currentOrder,
                    _currentRestaurant.ReceiptPaperSize,
                    kitchenItems);
            }

            if (Window.GetWindow(this) is { } owner)
            {
                ticketWindow.Owner = owner;
            }

            ticketWindow.ShowDialog();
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
    /// Saving a table takes a snapshot of the stored order. The items are already stored, so this
    /// marks the state that leaving will keep.
    /// </summary>
    private async void SaveTableButton_Click(object sender, RoutedEventArgs e)
    {
        if (_orderType != OrderType.Restaurant || _initialTableId is null)
        {
            return;
        }

        try
        {
            // An empty or missing order only shows a notice.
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

            // The snapshot is taken from freshly read data, not from the local copy.
            await RefreshCurrentOrderFromDatabaseAsync();

            if (_currentOrder is null)
            {
                return;
            }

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
    /// Settles the table's open order before the window closes. With no snapshot the order is
    /// discarded, and when it differs from the snapshot it is restored to it. Returns true when
    /// done or when there is nothing to do.
    /// </summary>
    public async Task<bool> PrepareToLeaveTableAsync()
    {
        // Outside a single-table window, or once settled, it returns at once.
        if (_orderType != OrderType.Restaurant ||
            _initialTableId is null ||
            _tableSessionFinished)
        {
            return true;
        }

        try
        {
            if (_currentOrder is null)
            {
                _tableSessionFinished = true;
                return true;
            }

            // The stored state is compared, not the local copy.
            var currentOrder = await _orderService.GetByIdAsync(
                _currentOrder.Id);
            if (currentOrder is null ||
                currentOrder.Status != Domain.OrderStatus.Open)
            {
                _tableSessionFinished = true;
                return true;
            }

            // No snapshot means the table was free and nothing was saved, ticketed or paid in
            // part, so the order opened during this visit is discarded.
            if (_tableSessionSnapshot is null)
            {
                await _orderService.DiscardOpenOrderAsync(currentOrder.Id);
            }
            else if (HasTableSessionChanged(
                currentOrder,
                _tableSessionSnapshot))
            {
                // Example: a table opened with 2 items gets a third and is left without saving;
                // the counts differ, so the order goes back to the 2 snapshot items.
                await _orderService.RestoreOpenOrderAsync(
                    _tableSessionSnapshot);
            }

            _tableSessionFinished = true;
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                T("Could not leave the table safely.", "Der Tisch konnte nicht sicher verlassen werden.", "تعذّر الخروج من الطاولة بأمان.") + "\n\n" + ex.Message,
                "Restaurant",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // On failure _tableSessionFinished stays false, so a later call tries again.
            return false;
        }
    }

    /// <summary>
    /// Compares the stored order with the snapshot on the fields the snapshot keeps. It returns
    /// true on the first difference.
    /// </summary>
    private static bool HasTableSessionChanged(
        Order current,
        Order snapshot)
    {
        // Header fields and the item count are checked first; equal counts also keep the indexes
        // in the loop below in range.
        if (current.DiscountPercentage !=
                snapshot.DiscountPercentage ||
            current.TableId != snapshot.TableId ||
            current.TableNumber != snapshot.TableNumber ||
            current.Items.Count != snapshot.Items.Count)
        {
            return true;
        }

        // Both lists are sorted by item id, so a different load order doesn't count as a change.
        var currentItems = current.Items.OrderBy(item => item.Id).ToList();
        var snapshotItems = snapshot.Items.OrderBy(item => item.Id).ToList();
        for (var index = 0; index < currentItems.Count; index++)
        {
            var currentItem = currentItems[index];
            var snapshotItem = snapshotItems[index];
            if (currentItem.Id != snapshotItem.Id ||
                currentItem.ProductId != snapshotItem.ProductId ||
                currentItem.ProductPriceVariantId !=
                    snapshotItem.ProductPriceVariantId ||
                currentItem.VariantLabel !=
                    snapshotItem.VariantLabel ||
                currentItem.AddOns != snapshotItem.AddOns ||
                currentItem.ProductNumber !=
                    snapshotItem.ProductNumber ||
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
    /// Replaces the current order with the stored one and redraws cart, title and total. An order
    /// that is gone or no longer open resets the cart.
    /// </summary>
    private async Task RefreshCurrentOrderFromDatabaseAsync()
    {
        if (_currentOrder == null)
        {
            return;
        }

        var updatedOrder = await _orderService.GetByIdAsync(_currentOrder.Id);

        // Orders paid, cancelled or removed elsewhere end up here and clear the view.
        if (updatedOrder is null || updatedOrder.Status != OrderStatus.Open)
        {
            ResetCurrentOrder();
            return;
        }

        _currentOrder = updatedOrder;

        // The table is re-resolved among the main tables on every refresh.
        if (updatedOrder.TableId.HasValue)
        {
            var currentTableItem = _tables.FirstOrDefault(
                item => item.Table.Id == updatedOrder.TableId.Value);

            _selectedTable = currentTableItem?.Table;
        }
        else
        {
            _selectedTable = null;
        }

        LoadCurrentOrderItems(updatedOrder);
        UpdateCurrentOrderTitle();
        UpdateOrderTotal();
    }

    /// <summary>
    /// Clears the current order and its snapshot and resets the cart, title, total, list selections
    /// and ready time. Focus then returns to the product search.
    /// </summary>
    private void ResetCurrentOrder()
    {
        _currentOrder = null;
        _tableSessionSnapshot = null;
        // A single-table window stays on its table, so the next product creates an order for it.
        if (_orderType == OrderType.Restaurant && _initialTableId is not null)
        {
            _selectedTable = _tables.FirstOrDefault(
                item => item.Table.Id == _initialTableId.Value)?.Table;
        }
        else
        {
            _selectedTable = null;
        }

        _currentOrderItems.Clear();
        CurrentOrderTitle.Text = L("POS_CurrentOrder");
        UpdateOrderTotal();

        // List selections are cleared so a later tap selects afresh.
        ProductsList.SelectedItem = null;
        OpenOrdersList.SelectedItem = null;
        TablesList.SelectedItem = null;

        UpdateReadyTime();

        // Deferred so dialogs that are still closing don't take the focus back.
        RestoreFocusSoon();
    }

    /// <summary>
    /// Puts focus back in the product search once the UI is idle, unless the view is hidden, its
    /// window is inactive, or a visible element inside the window already has focus.
    /// </summary>
    private void RestoreFocusSoon()
    {
        // ApplicationIdle runs after layout and pending input, once the closing dialog has gone.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsVisible || !ProductSearchTextBox.IsVisible)
            {
                return;
            }

            var window = Window.GetWindow(this);
            if (window is null || !window.IsActive)
            {
                // never grab focus while a background window is open
                return;
            }

            if (Keyboard.FocusedElement is DependencyObject focused &&
                focused != window &&
                window.IsAncestorOf(focused))
            {
                // still inside our own window - leave it alone
                if (focused is UIElement element && element.IsVisible)
                {
                    return;
                }
            }

            // Reached when nothing else in the window holds visible focus.
            ProductSearchTextBox.Focus();
        }, DispatcherPriority.ApplicationIdle);
    }

    // Take-away preparation time is per-venue and lives on the
    // restaurant; step 5 min.
    private int PrepMinutes
        => Math.Clamp(_currentRestaurant?.PrepMinutes ?? 15, 5, 120);

    /// <summary>
    /// Passes the three language texts to ReportUi.T, which returns the one to show.
    /// </summary>
    private static string T(string en, string de, string ar) =>
        ReportUi.T(en, de, ar);

    /// <summary>
    /// 24-hour clock in invariant culture, for example "09:05".
    /// </summary>
    private static string Clock(DateTime local) =>
        local.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Compares calendar dates, not durations: a difference of 0 days gives "today", 1 gives
    /// "tomorrow", and any other difference, including past days, gives day and month.
    /// </summary>
    private string DayText(DateTime local) =>
        (local.Date - DateTime.Today).Days switch
        {
            0 => T("today", "heute", "اليوم"),
            1 => T("tomorrow", "morgen", "غداً"),
            _ => local.ToString("dd/MM", CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Redraws the take-away time panel. A pre-order shows its fixed day and time with the prep
    /// buttons locked; otherwise it shows the order's ready time, or now plus PrepMinutes as a
    /// preview.
    /// </summary>
    private void UpdateReadyTime()
    {
        // Other modes hide the panel and skip the timer.
        if (_orderType != OrderType.TakeAway)
        {
            TakeAwayTimePanel.Visibility = Visibility.Collapsed;
            return;
        }

        TakeAwayTimePanel.Visibility = Visibility.Visible;

        PrepLabelText.Text = T(
            "Preparation time:",
            "Zubereitungszeit:",
            "وقت التحضير:");

        // Both prep buttons reuse the label as their tooltip.
        PrepMinusButton.ToolTip = PrepLabelText.Text;
        PrepPlusButton.ToolTip = PrepLabelText.Text;

        PrepMinutesText.Text = T(
            $"{PrepMinutes} min",
            $"{PrepMinutes} Min.",
            $"{PrepMinutes} دقيقة");

        // Counts as a pre-order only when the flag is set and a ready time exists.
        var preOrder = _currentOrder?.IsPreOrder == true
                       && _currentOrder.ReadyAt is not null;

        // A pre-order keeps its own day and time until changed back.
        PrepMinusButton.IsEnabled =
            PrepPlusButton.IsEnabled = !preOrder;

        // The pre-order time is stored on an order, so the button needs a current order.
        PreOrderButton.IsEnabled = _currentOrder is not null;
        PreOrderButton.Content = preOrder
            ? T("Change pre-order", "Vorbestellung ändern", "تعديل الطلب المسبق")
            : T("Pre-order", "Vorbestellung", "طلب مسبق");
        PreOrderButton.ToolTip = _currentOrder is null
            ? T(
                "Add the first product, then choose the day and time.",
                "Erst ein Produkt hinzufügen, dann Tag und Uhrzeit wählen.",
                "أضف أول منتج، ثم اختر اليوم والساعة.")
            : null;

        // ReadyAt is kept in UTC and converted to local time for display.
        if (preOrder)
        {
            var pickup = _currentOrder!.ReadyAt!.Value.ToLocalTime();
            ReadyAtText.Text = T(
                $"Pre-order: {DayText(pickup)} at {Clock(pickup)}",
                $"Vorbestellung: {DayText(pickup)} um {Clock(pickup)}",
                $"طلب مسبق: {DayText(pickup)} الساعة {Clock(pickup)}");
            ReadyAtText.Foreground = new SolidColorBrush(Color.FromRgb(0xB7, 0x79, 0x1F));
            return;
        }

        // Without an order the preview is now plus PrepMinutes, so it moves with the clock.
        var ready = (_currentOrder?.ReadyAt
            ?? DateTime.UtcNow.AddMinutes(PrepMinutes)).ToLocalTime();

        ReadyAtText.Text = T(
            $"Ready approx. at {Clock(ready)}",
            $"Fertig ca. um {Clock(ready)}",
            $"جاهز تقريباً الساعة {Clock(ready)}");
        ReadyAtText.Foreground = new SolidColorBrush(Color.FromRgb(0x1F, 0x6B, 0x5E));

        // Keep the clock honest: repaint while no order is loaded.
        if (_readyClock is null)
        {
            // Created once: every 30 seconds it redraws the preview while no order is loaded,
            // because only then does the shown time depend on now.
            _readyClock = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };

            _readyClock.Tick += (_, _) =>
            {
                if (_currentOrder is null && IsLoaded)
                {
                    UpdateReadyTime();
                }
            };

            _readyClock.Start();

            // The timer stops while the control is unloaded and restarts when it loads again.
            Unloaded += (_, _) => _readyClock?.Stop();
            Loaded += (_, _) => _readyClock?.Start();
        }
    }

    /// <summary>
    /// The minus and plus buttons step the preparation time by 5 minutes.
    /// </summary>
    private async void PrepMinusButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await ChangePrepAsync(-5);
    }

    private async void PrepPlusButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await ChangePrepAsync(5);
    }

    /// <summary>
    /// Stores a new preparation time on the restaurant and moves a current same-day order's ready
    /// time to its creation time plus the new minutes.
    /// </summary>
    private async Task ChangePrepAsync(int step)
    {
        if (_currentRestaurant is null)
        {
            return;
        }

        // Clamped to 5 to 120. At 120, a plus step still gives 120 and returns below without
        // writing.
        var minutes = Math.Clamp(PrepMinutes + step, 5, 120);
        if (minutes == PrepMinutes)
        {
            return;
        }

        try
        {
            // The restaurant value is stored first; if the order update then fails, the new
            // restaurant value stays.
            await _restaurantService.SetPrepMinutesAsync(
                _currentRestaurant.Id,
                minutes);
            _currentRestaurant.PrepMinutes = minutes;

            // Follow the change while a same-day order is open.
            if (_currentOrder is { IsPreOrder: false })
            {
                // Example: an order created at 12:00 with 20 minutes, stepped up to 25, becomes
                // ready at 12:25.
                var readyAt = _currentOrder.CreatedAt.AddMinutes(minutes);
                await _orderService.SetReadyTimeAsync(
                    _currentOrder.Id,
                    readyAt,
                    isPreOrder: false);
                _currentOrder.ReadyAt = readyAt;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("POS_OrderErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // Runs after success or failure, so the panel shows what is now stored locally.
        UpdateReadyTime();
    }

    /// <summary>
    /// Sets or changes a pre-order day and time on the current order, or turns it back into a
    /// same-day order.
    /// </summary>
    private async void PreOrderButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_currentOrder is null)
        {
            return;
        }

        // The dialog starts from the existing pre-order time, or from nothing for a same-day
        // order.
        var initial = _currentOrder.IsPreOrder
            ? _currentOrder.ReadyAt?.ToLocalTime()
            : null;

        var dialog = new PreOrderWindow(initial, PrepMinutes)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            DateTime readyAt;
            bool isPreOrder;

            if (dialog.Cancelled)
            {
                // Dropping a pre-order counts from now, not from the order's creation time.
                readyAt = DateTime.UtcNow.AddMinutes(PrepMinutes);
                isPreOrder = false;
            }
            else
            {
                // The chosen local time is stored as UTC, the same as ready times set elsewhere.
                readyAt = dialog.ReadyAtLocal!.Value.ToUniversalTime();
                isPreOrder = true;
            }

            // The local order is only updated after the service call succeeded.
            await _orderService.SetReadyTimeAsync(
                _currentOrder.Id,
                readyAt,
                isPreOrder);
            _currentOrder.ReadyAt = readyAt;
            _currentOrder.IsPreOrder = isPreOrder;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                L("POS_OrderErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        UpdateReadyTime();
    }

    /// <summary>
    /// Sets the cart title from the order and table, and refreshes the ready time first.
    /// </summary>
    private void UpdateCurrentOrderTitle()
    {
        UpdateReadyTime();

        // The count adds up quantities, not lines: two burgers and one salad show as (3).
        var itemCount = _currentOrderItems.Sum(item => item.Quantity);

        if (_currentOrder is null)
        {
            CurrentOrderTitle.Text = _selectedTable is null
                ? L("POS_CurrentOrder")
                : $"{L("Common_Table")} {_selectedTable.TableNumber}    ({itemCount})";

            return;
        }

        if (_selectedTable is null)
        {
            // Take-away prefers the cash period number, falling back to the order number when it
            // is missing.
            var takeAwayNumber = _orderType == OrderType.TakeAway
                ? _currentOrder.CashPeriodOrderNumber ?? _currentOrder.OrderNumber
                : _currentOrder.OrderNumber;

            CurrentOrderTitle.Text =
                $"{L("Common_Order")} #{takeAwayNumber} - {(_orderType == OrderType.Delivery ? L("Nav_Delivery") : L("Common_Takeaway"))}    ({itemCount})";

            return;
        }

        CurrentOrderTitle.Text =
            $"{L("Common_Table")} {_selectedTable.TableNumber}    ({itemCount})";
    }

    /// <summary>
    /// Shows the total, plus a subtotal and discount breakdown, and restyles the discount button
    /// while a discount is in effect.
    /// </summary>
    private void UpdateOrderTotal()
    {
        var total = _currentOrder?.TotalAmount ?? 0m;
        OrderTotalText.Text = FormatMoney(total);

        // Both the percentage and the amount must be above zero for the discount rows to show.
        var hasDiscount = _currentOrder is not null
            && _currentOrder.DiscountPercentage > 0
            && _currentOrder.DiscountAmount > 0;

        DiscountSummaryPanel.Visibility = hasDiscount
            ? Visibility.Visible
            : Visibility.Collapsed;

        if (!hasDiscount)
        {
            OrderSubtotalText.Text = string.Empty;
            OrderDiscountLabel.Text = string.Empty;
            OrderDiscountAmountText.Text = string.Empty;
            DiscountButton.Content = L("Discount_Title");
            DiscountButton.Background = new SolidColorBrush(Color.FromRgb(0xDD, 0xD2, 0xC2));
            DiscountButton.Foreground = new SolidColorBrush(Color.FromRgb(0x2A, 0x24, 0x1F));
            return;
        }

        // Subtotal, discount and total are read from the order and not recalculated here.
        OrderSubtotalText.Text = FormatMoney(_currentOrder!.SubtotalAmount);
        // The "0.##" format drops trailing zeros: 10 shows as "10 %" and 12.5 as "12.5 %".
        OrderDiscountLabel.Text = $"{L("Discount_Title")} {_currentOrder.DiscountPercentage:0.##} %";
        OrderDiscountAmountText.Text = "-" + FormatMoney(_currentOrder.DiscountAmount);
        DiscountButton.Content = $"{L("Discount_Title")} {_currentOrder.DiscountPercentage:0.##} %";
        DiscountButton.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x6B, 0x5E));
        DiscountButton.Foreground = Brushes.White;
    }

    // The bare amount with its currency suffix.
    private string FormatMoney(decimal amount)
    {
        // Before the restaurant loads, the suffix is empty.
        return CurrencyInfo.Ltr($"{CurrencyInfo.Text(amount)} {GetCurrencyDisplay()}");
    }

    /// <summary>
    /// Maps the restaurant's currency code to its display form. EUR becomes the euro sign and every
    /// other code is shown in upper case, so "usd" shows as "USD".
    /// </summary>
    private string GetCurrencyDisplay()
    {
        if (_currentRestaurant is null)
        {
            return string.Empty;
        }

        return _currentRestaurant.CurrencyCode.ToUpperInvariant() switch
        {
            "EUR" => "€",
            "SYP" => "SYP",
            "IQD" => "IQD",
            _ => _currentRestaurant.CurrencyCode.ToUpperInvariant()
        };
    }

    /// <summary>
    /// Builds the badge line: label names in the current language, then the allergen codes joined
    /// by commas, with the groups separated by " · ".
    /// </summary>
    private static string MenuBadges(Product product)
    {
        var parts = new List<string>();

        foreach (var code in MenuLabels.Parse(
                     product.Labels, MenuLabels.Labels))
        {
            var entry = MenuLabels.Labels.First(l => l.Code == code);
            parts.Add(ReportUi.T(entry.En, entry.De, entry.Ar));
        }

        // The allergen group is left out when the product has none.
        var allergens = MenuLabels.Parse(
            product.Allergens, MenuLabels.Allergens);
        if (allergens.Count > 0)
        {
            // Allergens are listed by their short codes.
            parts.Add(string.Join(",", allergens));
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Tooltip text: the ingredients first, then one "code = name" line per allergen; null when
    /// there is nothing to show.
    /// </summary>
    private static string? MenuBadgesTip(Product product)
    {
        var lines = MenuLabels.Parse(product.Allergens, MenuLabels.Allergens)
            .Select(code =>
            {
                var entry = MenuLabels.Allergens.First(a => a.Code == code);
                return $"{entry.Code} = {ReportUi.T(entry.En, entry.De, entry.Ar)}";
            })
            .ToList();

        if (!string.IsNullOrWhiteSpace(product.Ingredients))
        {
            lines.Insert(0, product.Ingredients);
        }

        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>
    /// Application-wide resource lookup; a missing key returns the key itself, so the screen shows
    /// the key instead of failing.
    /// </summary>
    private static string L(string key)
    {
        return System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
    }

    /// <summary>
    /// One product tile. Its properties are set once when products load, except IsSearchMatch,
    /// which ApplyProductSearch changes without raising change events.
    /// </summary>
    private sealed class ProductDisplayItem
    {
        public Product Product { get; set; } = null!;
        public string Name { get; set; } = string.Empty;
        public string ProductNumberText { get; set; } = string.Empty;

        public string Category { get; set; } = string.Empty;

        public Guid? CategoryId { get; set; }

        public string FormattedPrice { get; set; } = string.Empty;

        public decimal Price { get; set; }

        /// <summary>
        /// Set by ApplyProductSearch; the list is refreshed by hand to show it.
        /// </summary>
        public bool IsSearchMatch { get; set; }

        // Set when the menu details show images.
        public ImageSource? Picture { get; set; }

        /// <summary>
        /// The picture and the initial letter are complements: exactly one of them is visible.
        /// </summary>
        public Visibility PictureVisibility =>
            Picture is null ? Visibility.Collapsed : Visibility.Visible;

        public Visibility InitialVisibility =>
            Picture is null ? Visibility.Visible : Visibility.Collapsed;

        public string Badges { get; set; } = string.Empty;

        public string? BadgesTip { get; set; }

        public Visibility BadgesVisibility =>
            Badges.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Palette slot derived from the category name, so products of one category share a colour.
        /// </summary>
        private int PaletteIndex
        {
            get
            {
                // A fixed hash, so the colour is stable across runs and
                // machines, unlike string.GetHashCode.
                var hash = 17;
                // A null category is treated as empty, which hashes to 17 and picks slot 17 % 8 =
                // 1.
                var key = Category ?? string.Empty;
                foreach (var ch in key)
                {
                    // Overflow wraps in the default unchecked context, so long names can turn the
                    // hash negative.
                    hash = (hash * 31) + ch;
                }

                // A negative remainder lies between -7 and 0, so Abs keeps the result in 0 to 7,
                // and it can never receive int.MinValue.
                return Math.Abs(hash % Palette.Length);
            }
        }

        public string AccentColor => Palette[PaletteIndex].Accent;
        public string AccentSoft => Palette[PaletteIndex].Soft;

        /// <summary>
        /// The first character of the trimmed name, upper-cased; a blank name shows "?".
        /// </summary>
        public string Initial => string.IsNullOrWhiteSpace(Name)
            ? "?"
            : Name.Trim()[..1].ToUpperInvariant();

        // Category accents - read as labels, never as badge colours.
        private static readonly (string Accent, string Soft)[] Palette =
        {
            ("#1F6B5E", "#D6EAE3"),
            ("#2F7A4A", "#E3F0E6"),
            ("#B7791F", "#F7EDD8"),
            ("#4C5C6B", "#E4E8EC"),
            ("#A84A5E", "#FCE7F3"),
            ("#2E6E80", "#DDECEF"),
            ("#B0412F", "#F6E3DE"),
            ("#1F6B5E", "#DDECEF")
        };
    }

    /// <summary>
    /// One cart row. Only IsSelected raises change events, so every other value is fixed until
    /// LoadCurrentOrderItems builds new rows.
    /// </summary>
    private sealed class CurrentOrderItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsSelected
        {
            get => _isSelected;
            // Setting the same value does nothing. A change also notifies the row colours and
            // ControlsVisibility that depend on it.
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ControlsVisibility)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBackground)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RowBorder)));
            }
        }

        /// <summary>
        /// Visible whether or not the row is selected.
        /// </summary>
        public Visibility ControlsVisibility => Visibility.Visible;

        public string RowBackground => IsSelected ? "#DCEDE8" : "#ECE4D8";
        public string RowBorder => IsSelected ? "#1F6B5E" : "#ECE4D8";

        public Guid OrderItemId { get; set; }
        public Guid ProductId { get; set; }
        public string ProductNumber { get; set; } = string.Empty;
        /// <summary>
        /// Blank numbers show nothing; others show "#" and the number.
        /// </summary>
        public string ProductNumberText => string.IsNullOrWhiteSpace(ProductNumber)
            ? string.Empty
            : CurrencyInfo.Ltr($"#{ProductNumber}");
        public string Name { get; set; } = string.Empty;
        public string AddOns { get; set; } = string.Empty;
        /// <summary>
        /// AddOnText.Lines turns the stored add-on text into its display lines.
        /// </summary>
        public string AddOnsText => AddOnText.Lines(AddOns);
        public Visibility AddOnsVisibility => string.IsNullOrWhiteSpace(AddOns)
            ? Visibility.Collapsed
            : Visibility.Visible;
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Text for the editable price box, in the input format CommitTypedUnitPriceAsync writes
        /// back.
        /// </summary>
        public string EditableUnitPrice => UnitPrice.ToString(CurrencyInfo.InputFormat);
        public int Quantity { get; set; }
        public string QuantityDisplay { get; set; } = string.Empty;
        /// <summary>
        /// Computed locally with no discount: 3.50 × 2 gives 7.00.
        /// </summary>
        public decimal TotalPrice => UnitPrice * Quantity;
        public string CurrencyCode { get; set; } = string.Empty;

        public string FormattedUnitPrice
            => CurrencyInfo.Ltr($"{CurrencyInfo.Text(UnitPrice)} {CurrencyCode}");

        public string FormattedTotalPrice
            => CurrencyInfo.Ltr($"{CurrencyInfo.Text(TotalPrice)} {CurrencyCode}");
    }

    /// <summary>
    /// Row of the open orders list; OrderId is what a double click opens.
    /// </summary>
    private sealed class OpenOrderItem
    {
        public Guid OrderId { get; set; }
        public Guid? TableId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public string FormattedTotal { get; set; } = string.Empty;
    }

    /// <summary>
    /// Display texts for one reservation in the side panel.
    /// </summary>
    private sealed class ReservationDetailsDisplayItem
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
    /// One table group entry. Table is the main table, and IsOccupied and ActiveOrderId come from
    /// an order on that main table.
    /// </summary>
    private sealed class TableDisplayItem
    {
        public Table Table { get; set; } = null!;
        public string DisplayName { get; set; } = string.Empty;
        public string StatusText { get; set; } = string.Empty;
        public bool IsOccupied { get; set; }

        public int ReservationCount { get; set; }
        /// <summary>
        /// The label text is fixed here rather than taken from resources.
        /// </summary>
        public string ReservationDisplayText => $"Reservations ({ReservationCount})";
        public Guid? ActiveOrderId { get; set; }
    }

    /// <summary>
    /// Category filter entry; a null CategoryId is the "All" entry.
    /// </summary>
    private sealed class CategoryFilterItem
    {
        public Guid? CategoryId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
    }
}
