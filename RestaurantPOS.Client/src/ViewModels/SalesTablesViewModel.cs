/*
 * Builds the sales floor map for the selected salon and handles the table commands run from it.
 * LoadTablesAsync reads the tables, layout shapes, open orders, per-order operational details and
 * upcoming reservations, then fills the observable collections and the summary counters. The join,
 * separate and transfer commands reload the map through LoadTablesAsync after they succeed, and
 * changing SelectedSalon also reloads it unless _suppressSalonReload is set while the salon list
 * is rebuilt. Each successful load stores a cloned snapshot per salon, and ApplySnapshot shows it
 * again when a later load fails with a connectivity error. On a station not in client mode the
 * view model also listens to KdsServerHost table status events until Dispose unsubscribes it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.SqlClient;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Features.Kds;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Realtime;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace RestaurantPOS.Client.ViewModels;

public partial class SalesTablesViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Restaurant context shared by every load and command, so queries on it run one after another
    /// rather than in parallel.
    /// </summary>
    private readonly RestaurantDbContext _context;
    /// <summary>
    /// Layout context holding table visuals and layout items. It is read on each load, and on a
    /// non-client station its schema is ensured first.
    /// </summary>
    private readonly LayoutDbContext _layoutContext;
    /// <summary>
    /// Used for navigation and as the source of the current user id passed to account operations;
    /// when no user is set, 0 is passed.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    private readonly StationSettingsService _stationSettingsService;
    /// <summary>
    /// Source of reservations and writer of per-order operational data such as guest count, service
    /// stage and channel.
    /// </summary>
    private readonly IRestaurantOperationsService _operations;
    /// <summary>
    /// Carries out the join, separate and transfer operations on table accounts.
    /// </summary>
    private readonly OpenAccountService _accountService;
    /// <summary>
    /// Read once in the constructor. When true, the layout schema is not ensured, the local table
    /// status event is not subscribed and a failed connection can raise the settings prompt.
    /// </summary>
    private readonly bool _isClientMode;
    /// <summary>
    /// Set for the whole load while the semaphore is held, and cleared in the load's finally block.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// While true, OnSelectedSalonChanged starts no load. It is set around every rebuild of Salons
    /// so that assigning SelectedSalon there does not start a second load.
    /// </summary>
    private bool _suppressSalonReload;
    /// <summary>
    /// After the connection prompt has been shown once it is never shown again by this instance.
    /// </summary>
    private bool _connectionPrompted;
    /// <summary>
    /// Detached copies of the data behind the last good map of one salon, kept so the map can be
    /// shown again after a connectivity failure. Orders are not stored; ApplySnapshot takes them
    /// from the context's local cache.
    /// </summary>
    private sealed class SalonSnapshot
    {
        public List<Table> Tables { get; init; } = [];
        public List<TableVisual> Visuals { get; init; } = [];
        public List<LayoutItem> LayoutItems { get; init; } = [];
        /// <summary>
        /// Operational details keyed by order id. They are matched again against whatever open
        /// orders ApplySnapshot finds.
        /// </summary>
        public Dictionary<int, TableOperationRow> OperationalByOrder { get; init; } = [];
        /// <summary>
        /// The next reservation per table id, as chosen by the load.
        /// </summary>
        public Dictionary<int, ReservationRow> UpcomingReservations { get; init; } = [];
        public DateTime CapturedAt { get; init; } = DateTime.Now;
    }

    /// <summary>
    /// One snapshot per salon. The key is compared case-insensitively, so "Terraza" and "terraza"
    /// share an entry, and each successful load of a salon replaces its entry.
    /// </summary>
    private readonly Dictionary<string, SalonSnapshot> _salonSnapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Salon list from the last successful LoadSalonsAsync, used by RestoreCachedSalons to refill
    /// Salons after a failed load.
    /// </summary>
    private List<string> _cachedSalons = [];
    /// <summary>
    /// Starts at MinValue so the first connection warning always passes the one-minute gap check.
    /// </summary>
    private DateTime _lastConnectionWarningAt = DateTime.MinValue;
    /// <summary>
    /// Token source of the current load. It is replaced at the start of each load and cancelled and
    /// disposed in Dispose.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Allows only one load at a time. LoadTablesAsync waits on it first and releases it in its
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _loadSemaphore = new(1, 1);
    /// <summary>
    /// Ticks once a minute on the UI dispatcher and makes every shown table refresh its elapsed
    /// time. It starts in the constructor and stops in Dispose.
    /// </summary>
    private readonly DispatcherTimer _elapsedTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromMinutes(1)
    };

    /// <summary>
    /// Rebuilt from scratch by each load or snapshot replay. The summary counters and the canvas
    /// size are computed from it.
    /// </summary>
    public ObservableCollection<TableItemViewModel> Tables { get; } = [];
    public ObservableCollection<LayoutItemViewModel> LayoutItems { get; } = [];
    /// <summary>
    /// Salon names shown in the selector, sorted. After a successful salon load it always contains
    /// "Principal".
    /// </summary>
    public ObservableCollection<string> Salons { get; } = [];

    /// <summary>
    /// Canvas width. After each load RecomputeVirtualSize replaces it with a value of at least 800.
    /// </summary>
    [ObservableProperty]
    private double _virtualWidth = 1200;

    [ObservableProperty]
    private double _virtualHeight = 800;

    /// <summary>
    /// Tables and layout items with a null or empty salon are shown under this name. Setting the
    /// property starts a reload through OnSelectedSalonChanged.
    /// </summary>
    [ObservableProperty]
    private string _selectedSalon = "Principal";

    /// <summary>
    /// This count and the four summary values below it are all recomputed by UpdateSummary from the
    /// Tables collection.
    /// </summary>
    [ObservableProperty]
    private int _freeTableCount;

    [ObservableProperty]
    private int _occupiedTableCount;

    [ObservableProperty]
    private int _billOpenTableCount;

    [ObservableProperty]
    private decimal _activeSalesTotal;

    [ObservableProperty]
    private int _upcomingReservationCount;

    /// <summary>
    /// The station settings are read first because the mode decides the event subscription. The
    /// elapsed timer starts at once, before any load has run.
    /// </summary>
    public SalesTablesViewModel(RestaurantDbContext context, LayoutDbContext layoutContext, MainViewModel mainViewModel, StationSettingsService stationSettingsService, IRestaurantOperationsService operations, OpenAccountService accountService)
    {
        _context = context;
        _layoutContext = layoutContext;
        _mainViewModel = mainViewModel;
        _stationSettingsService = stationSettingsService;
        _operations = operations;
        _accountService = accountService;
        // A later change to the station settings does not affect an instance that already exists.
        _isClientMode = _stationSettingsService.GetSettings().Mode == StationMode.Client;
        // Only a station not in client mode subscribes to the in-process status event raised by
        // the local KDS server host.
        if (!_isClientMode)
            KdsServerHost.TableStatusChangedLocal += OnTableStatusChanged;

        // DispatcherTimer raises Tick on the UI thread, so the handler can walk the bound Tables
        // collection directly.
        _elapsedTimer.Tick += (_, _) =>
        {
            foreach (var table in Tables)
                table.RefreshElapsed();
        };
        _elapsedTimer.Start();
    }

    /// <summary>
    /// Libera recursos cuando el mapa queda fuera de la navegación. Cancela una carga
    /// pendiente antes de descartar su CTS y deja de escuchar los cambios de estado de mesa.
    /// </summary>
    public void Dispose()
    {
        try { _loadCts?.Cancel(); } catch { /* ignorar señal tardía */ }
        _loadCts?.Dispose();
        _loadCts = null;
        _elapsedTimer.Stop();

        // Only a non-client instance subscribed in the constructor, so only that instance
        // unsubscribes here.
        if (!_isClientMode)
        {
            try { KdsServerHost.TableStatusChangedLocal -= OnTableStatusChanged; } catch { }
        }
    }

    /// <summary>
    /// Applies a status change raised by the local server host. The work is sent synchronously to
    /// the UI dispatcher because Tables is bound to the view. A table of another salon is not in
    /// the collection, so its change is ignored.
    /// </summary>
    private void OnTableStatusChanged(int tableId, TableStatus status)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            TableItemViewModel? tableVm = Tables.FirstOrDefault(t => t.Id == tableId);
            if (tableVm is null)
                return;
            // Only the status changes in place. A table that becomes free also drops its order,
            // waiter and totals; any other status keeps the shown data until the next full load.
            tableVm.Status = status;
            if (status == TableStatus.Free)
                tableVm.ClearOperationalData();
            UpdateSummary();
        });
    }

    /// <summary>
    /// Recarga las mesas y la disposición del salón seleccionado.
    /// </summary>
    public async Task LoadTablesAsync()
    {
        // The semaphore is held for the whole load, so a second call waits for the running load
        // and then loads again with the salon selected by then; _isLoading is false by then.
        await _loadSemaphore.WaitAsync();
        // The semaphore taken above is released before this early return, so the exit does not
        // block later loads.
        if (_isLoading)
        {
            _loadSemaphore.Release();
            return;
        }

        _isLoading = true;

        try
        {
            // Cancelling the previous token cannot stop an earlier load here, because later calls
            // wait on the semaphore until it ends; it only covers a token left over from a load
            // that ended without clearing it.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            // A new token source for each load. Its token is checked between steps and passed to
            // the database calls so that Dispose can stop a running load.
            _loadCts = new CancellationTokenSource();
            var token = _loadCts.Token;

            token.ThrowIfCancellationRequested();
            // Client stations never create or alter the layout schema.
            if (!_isClientMode)
                await Task.Run(EnsureLayoutTables); // evita DDL sincrónicos en la UI al entrar al mapa

            // Adds the SalonName column to dbo.Tables when it is missing, before the queries below
            // filter on it. It runs in both modes, and an error here ends the load in the catch
            // blocks below.
            await EnsureRestaurantSalonColumnAsync(token);
            // May reset SelectedSalon to "Principal" when the current salon no longer exists, so
            // the selected salon is read only after this call.
            await LoadSalonsAsync(token);

            // Las consultas se ejecutan en serie sobre el mismo DbContext.
            string selectedSalon = NormalizeSalon(SelectedSalon);

            // A table with a null or empty salon counts as "Principal". With "Terraza" selected
            // only the rows of that salon return; with "Principal" selected both the "Principal"
            // rows and the rows with no salon return.
            List<Table> tables = await _context.Tables
                .AsNoTracking()
                .Where(t => t.SalonName == selectedSalon ||
                            ((t.SalonName == null || t.SalonName == "") && selectedSalon == "Principal"))
                .ToListAsync(token);

            // Visuals of every salon are read. Only those whose TableId matches a loaded table are
            // used below.
            List<TableVisual> visuals = await _layoutContext.TableVisuals
                .AsNoTracking()
                .ToListAsync(token);

            // Open orders of all salons, newest first, leaving out orders already merged into
            // another order. They carry their user, items and table links for the labels and
            // counts below.
            List<Order> activeOrders = await _context.Orders
                .AsNoTracking()
                .Include(o => o.User)
                .Include(o => o.OrderItems)
                .Include(o => o.LinkedTables)
                .Where(o => o.Status != OrderStatus.Paid && o.Status != OrderStatus.Cancelled && o.Status != OrderStatus.Closed)
                .Where(o => o.MergedIntoOrderId == null)
                .OrderByDescending(o => o.CreatedAt)
                .ToListAsync(token);

            // Layout items follow the same salon rule as tables, so an item with no salon appears
            // under "Principal".
            List<LayoutItem> layoutItems = await _layoutContext.LayoutItems
                .AsNoTracking()
                .Where(i => i.SalonName == selectedSalon ||
                            ((i.SalonName == null || i.SalonName == "") && selectedSalon == "Principal"))
                .ToListAsync(token);

            // Reservas activas para mostrarlas en el salon.
            Task<List<ReservationRow>> reservationsTask = _operations.GetReservationsAsync();

            // ToDictionary throws on a repeated TableId, which the catch blocks below would
            // handle. The unique index created in EnsureLayoutTables keeps TableId unique in that
            // table.
            Dictionary<int, TableVisual> visualMap = visuals.ToDictionary(v => v.TableId, v => v);
            // Maps each table id, whether it is the main table or a joined one, to the newest open
            // order that covers it.
            Dictionary<int, Order> activeOrderByTable = BuildActiveOrdersByTable(activeOrders);

            // OrderOperationalDetails puede no existir en servidores sin actualizar.
            // La consulta es directa a SQL y se omite limpiamente si la tabla no existe.
            Dictionary<int, TableOperationRow> operationalByOrder =
                await LoadTableOperationsAsync(activeOrderByTable.Values.Select(o => o.Id).ToList(), token);

            // Para cada mesa se muestra la reserva más cercana de las próximas 6 horas.
            Dictionary<int, ReservationRow> upcomingReservations = (await reservationsTask)
                .Where(r => r.TableId.HasValue && r.ReservedFor >= DateTime.Now &&
                            r.ReservedFor <= DateTime.Now.AddHours(6) && r.Status != "Cancelada")
                .GroupBy(r => r.TableId!.Value)
                .ToDictionary(g => g.Key, g => g.OrderBy(r => r.ReservedFor).First());

            // The collections are cleared only after every query has finished, so a query that
            // fails or is cancelled leaves the previous map on screen.
            Tables.Clear();
            LayoutItems.Clear();

            foreach (var table in tables)
            {
                token.ThrowIfCancellationRequested();
                // Internal tables used by the takeaway and order flows are never drawn on the map.
                if (IsInternalTable(table.Name))
                    continue;

                var vm = new TableItemViewModel(table);
                // A table with no saved visual keeps the shape, rotation and label offsets that
                // TableItemViewModel sets for itself.
                if (visualMap.TryGetValue(table.Id, out var visual))
                {
                    vm.Shape = visual.Shape;
                    vm.Rotation = visual.Rotation;
                    vm.LabelOffsetX = visual.LabelOffsetX; vm.LabelOffsetY = visual.LabelOffsetY;
                }
                if (activeOrderByTable.TryGetValue(table.Id, out var activeOrder))
                {
                    // Every joined table maps to the same order, so each one shows the same
                    // combined label, total and waiter. An order with no loaded user shows "Sin
                    // mesero".
                    vm.AccountDisplayName = BuildAccountTableLabel(activeOrder);
                    // A single primary link does not count as a join; the order has to have more
                    // than one active link.
                    vm.HasJoinedTables = activeOrder.LinkedTables.Count(link => link.IsActive) > 1;
                    vm.CurrentOrderId = activeOrder.Id;
                    vm.CurrentTotal = activeOrder.Total;
                    vm.WaiterName = activeOrder.User?.FullName ?? "Sin mesero";
                    vm.OpenedAt = activeOrder.CreatedAt;
                    // Counts units rather than lines. Lines with quantities 2 and 3 give 5, and
                    // cancelled lines add nothing.
                    vm.ItemCount = activeOrder.OrderItems.Where(i => i.Status != ItemStatus.Cancelled).Sum(i => i.Quantity);
                    // With no operational row, for example when the detail table is missing, the
                    // guest count, stage and channel keep their defaults.
                    if (operationalByOrder.TryGetValue(activeOrder.Id, out var operational))
                    {
                        vm.GuestCount = operational.GuestCount;
                        vm.ServiceStage = operational.ServiceStage;
                        vm.OrderChannel = operational.Channel;
                    }
                }
                else if (upcomingReservations.TryGetValue(table.Id, out var reservation))
                {
                    // A reservation is shown only on a table with no open order. A table reserved
                    // at 20:30 for four guests reads "Reserva 20:30 · " followed by the customer
                    // name and "(4)".
                    vm.UpcomingReservation = $"Reserva {reservation.ReservedFor:HH:mm} · {reservation.CustomerName} ({reservation.Guests})";
                }

                Tables.Add(vm);
            }

            foreach (var item in layoutItems)
            {
                token.ThrowIfCancellationRequested();
                LayoutItems.Add(new LayoutItemViewModel(item));
            }

            // Stores copies of the loaded entities instead of the ones handed to the view models,
            // so a change made through a shown table cannot alter the snapshot.
            _salonSnapshots[NormalizeSalon(selectedSalon)] = new SalonSnapshot
            {
                Tables = CloneTables(tables),
                Visuals = CloneVisuals(visuals),
                LayoutItems = CloneLayoutItems(layoutItems),
                OperationalByOrder = operationalByOrder.ToDictionary(x => x.Key, x => x.Value),
                UpcomingReservations = upcomingReservations.ToDictionary(x => x.Key, x => x.Value),
                CapturedAt = DateTime.Now
            };

            // Runs only after both collections are filled, because the canvas has to cover tables
            // and layout items alike.
            RecomputeVirtualSize();
            UpdateSummary();
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Ante un fallo transitorio de conexión se conserva el último mapa cargado del salón.
            string salon = NormalizeSalon(SelectedSalon);
            // The fallback needs both a connectivity failure and a stored snapshot of the salon.
            // If the first load of a salon fails, there is no snapshot and the code goes on to the
            // messages below.
            if (IsTransientConnectivityException(ex) && _salonSnapshots.TryGetValue(salon, out var snapshot))
            {
                // CancellationToken.None is passed so the replay does not depend on the failed
                // load's token.
                ApplySnapshot(snapshot.Tables, snapshot.Visuals, snapshot.LayoutItems,
                    snapshot.OperationalByOrder, snapshot.UpcomingReservations, CancellationToken.None);
                RecomputeVirtualSize();
                UpdateSummary();
                return;
            }

            // Refills the selector from the cached list. If no salon load has succeeded yet, the
            // cache is empty and nothing changes.
            RestoreCachedSalons();

            // Solo se pide revisar la conexión una vez.
            if (_isClientMode && IsTransientConnectivityException(ex)
                && !_connectionPrompted && DateTime.Now - _lastConnectionWarningAt > TimeSpan.FromMinutes(1))
            {
                _connectionPrompted = true;
                _lastConnectionWarningAt = DateTime.Now;
                MessageBox.Show(
                    "No se pudo conectar al servidor. Revisa la IP/red del servidor.",
                    "Sin conexión", MessageBoxButton.OK, MessageBoxImage.Warning);
                try
                {
                    // Opens the connection settings dialog with the station settings service and
                    // true as arguments. Any error while opening it is ignored, and the method
                    // then returns without reloading.
                    var win = new ConnectionSettingsWindow(_stationSettingsService, true)
                    { Owner = Application.Current.MainWindow };
                    win.ShowDialog();
                }
                catch { }
                return;
            }

            // Other errors, and connectivity errors once the prompt has been used, are shown with
            // the exception message.
            MessageBox.Show($"No se pudo cargar el área de mesas: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every exit path, including the early returns in the catch blocks, so the
            // next load can take the semaphore.
            _isLoading = false;
            _loadSemaphore.Release();
        }
    }

    /// <summary>
    /// Reads the operational details of the given orders with plain SQL and keys them by order id.
    /// The distinct ids are joined into the IN list, so ids 7, 7 and 9 give "IN (7,9)". An empty
    /// list returns an empty map before any SQL is built, which avoids an empty IN clause.
    /// </summary>
    private async Task<Dictionary<int, TableOperationRow>> LoadTableOperationsAsync(List<int> orderIds, CancellationToken token)
    {
        var result = new Dictionary<int, TableOperationRow>();
        if (orderIds.Count == 0) return result;

        string sql = @"
IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NOT NULL
BEGIN
    SELECT OrderId,GuestCount,ServiceStage,Channel,CustomerName,ExternalReference
    FROM dbo.OrderOperationalDetails
    WHERE OrderId IN (" + string.Join(",", orderIds.Distinct()) + @")
END";

        try
        {
            // Uses the context's own connection and opens it when it is not open already. This
            // method does not close it.
            DbConnection connection = _context.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
                await connection.OpenAsync(token);

            await using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            await using DbDataReader reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                // Columns are read by position, in the order of the SELECT. If a read throws, for
                // example GetString on a NULL value, the catch below keeps the rows already read.
                var row = new TableOperationRow(
                    reader.GetInt32(0),
                    reader.GetInt32(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5));
                // A later row for the same order replaces the earlier one.
                result[row.OrderId] = row;
            }
        }
        catch
        {
            // Los datos operativos son opcionales: si no se pueden leer, el mapa se muestra sin ellos.
        }

        return result;
    }

    /// <summary>
    /// The command form of LoadTablesAsync, used by the view's reload action.
    /// </summary>
    [RelayCommand]
    private async Task Reload()
    {
        await LoadTablesAsync();
    }

    /// <summary>
    /// Rebuilds Tables and LayoutItems from a snapshot the same way the main load does, but reads
    /// orders from the context's local tracked cache instead of the database, because this runs
    /// after a connectivity failure. Tables and layout items are cloned again, so the stored
    /// snapshot stays unchanged and can be replayed more than once.
    /// </summary>
    private void ApplySnapshot(
        List<Table> tables, List<TableVisual> visuals, List<LayoutItem> layoutItems,
        Dictionary<int, TableOperationRow> operationalByOrder,
        Dictionary<int, ReservationRow> upcomingReservations, CancellationToken token)
    {
        Dictionary<int, TableVisual> visualMap = visuals.ToDictionary(v => v.TableId, v => v);
        // The same open-order filter as the load query, applied in memory to the tracked orders.
        List<Order> activeOrders = _context.Orders.Local
            .Where(o => o.Status != OrderStatus.Paid)
            .Where(o => o.Status != OrderStatus.Cancelled && o.Status != OrderStatus.Closed)
            .Where(o => o.MergedIntoOrderId == null)
            .ToList();
        Dictionary<int, Order> activeOrderByTable = BuildActiveOrdersByTable(activeOrders);

        Tables.Clear();
        LayoutItems.Clear();

        foreach (var table in tables)
        {
            token.ThrowIfCancellationRequested();
            if (IsInternalTable(table.Name))
                continue;

            var vm = new TableItemViewModel(CloneTable(table));
            if (visualMap.TryGetValue(table.Id, out var visual))
            {
                vm.Shape = visual.Shape;
                vm.Rotation = visual.Rotation;
                vm.LabelOffsetX = visual.LabelOffsetX; vm.LabelOffsetY = visual.LabelOffsetY;
            }
            if (activeOrderByTable.TryGetValue(table.Id, out var activeOrder))
            {
                vm.AccountDisplayName = BuildAccountTableLabel(activeOrder);
                vm.HasJoinedTables = activeOrder.LinkedTables.Count(link => link.IsActive) > 1;
                vm.CurrentOrderId = activeOrder.Id;
                vm.CurrentTotal = activeOrder.Total;
                vm.WaiterName = activeOrder.User?.FullName ?? "Sin mesero";
                vm.OpenedAt = activeOrder.CreatedAt;
                vm.ItemCount = activeOrder.OrderItems.Where(i => i.Status != ItemStatus.Cancelled).Sum(i => i.Quantity);
                if (operationalByOrder.TryGetValue(activeOrder.Id, out var operational))
                {
                    vm.GuestCount = operational.GuestCount;
                    vm.ServiceStage = operational.ServiceStage;
                    vm.OrderChannel = operational.Channel;
                }
            }
            else if (upcomingReservations.TryGetValue(table.Id, out var reservation))
            {
                vm.UpcomingReservation = $"Reserva {reservation.ReservedFor:HH:mm} · {reservation.CustomerName} ({reservation.Guests})";
            }

            Tables.Add(vm);
        }

        foreach (var item in layoutItems)
        {
            token.ThrowIfCancellationRequested();
            LayoutItems.Add(new LayoutItemViewModel(CloneLayoutItem(item)));
        }
    }

    /// <summary>
    /// Walks the orders newest first and keeps, through TryAdd, the first order seen for each
    /// table, so the newest order wins when two open orders claim one table. For example, order 10
    /// (older, table 3) and order 12 (newer, table 3 plus an active link to table 5) map both 3 and
    /// 5 to order 12. Merged orders are skipped even when the caller passes them in.
    /// </summary>
    private static Dictionary<int, Order> BuildActiveOrdersByTable(IEnumerable<Order> orders)
    {
        var result = new Dictionary<int, Order>();
        foreach (var order in orders.OrderByDescending(o => o.CreatedAt))
        {
            if (order.MergedIntoOrderId.HasValue)
                continue;

            // La orden principal siempre mantiene una copia del enlace principal; aquí solo se agregan
            // enlaces ACTIVOS y visibles, para que una mesa separada quede libre en el mapa.
            if (order.TableId.HasValue)
                result.TryAdd(order.TableId.Value, order);

            foreach (var link in order.LinkedTables.Where(link => link.IsActive))
                result.TryAdd(link.TableId, order);
        }

        return result;
    }

    /// <summary>
    /// Builds the label shared by all tables of a joined account. Active link names are taken with
    /// the primary link first and then by name, with blank names and duplicates dropped.
    /// </summary>
    private static string BuildAccountTableLabel(Order order)
    {
        List<string> names = order.LinkedTables
            .Where(link => link.IsActive)
            .OrderByDescending(link => link.IsPrimary)
            .ThenBy(link => link.TableNameSnapshot)
            .Select(link => link.TableNameSnapshot)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct()
            .ToList();

        // Flujo viejo o migración incompleta: conservar el nombre principal de la orden si no existen
        // enlaces adicionales o si el snapshot quedó vacío por datos antiguos.
        if (names.Count < 2)
            return order.Table?.Name ?? names.FirstOrDefault() ?? string.Empty;

        // Se muestran solo sufijos, por ejemplo "Mesa 1:4:6", sin dos prefijos "Mesa".
        List<string> suffixes = names.Select(name => name.StartsWith("Mesa ", StringComparison.OrdinalIgnoreCase) ? name[5..] : name).ToList();
        return "Mesa " + string.Join(":", suffixes);
    }

    /// <summary>
    /// Refills Salons from the cache while reloads are suppressed. If the selected salon is not in
    /// the cache, the first cached name is selected without starting a load. An empty cache returns
    /// at once.
    /// </summary>
    private void RestoreCachedSalons()
    {
        if (_cachedSalons.Count == 0) return;
        _suppressSalonReload = true;
        try
        {
            Salons.Clear();
            foreach (string salon in _cachedSalons) Salons.Add(salon);
            if (!Salons.Contains(SelectedSalon, StringComparer.OrdinalIgnoreCase))
                SelectedSalon = _cachedSalons.FirstOrDefault() ?? "Principal";
        }
        finally { _suppressSalonReload = false; }
    }

    private static List<Table> CloneTables(IEnumerable<Table> source) => source.Select(CloneTable).ToList();

    /// <summary>
    /// Copies only the scalar fields listed, without navigation properties, so the copy does not
    /// depend on the context that loaded the original.
    /// </summary>
    private static Table CloneTable(Table table) => new()
    {
        Id = table.Id,
        Name = table.Name,
        SalonName = table.SalonName,
        Status = table.Status,
        Capacity = table.Capacity,
        XPosition = table.XPosition,
        YPosition = table.YPosition,
        Width = table.Width,
        Height = table.Height
    };

    /// <summary>
    /// Copies every visual field listed, including UpdatedAt, so a replayed snapshot shows the
    /// stored shape, rotation and label offsets.
    /// </summary>
    private static List<TableVisual> CloneVisuals(IEnumerable<TableVisual> source) => source.Select(v => new TableVisual
    {
        Id = v.Id,
        TableId = v.TableId,
        Shape = v.Shape,
        Rotation = v.Rotation,
        LabelOffsetX = v.LabelOffsetX,
        LabelOffsetY = v.LabelOffsetY,
        UpdatedAt = v.UpdatedAt
    }).ToList();

    private static List<LayoutItem> CloneLayoutItems(IEnumerable<LayoutItem> source) => source.Select(CloneLayoutItem).ToList();

    /// <summary>
    /// Copies the layout item fields listed, including its salon and creation time.
    /// </summary>
    private static LayoutItem CloneLayoutItem(LayoutItem item) => new()
    {
        Id = item.Id,
        Type = item.Type,
        XPosition = item.XPosition,
        YPosition = item.YPosition,
        Width = item.Width,
        Height = item.Height,
        Rotation = item.Rotation,
        SalonName = item.SalonName,
        CreatedAt = item.CreatedAt
    };

    /// <summary>
    /// Counts only the tables currently shown, so the figures cover the selected salon and leave
    /// out internal tables. A table whose status is not one of the three counted values adds to no
    /// count. It has to run after every in-place status change, as the event handler and the
    /// commands do.
    /// </summary>
    private void UpdateSummary()
    {
        FreeTableCount = Tables.Count(t => t.Status == TableStatus.Free);
        OccupiedTableCount = Tables.Count(t => t.Status == TableStatus.Occupied);
        BillOpenTableCount = Tables.Count(t => t.Status == TableStatus.BillOpen);
        ActiveSalesTotal = Tables.Sum(t => t.CurrentTotal);
        UpcomingReservationCount = Tables.Count(t => !string.IsNullOrWhiteSpace(t.UpcomingReservation));
    }

    /// <summary>
    /// Runs on a worker thread from LoadTablesAsync. EnsureCreated runs first, and each following
    /// SQL statement checks whether its table, index or column exists, so running it on every load
    /// changes nothing on an up-to-date database. Errors are appended to startup_log.txt, relative
    /// to the current directory, and the load continues.
    /// </summary>
    private void EnsureLayoutTables()
    {
        // Usa el contexto de diseño: crea la tabla de visuales, su índice y las columnas que falten.
        try
        {
            _layoutContext.Database.EnsureCreated();
            _layoutContext.Database.ExecuteSqlRaw(@"
                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='TableVisuals' AND xtype='U')
                    CREATE TABLE [TableVisuals] (
                        [Id] int NOT NULL IDENTITY,
                        [TableId] int NOT NULL,
                        [Shape] int NOT NULL,
                        [Rotation] float NOT NULL,
                        [LabelOffsetX] float NOT NULL DEFAULT(0),
                        [LabelOffsetY] float NOT NULL DEFAULT(0),
                        [UpdatedAt] datetime2 NOT NULL,
                        CONSTRAINT [PK_TableVisuals] PRIMARY KEY ([Id])
                    );
                    IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name='IX_TableVisuals_TableId' AND object_id = OBJECT_ID('TableVisuals'))
                    CREATE UNIQUE INDEX [IX_TableVisuals_TableId] ON [TableVisuals]([TableId]);

                    IF COL_LENGTH('TableVisuals', 'LabelOffsetX') IS NULL
                        ALTER TABLE [TableVisuals] ADD [LabelOffsetX] float NOT NULL DEFAULT(0);
                    IF COL_LENGTH('TableVisuals', 'LabelOffsetY') IS NULL
                        ALTER TABLE [TableVisuals] ADD [LabelOffsetY] float NOT NULL DEFAULT(0);
                    IF COL_LENGTH('LayoutItems', 'SalonName') IS NULL
                        ALTER TABLE [LayoutItems] ADD [SalonName] nvarchar(80) NOT NULL DEFAULT('Principal');
                ");
        }
        catch (Exception ex)
        {
            File.AppendAllText("startup_log.txt", "EnsureLayoutTables (Sales) failed: " + ex.Message + "\n");
        }
    }

    /// <summary>
    /// Maps null, empty and whitespace-only names to "Principal" and trims the others, so "
    /// Terraza " becomes "Terraza".
    /// </summary>
    private static string NormalizeSalon(string? value) => string.IsNullOrWhiteSpace(value) ? "Principal" : value.Trim();

    /// <summary>
    /// Existing rows get "Principal" through the column default when the column is added. The
    /// statement runs on every load and does nothing once the column exists.
    /// </summary>
    private async Task EnsureRestaurantSalonColumnAsync(CancellationToken token)
    {
        await _context.Database.ExecuteSqlRawAsync("""
                IF COL_LENGTH('dbo.Tables', 'SalonName') IS NULL
                    ALTER TABLE dbo.Tables ADD SalonName nvarchar(80) NOT NULL DEFAULT('Principal');
            """, token);
    }

    /// <summary>
    /// Collects salon names from non-internal tables and from layout items, normalizes them, adds
    /// "Principal", removes duplicates that differ only in case, and sorts the result. For example,
    /// table salons "Terraza" and null with the layout salon "terraza" give "Principal" and
    /// "Terraza", because Distinct keeps the first spelling it sees.
    /// </summary>
    private async Task LoadSalonsAsync(CancellationToken token)
    {
        string currentSalon = NormalizeSalon(SelectedSalon);

        // Las consultas se ejecutan una tras otra.
        List<string> tableSalons = await _context.Tables
            .AsNoTracking()
            .Where(t => t.Name != "TAKEAWAY_INTERNAL" && t.Name != "PARA LLEVAR" && t.Name != "PEDIDOS_INTERNAL")
            .Select(t => t.SalonName)
            .ToListAsync(token);

        List<string> layoutSalons = await _layoutContext.LayoutItems
            .AsNoTracking()
            .Select(i => i.SalonName)
            .ToListAsync(token);

        List<string> salons = tableSalons.Concat(layoutSalons)
            .Select(NormalizeSalon)
            .Append("Principal")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s)
            .ToList();

        // Reloads are suppressed while Salons is rebuilt. Otherwise assigning SelectedSalon would
        // start another LoadTablesAsync, which would wait on the semaphore held by this load and
        // then load the salon again.
        _suppressSalonReload = true;
        try
        {
            Salons.Clear();
            foreach (var salon in salons) Salons.Add(salon);
            _cachedSalons = salons.ToList();
            // A selected salon that no longer exists falls back to "Principal", which the list
            // always contains.
            SelectedSalon = salons.Contains(currentSalon, StringComparer.OrdinalIgnoreCase) ? currentSalon : "Principal";
        }
        finally { _suppressSalonReload = false; }
    }

    /// <summary>
    /// Sizes the canvas to the furthest right and bottom edge of any table or layout item plus a
    /// 100-unit margin, with minimums of 800 by 600, and counts NaN sizes as zero. A table at X 900
    /// with width 120 ends at 1020, so the width becomes 1120; if nothing goes past X 500, the
    /// width stays 800.
    /// </summary>
    private void RecomputeVirtualSize()
    {
        double maxWidth = 0;
        double maxHeight = 0;

        foreach (var table in Tables)
        {
            double w = double.IsNaN(table.Width) ? 0 : table.Width;
            double h = double.IsNaN(table.Height) ? 0 : table.Height;
            maxWidth = Math.Max(maxWidth, table.X + w);
            maxHeight = Math.Max(maxHeight, table.Y + h);
        }

        foreach (var item in LayoutItems)
        {
            double w = double.IsNaN(item.Width) ? 0 : item.Width;
            double h = double.IsNaN(item.Height) ? 0 : item.Height;
            maxWidth = Math.Max(maxWidth, item.X + w);
            maxHeight = Math.Max(maxHeight, item.Y + h);
        }

        maxWidth = Math.Max(maxWidth + 100, 800);
        maxHeight = Math.Max(maxHeight + 100, 600);

        VirtualWidth = maxWidth;
        VirtualHeight = maxHeight;
    }

    /// <summary>
    /// Hook generated for SelectedSalon. The load is started without being awaited, so
    /// LoadTablesAsync handles its own errors.
    /// </summary>
    partial void OnSelectedSalonChanged(string value)
    {
        if (!_suppressSalonReload) _ = LoadTablesAsync();
    }

    /// <summary>
    /// Names are compared here without regard to case, while the database queries compare the same
    /// three names with plain equality.
    /// </summary>
    private static bool IsInternalTable(string? name)
    {
        return string.Equals(name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "PARA LLEVAR", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "PEDIDOS_INTERNAL", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A free table asks for confirmation and a waiter, then opens an account. Any other status
    /// goes to the order screen with the table id and the current order id, or 0 when the table has
    /// none.
    /// </summary>
    [RelayCommand]
    private async Task TableClick(TableItemViewModel? tableVm)
    {
        if (tableVm == null) return;

        if (tableVm.Status == TableStatus.Free)
        {
            if (MessageBox.Show($"¿Desea abrir una cuenta para la {tableVm.Name}?", "Abrir Mesa", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The waiter list loads before the dialog opens. Declining the confirmation,
                // cancelling the picker or choosing no waiter leaves the table untouched.
                var selectWaiterVm = new SelectWaiterViewModel(_context);
                await selectWaiterVm.LoadAsync();
                var win = new SelectWaiterWindow(selectWaiterVm) { Owner = Application.Current.MainWindow };

                if (win.ShowDialog() == true && selectWaiterVm.Seleccionado != null)
                {
                    await OpenTable(tableVm, selectWaiterVm.Seleccionado.Id);
                }
            }
        }
        else
        {
            // Mesa ocupada: ir a la orden de esa mesa.
            _mainViewModel.NavigateCommand.Execute(new Tuple<string, object?>("Order", new Tuple<int, int>(tableVm.Id, tableVm.CurrentOrderId.GetValueOrDefault())));
        }
    }

    [RelayCommand]
    private void OpenBarAccounts()
    {
        // Navega a las cuentas de bar.
        _mainViewModel.NavigateCommand.Execute("Cuentas de bar");
    }

    /// <summary>
    /// Joins another table to the account of this table. The order is read again to confirm that
    /// this table is its main table, so the action cannot start from a joined table. Every other
    /// non-internal table of any salon is offered, labelled with its salon, its name and whether it
    /// is free or occupied.
    /// </summary>
    [RelayCommand]
    private async Task MoveOrJoinTable(TableItemViewModel? tableVm)
    {
        if (tableVm?.CurrentOrderId is null)
            return;

        Order? order = await _context.Orders
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == tableVm.CurrentOrderId.Value);

        int? mainTableId = order?.TableId;
        if (mainTableId != tableVm.Id)
        {
            MessageBox.Show("Para juntar otra mesa, inicia la acción desde la mesa principal de la cuenta.",
                "Juntar mesas", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var choices = (await _context.Tables
            .AsNoTracking()
            .Where(table => table.Id != tableVm.Id
                && table.Name != "TAKEAWAY_INTERNAL"
                && table.Name != "PARA LLEVAR"
                && table.Name != "PEDIDOS_INTERNAL")
            .OrderBy(table => table.SalonName).ThenBy(table => table.Name)
            .Select(table => new TableAccountTarget(
                table.Id,
                $"{table.SalonName} · {table.Name} · {(table.Status == TableStatus.Free ? "Libre" : "Ocupada")}"))
            .ToListAsync());

        var dialog = new TableAccountTargetWindow(
            "Juntar mesa a esta cuenta",
            $"{tableVm.Name} seguirá siendo la mesa principal. La mesa elegida se agregará al grupo; si ya tiene una cuenta, sus consumos y pagos se integrarán aquí.",
            choices)
        { Owner = Application.Current.MainWindow };

        if (dialog.ShowDialog() != true || dialog.SelectedId is null)
            return;

        try
        {
            // The current user id, or 0 when no user is set, goes to the account service. The map
            // is reloaded only when the merge succeeds.
            await _accountService.MergeTablesAsync(tableVm.Id, dialog.SelectedId.Value,
                _mainViewModel.CurrentUser?.Id ?? 0);
            await LoadTablesAsync();
        }
        catch (Exception ex)
        {
            // GetBaseException shows the innermost message, such as the database error behind a
            // wrapped update failure.
            MessageBox.Show(ex.GetBaseException().Message, "Juntar mesas", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Offers only the active, non-primary links of the table's current order, so the main table
    /// can never be chosen for separation. When the order has no such links the dialog still opens
    /// with an empty list.
    /// </summary>
    [RelayCommand]
    private async Task SeparateJoinedTable(TableItemViewModel? tableVm)
    {
        if (tableVm?.CurrentOrderId is null)
            return;
        List<OrderTableLink> links = await _context.OrderTableLinks.AsNoTracking()
            .Where(link => link.OrderId == tableVm.CurrentOrderId && link.IsActive && !link.IsPrimary)
            .OrderBy(link => link.TableNameSnapshot)
            .ToListAsync();
        var dialog = new TableAccountTargetWindow("Separar mesa", "La mesa seleccionada recuperará solo los productos que fueron capturados originalmente en ella. No es posible separarla después de registrar pagos.",
            links.Select(link => new TableAccountTarget(link.TableId, link.TableNameSnapshot))) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true || dialog.SelectedId is null)
            return;
        try
        {
            await _accountService.SeparateTableAsync(tableVm.CurrentOrderId.Value, dialog.SelectedId.Value, _mainViewModel.CurrentUser?.Id ?? 0);
            await LoadTablesAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.GetBaseException().Message, "Separar mesa", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Hands the current account to another waiter chosen in the waiter dialog, then reloads the
    /// map. A table with no current order returns at once.
    /// </summary>
    [RelayCommand]
    private async Task TransferTableResponsibility(TableItemViewModel? tableVm)
    {
        if (tableVm?.CurrentOrderId is null) return;
        var vm = new SelectWaiterViewModel(_context);
        await vm.LoadAsync();
        var dialog = new Views.SelectWaiterWindow(vm) { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true || dialog.SelectedWaiter is null) return;
        try
        {
            await _accountService.TransferResponsibilityAsync(tableVm.CurrentOrderId.Value, dialog.SelectedWaiter.Id,
                _mainViewModel.CurrentUser?.Id ?? 0);
            await LoadTablesAsync();
        }
        catch (Exception ex) { MessageBox.Show("No se pudo transferir la cuenta: " + ex.GetBaseException().Message, "Transferir cuenta", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Lists the non-cancelled lines of the current order as quantity, product name and line total
    /// in the current culture's currency format; 2 units at 3.50 give a total of 7.00. A table with
    /// no order opens the window with an empty list.
    /// </summary>
    [RelayCommand]
    private async Task ShowTableDetails(TableItemViewModel? tableVm)
    {
        if (tableVm is null)
            return;
        var items = new List<string>();
        if (tableVm.CurrentOrderId is int orderId)
        {
            items = await _context.OrderItems.AsNoTracking().Include(i => i.Product)
                .Where(i => i.OrderId == orderId && i.Status != ItemStatus.Cancelled)
                .OrderBy(i => i.Product.Name)
                .Select(i => string.Format("{0} x {1}  ({2:C})", i.Quantity, i.Product.Name, i.UnitPrice * i.Quantity))
                .ToListAsync();
        }
        new TableDetailsWindow(tableVm, items) { Owner = Application.Current.MainWindow }.ShowDialog();
    }

    /// <summary>
    /// Saves the guest count, service stage, channel and customer name of the current order with an
    /// empty external reference and the current user. Only the view model is updated afterwards;
    /// the map is not reloaded. If saving throws, the view model keeps its old values.
    /// </summary>
    [RelayCommand]
    private async Task EditTableOperation(TableItemViewModel? tableVm)
    {
        if (tableVm?.CurrentOrderId is null)
        {
            MessageBox.Show("Abre primero una cuenta en la mesa.", "Mesa", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new TableOperationWindow(tableVm.GuestCount, tableVm.ServiceStage, tableVm.OrderChannel)
        { Owner = Application.Current.MainWindow };
        if (dialog.ShowDialog() != true)
            return;

        await _operations.SaveTableOperationAsync(
            tableVm.CurrentOrderId.Value, dialog.GuestCount, dialog.ServiceStage, dialog.Channel,
            dialog.CustomerName, string.Empty, _mainViewModel.CurrentUser?.Id ?? 0,
            _mainViewModel.CurrentUser?.FullName ?? string.Empty);

        tableVm.GuestCount = dialog.GuestCount;
        tableVm.ServiceStage = dialog.ServiceStage;
        tableVm.OrderChannel = dialog.Channel;
    }

    /// <summary>
    /// Frees a table whose open accounts are empty. Orders found through the table id or through an
    /// active link are checked, and any non-cancelled item or any payment on any of them stops the
    /// action. Otherwise each order's linked tables are marked free, its operational details are
    /// deleted right away by SQL, and the order removal and status changes are saved together
    /// later.
    /// </summary>
    [RelayCommand]
    private async Task FreeTable(TableItemViewModel? tableVm)
    {
        if (tableVm == null)
            return;

        try
        {
            var table = await _context.Tables.FindAsync(tableVm.Id);
            if (table == null)
                return;

            List<int> orderIds = await _context.OrderTableLinks.AsNoTracking()
                .Where(link => link.IsActive && link.TableId == tableVm.Id)
                .Select(link => link.OrderId)
                .ToListAsync();

            var activeOrders = await _context.Orders
                .Include(o => o.OrderItems)
                .Include(o => o.Payments)
                .Where(o => (o.TableId == tableVm.Id || orderIds.Contains(o.Id)) && o.MergedIntoOrderId == null)
                .Where(o => o.Status != OrderStatus.Paid && o.Status != OrderStatus.Cancelled && o.Status != OrderStatus.Closed)
                .ToListAsync();

            // An order that has only cancelled items and no payments counts as empty and is
            // deleted.
            if (activeOrders.Any(ord => ord.OrderItems.Any(i => i.Status != ItemStatus.Cancelled) || ord.Payments.Any()))
            {
                MessageBox.Show(
                    "La mesa tiene una cuenta con productos o pagos. Debe cobrarse, transferirse o anularse desde el flujo correspondiente.",
                    "No se puede liberar", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            foreach (var ord in activeOrders)
            {
                List<int> linkedTableIds = await _context.OrderTableLinks
                    .Where(link => link.OrderId == ord.Id && link.IsActive)
                    .Select(link => link.TableId)
                    .ToListAsync();
                foreach (int linkedTableId in linkedTableIds)
                {
                    var linkedTable = await _context.Tables.FindAsync(linkedTableId);
                    if (linkedTable is not null)
                        linkedTable.Status = TableStatus.Free;
                }
                // This delete runs at once, outside the SaveChangesAsync below.
                await _context.Database.ExecuteSqlRawAsync(
                    "IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NOT NULL DELETE FROM dbo.OrderOperationalDetails WHERE OrderId = {0}",
                    ord.Id);
                _context.Orders.Remove(ord);
            }

            table.Status = TableStatus.Free;
            tableVm.Status = TableStatus.Free;
            tableVm.ClearOperationalData();
            UpdateSummary();
            // Order removals and table status changes are written here in one call. The hub
            // message and the local event follow only if the call succeeds.
            await _context.SaveChangesAsync();
            // Avisa a las demás estaciones que la mesa quedó libre.
            var hub = KdsServerHost.PosHubContext;
            // When the hub context is null only the local event is raised.
            if (hub != null)
                await hub.Clients.All.SendAsync("TableFreed", new KdsTableStatusEventDto { TableId = table.Id, TableName = table.Name, Status = (int)table.Status });
            // On a non-client station this also reaches this view model's own handler, which sets
            // the same status again and recomputes the summary.
            KdsServerHost.RaiseTableStatusChanged(table.Id, table.Status);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al liberar mesa: " + ex.Message);
        }
    }

    /// <summary>
    /// Opens a new account inside a serializable transaction run by the provider's execution
    /// strategy, which may run the lambda again after a transient failure. The lambda returns null
    /// when the table already has an open order, directly or through an active link. Otherwise it
    /// marks the table occupied, adds an order with a primary active link, and saves and commits
    /// them together. Afterwards the optional operational row is written, the view model is filled,
    /// other stations are notified and the order screen opens.
    /// </summary>
    private async Task OpenTable(TableItemViewModel tableVm, int waiterUserId)
    {
        try
        {
            IExecutionStrategy executionStrategy = _context.Database.CreateExecutionStrategy();
            bool hasActiveOrder = false;
            Order? orden = await executionStrategy.ExecuteAsync(async () =>
            {
                Table? tableToUpdate = null;
                Order? newOrder = null;
                OrderTableLink? tableLink = null;
                // La transacción se ejecuta dentro de la estrategia de ejecución del proveedor,
                // que no admite una transacción iniciada fuera de ella.
                await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
                try
                {
                    // Serializable isolation keeps the rows read by these checks locked until
                    // commit, so two stations opening the same table cannot both pass the check
                    // and insert an order.
                    hasActiveOrder = await _context.Orders.AnyAsync(o =>
                        o.MergedIntoOrderId == null && o.TableId == tableVm.Id && o.Status != OrderStatus.Paid && o.Status != OrderStatus.Cancelled && o.Status != OrderStatus.Closed);
                    if (!hasActiveOrder)
                        hasActiveOrder = await _context.OrderTableLinks.AnyAsync(link =>
                            link.IsActive && link.TableId == tableVm.Id && link.Order.Status != OrderStatus.Paid && link.Order.Status != OrderStatus.Cancelled && link.Order.Status != OrderStatus.Closed);
                    if (hasActiveOrder)
                    {
                        // Returning null instead of throwing ends the strategy without a retry and
                        // tells the caller the table is occupied.
                        await transaction.RollbackAsync();
                        return null;
                    }

                    tableToUpdate = await _context.Tables.FindAsync(tableVm.Id);
                    if (tableToUpdate == null)
                        throw new InvalidOperationException("La mesa ya no existe. Actualiza el mapa de mesas e inténtalo de nuevo.");

                    tableToUpdate.Status = TableStatus.Occupied;
                    newOrder = new Order
                    {
                        TableId = tableToUpdate.Id,
                        ServiceMode = OrderServiceMode.Table,
                        UserId = waiterUserId,
                        Status = OrderStatus.Open,
                        CreatedAt = DateTime.Now
                    };
                    // The link records the primary flag and the table name at this moment; the
                    // joined-account label reads that name later.
                    tableLink = new OrderTableLink
                    {
                        Order = newOrder, Table = tableToUpdate, TableId = tableToUpdate.Id,
                        IsPrimary = true, IsActive = true,
                        LinkedByUserId = waiterUserId, LinkedAt = DateTime.Now,
                        TableNameSnapshot = tableToUpdate.Name
                    };
                    _context.Orders.Add(newOrder);
                    _context.OrderTableLinks.Add(tableLink);
                    await _context.SaveChangesAsync();
                    await transaction.CommitAsync();
                    return newOrder;
                }
                catch (Exception)
                {
                    try { await transaction.RollbackAsync(); } catch { }
                    // SaveChangesAsync deja las entidades nuevas en el contexto local. Al revertir
                    // la base de datos también se descartan aquí, para que un reintento no
                    // duplique el enlace mesa-comanda ni conserve el estado de mesa cambiado.
                    if (tableLink is not null)
                        _context.Entry(tableLink).State = EntityState.Detached;
                    if (newOrder is not null)
                        _context.Entry(newOrder).State = EntityState.Detached;
                    if (tableToUpdate is not null)
                    {
                        var statusEntry = _context.Entry(tableToUpdate).Property(value => value.Status);
                        statusEntry.CurrentValue = statusEntry.OriginalValue;
                        statusEntry.IsModified = false;
                    }
                    throw;
                }
            });

            // The map is reloaded before the message, so the table already shows its real state
            // when the message appears.
            if (orden is null)
            {
                await LoadTablesAsync();
                MessageBox.Show("La mesa ya tiene una cuenta activa.", "Mesa ocupada", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // FindAsync returns the table the transaction tracked and changed, so its status is
            // already Occupied here.
            var openedTable = await _context.Tables.FindAsync(tableVm.Id);
            // Refleja en la UI la mesa ocupada.
            tableVm.Status = TableStatus.Occupied;
            if (openedTable is not null)
            {
                // La operación inicial deja registrados los datos operativos de la mesa
                // aunque todavía no se ingrese el número de comensales.
                try { await _operations.SaveTableOperationAsync(orden.Id, 1, "Ordenando", "Salón", string.Empty, string.Empty, waiterUserId, tableVm.WaiterName); }
                catch (Exception) { /* datos operativos opcionales; la mesa ya quedó abierta */ }

                tableVm.CurrentOrderId = orden.Id;
                tableVm.CurrentTotal = 0m;
                // The waiter's name is looked up by id, and a missing user shows "Sin mesero".
                User? user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == waiterUserId);
                tableVm.WaiterName = user?.FullName ?? "Sin mesero";
                tableVm.OpenedAt = orden.CreatedAt;
                tableVm.ItemCount = 0;
                UpdateSummary();

                var hub = KdsServerHost.PosHubContext;
                if (hub != null)
                    await hub.Clients.All.SendAsync("TableOpened", new KdsTableOpenedEventDto { TableId = openedTable.Id, TableName = openedTable.Name, Status = (int)openedTable.Status, OrderId = orden.Id, WaiterUserId = waiterUserId });
                // Mandamos cambio de mesa a quien este viendo esta pagina.
                KdsServerHost.RaiseTableStatusChanged(openedTable.Id, openedTable.Status);
                // Navigates with the table id only, while TableClick also passes the order id.
                _mainViewModel.NavigateCommand.Execute(new Tuple<string, object?>("Order", tableVm.Id));
            }
        }
        catch (Exception ex)
        {
            // Rolls back any transaction still open on the context when a failure escaped the
            // strategy.
            if (_context.Database.CurrentTransaction is not null)
                await _context.Database.CurrentTransaction.RollbackAsync();

            MessageBox.Show("Error al abrir mesa: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);

            // Detaches orders and links still marked Added, so the next SaveChangesAsync on this
            // shared context does not insert them.
            foreach (var link in _context.ChangeTracker.Entries<OrderTableLink>().Where(value => value.State == EntityState.Added).ToArray())
                link.State = EntityState.Detached;
            foreach (var order in _context.ChangeTracker.Entries<Order>().Where(value => value.State == EntityState.Added).ToArray())
                order.State = EntityState.Detached;

            // If the reload throws, the tile is at least shown as free.
            try { await LoadTablesAsync(); }
            catch { tableVm.Status = TableStatus.Free; }
        }
    }

    /// <summary>
    /// Treats every SqlException, whatever its error, and every timeout or cancellation as a
    /// connectivity failure. After that it follows the inner exception, and matches English and
    /// Spanish message fragments only when there is no inner exception. An
    /// InvalidOperationException wrapping a SqlException returns true, and a message such as
    /// "Execution Timeout Expired" with no inner exception matches "timeout".
    /// </summary>
    internal static bool IsTransientConnectivityException(Exception ex)
    {
        if (ex is SqlException) return true;
        if (ex is TimeoutException) return true;
        if (ex is OperationCanceledException) return true;
        if (ex is TaskCanceledException) return true;
        if (ex is DbUpdateException du && du.InnerException != null)
            return IsTransientConnectivityException(du.InnerException);
        if (ex.InnerException != null)
            return IsTransientConnectivityException(ex.InnerException);
        // Mensajes típicos de desconexión o tiempo de espera.
        var m = ex.Message ?? "";
        if (m.Contains("disposed context", StringComparison.OrdinalIgnoreCase)) return true;
        if (m.Contains("Cannot access a disposed context", StringComparison.OrdinalIgnoreCase)) return true;
        if (m.Contains("tiempo de espera", StringComparison.OrdinalIgnoreCase)) return true;
        if (m.Contains("timeout", StringComparison.OrdinalIgnoreCase)) return true;
        if (m.Contains("network-related", StringComparison.OrdinalIgnoreCase)) return true;
        if (m.Contains("error de red", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
