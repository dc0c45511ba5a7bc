/*
 * Backs a screen that lists delivery and takeout orders, lets staff register customers, create
 * orders, print tickets and kitchen commands, move orders through delivery stages and cancel them.
 * LoadAsync reads every order placed on one dedicated internal table with raw SQL, joins its
 * operational details, filters the rows in memory by tab, status and search text, and slices them
 * into the current page. Changing the selected row starts a product load that shares a one-slot
 * semaphore with LoadAsync and a version counter, so only the latest selection's products appear.
 * Most write commands call EnsureSchemaAsync first and finish with LoadAsync.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public partial class PedidosViewModel : ObservableObject
{
    /// <summary>
    /// One context serves every command here, so entities loaded with tracking in one method are
    /// saved by that same method's SaveChangesAsync.
    /// </summary>
    private readonly RestaurantDbContext _context;
    private readonly MainViewModel _mainViewModel;
    private readonly IPrinterService _printerService;
    /// <summary>
    /// Created here instead of injected, unlike the other services.
    /// </summary>
    private readonly TicketPrintService _ticketPrintService = new();
    private readonly IKdsNotifier _notifier;
    /// <summary>
    /// One-slot gate: LoadAsync holds it for the whole reload and LoadSelectedPedidoProductsAsync
    /// waits on it, so the product query never overlaps the reload's queries on the shared context.
    /// </summary>
    private readonly SemaphoreSlim _selectedProductsOps = new(1, 1);
    /// <summary>
    /// Replaced on every keystroke; cancelling the previous source drops that keystroke's pending
    /// reload.
    /// </summary>
    private CancellationTokenSource? _searchDebounce;
    /// <summary>
    /// Incremented for each selection change; a product load whose captured version no longer
    /// matches drops its results.
    /// </summary>
    private int _selectedProductsLoadVersion;
    /// <summary>
    /// Set when LoadAsync is called during a reload; several such calls collapse into one follow-up
    /// reload.
    /// </summary>
    private bool _reloadRequested;
    /// <summary>
    /// True while the tab handler rewrites the status list, so the status-filter handler does not
    /// start its own reload.
    /// </summary>
    private bool _updatingTabStatusFilter;

    /// <summary>
    /// Example: 45 rows at 20 per page gives ceil(2.25) = 3; 0 rows still gives 1, so CurrentPage
    /// can always clamp to at least 1. Max(1, PageSize) keeps the division away from zero.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(Pedidos.Count / (double)Math.Max(1, PageSize)));
    public bool HasPedidos => Pedidos.Count > 0;
    public bool HasSelectedPedido => SelectedPedido != null;
    public bool HasSelectedPedidoProducts => SelectedPedidoProducts.Count > 0;
    public bool HasSelectedProductsError => !string.IsNullOrWhiteSpace(SelectedProductsError);
    /// <summary>
    /// True only after a row is selected, its load has finished, it returned no rows and no error
    /// was recorded.
    /// </summary>
    public bool ShowNoProductsMessage => HasSelectedPedido && !IsLoadingSelectedProducts && !HasSelectedPedidoProducts && string.IsNullOrWhiteSpace(SelectedProductsError);
    /// <summary>
    /// Plain property, so every writer raises its change notifications by hand.
    /// </summary>
    public string? SelectedProductsError { get; private set; }

    /// <summary>
    /// Example: 45 rows, page 3, size 20 gives "Mostrando 41–45 de 45 pedidos"; the upper bound is
    /// capped by the row count.
    /// </summary>
    public string PageSummary => Pedidos.Count == 0
        ? "No hay pedidos para mostrar"
        : $"Mostrando {((CurrentPage - 1) * PageSize) + 1}–{Math.Min(CurrentPage * PageSize, Pedidos.Count)} de {Pedidos.Count} pedidos";

    public bool CanGoPrevious => CurrentPage > 1;
    public bool CanGoNext => CurrentPage < TotalPages;

    /// <summary>
    /// Pedidos holds every row that passed the filters; PagedPedidos holds only the slice for
    /// CurrentPage.
    /// </summary>
    public BulkObservableCollection<PedidoRow> Pedidos { get; } = new();
    public BulkObservableCollection<PedidoRow> PagedPedidos { get; } = new();
    public BulkObservableCollection<Customer> Customers { get; } = new();
    public ObservableCollection<int> PageSizes { get; } = new() { 10, 20, 50, 100 };
    public BulkObservableCollection<PedidoProductRow> SelectedPedidoProducts { get; } = new();
    /// <summary>
    /// Entries for the active tab; OnIsHistoryTabChanged swaps in the history entries and back.
    /// </summary>
    public ObservableCollection<string> StatusFilters { get; } = new()
    {
        "Activos", "Pendiente", "En preparacion", "Listo", "En camino"
    };

    /// <summary>
    /// Choosing a customer copies its name, phone and address into the form fields below.
    /// </summary>
    [ObservableProperty] private Customer? _selectedCustomer;
    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _deliveryAddress = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private string _deliveryDriver = string.Empty;
    [ObservableProperty] private DateTime? _promisedAt;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Must match an entry of StatusFilters; ApplyFilters treats "Activos" and "Historial" as no
    /// secondary filter.
    /// </summary>
    [ObservableProperty] private string _selectedStatusFilter = "Activos";
    [ObservableProperty] private bool _isHistoryTab;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isLoadingSelectedProducts;
    /// <summary>
    /// Any change resets to page 1 and re-slices the loaded rows without querying.
    /// </summary>
    [ObservableProperty] private int _pageSize = 20;
    [ObservableProperty] private int _currentPage = 1;
    /// <summary>
    /// Any change starts a product load for the new row.
    /// </summary>
    [ObservableProperty] private PedidoRow? _selectedPedido;

    public PedidosViewModel(RestaurantDbContext context, MainViewModel mainViewModel, IPrinterService printerService, IKdsNotifier notifier)
    {
        _context = context;
        _mainViewModel = mainViewModel;
        _printerService = printerService;
        _notifier = notifier;
    }

    /// <summary>
    /// Reloads customers and rows, then restores the previous selection by moving to the page that
    /// holds it. Example: the selected order sits at index 45 with 20 per page, so CurrentPage
    /// becomes 45 / 20 + 1 = 3. When that order was filtered out, the first row of the page is
    /// selected instead, or nothing if the page is empty.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // Handlers fired during a reload land here; they only ask for one more pass.
        if (IsBusy)
        {
            _reloadRequested = true;
            return;
        }

        IsBusy = true;
        // Waits for any running product load before using the context.
        await _selectedProductsOps.WaitAsync();
        try
        {
            await EnsureSchemaAsync();
            await LoadCustomersAsync();
            // Captured before the rows change, because re-slicing can clear SelectedPedido when
            // the row leaves the page.
            var selectedOrderId = SelectedPedido?.OrderId;
            var rows = await QueryPedidosAsync();
            Pedidos.ReplaceRange(rows);
            // Setting CurrentPage fires OnCurrentPageChanged, which re-slices immediately.
            CurrentPage = Math.Clamp(CurrentPage, 1, TotalPages);

            if (selectedOrderId.HasValue)
            {
                // Index in the full filtered list, not in the page.
                var selectedIndex = rows.FindIndex(row => row.OrderId == selectedOrderId.Value);
                if (selectedIndex >= 0)
                    CurrentPage = (selectedIndex / PageSize) + 1;
            }

            RefreshPagedPedidos();
            var selected = selectedOrderId.HasValue
                ? PagedPedidos.FirstOrDefault(row => row.OrderId == selectedOrderId.Value)
                : null;
            selected ??= PagedPedidos.FirstOrDefault();
            // The product load this triggers waits on the semaphore until the finally block
            // releases it.
            SelectedPedido = selected;
        }
        finally
        {
            _selectedProductsOps.Release();
            IsBusy = false;

            // The follow-up runs after IsBusy is cleared, so it is not itself deferred.
            if (_reloadRequested)
            {
                _reloadRequested = false;
                await LoadAsync();
            }
        }
    }

    /// <summary>
    /// Requires a customer name, stores an order on the internal table, writes its details row from
    /// the form, clears the form and opens the order screen.
    /// </summary>
    [RelayCommand]
    private async Task NewPedidoAsync()
    {
        if (string.IsNullOrWhiteSpace(CustomerName))
        {
            MessageBox.Show("Ingresa el nombre del cliente.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Must run before the insert because the Orders.CustomerId column it maps may be added
        // here.
        await EnsureSchemaAsync();
        var table = await GetPedidosTableAsync();
        // UserId falls back to 1 when no user is logged in; CustomerId stays null without a
        // selected customer.
        var order = new Order
        {
            TableId = table.Id,
            ServiceMode = OrderServiceMode.External,
            UserId = _mainViewModel.CurrentUser?.Id ?? 1,
            CustomerId = SelectedCustomer?.Id,
            Status = OrderStatus.Open,
            CreatedAt = DateTime.Now
        };
        _context.Orders.Add(order);
        // Saving first fills order.Id, which the details row and the navigation both need.
        await _context.SaveChangesAsync();

        // Reads the form fields, so it has to run before ClearForm empties them.
        await SaveOperationalDetailsAsync(order.Id, "Pendiente");
        ClearForm();
        // The navigation parameter pairs the route key with the order id.
        _mainViewModel.NavigateCommand.Execute(new Tuple<string, object?>("PedidoOrder", order.Id));
    }

    /// <summary>
    /// Waits 250 ms; a newer keystroke cancels the wait and this call returns without loading.
    /// </summary>
    private async Task DebouncedSearchAsync(CancellationToken token)
    {
        try { await Task.Delay(250, token); } catch (OperationCanceledException) { return; }
        await LoadAsync();
    }

    [RelayCommand]
    private void ShowActiveOrders()
    {
        // The change handler rebuilds the status list and reloads; setting the same value again
        // does nothing.
        IsHistoryTab = false;
    }

    [RelayCommand]
    private void ShowOrderHistory()
    {
        IsHistoryTab = true;
    }

    /// <summary>
    /// Page commands only change CurrentPage; OnCurrentPageChanged re-slices the loaded rows
    /// without a database query.
    /// </summary>
    [RelayCommand]
    private void FirstPage() => CurrentPage = 1;

    [RelayCommand]
    private void PreviousPage() => CurrentPage = Math.Max(1, CurrentPage - 1);

    [RelayCommand]
    private void NextPage() => CurrentPage = Math.Min(TotalPages, CurrentPage + 1);

    [RelayCommand]
    private void LastPage() => CurrentPage = TotalPages;

    /// <summary>
    /// Clamps CurrentPage, slices the page and clears a selection that fell off it. Example: page 2
    /// with size 20 skips 20 rows and takes the next 20. Clamping sets CurrentPage, which re-enters
    /// this method through OnCurrentPageChanged with the clamped value before the outer call
    /// continues.
    /// </summary>
    private void RefreshPagedPedidos()
    {
        // With a size below 1 the page is left as it is.
        if (PageSize < 1)
            return;

        var totalPages = TotalPages;
        if (CurrentPage < 1)
            CurrentPage = 1;
        else if (CurrentPage > totalPages)
            CurrentPage = totalPages;

        PagedPedidos.ReplaceRange(Pedidos.Skip((CurrentPage - 1) * PageSize).Take(PageSize));

        // Clearing the selection also clears the product list through OnSelectedPedidoChanged.
        if (SelectedPedido != null && !PagedPedidos.Any(row => row.OrderId == SelectedPedido.OrderId))
            SelectedPedido = null;

        // The computed paging properties have no backing fields, so their notifications are raised
        // here.
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(HasPedidos));
        OnPropertyChanged(nameof(PageSummary));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
    }

    /// <summary>
    /// A null value leaves the typed fields alone; ClearForm and ClearSelectedCustomer reset them
    /// themselves.
    /// </summary>
    partial void OnSelectedCustomerChanged(Customer? value)
    {
        if (value == null) return;
        CustomerName = value.Name;
        Phone = value.Phone;
        DeliveryAddress = value.Address;
    }

    /// <summary>
    /// Each keystroke returns to page 1, cancels the pending search and starts a new 250 ms wait.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        CurrentPage = 1;
        _searchDebounce?.Cancel();
        _searchDebounce?.Dispose();
        _searchDebounce = new CancellationTokenSource();
        _ = DebouncedSearchAsync(_searchDebounce.Token);
    }

    /// <summary>
    /// Skipped during a tab switch, whose handler issues the single reload itself.
    /// </summary>
    partial void OnSelectedStatusFilterChanged(string value)
    {
        if (_updatingTabStatusFilter)
            return;

        CurrentPage = 1;
        _ = LoadAsync();
    }

    /// <summary>
    /// Rebuilds the status list for the chosen tab and selects its catch-all entry. The flag keeps
    /// the SelectedStatusFilter assignment from reloading, so exactly one LoadAsync runs at the
    /// end.
    /// </summary>
    partial void OnIsHistoryTabChanged(bool value)
    {
        _updatingTabStatusFilter = true;

        if (value)
        {
            StatusFilters.Clear();
            StatusFilters.Add("Historial");
            StatusFilters.Add("Entregado");
            StatusFilters.Add("Cancelado");
            SelectedStatusFilter = "Historial";
        }
        else
        {
            StatusFilters.Clear();
            StatusFilters.Add("Activos");
            StatusFilters.Add("Pendiente");
            StatusFilters.Add("En preparacion");
            StatusFilters.Add("Listo");
            StatusFilters.Add("En camino");
            SelectedStatusFilter = "Activos";
        }

        _updatingTabStatusFilter = false;
        CurrentPage = 1;
        _ = LoadAsync();
    }

    /// <summary>
    /// ShowNoProductsMessage depends on the loading flag, so it is refreshed with it.
    /// </summary>
    partial void OnIsLoadingSelectedProductsChanged(bool value) => OnPropertyChanged(nameof(ShowNoProductsMessage));

    partial void OnSelectedPedidoChanged(PedidoRow? value)
    {
        OnPropertyChanged(nameof(HasSelectedPedido));
        _ = LoadSelectedPedidoProductsAsync(value);
    }

    /// <summary>
    /// Clears the product list at once, then loads non-cancelled items for the row. The version is
    /// checked after the semaphore wait and after the query. Example: selecting A then B quickly
    /// gives A version 1 and B version 2; A's checks see 2 and return without touching the list.
    /// Line totals add extras: 2 × 50 plus one extra at 1 × 10 gives 110.
    /// </summary>
    private async Task LoadSelectedPedidoProductsAsync(PedidoRow? pedido)
    {
        var version = Interlocked.Increment(ref _selectedProductsLoadVersion);
        SelectedPedidoProducts.Clear();
        SelectedProductsError = null;
        OnPropertyChanged(nameof(SelectedProductsError));
        OnPropertyChanged(nameof(HasSelectedProductsError));
        OnPropertyChanged(nameof(HasSelectedPedidoProducts));
        OnPropertyChanged(nameof(ShowNoProductsMessage));

        // A null selection ends here with the list empty and no loading flag.
        if (pedido == null)
        {
            IsLoadingSelectedProducts = false;
            return;
        }

        IsLoadingSelectedProducts = true;
        await _selectedProductsOps.WaitAsync();
        try
        {
            // A newer selection arrived while waiting, so this query is skipped.
            if (version != _selectedProductsLoadVersion)
                return;

            var products = await _context.OrderItems
                .AsNoTracking()
                .Where(item => item.OrderId == pedido.OrderId && item.Status != ItemStatus.Cancelled)
                .OrderBy(item => item.Id)
                .Select(item => new PedidoProductRow(
                    string.IsNullOrWhiteSpace(item.CustomName) ? item.Product!.Name : item.CustomName ?? item.Product!.Name,
                    item.Quantity,
                    item.UnitPrice,
                    (item.UnitPrice * item.Quantity) + item.Extras.Sum(extra => extra.UnitPrice * extra.Quantity)))
                .ToListAsync();

            // A newer selection arrived during the query, so these rows are dropped.
            if (version != _selectedProductsLoadVersion)
                return;

            SelectedPedidoProducts.ReplaceRange(products);
            OnPropertyChanged(nameof(HasSelectedPedidoProducts));
            OnPropertyChanged(nameof(ShowNoProductsMessage));
        }
        catch
        {
            // Any exception is swallowed; the message shows only if this load is still the current
            // one.
            if (version == _selectedProductsLoadVersion)
            {
                SelectedProductsError = "No se pudieron cargar los productos del pedido.";
                OnPropertyChanged(nameof(SelectedProductsError));
                OnPropertyChanged(nameof(HasSelectedProductsError));
                OnPropertyChanged(nameof(ShowNoProductsMessage));
            }
        }
        finally
        {
            // A newer load owns the loading flag, so only the current one clears it; the semaphore
            // is released in every case.
            if (version == _selectedProductsLoadVersion)
                IsLoadingSelectedProducts = false;

            _selectedProductsOps.Release();
        }
    }

    partial void OnPageSizeChanged(int value)
    {
        CurrentPage = 1;
        RefreshPagedPedidos();
    }

    partial void OnCurrentPageChanged(int value) => RefreshPagedPedidos();

    /// <summary>
    /// Upserts a customer from the trimmed form fields. It matches the selected customer's id
    /// first, then an equal non-empty phone, and creates a new row otherwise. A match is
    /// overwritten and reactivated. With no selection and a blank phone a new customer is always
    /// added.
    /// </summary>
    [RelayCommand]
    private async Task SaveCustomerAsync()
    {
        var cleanName = CustomerName.Trim();
        if (string.IsNullOrWhiteSpace(cleanName))
        {
            MessageBox.Show("Ingresa el nombre del cliente.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await EnsureSchemaAsync();
        var cleanPhone = Phone.Trim();
        var cleanAddress = DeliveryAddress.Trim();
        Customer? customer = null;

        if (SelectedCustomer != null)
            customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == SelectedCustomer.Id);

        if (customer == null && !string.IsNullOrWhiteSpace(cleanPhone))
            customer = await _context.Customers.FirstOrDefaultAsync(c => c.Phone == cleanPhone);

        if (customer == null)
        {
            customer = new Customer
            {
                Name = cleanName,
                Phone = cleanPhone,
                Address = cleanAddress,
                IsActive = true
            };
            _context.Customers.Add(customer);
        }
        else
        {
            customer.Name = cleanName;
            customer.Phone = cleanPhone;
            customer.Address = cleanAddress;
            customer.IsActive = true;
        }

        // For a new customer this fills customer.Id, used to reselect it below.
        await _context.SaveChangesAsync();
        await LoadCustomersAsync();
        // Reselecting copies the saved values back into the form through
        // OnSelectedCustomerChanged.
        SelectedCustomer = Customers.FirstOrDefault(c => c.Id == customer.Id);
    }

    /// <summary>
    /// Resets only the customer fields; notes, driver and promised time are kept.
    /// </summary>
    [RelayCommand]
    private void ClearSelectedCustomer()
    {
        SelectedCustomer = null;
        CustomerName = string.Empty;
        Phone = string.Empty;
        DeliveryAddress = string.Empty;
    }

    [RelayCommand]
    private void OpenPedido(PedidoRow? row)
    {
        if (row == null) return;
        _mainViewModel.NavigateCommand.Execute(new Tuple<string, object?>("PedidoOrder", row.OrderId));
    }

    /// <summary>
    /// Paid rows are ignored; unpaid ones open the same order screen as OpenPedido.
    /// </summary>
    [RelayCommand]
    private void ChargePedido(PedidoRow? row)
    {
        if (row == null || row.IsPaid) return;
        _mainViewModel.NavigateCommand.Execute(new Tuple<string, object?>("PedidoOrder", row.OrderId));
    }

    /// <summary>
    /// Prints a customer ticket for the order's non-cancelled items with zero cash and card
    /// amounts. When the order no longer exists the list is reloaded instead. Without a Caja
    /// printer config the default printer name, 58 width and full cut are used. Only errors from
    /// Print reach the message box; query errors propagate.
    /// </summary>
    [RelayCommand]
    private async Task PrintTicketAsync(PedidoRow? row)
    {
        if (row == null) return;

        var order = await _context.Orders
            .Include(o => o.Table)
            .Include(o => o.User)
            .Include(o => o.OrderItems)
            .ThenInclude(i => i.Product)
            .Include(o => o.OrderItems)
            .ThenInclude(i => i.Extras)
            .ThenInclude(e => e.Extra)
            .FirstOrDefaultAsync(o => o.Id == row.OrderId);

        if (order is null)
        {
            await LoadAsync();
            return;
        }

        var printer = await _context.PrinterConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Zone == PrintZone.Caja);

        var activeItems = order.OrderItems.Where(i => i.Status != ItemStatus.Cancelled).ToList();

        try
        {
            _ticketPrintService.Print(new TicketPrintRequest(
                Order: order,
                Items: activeItems,
                Total: order.Total,
                CashAmount: 0,
                CardAmount: 0,
                OrderNumber: null,
                Title: $"Pedido {row.CustomerName}",
                PrinterName: printer?.PrinterName,
                PaperWidth: printer?.PaperWidth ?? 58,
                CutMode: printer?.CutMode ?? PrintCutMode.CorteCompleto,
                FolioText: null,
                PrintedAt: DateTime.Now));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al imprimir: {ex.Message}", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Prints each preparation area's pending items on that area's printer, marks them sent,
    /// notifies the kitchen display and saves once at the end. Items are grouped by
    /// ResolveAreaName. An active area with a printer name is used directly; otherwise the Barra or
    /// Cocina zone config is used, and an area with neither is skipped with a warning, leaving its
    /// items pending.
    /// </summary>
    [RelayCommand]
    private async Task SendCommandsAsync(PedidoRow? row)
    {
        if (row == null) return;
        await EnsureSchemaAsync();

        var order = await _context.Orders
            .Include(o => o.Table)
            .Include(o => o.OrderItems)
            .ThenInclude(i => i.Product)
            .Include(o => o.OrderItems)
            .ThenInclude(i => i.Extras)
            .ThenInclude(e => e.Extra)
            .FirstOrDefaultAsync(o => o.Id == row.OrderId);
        // An order deleted meanwhile ends the command silently.
        if (order == null) return;

        var pending = order.OrderItems
            .Where(i => i.Status != ItemStatus.Cancelled && i.SendState == SendState.Pending && i.Product != null)
            .ToList();
        if (!pending.Any())
        {
            MessageBox.Show("No hay productos pendientes por enviar.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        foreach (var group in pending.GroupBy(i => OrderChannelPrintHelper.ResolveAreaName(i.Product)))
        {
            var areaName = group.Key;
            var items = group.ToList();
            // Area lookup is by exact name among active areas.
            var area = await _context.PreparationAreas.AsNoTracking().FirstOrDefaultAsync(a => a.IsActive && a.Name == areaName);
            PrinterConfig? printer = null;
            if (area == null || string.IsNullOrWhiteSpace(area.PrinterName))
            {
                var zone = string.Equals(areaName, "Barra", StringComparison.OrdinalIgnoreCase) ? PrintZone.Barra : PrintZone.Cocina;
                printer = await _context.PrinterConfigs.AsNoTracking().FirstOrDefaultAsync(c => c.Zone == zone);
                if (printer == null || string.IsNullOrWhiteSpace(printer.PrinterName))
                {
                    MessageBox.Show($"Impresora no configurada para {areaName}", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Warning);
                    continue;
                }
            }

            // printer is null only when the area had a printer name, so area is set whenever it is
            // read here.
            var printerName = printer?.PrinterName ?? area!.PrinterName;
            var paperWidth = printer?.PaperWidth ?? area!.PaperWidth;
            var cutMode = printer?.CutMode ?? area!.CutMode;
            // A detached copy with a made-up table, so the printed header shows the order number
            // and customer; it is never added to the context.
            var printOrder = new Order
            {
                Id = row.OrderId,
                TableId = order.TableId,
                UserId = order.UserId,
                Status = order.Status,
                CreatedAt = order.CreatedAt,
                Table = new Table { Name = "Pedidos", SalonName = $"Pedido #{row.OrderId} - {row.CustomerName}" },
                User = order.User
            };
            await _printerService.PrintAsync(printOrder, items, printerName, $"PEDIDO - {areaName.ToUpperInvariant()}", false, paperWidth, cutMode);
            foreach (var item in items)
            {
                // Tracked entity; the change persists only through the SaveChangesAsync after the
                // loop.
                item.SendState = SendState.Sent;
                await NotifyKdsAsync(order, item, row);
            }
        }

        await _context.SaveChangesAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Sends one item to the kitchen display; the table label carries the customer name and the
    /// state is cast from the item status. Items without a product are skipped.
    /// </summary>
    private async Task NotifyKdsAsync(Order order, OrderItem item, PedidoRow row)
    {
        if (item.Product == null) return;
        var dto = new OrderItemDto
        {
            OrderItemId = item.Id,
            OrderId = item.OrderId,
            TableName = $"Pedido - {row.CustomerName}",
            ProductName = item.Product.Name,
            Quantity = item.Quantity,
            Observations = item.Notes,
            CreatedAt = order.CreatedAt,
            State = (OrderState)item.Status,
            Area = RestaurantPOS.Client.Helpers.KitchenAreaHelper.GetDeviceRole(item.Product),
            CustomAreaName = item.Product.CustomAreaName
        };
        await _notifier.NotifyOrderAdded(dto);
    }

    /// <summary>
    /// Moves Listo to En camino and En camino to Entregado; Entregado stays put. Any other stage
    /// gets an explanation and no write. Only the stage column changes.
    /// </summary>
    [RelayCommand]
    private async Task AdvanceStatusAsync(PedidoRow? row)
    {
        if (row == null) return;
        var next = row.Status switch
        {
            "Listo" => "En camino",
            "En camino" => "Entregado",
            "Entregado" => "Entregado",
            _ => string.Empty
        };

        if (string.IsNullOrWhiteSpace(next))
        {
            MessageBox.Show("Este pedido avanza a En preparacion y Listo desde la ventana de areas de preparacion.", "Pedidos", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await SaveOperationalStageOnlyAsync(row.OrderId, next);
        await LoadAsync();
    }

    /// <summary>
    /// Cancels rather than deletes: after confirmation it prints cancellation commands, marks the
    /// order and its items cancelled, writes the Cancelado stage, saves and notifies the kitchen
    /// display. The order then appears only on the history tab. The paid note only changes the
    /// dialog text; no refund is written.
    /// </summary>
    [RelayCommand]
    private async Task DeletePedidoAsync(PedidoRow? row)
    {
        if (row == null) return;

        var paidNote = row.IsPaid
            ? "\n\nEste pedido ya esta cobrado. Se marcara como cancelado en el historial y se enviara cancelacion a cocina/KDS, pero no se registra devolucion de dinero automaticamente."
            : "\n\nNo se registrara devolucion porque aun no esta cobrado.";

        if (MessageBox.Show($"Eliminar el pedido #{row.OrderId} de {row.CustomerName}?{paidNote}",
                "Eliminar pedido", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        await EnsureSchemaAsync();
        var order = await _context.Orders
            .Include(o => o.Table)
            .Include(o => o.OrderItems)
            .ThenInclude(i => i.Product)
            .Include(o => o.OrderItems)
            .ThenInclude(i => i.Extras)
            .ThenInclude(e => e.Extra)
            .FirstOrDefaultAsync(o => o.Id == row.OrderId);

        // An order already gone just refreshes the list.
        if (order == null)
        {
            await LoadAsync();
            return;
        }

        var source = $"Pedido #{row.OrderId} - {row.CustomerName}";
        // Runs while items still carry their earlier status and send state.
        await OrderChannelPrintHelper.PrintCancellationCommandsAsync(_context, _printerService, order, "PEDIDO CANCELADO", "Pedidos", source, row.OrderId, "El pedido");

        order.Status = OrderStatus.Cancelled;
        order.ClosedAt = DateTime.Now;

        foreach (var item in order.OrderItems.Where(i => i.Status != ItemStatus.Cancelled))
        {
            item.Status = ItemStatus.Cancelled;
            // Marked sent so SendCommandsAsync never picks these items up again.
            item.SendState = SendState.Sent;
        }

        // Raw SQL runs at once, independently of the tracked changes saved next.
        await SaveOperationalStageOnlyAsync(row.OrderId, "Cancelado");
        await _context.SaveChangesAsync();

        // Every item with a product is announced, including ones cancelled earlier.
        foreach (var item in order.OrderItems)
            await NotifyCancelledAsync(order, item, row);

        await LoadAsync();
    }

    /// <summary>
    /// Posts the item as a new cancelled entry and also sends a state change for its id.
    /// </summary>
    private async Task NotifyCancelledAsync(Order order, OrderItem item, PedidoRow row)
    {
        if (item.Product == null) return;
        var dto = new OrderItemDto
        {
            OrderItemId = item.Id,
            OrderId = item.OrderId,
            TableName = $"CANCELADO PEDIDO - {row.CustomerName}",
            ProductName = item.Product.Name,
            Quantity = item.Quantity,
            Observations = "PEDIDO CANCELADO",
            CreatedAt = DateTime.Now,
            State = OrderState.Cancelled,
            Area = RestaurantPOS.Client.Helpers.KitchenAreaHelper.GetDeviceRole(item.Product),
            CustomAreaName = item.Product.CustomAreaName
        };
        await _notifier.NotifyOrderAdded(dto);
        await _notifier.NotifyOrderStateChanged(item.Id, OrderState.Cancelled);
    }

    /// <summary>
    /// Opens a modal prefilled from the row; on confirm it saves the dialog values while keeping
    /// the row's stage and customer id. The form on this screen is untouched.
    /// </summary>
    [RelayCommand]
    private async Task EditPedidoAsync(PedidoRow? row)
    {
        if (row == null) return;
        var dialog = new PedidoDetailsWindow(row.CustomerName, row.Phone, row.DeliveryAddress, row.Notes, row.DeliveryDriver, row.PromisedAt)
        {
            Owner = Application.Current.MainWindow
        };
        if (dialog.ShowDialog() != true) return;

        await EnsureSchemaAsync();
        await SaveOperationalDetailsAsync(
            row.OrderId,
            row.Status,
            dialog.CustomerName,
            dialog.Phone,
            dialog.DeliveryAddress,
            dialog.Notes,
            dialog.DeliveryDriver,
            dialog.PromisedAt,
            row.CustomerId);
        await LoadAsync();
    }

    /// <summary>
    /// Every order from this screen hangs off this one table, which QueryPedidosAsync filters on.
    /// It is created on first use with capacity 0.
    /// </summary>
    private async Task<Table> GetPedidosTableAsync()
    {
        var table = await _context.Tables.FirstOrDefaultAsync(t => t.Name == "PEDIDOS_INTERNAL");
        if (table != null) return table;

        table = new Table { Name = "PEDIDOS_INTERNAL", Capacity = 0, Status = TableStatus.Free };
        _context.Tables.Add(table);
        await _context.SaveChangesAsync();
        return table;
    }

    /// <summary>
    /// SQL Server DDL where each statement is guarded by an existence check, so repeated calls only
    /// run the checks. It creates the details table, adds the delivery columns, creates Customers
    /// with a phone index, and adds CustomerId to Orders and to the details table.
    /// </summary>
    private async Task EnsureSchemaAsync()
    {
        await _context.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NULL
    CREATE TABLE dbo.OrderOperationalDetails(OrderId int NOT NULL PRIMARY KEY,GuestCount int NOT NULL DEFAULT 1,ServiceStage nvarchar(30) NOT NULL DEFAULT 'Ordenando',Channel nvarchar(30) NOT NULL DEFAULT 'Salon',CustomerName nvarchar(120) NOT NULL DEFAULT '',ExternalReference nvarchar(100) NOT NULL DEFAULT '',UpdatedAt datetime2 NOT NULL DEFAULT GETDATE(),CONSTRAINT FK_OrderOperationalDetails_Order FOREIGN KEY(OrderId) REFERENCES dbo.Orders(Id));
IF COL_LENGTH('dbo.OrderOperationalDetails','DeliveryAddress') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD DeliveryAddress nvarchar(250) NOT NULL DEFAULT('');
IF COL_LENGTH('dbo.OrderOperationalDetails','Notes') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD Notes nvarchar(500) NOT NULL DEFAULT('');
IF COL_LENGTH('dbo.OrderOperationalDetails','Phone') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD Phone nvarchar(40) NOT NULL DEFAULT('');
IF COL_LENGTH('dbo.OrderOperationalDetails','DeliveryDriver') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD DeliveryDriver nvarchar(120) NOT NULL DEFAULT('');
IF COL_LENGTH('dbo.OrderOperationalDetails','PromisedAt') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD PromisedAt datetime2 NULL;
IF OBJECT_ID('dbo.Customers','U') IS NULL
    CREATE TABLE dbo.Customers(
        Id int IDENTITY PRIMARY KEY,
        Name nvarchar(120) NOT NULL,
        Phone nvarchar(40) NOT NULL DEFAULT(''),
        Address nvarchar(250) NOT NULL DEFAULT(''),
        IsActive bit NOT NULL DEFAULT(1),
        CreatedAt datetime2 NOT NULL DEFAULT(GETDATE())
    );
IF OBJECT_ID('dbo.Customers','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Customers_Phone' AND object_id = OBJECT_ID('dbo.Customers'))
    CREATE INDEX IX_Customers_Phone ON dbo.Customers(Phone);
IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','CustomerId') IS NULL
    ALTER TABLE dbo.Orders ADD CustomerId int NULL;
IF COL_LENGTH('dbo.OrderOperationalDetails','CustomerId') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD CustomerId int NULL;");
    }

    /// <summary>
    /// Overload that takes every value from the form, including the selected customer's id.
    /// </summary>
    private async Task SaveOperationalDetailsAsync(int orderId, string status) =>
        await SaveOperationalDetailsAsync(orderId, status, CustomerName, Phone, DeliveryAddress, Notes, DeliveryDriver, PromisedAt, SelectedCustomer?.Id);

    /// <summary>
    /// Writes Orders.CustomerId, then upserts the details row keyed by order id. Interpolated
    /// values are sent as parameters, and a null customer id or promised time is stored as NULL.
    /// Guest count is fixed at 1, the channel at Pedidos, and the external reference is cleared on
    /// every save.
    /// </summary>
    private async Task SaveOperationalDetailsAsync(
        int orderId,
        string status,
        string customerName,
        string phone,
        string deliveryAddress,
        string notes,
        string deliveryDriver,
        DateTime? promisedAt,
        int? customerId)
    {
        await _context.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.Orders SET CustomerId = {customerId} WHERE Id = {orderId};");

        await _context.Database.ExecuteSqlInterpolatedAsync($@"
MERGE dbo.OrderOperationalDetails AS t
USING (SELECT {orderId} AS OrderId) AS s ON t.OrderId = s.OrderId
WHEN MATCHED THEN UPDATE SET GuestCount = 1, ServiceStage = {status}, Channel = N'Pedidos', CustomerName = {customerName}, ExternalReference = N'', DeliveryAddress = {deliveryAddress}, Notes = {notes}, Phone = {phone}, DeliveryDriver = {deliveryDriver}, PromisedAt = {promisedAt}, CustomerId = {customerId}, UpdatedAt = GETDATE()
WHEN NOT MATCHED THEN INSERT(OrderId, GuestCount, ServiceStage, Channel, CustomerName, ExternalReference, DeliveryAddress, Notes, Phone, DeliveryDriver, PromisedAt, CustomerId)
VALUES({orderId}, 1, {status}, N'Pedidos', {customerName}, N'', {deliveryAddress}, {notes}, {phone}, {deliveryDriver}, {promisedAt}, {customerId});");
    }

    /// <summary>
    /// Touches only the stage and timestamp; an order without a details row is left unchanged.
    /// </summary>
    private async Task SaveOperationalStageOnlyAsync(int orderId, string status)
    {
        await EnsureSchemaAsync();
        await _context.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE dbo.OrderOperationalDetails
SET ServiceStage = {status}, UpdatedAt = GETDATE()
WHERE OrderId = {orderId};");
    }

    /// <summary>
    /// Reads the orders with their details and item counts in one grouped query, newest first, then
    /// filters in memory. A blank or missing name shows as Cliente and a blank or missing stage as
    /// Pendiente. The CASE checks on oi.Id make an order without items count 0 instead of 1.
    /// </summary>
    private async Task<List<PedidoRow>> QueryPedidosAsync()
    {
        var conn = _context.Database.GetDbConnection();
        // The connection is opened only if EF has not already opened it.
        if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT o.Id,
       COALESCE(NULLIF(d.CustomerName,''),'Cliente') CustomerName,
       COALESCE(d.Phone,'') Phone,
       COALESCE(d.DeliveryAddress,'') DeliveryAddress,
       COALESCE(d.Notes,'') Notes,
       COALESCE(d.DeliveryDriver,'') DeliveryDriver,
       d.PromisedAt,
       d.CustomerId,
       COALESCE(NULLIF(d.ServiceStage,''),'Pendiente') Status,
       o.Status PaymentStatus,
       o.CreatedAt,
       o.Total,
       SUM(CASE WHEN oi.Id IS NOT NULL AND oi.Status <> 4 THEN 1 ELSE 0 END) ItemCount,
       SUM(CASE WHEN oi.Id IS NOT NULL AND oi.SendState = 0 AND oi.Status <> 4 THEN 1 ELSE 0 END) PendingSendCount
FROM dbo.Orders o
INNER JOIN dbo.Tables t ON t.Id = o.TableId
LEFT JOIN dbo.OrderOperationalDetails d ON d.OrderId = o.Id
LEFT JOIN dbo.OrderItems oi ON oi.OrderId = o.Id
WHERE t.Name = 'PEDIDOS_INTERNAL'
GROUP BY o.Id,d.CustomerName,d.Phone,d.DeliveryAddress,d.Notes,d.DeliveryDriver,d.PromisedAt,d.CustomerId,d.ServiceStage,o.Status,o.CreatedAt,o.Total
ORDER BY o.CreatedAt DESC;";
        var result = new List<PedidoRow>();
        await using var reader = await cmd.ExecuteReaderAsync();
        // Column ordinals must follow the SELECT list order exactly.
        while (await reader.ReadAsync())
        {
            var row = new PedidoRow
            {
                OrderId = reader.GetInt32(0),
                CustomerName = reader.GetString(1),
                Phone = reader.GetString(2),
                DeliveryAddress = reader.GetString(3),
                Notes = reader.GetString(4),
                DeliveryDriver = reader.GetString(5),
                PromisedAt = reader.IsDBNull(6) ? null : reader.GetDateTime(6),
                CustomerId = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                Status = reader.GetString(8),
                PaymentStatus = (OrderStatus)reader.GetInt32(9),
                CreatedAt = reader.GetDateTime(10),
                Total = reader.GetDecimal(11),
                ItemCount = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                PendingSendCount = reader.IsDBNull(13) ? 0 : reader.GetInt32(13)
            };

            result.Add(row);
        }
        return ApplyFilters(result);
    }

    /// <summary>
    /// Applies the tab restriction, then the secondary status, then the search text. Example:
    /// active tab, filter Listo, search 55 keeps Listo rows whose id, name, phone, address or notes
    /// contain 55. A stage outside both lists shows on the active tab only under Activos.
    /// </summary>
    private List<PedidoRow> ApplyFilters(List<PedidoRow> rows)
    {
        // A null filter falls back to the current tab's catch-all entry.
        var filter = SelectedStatusFilter ?? (IsHistoryTab ? "Historial" : "Activos");

        IEnumerable<PedidoRow> filtered = rows;

        if (IsHistoryTab)
        {
            // Pestaña Historial: solo delivery entregado o cancelado
            filtered = filtered.Where(r =>
                string.Equals(r.Status, "Entregado", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(r.Status, "Cancelado", StringComparison.OrdinalIgnoreCase));

            // Filtro secundario por status: Historial / Entregado / Cancelado
            if (filter != "Historial")
                filtered = filtered.Where(r => string.Equals(r.Status, filter, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // Pestaña Activos: excluye entregados y cancelados
            filtered = filtered.Where(r =>
                !string.Equals(r.Status, "Entregado", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(r.Status, "Cancelado", StringComparison.OrdinalIgnoreCase));

            // Filtro secundario: Activos / Pendiente / En preparacion / Listo / En camino
            if (filter != "Activos")
                filtered = filtered.Where(r => string.Equals(r.Status, filter, StringComparison.OrdinalIgnoreCase));
        }

        // The order id is compared as text, so searching 12 also matches 112.
        var search = SearchText?.Trim();
        if (!string.IsNullOrWhiteSpace(search))
            filtered = filtered.Where(r =>
                r.OrderId.ToString().Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.CustomerName.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.Phone.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.DeliveryAddress.Contains(search, StringComparison.OrdinalIgnoreCase)
                || r.Notes.Contains(search, StringComparison.OrdinalIgnoreCase));

        return filtered.ToList();
    }

    /// <summary>
    /// Clears the selection first; its handler ignores null, so each field is then reset
    /// explicitly.
    /// </summary>
    private void ClearForm()
    {
        SelectedCustomer = null;
        CustomerName = string.Empty;
        Phone = string.Empty;
        DeliveryAddress = string.Empty;
        Notes = string.Empty;
        DeliveryDriver = string.Empty;
        PromisedAt = null;
    }

    /// <summary>
    /// Reloads the active customers sorted by name and phone, then restores the selection by id.
    /// Reselecting fires OnSelectedCustomerChanged, which overwrites the form with stored values,
    /// so the typed name, phone and address are saved beforehand and written back. A customer that
    /// is no longer active leaves the selection null.
    /// </summary>
    private async Task LoadCustomersAsync()
    {
        var customers = await _context.Customers
            .AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .ThenBy(c => c.Phone)
            .ToListAsync();

        var selectedId = SelectedCustomer?.Id;
        var (typedName, typedPhone, typedAddress) = (CustomerName, Phone, DeliveryAddress);
        Customers.ReplaceRange(customers);
        if (selectedId.HasValue)
        {
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == selectedId.Value);
            (CustomerName, Phone, DeliveryAddress) = (typedName, typedPhone, typedAddress);
        }
    }
}

/// <summary>
/// One line of the selected order's product list; LineTotal already includes its extras.
/// </summary>
public record PedidoProductRow(string Name, int Quantity, decimal UnitPrice, decimal LineTotal);
