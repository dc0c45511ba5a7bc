/*
 * Drives the main shell window of the point-of-sale client. It exposes the signed-in user's
 * section permissions, a live clock, dashboard counters and an online/pending-sync indicator, and
 * it swaps the page view shown in the shell. The constructor loads the current user and terminal,
 * then starts dispatcher timers: every second for the clock, every 15 seconds for dashboard
 * metrics, and every 3 seconds for connectivity and outbox sync unless the station is Standalone.
 * Navigate handles one page change at a time, creates a fresh DI scope for each attempt and passes
 * it to CommitNavigation, which keeps that scope alive with the new view and disposes the previous
 * view model and scope. Other commands reprint the newest payment's ticket, log out and back in
 * through a modal login window, and download an update installer that a batch script starts once
 * this process has exited.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Security;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Helpers.Licensing;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Client.Features.Navigation;
using RestaurantPOS.Client.Features.Dashboard;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IAuthenticationService _authService;
    private readonly IServiceProvider _serviceProvider;
    private readonly TerminalContext _terminalContext;
    private readonly OfflineOutboxService _offlineOutboxService;
    private readonly SqlConnectivityService _sqlConnectivityService;
    private readonly StationSettingsService _stationSettingsService;
    private readonly DashboardMetricsService _dashboardMetricsService;
    /// <summary>
    /// Lets only one navigation run at a time. Navigate awaits it before doing any work and
    /// releases it in its finally block, so quick repeated clicks run one after another instead of
    /// interleaving scope swaps.
    /// </summary>
    private readonly SemaphoreSlim _navigationSemaphore = new(1, 1);
    /// <summary>
    /// Scope that owns the services of the view now on screen. Only CommitNavigation replaces it,
    /// and it disposes the old scope after the new view is in place.
    /// </summary>
    private IServiceScope? _navigationScope;
    /// <summary>
    /// Lazily built set of section keys for a cashier, where null means not yet computed.
    /// OnCurrentUserChanged resets it so that a different user's sections are parsed again.
    /// </summary>
    private HashSet<string>? _cashierAllowedSectionsCache;

    /// <summary>
    /// Assigning this runs the generated OnCurrentUserChanged hook, which clears the section cache
    /// and raises change events for every permission property.
    /// </summary>
    [ObservableProperty]
    private User? _currentUser;

    [ObservableProperty]
    private string _currentPageTitle = "Inicio";

    [ObservableProperty]
    private string _currentNavigationKey = "Inicio";

    /// <summary>
    /// Holds the page view bound into the shell. CommitNavigation disposes the previous view's
    /// DataContext if it implements IDisposable.
    /// </summary>
    [ObservableProperty]
    private object? _currentView;

    [ObservableProperty]
    private bool _isOptionsExpanded;

    [ObservableProperty]
    private bool _isClockMenuOpen;

    /// <summary>
    /// This counter and the following dashboard counters are written only by RefreshDashboardAsync.
    /// </summary>
    [ObservableProperty]
    private int _freeTablesCount;

    [ObservableProperty]
    private int _occupiedTablesCount;

    [ObservableProperty]
    private int _preparingCount;

    [ObservableProperty]
    private int _readyCount;

    [ObservableProperty]
    private int _billOpenTablesCount;

    [ObservableProperty]
    private int _stockAlertsCount;

    /// <summary>
    /// Cleared and rebuilt from the metrics snapshot on each successful dashboard refresh.
    /// </summary>
    public ObservableCollection<ActiveTableInfo> ActiveTables { get; } = new();

    [ObservableProperty]
    private string _dateDisplay = "";

    [ObservableProperty]
    private string _timeDisplay = "";

    [ObservableProperty]
    private string _terminalDisplayName = "";

    /// <summary>
    /// Starts as true. In Standalone mode nothing changes it afterwards.
    /// </summary>
    [ObservableProperty]
    private bool _isOnline = true;

    [ObservableProperty]
    private int _pendingSyncCount = 0;

    /// <summary>
    /// False only when the station settings say Standalone. In that case no connectivity timer
    /// exists.
    /// </summary>
    [ObservableProperty]
    private bool _showOnlineStatus = true;

    /// <summary>
    /// Stops CheckForUpdates from starting a second check while one is still running.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdating;

    public bool IsAdmin => CurrentUser?.Role == UserRole.Admin;

    /// <summary>
    /// Admins count as cashiers too, so this is true for either role.
    /// </summary>
    public bool IsCashier => CurrentUser?.Role == UserRole.Cashier || IsAdmin;

    public bool CanAccessUsers => IsAdmin;

    /// <summary>
    /// Splits a semicolon-separated list into a case-insensitive set. For example, " Ventas; caja
    /// ;;VENTAS" gives two entries, and a lookup of "Caja" matches. A null or blank input gives an
    /// empty set.
    /// </summary>
    private static HashSet<string> ParseAllowedSections(string? raw)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
            return set;

        var parts = raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var part in parts)
        {
            if (!string.IsNullOrWhiteSpace(part))
                set.Add(part);
        }
        return set;
    }

    /// <summary>
    /// Used when a cashier has no stored sections. It leaves out Productos, Inventario, Formato de
    /// Ticket and Respaldo, so a cashier reaches those only if they are listed explicitly.
    /// </summary>
    private static HashSet<string> GetDefaultCashierAllowedSections()
    {
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Ventas",
            "Para Llevar",
            "Pedidos",
            "Clientes",
            "Cocina",
            "Promociones",
            "Caja",
            "Reportes",
            "Configuracion"
        };
    }

    /// <summary>
    /// Parses the user's stored list once and caches the result. A list that parses to nothing
    /// falls back to the defaults, so an empty setting means the default sections rather than no
    /// access.
    /// </summary>
    private HashSet<string> GetCashierAllowedSections()
    {
        if (_cashierAllowedSectionsCache != null)
            return _cashierAllowedSectionsCache;

        var fromUser = ParseAllowedSections(CurrentUser?.CashierAllowedSections);
        _cashierAllowedSectionsCache = fromUser.Count == 0
            ? GetDefaultCashierAllowedSections()
            : fromUser;

        return _cashierAllowedSectionsCache;
    }

    /// <summary>
    /// Admins pass every key. Any other non-cashier role, or no user at all, fails every key.
    /// Cashiers are checked against the cached set, ignoring case.
    /// </summary>
    private bool IsCashierSectionAllowed(string key)
    {
        if (IsAdmin)
            return true;

        if (CurrentUser?.Role != UserRole.Cashier)
            return false;

        var allowed = GetCashierAllowedSections();
        return allowed.Contains(key);
    }

    /// <summary>
    /// These key strings must match the entries stored in a cashier's allowed-sections text,
    /// ignoring case, or the section stays hidden.
    /// </summary>
    public bool CanAccessSales => IsCashierSectionAllowed("Ventas");
    public bool CanAccessTakeaway => IsCashierSectionAllowed("Para Llevar");
    public bool CanAccessPedidos => IsCashierSectionAllowed("Pedidos");
    public bool CanAccessCustomers => IsCashierSectionAllowed("Clientes");
    public bool CanAccessKitchen => IsCashierSectionAllowed("Cocina");
    public bool CanAccessPromotions => IsCashierSectionAllowed("Promociones");
    public bool CanAccessCashControl => IsCashierSectionAllowed("Caja");
    public bool CanAccessReports => IsCashierSectionAllowed("Reportes");
    public bool CanAccessSettings => IsCashierSectionAllowed("Configuracion");
    public bool CanAccessProducts => IsCashierSectionAllowed("Productos");
    public bool CanAccessInventory => IsCashierSectionAllowed("Inventario");
    public bool CanAccessTicketFormat => IsCashierSectionAllowed("Formato de Ticket");
    public bool CanAccessBackup => IsCashierSectionAllowed("Respaldo");
    /// <summary>
    /// Also used as the CanExecute condition of CheckForUpdatesCommand.
    /// </summary>
    public bool CanCheckForUpdates => IsAdmin;
    public bool CanAccessAdmin => IsAdmin;

    public MainViewModel(
        IAuthenticationService authService,
        IServiceProvider serviceProvider,
        TerminalContext terminalContext,
        OfflineOutboxService offlineOutboxService,
        SqlConnectivityService sqlConnectivityService,
        StationSettingsService stationSettingsService,
        DashboardMetricsService dashboardMetricsService)
    {
        _authService = authService;
        _serviceProvider = serviceProvider;
        _terminalContext = terminalContext;
        _offlineOutboxService = offlineOutboxService;
        _sqlConnectivityService = sqlConnectivityService;
        _stationSettingsService = stationSettingsService;
        _dashboardMetricsService = dashboardMetricsService;

        // The user and terminal name are read once here. Later logins update CurrentUser through
        // Logout, and the online timer refreshes the name.
        CurrentUser = _authService.GetCurrentUser();
        TerminalDisplayName = _terminalContext.GetDisplayName();

        // Raises change notifications for each derived permission so that bindings read them
        // against the user just loaded.
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(IsCashier));
        OnPropertyChanged(nameof(CanAccessAdmin));
        OnPropertyChanged(nameof(CanAccessSettings));
        OnPropertyChanged(nameof(CanAccessReports));
        OnPropertyChanged(nameof(CanAccessUsers));
        OnPropertyChanged(nameof(CanAccessProducts));
        OnPropertyChanged(nameof(CanAccessPromotions));
        OnPropertyChanged(nameof(CanAccessTicketFormat));
        OnPropertyChanged(nameof(CanAccessInventory));
        OnPropertyChanged(nameof(CanAccessSales));
        OnPropertyChanged(nameof(CanAccessCashControl));
        OnPropertyChanged(nameof(CanAccessKitchen));
        OnPropertyChanged(nameof(CanAccessTakeaway));
        OnPropertyChanged(nameof(CanAccessPedidos));
        OnPropertyChanged(nameof(CanAccessCustomers));
        OnPropertyChanged(nameof(CanAccessBackup));
        OnPropertyChanged(nameof(CanCheckForUpdates));

        // Clock Timer (Every second)
        var clockTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // The first tick comes one second after start, so the date and time texts stay empty until
        // then.
        clockTimer.Tick += (s, e) =>
        {
            var now = DateTime.Now;
            DateDisplay = now.ToLongDateString();
            TimeDisplay = now.ToString("HH:mm:ss");
        };
        clockTimer.Start();

        var dashboardTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(15)
        };
        // Skips a tick while the previous refresh is still awaiting. Ticks and their continuations
        // run on the dispatcher thread, so this plain local flag is enough. The first automatic
        // refresh happens 15 seconds after start, unless ToggleOptions or Logout refreshes sooner.
        var dashboardRefreshing = false;
        dashboardTimer.Tick += async (_, _) =>
        {
            if (dashboardRefreshing) return;
            dashboardRefreshing = true;
            try
            {
                await RefreshDashboardAsync();
            }
            finally
            {
                dashboardRefreshing = false;
            }
        };
        dashboardTimer.Start();

        // In Standalone mode no connectivity timer is started and the indicator is fixed at online with
        // nothing pending.
        var stationSettings = _stationSettingsService.GetSettings();
        ShowOnlineStatus = stationSettings.Mode != StationMode.Standalone;
        if (!ShowOnlineStatus)
        {
            IsOnline = true;
            PendingSyncCount = 0;
            return;
        }

        // Connectivity is polled every 3 seconds, and the pending count is re-read each time.
        var onlineTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(3)
        };
        // Same skip-while-busy guard as the dashboard timer, and it also covers the awaited sync
        // below.
        var checking = false;
        // Starts at MinValue so that the first sync attempt can run on the first online tick that
        // finds pending items.
        var lastSyncAttempt = DateTime.MinValue;
        onlineTimer.Tick += async (s, e) =>
        {
            if (checking)
                return;

            checking = true;
            try
            {
                var online = await _sqlConnectivityService.IsServerReachableAsync(CancellationToken.None);
                IsOnline = online;
                // Re-reads the terminal name and code on every tick instead of keeping the values
                // read at construction.
                TerminalDisplayName = _terminalContext.GetDisplayName();
                var terminalCode = _terminalContext.GetSettings().Code;
                PendingSyncCount = _offlineOutboxService.GetPendingCount(terminalCode);

                if (online && PendingSyncCount > 0)
                {
                    // Syncs at most once every 5 seconds even though ticks come every 3 seconds.
                    // For example, with ticks at 0, 3 and 6 seconds and items still pending, syncs
                    // run at 0 and 6, and the tick at 3 only updates the count.
                    if ((DateTime.Now - lastSyncAttempt).TotalSeconds >= 5)
                    {
                        lastSyncAttempt = DateTime.Now;
                        await _offlineOutboxService.TrySyncPendingAsync(_serviceProvider, CancellationToken.None);
                        // Counts again after the sync so the indicator drops by however many items
                        // the sync cleared.
                        PendingSyncCount = _offlineOutboxService.GetPendingCount(terminalCode);
                    }
                }
            }
            catch
            {
                // Ignore connectivity indicator errors
            }
            finally
            {
                // If the reachability check throws, IsOnline keeps its previous value, and the
                // flag is still cleared so later ticks run.
                checking = false;
            }
        };
        onlineTimer.Start();
    }

    /// <summary>
    /// Clears the cache before raising events so each permission getter rebuilds the set for the
    /// new user. The update command is re-queried because its CanExecute depends on IsAdmin.
    /// </summary>
    partial void OnCurrentUserChanged(User? value)
    {
        _cashierAllowedSectionsCache = null;
        OnPropertyChanged(nameof(IsAdmin));
        OnPropertyChanged(nameof(IsCashier));
        OnPropertyChanged(nameof(CanAccessAdmin));
        OnPropertyChanged(nameof(CanAccessSales));
        OnPropertyChanged(nameof(CanAccessTakeaway));
        OnPropertyChanged(nameof(CanAccessPedidos));
        OnPropertyChanged(nameof(CanAccessCustomers));
        OnPropertyChanged(nameof(CanAccessKitchen));
        OnPropertyChanged(nameof(CanAccessPromotions));
        OnPropertyChanged(nameof(CanAccessCashControl));
        OnPropertyChanged(nameof(CanAccessReports));
        OnPropertyChanged(nameof(CanAccessSettings));
        OnPropertyChanged(nameof(CanAccessUsers));
        OnPropertyChanged(nameof(CanAccessProducts));
        OnPropertyChanged(nameof(CanAccessInventory));
        OnPropertyChanged(nameof(CanAccessTicketFormat));
        OnPropertyChanged(nameof(CanAccessBackup));
        OnPropertyChanged(nameof(CanCheckForUpdates));
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task ToggleOptions()
    {
        // Refreshes only when the panel opens. Closing it just flips the flag.
        IsOptionsExpanded = !IsOptionsExpanded;
        if (IsOptionsExpanded)
        {
            await RefreshDashboardAsync();
        }
    }

    /// <summary>
    /// Uses a short-lived scope of its own, separate from the navigation scope, so the DbContext is
    /// disposed when the refresh ends. If loading throws, every counter and the table list keep
    /// their previous values because nothing is written before the snapshot arrives.
    /// </summary>
    public async Task RefreshDashboardAsync()
    {
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
            var snapshot = await _dashboardMetricsService.LoadAsync(context);

            FreeTablesCount = snapshot.FreeTables;
            OccupiedTablesCount = snapshot.OccupiedTables;
            BillOpenTablesCount = snapshot.BillOpenTables;
            StockAlertsCount = snapshot.StockAlerts;

            ActiveTables.Clear();
            foreach (var a in snapshot.ActiveTables)
            {
                // Elapsed minutes are counted down to whole minutes and kept at zero or above. For
                // example, a table opened at 12:00 shows "47 min" at 12:47:30, and a creation time
                // in the future shows "0 min".
                var elapsed = DateTime.Now - a.CreatedAt;
                ActiveTables.Add(new ActiveTableInfo
                {
                    TableName = a.TableName,
                    Amount = a.Amount,
                    ElapsedText = $"{Math.Max(0, (int)elapsed.TotalMinutes)} min"
                });
            }

            PreparingCount = snapshot.PreparingOrders;
            ReadyCount = snapshot.ReadyOrders;
        }
        catch { }
    }

    [RelayCommand]
    private void ToggleClockMenu()
    {
        IsClockMenuOpen = !IsClockMenuOpen;
    }

    [RelayCommand]
    private async Task ReprintLastTicket()
    {
        // Closes the clock menu first so it is already gone when any message box below appears.
        IsClockMenuOpen = false;

        try
        {
            using var scope = _serviceProvider.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
            // Takes the newest payment across all orders. Id breaks ties between payments with the
            // same CreatedAt.
            var lastPayment = await context.Payments
                .AsNoTracking()
                .OrderByDescending(payment => payment.CreatedAt)
                .ThenByDescending(payment => payment.Id)
                .FirstOrDefaultAsync();

            if (lastPayment is null)
            {
                System.Windows.MessageBox.Show("Todavía no hay tickets de venta para reimprimir.",
                    "Impresión", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Loads the related data the ticket prints: the table, the user, and each item with
            // its product and its extras.
            var order = await context.Orders
                .AsNoTracking()
                .Include(value => value.Table)
                .Include(value => value.User)
                .Include(value => value.OrderItems)
                    .ThenInclude(item => item.Product)
                .Include(value => value.OrderItems)
                    .ThenInclude(item => item.Extras)
                        .ThenInclude(extra => extra.Extra)
                .FirstOrDefaultAsync(value => value.Id == lastPayment!.OrderId);

            if (order is null)
            {
                System.Windows.MessageBox.Show("No se encontró la venta del último ticket.",
                    "Impresión", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reprints always go to the printer configured for the cashier zone.
            var printerConfig = await context.PrinterConfigs
                .AsNoTracking()
                .FirstOrDefaultAsync(config => config.Zone == PrintZone.Caja);

            if (printerConfig is null || string.IsNullOrWhiteSpace(printerConfig.PrinterName))
            {
                System.Windows.MessageBox.Show(
                    "Configura la impresora de caja antes de reimprimir.",
                    "Impresión", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // All payments of the same order, oldest first, used for the full-reprint totals
            // below.
            var paymentRows = await context.Payments.AsNoTracking()
                .Where(payment => payment.OrderId == order.Id)
                .OrderBy(payment => payment.CreatedAt)
                .ThenBy(payment => payment.Id)
                .ToListAsync();

            // A reprint counts as partial when the order is not yet Paid or Closed, or when it
            // was paid in more than one payment. Then only the last payment's amounts are printed,
            // with no items. Otherwise every payment row is summed. For example, rows of 100 and
            // 50 give a partial reprint showing 50.
            var isPartialReprint = order.Status is not (OrderStatus.Paid or OrderStatus.Closed) || paymentRows.Count > 1;
            // A full reprint leaves out cancelled items. A partial reprint prints no items at all.
            var includedItems = isPartialReprint
                ? Array.Empty<OrderItem>()
                : order.OrderItems.Where(item => item.Status != ItemStatus.Cancelled).ToArray();
            var amountPaid = isPartialReprint ? lastPayment.Amount : paymentRows.Sum(payment => payment.Amount);
            var cashReceived = isPartialReprint ? lastPayment.CashAmount : paymentRows.Sum(payment => payment.CashAmount);
            var electronicPaid = isPartialReprint
                ? lastPayment.CardAmount + lastPayment.TransferAmount
                : paymentRows.Sum(payment => payment.CardAmount + payment.TransferAmount);
            var statusOverride = isPartialReprint ? "REIMPRESIÓN DE ABONO" : "REIMPRESIÓN DE TICKET";

            // A takeaway number is computed only for sales that are not external and whose table
            // name contains LLEVAR or TAKEAWAY in any letter case.
            int? takeawayNumberOverride = null;
            if (!order.IsExternalSale && (order.Table?.Name?.Contains("LLEVAR", StringComparison.OrdinalIgnoreCase) == true ||
                                          order.Table?.Name?.Contains("TAKEAWAY", StringComparison.OrdinalIgnoreCase) == true))
            {
                takeawayNumberOverride = await new SalesCounterOrderService(context).ComputeTakeawayOrderNumberAsync(order);
            }

            // Paper width falls back to 58 when the stored width is zero or negative. The folio
            // and timestamp always come from the newest payment, even on a full reprint.
            new TicketPrintService().Print(new TicketPrintRequest(
                order,
                includedItems,
                amountPaid,
                cashReceived,
                electronicPaid,
                takeawayNumberOverride,
                statusOverride,
                printerConfig.PrinterName,
                printerConfig.PaperWidth > 0 ? printerConfig.PaperWidth : 58,
                printerConfig.CutMode,
                lastPayment.LocalFolioText,
                lastPayment.CreatedAt));
        }
        catch (Exception ex)
        {
            // Any failure in the queries or in printing ends up here as one error dialog.
            System.Windows.MessageBox.Show($"No se pudo reimprimir el último ticket: {ex.Message}",
                "Impresión", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Walks the inner-exception chain, skips blank messages and drops repeats before joining them
    /// with newlines. For example, a chain with messages A, B and then A again gives two lines, A
    /// and B.
    /// </summary>
    private static string GetDetailedError(Exception ex)
    {
        var messages = new List<string>();
        var current = ex;
        while (current != null)
        {
            if (!string.IsNullOrWhiteSpace(current.Message))
                messages.Add(current.Message);
            current = current.InnerException;
        }
        return string.Join(Environment.NewLine, messages.Distinct());
    }

    /// <summary>
    /// Public as well as a command, because Logout awaits it directly with a plain string key.
    /// candidateScope stays non-null only while nothing has taken ownership of it.
    /// </summary>
    [RelayCommand]
    public async Task Navigate(object parameter)
    {
        await _navigationSemaphore.WaitAsync();
        IServiceScope? candidateScope = null;

        try
        {
            // An unparseable parameter returns quietly, and the finally block still releases the
            // semaphore.
            if (!NavigationAccessPolicy.TryParseRequest(parameter, out var request))
                return;

            var pageName = request.Destination;
            var pageArg = request.Argument;
            // Takes a snapshot of the current permissions for the access policy to check the
            // destination against.
            var permissions = new NavigationPermissions(
                CanAccessSales, CanAccessTakeaway, CanAccessPedidos, CanAccessCustomers,
                CanAccessKitchen, CanAccessPromotions, CanAccessCashControl, CanAccessReports,
                CanAccessSettings, CanAccessProducts, CanAccessInventory, CanAccessTicketFormat,
                CanAccessUsers, CanAccessBackup, IsAdmin);

            if (!NavigationAccessPolicy.HasAccess(pageName, permissions))
            {
                MessageBox.Show("No tienes acceso a este apartado.", "Acceso denegado", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Order pages leave the highlighted key and the title alone here. CommitNavigation can
            // still set them from the factory result.
            if (pageName != "Order")
            {
                CurrentNavigationKey = pageName;
                CurrentPageTitle = pageName;
            }

            // Each attempt gets a new scope. If anything fails before a commit, the finally block
            // disposes it and the previous view and scope stay as they were.
            candidateScope = _serviceProvider.CreateScope();
            var sp = candidateScope.ServiceProvider;

            // Tries the synchronous factory first, then the asynchronous one, then the
            // order-specific one. The first that produces a view wins.
            if (NavigationViewFactory.TryCreate(sp, pageName, out var staticResult))
            {
                CommitNavigation(staticResult, ref candidateScope);
                return;
            }

            var asyncResult = await NavigationViewFactory.TryCreateAsync(sp, pageName);
            if (asyncResult != null)
            {
                CommitNavigation(asyncResult, ref candidateScope);
                return;
            }

            // When the order factory handles the request but returns no view, the new scope is
            // dropped and the current page stays on screen.
            var (handled, orderResult) = await NavigationViewFactory.TryCreateOrderAsync(sp, request, this, CurrentUser?.Id);
            if (handled)
            {
                if (orderResult != null)
                    CommitNavigation(orderResult, ref candidateScope);
                else
                {
                    candidateScope.Dispose();
                    candidateScope = null;
                }
                return;
            }

            // A destination that no factory recognises commits a null view, which clears the page
            // and disposes the previous scope.
            CommitNavigation(new NavigationViewResult(null), ref candidateScope);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error navegando a {parameter}:\n{GetDetailedError(ex)}", "Error de Navegación", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Null after a commit, because CommitNavigation clears the variable through ref, so
            // only a scope that was never used is disposed here.
            candidateScope?.Dispose();
            _navigationSemaphore.Release();
        }
    }

    /// <summary>
    /// Puts the new view on screen first, then takes ownership of the candidate scope, and only
    /// after that disposes the old view model and scope. This way the outgoing view's services live
    /// until it has been replaced. Clearing the caller's variable through ref keeps Navigate's
    /// finally block from disposing the scope now in use.
    /// </summary>
    private void CommitNavigation(NavigationViewResult result, ref IServiceScope? candidateScope)
    {
        var previousView = CurrentView;
        var previousScope = _navigationScope;

        CurrentView = result.View;

        if (!string.IsNullOrWhiteSpace(result.PageTitle))
            CurrentPageTitle = result.PageTitle;

        if (!string.IsNullOrWhiteSpace(result.NavigationKey))
            CurrentNavigationKey = result.NavigationKey!;

        _navigationScope = candidateScope;
        candidateScope = null;

        // Only a view that is a FrameworkElement whose DataContext implements IDisposable gets its
        // view model disposed.
        if (previousView is FrameworkElement fe && fe.DataContext is IDisposable disposableVm)
            disposableVm.Dispose();

        previousScope?.Dispose();
    }

    [RelayCommand]
    private async Task Logout()
    {
        await _authService.LogoutAsync();

        // Without a main window there is nothing to return to, so the application exits.
        var mainWindow = Application.Current.MainWindow;
        if (mainWindow == null)
        {
            Application.Current.Shutdown();
            return;
        }

        // Switches to explicit shutdown so that hiding the main window and then closing the login
        // dialog does not end the application.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        mainWindow.Hide();

        var loginWindow = _serviceProvider.GetRequiredService<LoginWindow>();
        Application.Current.MainWindow = loginWindow;

        var loginResult = loginWindow.ShowDialog();

        // A cancelled or failed login closes the hidden main window and exits.
        if (loginResult != true)
        {
            mainWindow.Close();
            Application.Current.Shutdown();
            return;
        }

        // Assigning CurrentUser updates every permission before navigating. Clearing the view
        // makes sure nothing from the previous user stays visible.
        CurrentUser = _authService.GetCurrentUser();
        CurrentView = null;
        Application.Current.MainWindow = mainWindow;
        mainWindow.Show();
        Application.Current.ShutdownMode = ShutdownMode.OnMainWindowClose;

        // Admins land on Inicio and everyone else on Ventas. The dashboard is then refreshed right
        // away rather than waiting for the timer.
        await Navigate(IsAdmin ? "Inicio" : "Ventas");

        await RefreshDashboardAsync();
    }

    [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
    private async Task CheckForUpdates()
    {
        // Returns at once if a check is already running.
        if (IsUpdating) return;

        var currentLicense = new LicenseManager().GetCurrentLicense();
        if (currentLicense == null)
        {
            MessageBox.Show("No hay una licencia activa para consultar actualizaciones.", "Actualizaciones",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        IsUpdating = true;
        CheckForUpdatesCommand.NotifyCanExecuteChanged();
        try
        {
            // Falls back to "1.0.0" when the executing assembly has no version.
            var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
            var machineId = HardwareIdGenerator.GetMachineId();
            var client = new OnlineLicenseClient(null);
            // Only a server-activated license with a non-empty key asks for updates with the key
            // and the machine id. Every other license asks only for the latest release.
            OnlineLicenseUpdateResult updateResult = !string.IsNullOrWhiteSpace(currentLicense.LicenseKey)
                && currentLicense.Mode == LicenseMode.ServerActivated
                ? await client.CheckUpdatesAsync(currentLicense.LicenseKey!, machineId, currentVersion)
                : await client.GetLatestReleaseAsync(currentVersion);

            // The checks run in this order: updates allowed, an update available, and a download
            // path present. Each failing check shows its own message and stops.
            if (!updateResult.UpdatesAllowed)
            {
                MessageBox.Show(updateResult.Message, "Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!updateResult.UpdateAvailable)
            {
                MessageBox.Show("Ya tienes la ultima version disponible.", "Actualizaciones",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var downloadUrl = updateResult.DownloadUrl;
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                MessageBox.Show("El servidor no devolvio la ruta del instalador.", "Actualizaciones",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                $"Se encontro la version {updateResult.LatestVersion}. Se descargara y ejecutara el instalador.\n\nLa aplicacion se cerrara al terminar.",
                "Actualizaciones",
                 MessageBoxButton.OKCancel,
                 MessageBoxImage.Question);

            if (confirm != MessageBoxResult.OK)
                return;

            // For an absolute URL the file name comes from the path part, so a path ending in
            // setup.exe followed by a query gives setup.exe. For a relative value, anything after
            // ? or # is cut off first.
            var downloadUri = new Uri(downloadUrl, UriKind.RelativeOrAbsolute);
            var fileName = downloadUri.IsAbsoluteUri
                ? System.IO.Path.GetFileName(downloadUri.LocalPath)
                : System.IO.Path.GetFileName(downloadUrl.Split('?', '#')[0]);

            if (string.IsNullOrWhiteSpace(fileName))
                fileName = $"RALDATIXRestaurant_Setup_{updateResult.LatestVersion}.exe";

            // The installer goes into a fixed folder under the user's temp path, the same folder
            // LaunchInstallerAfterShutdown writes its script to.
            var installerPath = System.IO.Path.Combine(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RALDATIXRestaurant", "updates"),
                fileName);

            var downloadResult = await client.DownloadInstallerAsync(downloadUrl, updateResult.Sha256 ?? string.Empty, installerPath);
            if (!downloadResult.Success || string.IsNullOrWhiteSpace(downloadResult.FilePath))
            {
                MessageBox.Show(downloadResult.Message, "Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The launcher must start before Shutdown, because its script waits for this process
            // to exit. If starting it throws, the catch below shows the error and the application
            // stays open.
            LaunchInstallerAfterShutdown(downloadResult.FilePath);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo iniciar la actualizacion:\n" + GetDetailedError(ex),
                "Actualizaciones", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsUpdating = false;
            CheckForUpdatesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Writes a batch script named after this process id. The script waits two seconds, checks once
    /// a second until the process id no longer appears in the task list, starts the installer, and
    /// then deletes itself.
    /// </summary>
    private void LaunchInstallerAfterShutdown(string installerPath)
    {
        // Throws if the path is blank or the file is missing. CheckForUpdates catches the
        // exception and reports it.
        if (string.IsNullOrWhiteSpace(installerPath) || !System.IO.File.Exists(installerPath))
            throw new System.IO.FileNotFoundException("No se encontro el instalador descargado.", installerPath);

        var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        var launcherDirectory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RALDATIXRestaurant", "updates");
        System.IO.Directory.CreateDirectory(launcherDirectory);

        var launcherPath = System.IO.Path.Combine(launcherDirectory, $"launch_update_{currentProcess.Id}.cmd");
        // Doubles quote and percent characters before the paths are placed inside the batch text.
        var escapedInstallerPath = installerPath.Replace("\"", "\"\"").Replace("%", "%%");
        var escapedLauncherPath = launcherPath.Replace("\"", "\"\"").Replace("%", "%%");

        var script = $"""
            @echo off
            setlocal
            timeout /t 2 /nobreak >nul
            :waitloop
            tasklist /FI "PID eq {currentProcess.Id}" | find "{currentProcess.Id}" >nul
            if not errorlevel 1 (
                timeout /t 1 /nobreak >nul
                goto waitloop
            )
            start "" "{escapedInstallerPath}"
            timeout /t 2 /nobreak >nul
            del "{escapedLauncherPath}" >nul 2>nul
            """;

        System.IO.File.WriteAllText(launcherPath, script);

        // Runs the script through a hidden cmd.exe without shell execute. A null process is turned
        // into an exception so the caller does not go on to shut down.
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{launcherPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        };

        if (System.Diagnostics.Process.Start(startInfo) == null)
            throw new InvalidOperationException("No se pudo iniciar el lanzador de actualizacion.");
    }

    /// <summary>
    /// One row of the dashboard's active-table list. ElapsedText is already formatted as whole
    /// minutes when the row is built.
    /// </summary>
    public class ActiveTableInfo
    {
        public string TableName { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public string ElapsedText { get; set; } = string.Empty;
    }
}
