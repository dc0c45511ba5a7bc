/*
 * Keeps the list of counter (takeaway) orders. A hand-written SQL aggregate loads the orders on
 * the counter tables, and each row gets a progress label and a counter number, then is filtered in
 * memory by the search text. Commands create, open, charge, print and cancel orders. Changing
 * ShowHistory or SearchText starts LoadAsync, which uses IsBusy and a pending flag so reloads run
 * one at a time. Every query that reads OrderOperationalDetails first calls
 * EnsureOperationalDetailsSchemaAsync, and opening or creating an order goes through the main view
 * model's navigation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class CounterOrdersViewModel : ObservableObject
{
    private readonly RestaurantDbContext _context;
    private readonly MainViewModel _mainViewModel;
    private readonly IKdsNotifier _notifier;
    /// <summary>
    /// Used only when cancelling, to print the kitchen cancellation commands. Customer tickets go
    /// through _ticketPrintService instead.
    /// </summary>
    private readonly RestaurantPOS.Client.Helpers.IPrinterService _printerService;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _showHistory;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// Set when LoadAsync is called while a load is already running. Several such calls during one
    /// load collapse into a single extra reload.
    /// </summary>
    private bool _reloadPending;

    public ObservableCollection<CounterOrderRow> Orders { get; } = [];
    /// <summary>
    /// Computed from ShowHistory, so its change notification has to be raised by hand in
    /// OnShowHistoryChanged.
    /// </summary>
    public string HistoryButtonText => ShowHistory ? "Ver abiertas" : "Historial de ordenes";

    partial void OnShowHistoryChanged(bool value)
    {
        OnPropertyChanged(nameof(HistoryButtonText));
        // Fire-and-forget: the setter cannot await. If a load is already running, the request is
        // queued through _reloadPending rather than dropped.
        _ = LoadAsync();
    }

    partial void OnSearchTextChanged(string value)
    {
        // Each keystroke reloads from the database, because the search filter is applied only
        // after the query, in ApplyFilters.
        _ = LoadAsync();
    }

    /// <summary>
    /// Built here rather than injected, so each view model instance has its own ticket printer
    /// service.
    /// </summary>
    private readonly TicketPrintService _ticketPrintService = new();

    public CounterOrdersViewModel(
        RestaurantDbContext context,
        MainViewModel mainViewModel,
        IKdsNotifier notifier,
        IPrinterService printerService)
    {
        _context = context;
        _mainViewModel = mainViewModel;
        _notifier = notifier;
        _printerService = printerService;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // IsBusy guards against overlapping reloads. A reload requested while another runs is
        // queued and runs once the current one finishes, so a search change typed during a load
        // is not lost.
        if (IsBusy) { _reloadPending = true; return; }
        IsBusy = true;
        try
        {
            var records = await QueryOrdersAsync();
            // The collection is cleared only after the query has returned, so the list is not left
            // empty while it waits.
            Orders.Clear();
            foreach (var row in records)
                Orders.Add(row);
        }
        finally
        {
            IsBusy = false;
        }
        if (_reloadPending)
        {
            _reloadPending = false;
            // Runs after IsBusy has been reset, so this call is not itself queued and performs the
            // deferred reload.
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task NewOrderAsync()
    {
        // Every new order is placed on the counter table, which is created on first use.
        // QueryOrdersAsync finds counter orders by that table's name.
        var table = await GetCounterTableAsync();
        var order = new Order
        {
            TableId = table.Id,
            ServiceMode = OrderServiceMode.Takeaway,
            UserId = _mainViewModel.CurrentUser?.Id ?? 1,
            Status = OrderStatus.Open,
            CreatedAt = DateTime.Now
        };
        _context.Orders.Add(order);
        // Saved before navigating so that order.Id has been assigned and the order screen can load
        // it.
        await _context.SaveChangesAsync();
        OpenOrder(order.Id);
    }

    [RelayCommand]
    private void ToggleHistory() => ShowHistory = !ShowHistory;

    [RelayCommand]
    private void OpenOrder(CounterOrderRow? row)
    {
        if (row == null) return;
        OpenOrder(row.OrderId);
    }

    [RelayCommand]
    private void ChargeOrder(CounterOrderRow? row)
    {
        // Paid rows are ignored. Otherwise charging opens the same order screen as OpenOrder.
        if (row == null || row.IsPaid) return;
        OpenOrder(row.OrderId);
    }

    [RelayCommand]
    private async Task PrintTicketAsync(CounterOrderRow? row)
    {
        if (row == null) return;
        // The order is reloaded with its table, products and extras, because the row holds only
        // summary values.
        var order = await _context.Orders
            .Include(o => o.Table)
            .Include(o => o.OrderItems).ThenInclude(i => i.Product)
            .Include(o => o.OrderItems).ThenInclude(i => i.Extras).ThenInclude(e => e.Extra)
            .FirstOrDefaultAsync(o => o.Id == row.OrderId);
        // The order no longer exists, so the list is refreshed to drop the row.
        if (order == null) { await LoadAsync(); return; }

        // The printer is taken from the Caja zone configuration. Without one, the defaults are
        // paper width 58 and a full cut.
        var cfg = await _context.PrinterConfigs.AsNoTracking().FirstOrDefaultAsync(c => c.Zone == PrintZone.Caja);
        // Cancelled items are left off the printed lines, while the total passed is order.Total as
        // stored.
        var items = order.OrderItems.Where(i => i.Status != ItemStatus.Cancelled).ToList();
        var orderNumber = await ComputeCounterOrderNumberAsync(order);
        var customerReference = await GetCounterCustomerReferenceAsync(order.Id);
        // Builds the ticket title. With number 7 and reference R12 it reads "Pedido mostrador #7 -
        // R12". With no number and a blank reference it is just "Pedido mostrador".
        var prefix = orderNumber.HasValue ? $" #{orderNumber.Value}" : "";
        var suffix = string.IsNullOrWhiteSpace(customerReference) ? "" : $" - {customerReference}";

        try
        {
            _ticketPrintService.Print(new TicketPrintRequest(
                order,
                items,
                order.Total,
                0m,
                0m,
                orderNumber,
                $"Pedido mostrador{prefix}{suffix}",
                cfg?.PrinterName,
                cfg?.PaperWidth ?? 58,
                cfg?.CutMode ?? PrintCutMode.CorteCompleto,
                null,
                DateTime.Now));
        }
        catch (Exception ex)
        {
            // Only errors thrown while printing are caught and shown. Database errors in the
            // lookups above still propagate.
            MessageBox.Show($"Error al imprimir: {ex.Message}", "En mostrador", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task DeleteOrderAsync(CounterOrderRow? row)
    {
        if (row == null) return;

        // Only the confirmation text differs between paid and unpaid orders. The cancellation
        // steps below are the same in both cases.
        var pagoNota = row.IsPaid
            ? "\n\nEsta orden ya esta cobrada. Se marcara como cancelada en el historial y se enviara cancelacion a cocina/KDS, pero no se registra devolucion de dinero automaticamente."
            : "\n\nNo se registrara devolucion porque aun no esta cobrada.";

        if (MessageBox.Show(
                $"Eliminar la orden de mostrador {row.DisplayNumber}?{pagoNota}",
                "Eliminar orden",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // An admin who is already signed in authorizes directly. Anyone else is prompted for admin
        // credentials, and a null result means the prompt was declined or failed.
        var adminResult = _mainViewModel.CurrentUser?.Role == UserRole.Admin
            ? new AdminAuthorizationResult(_mainViewModel.CurrentUser, null)
            : await AdminAuthorizationService.RequestAsync(
                _context,
                "cancelar o eliminar una orden del historial de En Mostrador",
                Application.Current.MainWindow);

        if (adminResult == null) return;

        await EnsureOperationalDetailsSchemaAsync();
        var order = await _context.Orders
            .Include(o => o.Table)
            .Include(o => o.OrderItems).ThenInclude(i => i.Product)
            .Include(o => o.OrderItems).ThenInclude(i => i.Extras).ThenInclude(e => e.Extra)
            .FirstOrDefaultAsync(o => o.Id == row.OrderId);

        if (order == null)
        {
            await LoadAsync();
            return;
        }

        var orderNumber = await ComputeCounterOrderNumberAsync(order);

        var customerReference = await GetCounterCustomerReferenceAsync(order.Id);
        var label = OrderChannelPrintHelper.BuildCounterLabel(orderNumber, customerReference);

        // The cancellation commands are printed while the order still holds its original item
        // states, before anything below marks it cancelled.
        await OrderChannelPrintHelper.PrintCancellationCommandsAsync(
            _context,
            _printerService,
            order,
            titlePrefix: "MOSTRADOR CANCELADO",
            channelName: "Mostrador",
            displayLabel: label,
            printOrderNumber: orderNumber,
            warningOwner: "La orden");

        order.Status = OrderStatus.Cancelled;
        order.ClosedAt = DateTime.Now;
        // Items that are not yet cancelled are marked cancelled and sent, so no later send treats
        // them as pending.
        foreach (var item in order.OrderItems.Where(i => i.Status != ItemStatus.Cancelled))
        {
            item.Status = ItemStatus.Cancelled;
            item.SendState = SendState.Sent;
        }

        // This statement runs at once as its own command, separately from the SaveChangesAsync
        // below. The interpolated Id is passed as a parameter.
        await _context.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE dbo.OrderOperationalDetails
SET ServiceStage = N'Cancelado', UpdatedAt = GETDATE()
WHERE OrderId = {order.Id};");

        // The authorization may return an upgraded hash for the admin who approved. It is stored
        // with the same save as the cancellation.
        if (!string.IsNullOrWhiteSpace(adminResult.UpgradedPasswordHash))
            adminResult.Admin.PasswordHash = adminResult.UpgradedPasswordHash;
        await _context.SaveChangesAsync();

        // Every item is notified, including ones cancelled earlier. NotifyCancelledAsync skips
        // items without a loaded product.
        foreach (var item in order.OrderItems)
            await NotifyCancelledAsync(order, item, row);

        await LoadAsync();
    }

    private void OpenOrder(int orderId)
    {
        // Navigation takes a key and a parameter. The "CounterOrder" screen receives the order Id.
        _mainViewModel.NavigateCommand.Execute(new Tuple<string, object>("CounterOrder", orderId));
    }

    private async Task<Table> GetCounterTableAsync()
    {
        // Either table name counts as the counter table. The same two names are used in the SQL
        // filter of QueryOrdersAsync.
        var table = await _context.Tables.FirstOrDefaultAsync(t => t.Name == "TAKEAWAY_INTERNAL" || t.Name == "PARA LLEVAR");
        if (table != null) return table;

        // When neither name exists, the table is created under the first name and saved at once,
        // so its Id can be used for the new order.
        table = new Table { Name = "TAKEAWAY_INTERNAL", Capacity = 0, Status = TableStatus.Free };
        _context.Tables.Add(table);
        await _context.SaveChangesAsync();
        return table;
    }

    private async Task<List<CounterOrderRow>> QueryOrdersAsync()
    {
        await EnsureOperationalDetailsSchemaAsync();

        var conn = _context.Database.GetDbConnection();
        // The command uses the context's own connection, which is opened here if EF has not opened
        // it already.
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Orders are matched by table name rather than service mode, so orders on either counter
        // table name are listed. The HAVING clause hides orders with no items, because the LEFT
        // JOIN then yields a null oi.Id, and outside history also orders whose items are all in status 4.
        cmd.CommandText = @"
SELECT o.Id,
       o.CreatedAt,
       o.Total,
       o.Status,
       COALESCE(NULLIF(d.CustomerName,''),'') CustomerName,
       SUM(CASE WHEN oi.Id IS NOT NULL AND oi.Status <> 4 THEN 1 ELSE 0 END) ItemCount,
       SUM(CASE WHEN oi.Id IS NOT NULL AND oi.SendState = 0 AND oi.Status <> 4 THEN 1 ELSE 0 END) PendingSendCount,
       SUM(CASE WHEN oi.Id IS NOT NULL AND oi.SendState = 1 AND oi.Status <> 4 THEN 1 ELSE 0 END) SentCount,
       SUM(CASE WHEN oi.Id IS NOT NULL AND oi.Status = 1 THEN 1 ELSE 0 END) InPreparationCount,
       SUM(CASE WHEN oi.Id IS NOT NULL AND oi.Status IN (2,3) THEN 1 ELSE 0 END) ReadyCount
FROM dbo.Orders o
INNER JOIN dbo.Tables t ON t.Id = o.TableId
LEFT JOIN dbo.OrderItems oi ON oi.OrderId = o.Id
LEFT JOIN dbo.OrderOperationalDetails d ON d.OrderId = o.Id
WHERE (t.Name = 'TAKEAWAY_INTERNAL' OR t.Name = 'PARA LLEVAR')
  AND ISNULL(o.IsExternalSale, 0) = 0
  AND (@showHistory = 1 OR o.Status NOT IN (3,4,5))
GROUP BY o.Id,o.CreatedAt,o.Total,o.Status,d.CustomerName
HAVING SUM(CASE WHEN oi.Id IS NOT NULL AND oi.Status <> 4 THEN 1 ELSE 0 END) > 0
    OR (@showHistory = 1 AND COUNT(oi.Id) > 0)
ORDER BY o.CreatedAt DESC;";

        var showHistoryParam = cmd.CreateParameter();
        showHistoryParam.ParameterName = "@showHistory";
        // Passed as 1 or 0. With 1, orders in statuses 3, 4 and 5 are included, and so are orders
        // whose items all have status 4.
        showHistoryParam.Value = ShowHistory ? 1 : 0;
        cmd.Parameters.Add(showHistoryParam);

        var result = new List<CounterOrderRow>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var orderId = reader.GetInt32(0);
            var createdAt = reader.GetDateTime(1);
            var total = reader.GetDecimal(2);
            var status = (OrderStatus)reader.GetInt32(3);
            // Never null, because the COALESCE gives an empty string when an order has no
            // operational details row.
            var customerName = reader.GetString(4);
            var itemCount = reader.IsDBNull(5) ? 0 : reader.GetInt32(5);
            var pendingSend = reader.IsDBNull(6) ? 0 : reader.GetInt32(6);
            var sent = reader.IsDBNull(7) ? 0 : reader.GetInt32(7);
            var inPrep = reader.IsDBNull(8) ? 0 : reader.GetInt32(8);
            var ready = reader.IsDBNull(9) ? 0 : reader.GetInt32(9);
            // Computed from the raw counts. Paid orders then get a "Pagado - " prefix, so a search
            // for "listo" matches both "Listo" and "Pagado - Listo".
            var progress = ResolveProgress(itemCount, pendingSend, inPrep, ready);

            result.Add(new CounterOrderRow
            {
                OrderId = orderId,
                Status = status,
                CustomerName = customerName,
                CreatedAt = createdAt,
                Total = total,
                ItemCount = itemCount,
                PendingSendCount = pendingSend,
                SentCount = sent,
                ReadyCount = ready,
                InPreparationCount = inPrep,
                Progress = status == OrderStatus.Paid ? $"Pagado - {progress}" : progress
            });
        }
        // Disposed here, before the loop below, so the connection is free for the counter number
        // lookups that follow.
        await reader.DisposeAsync();

        // One lookup per row, run after the reader has been closed.
        foreach (var row in result)
        {
            row.OrderNumber = await ComputeCounterOrderNumberAsync(row.OrderId, row.CreatedAt);
        }

        // Filtering happens in memory so it can match derived text such as DisplayNumber,
        // CustomerDisplay and Progress.
        return ApplyFilters(result);
    }

    private List<CounterOrderRow> ApplyFilters(List<CounterOrderRow> rows)
    {
        var search = SearchText?.Trim();
        // A null, empty or whitespace-only search returns every row unchanged.
        if (string.IsNullOrWhiteSpace(search)) return rows;
        return rows.Where(r =>
            r.OrderId.ToString().Contains(search, StringComparison.OrdinalIgnoreCase) ||
            r.DisplayNumber.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            r.CustomerDisplay.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            r.Progress.Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private async Task<int?> ComputeCounterOrderNumberAsync(Order order)
        => await ComputeCounterOrderNumberAsync(order.Id, order.CreatedAt);

    /// <summary>
    /// The result can be null. Callers then print or display the order without a counter number.
    /// </summary>
    private async Task<int?> ComputeCounterOrderNumberAsync(int orderId, DateTime createdAt)
    {
        return await OrderChannelPrintHelper.ComputeCounterOrderNumberAsync(_context, orderId, createdAt);
    }

    private async Task EnsureOperationalDetailsSchemaAsync()
    {
        // Idempotent. It creates the table only when it is missing, then adds DeliveryAddress and
        // Notes only where they are absent. That makes it safe to run before every query.
        await _context.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NULL
    CREATE TABLE dbo.OrderOperationalDetails(OrderId int NOT NULL PRIMARY KEY,GuestCount int NOT NULL DEFAULT 1,ServiceStage nvarchar(30) NOT NULL DEFAULT 'Ordenando',Channel nvarchar(30) NOT NULL DEFAULT 'Salon',CustomerName nvarchar(120) NOT NULL DEFAULT '',ExternalReference nvarchar(100) NOT NULL DEFAULT '',UpdatedAt datetime2 NOT NULL DEFAULT GETDATE(),CONSTRAINT FK_OrderOperationalDetails_Order FOREIGN KEY(OrderId) REFERENCES dbo.Orders(Id));
IF COL_LENGTH('dbo.OrderOperationalDetails','DeliveryAddress') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD DeliveryAddress nvarchar(250) NOT NULL DEFAULT('');
IF COL_LENGTH('dbo.OrderOperationalDetails','Notes') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD Notes nvarchar(500) NOT NULL DEFAULT('');");
    }

    /// <summary>
    /// Returns an empty string when the order has no details row, because ExecuteScalarAsync then
    /// yields null.
    /// </summary>
    private async Task<string> GetCounterCustomerReferenceAsync(int orderId)
    {
        await EnsureOperationalDetailsSchemaAsync();
        var conn = _context.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open) await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(NULLIF(CustomerName,''),'') FROM dbo.OrderOperationalDetails WHERE OrderId = @orderId";
        var p = cmd.CreateParameter();
        p.ParameterName = "@orderId";
        p.Value = orderId;
        cmd.Parameters.Add(p);
        var value = await cmd.ExecuteScalarAsync();
        return value?.ToString() ?? "";
    }

    private async Task NotifyCancelledAsync(Order order, OrderItem item, CounterOrderRow row)
    {
        if (item.Product == null) return;
        // This is looked up again for each item, so cancelling an order with several items repeats
        // the schema check and the query once per item.
        var customerReference = await GetCounterCustomerReferenceAsync(order.Id);
        var suffix = string.IsNullOrWhiteSpace(customerReference) ? "" : $" - {customerReference}";
        var kdsItem = new OrderItemDto
        {
            OrderId = order.Id,
            OrderItemId = item.Id,
            TableName = $"CANCELADO MOSTRADOR {row.DisplayNumber}{suffix}",
            ProductName = item.Product.Name,
            Quantity = item.Quantity,
            Observations = "ORDEN CANCELADA",
            CreatedAt = DateTime.Now,
            State = OrderState.Cancelled,
            Area = KitchenAreaHelper.GetDeviceRole(item.Product),
            CustomAreaName = item.Product.CustomAreaName
        };

        // The cancelled item is sent as a new KDS entry, labelled with the counter number, before
        // its state change is pushed.
        await _notifier.NotifyOrderAdded(kdsItem);
        await _notifier.NotifyOrderStateChanged(item.Id, OrderState.Cancelled);
    }

    /// <summary>
    /// The checks run in order and the first match wins. Ready is checked before in-preparation, so
    /// an order whose items are all ready shows "Listo". Example: itemCount 3, pendingSend 1,
    /// inPreparation 0, ready 1 gives "Parcial". With pendingSend 0 instead, it falls through to
    /// "Enviado".
    /// </summary>
    private static string ResolveProgress(int itemCount, int pendingSend, int inPreparation, int ready)
    {
        if (itemCount == 0) return "Sin productos";
        if (pendingSend == itemCount) return "Sin enviar";
        if (ready >= itemCount) return "Listo";
        if (inPreparation > 0) return "En preparacion";
        if (pendingSend > 0) return "Parcial";
        return "Enviado";
    }
}
