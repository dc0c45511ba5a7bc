/*
 * Runs a kitchen display screen. It loads the open order items, splits each order into one card
 * per preparation area, places the cards in area columns and sorts them by the chosen mode. Staff
 * can advance item states, mark cards urgent, drag cards into a manual order, redirect items and
 * open extra windows that show only some areas. Reloads come from notifier events, a 15-second
 * timer and changes to filters or options. LoadOrdersAsync merges overlapping reload requests into
 * a single running loop, and _contextGate keeps snapshot loads and status saves from using the
 * shared DbContext at the same time. Display options are saved to a local JSON file.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Helpers;
using System.Windows.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Client.Features.Kds;

namespace RestaurantPOS.Client.ViewModels;

public partial class KitchenViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Shared context for loading and saving items. Snapshot loads and status saves take
    /// _contextGate before using it. Dispose disposes it, so this instance owns it.
    /// </summary>
    private readonly RestaurantDbContext _context;
    private readonly IKdsNotifier _notifier;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// A null set shows every area. UpdateColumns also treats an empty set as no filter. Names are
    /// trimmed, blank names are dropped, and matching ignores case.
    /// </summary>
    private readonly HashSet<string>? _visibleAreaNames;
    /// <summary>
    /// This flag and _loadRequested are read and written only under _loadSync. Together they let
    /// LoadOrdersAsync run a single load loop at a time.
    /// </summary>
    private bool _loadInProgress;
    private bool _loadRequested;
    /// <summary>
    /// Render key of the last column rebuild. A reload whose key matches it leaves the columns
    /// untouched. It also holds the "KDS_DISABLED" marker while the display is turned off.
    /// </summary>
    private string? _lastRenderedOrdersKey;
    /// <summary>
    /// The path is relative, so the file is read and written in the process's current working
    /// directory.
    /// </summary>
    private readonly string _settingsPath = "kds_settings.json";
    public bool HasOrders => ActiveOrderCount > 0;
    /// <summary>
    /// True only in a dedicated window with exactly one area. For the main view the set is null,
    /// and null == 1 is false.
    /// </summary>
    public bool UseThreeColumnOrderLayout => _visibleAreaNames?.Count == 1;
    public bool UseMultiColumnOrderLayout => _visibleAreaNames?.Count == 1 && OrderColumnCount > 1;
    public double TicketTitleFontSize => TicketFontSize + 3;
    /// <summary>
    /// Example: with a font size of 18 the meta text is 14. With 14 it would be 10, so the floor of
    /// 12 is used.
    /// </summary>
    public double TicketMetaFontSize => Math.Max(12, TicketFontSize - 4);
    public double TicketElapsedFontSize => TicketFontSize + 1;
    public double TicketProductFontSize => TicketFontSize;
    public double TicketDetailFontSize => Math.Max(12, TicketFontSize - 3);
    public double TicketQuantityFontSize => TicketFontSize;
    public double TicketButtonFontSize => Math.Max(13, TicketFontSize - 3);

    /// <summary>
    /// Creates the main view with no area filter and the default title, so every active area gets a
    /// column.
    /// </summary>
    public KitchenViewModel(RestaurantDbContext context, IKdsNotifier notifier, IServiceScopeFactory scopeFactory)
        : this(context, notifier, scopeFactory, null, null)
    {
    }

    public ObservableCollection<AreaColumn> AreaColumns { get; } = new();
    public ObservableCollection<string> SourceFilters { get; } = new()
    {
        "Todos",
        "Salon",
        "En mostrador"
    };

    /// <summary>
    /// These options match the 1 to 6 range that OnOrderColumnCountChanged and the settings code
    /// enforce.
    /// </summary>
    public ObservableCollection<int> ColumnCountOptions { get; } = new()
    {
        1, 2, 3, 4, 5, 6
    };

    /// <summary>
    /// SortGroups compares against these exact strings. LoadSettings accepts a saved mode only if
    /// it appears in this list.
    /// </summary>
    public ObservableCollection<string> SortModes { get; } = new()
    {
        "Prioridad",
        "Hora",
        "Estado",
        "Mesa/Canal",
        "Manual"
    };
    /// <summary>
    /// Keyed by BuildGroupKey (area and order). UpdateColumns reapplies the stored ranks to the new
    /// card objects it builds on each rebuild. Entries are added in MoveOrderGroup and are never
    /// removed here.
    /// </summary>
    private readonly Dictionary<string, double> _manualOrderRanks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the same area-and-order keys as the manual ranks, so a card is urgent only in its own
    /// column.
    /// </summary>
    private readonly HashSet<string> _urgentOrderKeys = new(StringComparer.OrdinalIgnoreCase);
    private System.Windows.Threading.DispatcherTimer? _timer;
    private readonly object _loadSync = new();
    /// <summary>
    /// Has a single permit. Loads and saves wait on it so that two operations never run on _context
    /// at once.
    /// </summary>
    private readonly SemaphoreSlim _contextGate = new(1, 1);

    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] private int _inPreparationCount;
    [ObservableProperty] private int _readyCount;
    [ObservableProperty] private int _activeOrderCount;
    [ObservableProperty] private string _lastUpdatedText = "Sin actualizar";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _displayTitle = "Areas de preparacion";
    [ObservableProperty] private string _displaySubtitle = "Control de pedidos y tiempos de cocina en tiempo real";
    [ObservableProperty] private bool _playSoundOnNewOrder = true;
    [ObservableProperty] private bool _showRecentlyServed;
    [ObservableProperty] private bool _hasNewOrderAlert;
    [ObservableProperty] private string _sourceFilter = "Todos";
    [ObservableProperty] private int _warningMinutes = 15;
    [ObservableProperty] private int _criticalMinutes = 25;
    [ObservableProperty] private double _ticketFontSize = 18;
    [ObservableProperty] private int _orderColumnCount = 3;
    [ObservableProperty] private string _preparationSortMode = "Prioridad";
    [ObservableProperty] private bool _rushMode;

    /// <summary>
    /// Each of these options changes the query or the card timings, so it starts a reload.
    /// LoadOrdersAsync merges calls that overlap.
    /// </summary>
    partial void OnShowRecentlyServedChanged(bool value) => _ = LoadOrdersAsync();
    partial void OnSourceFilterChanged(string value) => _ = LoadOrdersAsync();
    partial void OnWarningMinutesChanged(int value) => _ = LoadOrdersAsync();
    partial void OnCriticalMinutesChanged(int value) => _ = LoadOrdersAsync();
    /// <summary>
    /// The derived font sizes have no backing fields, so each one is announced here for the
    /// bindings, and then the base size is saved.
    /// </summary>
    partial void OnTicketFontSizeChanged(double value)
    {
        OnPropertyChanged(nameof(TicketTitleFontSize));
        OnPropertyChanged(nameof(TicketMetaFontSize));
        OnPropertyChanged(nameof(TicketElapsedFontSize));
        OnPropertyChanged(nameof(TicketProductFontSize));
        OnPropertyChanged(nameof(TicketDetailFontSize));
        OnPropertyChanged(nameof(TicketQuantityFontSize));
        OnPropertyChanged(nameof(TicketButtonFontSize));
        SaveSettings();
    }
    partial void OnOrderColumnCountChanged(int value)
    {
        // An out-of-range value is replaced by assigning the property again, which re-enters this
        // handler with the clamped value. Example: 9 sets 6, and the second call notifies and
        // saves 6. The return stops the invalid value from being saved.
        if (value < 1) { OrderColumnCount = 1; return; }
        if (value > 6) { OrderColumnCount = 6; return; }
        OnPropertyChanged(nameof(UseMultiColumnOrderLayout));
        OnPropertyChanged(nameof(UseThreeColumnOrderLayout));
        SaveSettings();
    }
    /// <summary>
    /// The sort mode and rush mode change the card order, so both are saved and trigger a reload.
    /// The render key includes them, so the reload forces a rebuild.
    /// </summary>
    partial void OnPreparationSortModeChanged(string value)
    {
        SaveSettings();
        _ = LoadOrdersAsync();
    }
    partial void OnRushModeChanged(bool value)
    {
        SaveSettings();
        _ = LoadOrdersAsync();
    }

    /// <summary>
    /// LoadSettings assigns observable properties, so their change handlers run during
    /// construction. When a restored value differs from the default, that handler already saves the
    /// file and may start a load.
    /// </summary>
    public KitchenViewModel(RestaurantDbContext context, IKdsNotifier notifier, IServiceScopeFactory scopeFactory, IEnumerable<string>? visibleAreaNames, string? displayTitle = null)
    {
        _context = context;
        _notifier = notifier;
        _scopeFactory = scopeFactory;
        _visibleAreaNames = visibleAreaNames == null
            ? null
            : visibleAreaNames
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(displayTitle))
        {
            DisplayTitle = displayTitle.Trim();
        }

        if (_visibleAreaNames is { Count: > 0 })
        {
            DisplaySubtitle = "Vista dedicada: " + string.Join(", ", _visibleAreaNames.OrderBy(a => a));
        }

        LoadSettings();

        // Dispose removes these handlers. Without that, the notifier would keep calling into a
        // closed window's view model.
        _notifier.OrderAddedLocal += OnOrderAdded;
        _notifier.OrderStateChangedLocal += OnOrderStateChanged;
        _notifier.OrderRemovedLocal += OnOrderRemoved;

        // Starts the first load without waiting for it to finish.
        LoadOrdersAsync();

        // A 15-second poll runs alongside the notifier events. DispatcherTimer raises Tick on the
        // UI thread.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _timer.Tick += async (s, e) => await LoadOrdersAsync();
        _timer.Start();
    }

    /// <summary>
    /// The item payload is not used: any new item triggers a full reload. The handler does not wait
    /// for that reload to finish.
    /// </summary>
    private void OnOrderAdded(OrderItemDto item)
    {
        TriggerNewOrderAlert();
        Application.Current.Dispatcher.Invoke(async () => await LoadOrdersAsync());
    }

    /// <summary>
    /// Sets the alert flag and clears it with a one-shot 4-second timer. Each alert starts its own
    /// timer, so a second alert within four seconds is cleared when the first alert's timer fires.
    /// Any exception is ignored.
    /// </summary>
    private void TriggerNewOrderAlert()
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                HasNewOrderAlert = true;

                if (PlaySoundOnNewOrder)
                {
                    // Each sound has its own try, so a failure in one does not stop the others.
                    // Console.Beep blocks for its 180 ms, so it runs on the thread pool.
                    try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                    try { _ = Task.Run(() => Console.Beep(1100, 180)); } catch { }
                }

                var timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(4)
                };

                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    HasNewOrderAlert = false;
                };

                timer.Start();
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// State changes and removals are also handled by reloading everything on the UI thread.
    /// </summary>
    private void OnOrderStateChanged(int orderItemId, OrderState state)
    {
        Application.Current.Dispatcher.Invoke(async () => await LoadOrdersAsync());
    }

    private void OnOrderRemoved(int orderItemId)
    {
        Application.Current.Dispatcher.Invoke(async () => await LoadOrdersAsync());
    }

    /// <summary>
    /// Every caller sets _loadRequested. If a loop is already running, the call returns at once,
    /// and that loop runs one more snapshot when its current one ends. Example: a timer tick and a
    /// notifier event that arrive during one load cause exactly one extra snapshot. A caller that
    /// returns early does not wait for the load it asked for.
    /// </summary>
    public async Task LoadOrdersAsync()
    {
        lock (_loadSync)
        {
            _loadRequested = true;
            if (_loadInProgress)
                return;
            _loadInProgress = true;
        }

        // On a normal exit, _loadInProgress is cleared in the same locked block that found no
        // pending request, so a new request cannot slip in between. The finally block clears it
        // only on the exception path.
        bool resetInFinally = true;
        try
        {
            while (true)
            {
                lock (_loadSync)
                {
                    if (!_loadRequested)
                    {
                        _loadInProgress = false;
                        resetInFinally = false;
                        break;
                    }

                    _loadRequested = false;
                }

                await LoadOrdersSnapshotAsync();
            }
        }
        finally
        {
            if (resetInFinally)
            {
                lock (_loadSync)
                {
                    _loadInProgress = false;
                }
            }
        }
    }

    /// <summary>
    /// The gate is held for the whole snapshot, including the area and takeaway-number queries that
    /// UpdateColumns makes.
    /// </summary>
    private async Task LoadOrdersSnapshotAsync()
    {
        await _contextGate.WaitAsync();
        IsLoading = true;
        try
        {
            // The operation settings are read on every load, so turning the KDS off or on takes
            // effect at the next refresh.
            var operationSettings = new OperationSettingsService().GetSettings();
            if (!operationSettings.EnablePreparationKds)
            {
                // The marker clears the columns only once. No real render key equals it, so
                // turning the KDS back on always forces a rebuild.
                if (_lastRenderedOrdersKey != "KDS_DISABLED")
                {
                    UpdateColumns(new List<KitchenOrderGroup>());
                    _lastRenderedOrdersKey = "KDS_DISABLED";
                }

                PendingCount = InPreparationCount = ReadyCount = ActiveOrderCount = 0;
                LastUpdatedText = "KDS desactivado";
                OnPropertyChanged(nameof(HasOrders));
                return;
            }

            var items = await KdsOrderQueryService.LoadVisibleOrdersAsync(_context, ShowRecentlyServed, SourceFilter);

            // Groups by the item's Order navigation, giving one whole-order group per order.
            // UpdateColumns later splits each group by area.
            var groups = items
                .GroupBy(oi => oi.Order)
                .Select(g => new KitchenOrderGroup(g.Key, g.ToList()))
                .ToList();

            // Items are sorted by Id, so query order does not affect the key. The key holds every
            // shown item field plus all view options, urgent keys and manual ranks. Example: a
            // quantity changing from 1 to 2 changes the key and rebuilds the columns, while a poll
            // with identical data leaves them as they are.
            var renderKey = string.Join("|", items.OrderBy(i => i.Id).Select(i => $"{i.Id}:{(int)i.Status}:{i.Quantity}:{i.SendState}:{i.RedirectAreaName}:{i.Product?.Name}:{i.Notes}:{i.Order?.Status}"));
            renderKey += $"|{ShowRecentlyServed}:{SourceFilter}:{PreparationSortMode}:{RushMode}:{WarningMinutes}:{CriticalMinutes}:{string.Join(",", _urgentOrderKeys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))}:{string.Join(",", _manualOrderRanks.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => $"{kv.Key}={kv.Value}"))}";

            if (!string.Equals(renderKey, _lastRenderedOrdersKey, StringComparison.Ordinal))
            {
                UpdateColumns(groups);
                _lastRenderedOrdersKey = renderKey;
            }

            // The counters are recalculated on every load, even when the columns are not rebuilt.
            PendingCount = items.Count(i => i.Status == ItemStatus.Pending);
            InPreparationCount = items.Count(i => i.Status == ItemStatus.InPreparation);
            ReadyCount = items.Count(i => i.Status == ItemStatus.Ready);
            ActiveOrderCount = groups.Count;
            LastUpdatedText = $"Actualizado {DateTime.Now:HH:mm:ss}";
            OnPropertyChanged(nameof(HasOrders));
        }
        catch (Exception ex)
        {
            // Errors are appended to error_log.txt and then ignored, so the poll keeps running.
            // The finally block still clears IsLoading and releases the gate.
            try { File.AppendAllText("error_log.txt", $"[{DateTime.Now}] KitchenVM Error: {ex.Message}\n"); } catch { }
        }
        finally
        {
            IsLoading = false;
            _contextGate.Release();
        }
    }

    /// <summary>
    /// Clears and rebuilds every column from the active areas in the database. An item needs a
    /// product. A redirect area name, if present, decides the column. If the product has no custom
    /// area, "Cocina" takes Kitchen or Both and "Barra" takes Bar or Both. Otherwise the custom
    /// area must match. Example: a Both product with no redirect appears in both the Cocina and
    /// Barra columns. An order with items in two areas becomes two cards.
    /// </summary>
    private void UpdateColumns(List<KitchenOrderGroup> groups)
    {
        try
        {
            AreaColumns.Clear();
            var areas = KdsPreparationAreaService.LoadActiveAreas(_context);
            foreach (var area in areas)
            {
                if (_visibleAreaNames != null && _visibleAreaNames.Count > 0 && !_visibleAreaNames.Contains(area.Name))
                    continue;

                var filteredGroups = new List<KitchenOrderGroup>();
                foreach (var g in groups)
                {
                    var groupItems = g.Items.Where(i => i.Product != null && (
                        (!string.IsNullOrWhiteSpace(i.RedirectAreaName)
                            ? string.Equals(i.RedirectAreaName, area.Name, StringComparison.OrdinalIgnoreCase)
                            : string.IsNullOrEmpty(i.Product.CustomAreaName)
                                ? (string.Equals(area.Name, "Cocina", StringComparison.OrdinalIgnoreCase)
                                    ? (i.Product.KitchenArea == KitchenArea.Kitchen || i.Product.KitchenArea == KitchenArea.Both)
                                    : (string.Equals(area.Name, "Barra", StringComparison.OrdinalIgnoreCase)
                                        && (i.Product.KitchenArea == KitchenArea.Bar || i.Product.KitchenArea == KitchenArea.Both)))
                                : string.Equals(i.Product.CustomAreaName, area.Name, StringComparison.OrdinalIgnoreCase))
                    )).ToList();

                    if (groupItems.Any())
                    {
                        var displayTitle = RestaurantPOS.Client.Helpers.OrderLocationDisplay.Get(g.Order, null);
                        var customerName = GetOperationalCustomerName(g.Order.Id);
                        // The takeaway number needs one database query per card. It runs only for
                        // orders that IsTakeawayOrder accepts.
                        int? takeawayOrderNumber = IsTakeawayOrder(g.Order) ? ComputeTakeawayOrderNumber(g.Order) : null;

                        if (string.Equals(displayTitle, "EN MOSTRADOR", StringComparison.OrdinalIgnoreCase) && takeawayOrderNumber.HasValue)
                        {
                            displayTitle = $"EN MOSTRADOR — Orden #{takeawayOrderNumber.Value}";
                        }

                        // BuildPreparationDisplayName replaces the title only for external orders
                        // and the internal takeaway or order tables. Other orders keep the title
                        // set above.
                        displayTitle = BuildPreparationDisplayName(g.Order, displayTitle, customerName, takeawayOrderNumber);

                        // Cards are new objects on every rebuild, so the manual rank and urgent
                        // flag are restored from the stored keys.
                        var group = new KitchenOrderGroup(g.Order, groupItems, displayTitle, area.Name, WarningMinutes, CriticalMinutes)
                        {
                            ManualRank = _manualOrderRanks.TryGetValue(BuildGroupKey(g.Order.Id, area.Name), out var manualRank) ? manualRank : null,
                            IsUrgent = _urgentOrderKeys.Contains(BuildGroupKey(g.Order.Id, area.Name))
                        };

                        filteredGroups.Add(group);
                    }
                }

                // Exceptions are rethrown to LoadOrdersSnapshotAsync, which logs them.
                AreaColumns.Add(new AreaColumn(area.Name, new ObservableCollection<KitchenOrderGroup>(SortGroups(filteredGroups))));
            }
        }
        catch (Exception)
        { throw; }
    }

    /// <summary>
    /// Manual: ranked cards come first by rank, and unranked cards (double.MaxValue) go last by
    /// time. Estado and Mesa/Canal sort by the group's ranks. Prioridad, a null mode and any
    /// unknown mode all fall to the default branch: urgent first (descending puts true first), then
    /// rush or channel priority, then time received.
    /// </summary>
    private IEnumerable<KitchenOrderGroup> SortGroups(IEnumerable<KitchenOrderGroup> groups)
    {
        return (PreparationSortMode ?? "Prioridad") switch
        {
            "Manual" => groups.OrderBy(g => g.ManualRank ?? double.MaxValue).ThenBy(g => g.ReceivedAt),
            "Hora" => groups.OrderBy(g => g.ReceivedAt),
            "Estado" => groups.OrderBy(g => g.StatusSortRank).ThenBy(g => g.ReceivedAt),
            "Mesa/Canal" => groups.OrderBy(g => g.ChannelSortRank).ThenBy(g => g.TableName),
            _ => groups.OrderByDescending(g => g.IsUrgent).ThenBy(g => RushMode ? g.RushPriorityRank : g.ChannelPriorityRank).ThenBy(g => g.ReceivedAt)
        };
    }

    /// <summary>
    /// Reorders cards by drag within one column and rejects moves across areas. Every card in the
    /// column is renumbered by its new position. Example: [A,B,C], dragging C onto A gives
    /// Move(2,0), then [C,A,B] with C=0, A=1, B=2.
    /// </summary>
    public void MoveOrderGroup(KitchenOrderGroup source, KitchenOrderGroup target)
    {
        if (source == null || target == null) return;
        if (!string.Equals(source.AreaName, target.AreaName, StringComparison.OrdinalIgnoreCase)) return;

        var area = AreaColumns.FirstOrDefault(c => string.Equals(c.Name, source.AreaName, StringComparison.OrdinalIgnoreCase));
        if (area == null) return;

        var oldIndex = area.Groups.IndexOf(source);
        var newIndex = area.Groups.IndexOf(target);
        if (oldIndex < 0 || newIndex < 0 || oldIndex == newIndex) return;

        area.Groups.Move(oldIndex, newIndex);

        for (int i = 0; i < area.Groups.Count; i++)
        {
            var currentGroup = area.Groups[i];
            currentGroup.ManualRank = i;
            _manualOrderRanks[BuildGroupKey(currentGroup.Order.Id, currentGroup.AreaName)] = i;
        }

        // El usuario está moviendo tarjetas: se guarda el orden operativo visual actual.
        PreparationSortMode = "Manual";
    }

    /// <summary>
    /// Updates the card at once for visual feedback. The reload then rebuilds the columns, because
    /// the render key includes the urgent keys.
    /// </summary>
    [RelayCommand]
    private async Task ToggleUrgent(KitchenOrderGroup group)
    {
        if (group == null) return;

        var key = BuildGroupKey(group.Order.Id, group.AreaName);
        if (_urgentOrderKeys.Contains(key))
        {
            _urgentOrderKeys.Remove(key);
            group.IsUrgent = false;
        }
        else
        {
            _urgentOrderKeys.Add(key);
            group.IsUrgent = true;
        }

        await LoadOrdersAsync();
    }

    private static string BuildGroupKey(int orderId, string areaName)
    {
        // Example: order 42 in area Cocina gives "Cocina|42". The dictionaries that store these
        // keys ignore case.
        return $"{areaName}|{orderId}";
    }

    /// <summary>
    /// Returns the order's 1-based position among that calendar day's takeaway orders that have at
    /// least one item not cancelled, ordered by creation time and then Id. Example: orders at
    /// 09:00, 09:30 and 10:15 give #3 to the last one. Returns null if the order is not in the list
    /// or the query fails.
    /// </summary>
    private int? ComputeTakeawayOrderNumber(RestaurantPOS.Core.Models.Order order)
    {
        try
        {
            var start = order.CreatedAt.Date;
            var end = start.AddDays(1);

            var today = _context.Orders
                .AsNoTracking()
                .Where(o => (o.ServiceMode == RestaurantPOS.Core.Models.OrderServiceMode.Takeaway || (o.Table != null && (o.Table.Name == "TAKEAWAY_INTERNAL" || o.Table.Name == "PARA LLEVAR"))) && o.CreatedAt >= start && o.CreatedAt < end && o.OrderItems.Any(i => i.Status != Core.Models.ItemStatus.Cancelled))
                .OrderBy(o => o.CreatedAt)
                .ThenBy(o => o.Id)
                .Select(o => o.Id)
                .ToList();

            var index = today.IndexOf(order.Id);
            return index >= 0 ? (int?)(index + 1) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An order is takeaway by its service mode, by either internal table name, or by a table
    /// display name of "EN MOSTRADOR".
    /// </summary>
    private static bool IsTakeawayOrder(RestaurantPOS.Core.Models.Order order)
    {
        if (order.ServiceMode == RestaurantPOS.Core.Models.OrderServiceMode.Takeaway)
            return true;

        var tableName = order.Table?.Name ?? string.Empty;
        var displayName = RestaurantPOS.Client.Helpers.TableDisplayHelper.GetDisplayName(order.Table);

        return string.Equals(tableName, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(tableName, "PARA LLEVAR", StringComparison.OrdinalIgnoreCase)
            || string.Equals(displayName, "EN MOSTRADOR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// External orders always use the location text. The takeaway tables get "EN MOSTRADOR", plus
    /// the number and reference when present, for example "EN MOSTRADOR - Orden #3 - R". The
    /// PEDIDOS_INTERNAL table gets "PEDIDO". This check uses only table names, so a takeaway-mode
    /// order at a normal table keeps currentTitle.
    /// </summary>
    private string BuildPreparationDisplayName(RestaurantPOS.Core.Models.Order order, string currentTitle, string? reference, int? takeawayNumber)
    {
        if (order.ServiceMode == RestaurantPOS.Core.Models.OrderServiceMode.External)
            return RestaurantPOS.Client.Helpers.OrderLocationDisplay.Get(order, null);

        var tableName = order.Table?.Name ?? string.Empty;
        var displayName = RestaurantPOS.Client.Helpers.TableDisplayHelper.GetDisplayName(order.Table);

        if (string.Equals(tableName, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(tableName, "PARA LLEVAR", StringComparison.OrdinalIgnoreCase)
            || string.Equals(displayName, "EN MOSTRADOR", StringComparison.OrdinalIgnoreCase))
        {
            var baseTitle = takeawayNumber.HasValue
                ? $"EN MOSTRADOR - Orden #{takeawayNumber.Value}"
                : "EN MOSTRADOR";

            return string.IsNullOrWhiteSpace(reference)
                ? baseTitle
                : baseTitle + " - " + reference;
        }

        if (string.Equals(tableName, "PEDIDOS_INTERNAL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(displayName, "PEDIDO", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(reference)
                ? "PEDIDO"
                : "PEDIDO - " + reference;
        }

        return currentTitle;
    }

    /// <summary>
    /// Reads the customer name through the context's own connection with a parameterized query,
    /// opening the connection if needed without closing it. NULLIF and COALESCE turn both NULL and
    /// '' into ''. A missing row or any error also gives an empty string.
    /// </summary>
    private string GetOperationalCustomerName(int orderId)
    {
        try
        {
            var conn = _context.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COALESCE(NULLIF(CustomerName,''),'') FROM dbo.OrderOperationalDetails WHERE OrderId = @orderId";
            var p = cmd.CreateParameter();
            p.ParameterName = "@orderId";
            p.Value = orderId;
            cmd.Parameters.Add(p);

            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Moves one item a single step: Pending to InPreparation, then Ready, then Served. Cancelled
    /// and served items are ignored. The status changes before the save, and if the save fails the
    /// in-memory value stays advanced and a message is shown.
    /// </summary>
    [RelayCommand]
    private async Task AdvanceStatus(OrderItem item)
    {
        if (item == null || item.Status == ItemStatus.Cancelled || item.Status == ItemStatus.Served) return;
        try
        {
            // Avanzar estado en memoria
            if (item.Status == ItemStatus.Pending) item.Status = ItemStatus.InPreparation;
            else if (item.Status == ItemStatus.InPreparation) item.Status = ItemStatus.Ready;
            else if (item.Status == ItemStatus.Ready) item.Status = ItemStatus.Served;

            // The save and the stage sync hold the gate so they do not overlap a snapshot load on
            // the same context. The notifications and the reload run after the gate is released.
            await _contextGate.WaitAsync();
            try
            {
                await _context.SaveChangesAsync();

                await SyncPedidoStageFromItemsAsync(item.OrderId);
            }
            finally
            {
                _contextGate.Release();
            }

            await _notifier.NotifyOrderStateChanged(item.Id, (OrderState)item.Status);
            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al actualizar estado: {ex.Message}");
        }
    }

    [RelayCommand]
    private Task Refresh() => LoadOrdersAsync();

    /// <summary>
    /// Affects every item in the database that is not served or cancelled, across all areas and
    /// dates, not only the visible cards. After confirmation it saves once, syncs each order's
    /// stage once and then sends one notification per item.
    /// </summary>
    [RelayCommand]
    private async Task AdvanceAllOrders()
    {
        try
        {
            var items = await _context.OrderItems
                .Include(item => item.Order)
                .Where(item => item.Status != ItemStatus.Served && item.Status != ItemStatus.Cancelled && item.Order != null)
                .ToListAsync();

            if (items.Count == 0)
            {
                MessageBox.Show("No hay productos pendientes por liberar.", "KDS", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var orderCount = items.Select(item => item.OrderId).Distinct().Count();
            var result = MessageBox.Show(
                $"Se marcarán como servidos {items.Count} productos pendientes de {orderCount} pedidos, incluidos pedidos antiguos o cerrados, en todas las áreas. ¿Deseas continuar?",
                "Avanzar todos los pedidos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            foreach (var item in items)
            {
                item.Status = ItemStatus.Served;
            }

            await _context.SaveChangesAsync();

            foreach (var orderId in items.Select(item => item.OrderId).Distinct())
            {
                await SyncPedidoStageFromItemsAsync(orderId);
            }

            foreach (var item in items)
            {
                await _notifier.NotifyOrderStateChanged(item.Id, (OrderState)item.Status);
            }

            await LoadOrdersAsync();
            MessageBox.Show($"Se liberaron {orderCount} pedidos ({items.Count} productos).", "KDS", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al avanzar todos los pedidos: {ex.Message}");
        }
    }

    /// <summary>
    /// Applies only to orders on the PEDIDOS_INTERNAL table. It stops once the stage is "En camino"
    /// or "Entregado", and a missing row reads as "Pendiente". Cancelled items are ignored, and an
    /// order with all items cancelled is left unchanged. Example: one Ready and one Pending item
    /// give "En preparacion". Errors are ignored.
    /// </summary>
    private async Task SyncPedidoStageFromItemsAsync(int orderId)
    {
        try
        {
            var order = await _context.Orders
                .Include(o => o.Table)
                .Include(o => o.OrderItems)
                .FirstOrDefaultAsync(o => o.Id == orderId);

            if (order?.Table == null || !string.Equals(order.Table.Name, "PEDIDOS_INTERNAL", StringComparison.OrdinalIgnoreCase))
                return;

            var currentStage = await _context.Database
                .SqlQueryRaw<string>("SELECT COALESCE((SELECT ServiceStage FROM dbo.OrderOperationalDetails WHERE OrderId = {0}), 'Pendiente') AS Value", orderId)
                .FirstOrDefaultAsync();

            if (string.Equals(currentStage, "En camino", StringComparison.OrdinalIgnoreCase)
                || string.Equals(currentStage, "Entregado", StringComparison.OrdinalIgnoreCase))
                return;

            var activeItems = order.OrderItems.Where(i => i.Status != Core.Models.ItemStatus.Cancelled).ToList();
            if (!activeItems.Any())
                return;

            var newStage = activeItems.All(i => i.Status == Core.Models.ItemStatus.Ready || i.Status == Core.Models.ItemStatus.Served)
                ? "Listo"
                : activeItems.Any(i => i.Status == Core.Models.ItemStatus.InPreparation || i.Status == Core.Models.ItemStatus.Ready || i.Status == Core.Models.ItemStatus.Served)
                    ? "En preparacion"
                    : "Pendiente";

            // Updates nothing if the order has no OrderOperationalDetails row. The stage read
            // above treats that same case as "Pendiente".
            await _context.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE dbo.OrderOperationalDetails
SET ServiceStage = {newStage}, UpdatedAt = GETDATE()
WHERE OrderId = {orderId};");
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing file keeps the defaults. Values are clamped, for example a saved font size of 40
    /// becomes 28, and an unknown sort mode is skipped. Any error leaves the current values as they
    /// are.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(_settingsPath)) return;

            var json = File.ReadAllText(_settingsPath);
            var settings = JsonSerializer.Deserialize<KitchenDisplaySettings>(json);
            if (settings == null) return;

            OrderColumnCount = Math.Clamp(settings.OrderColumnCount, 1, 6);
            TicketFontSize = Math.Clamp(settings.TicketFontSize, 14, 28);
            if (!string.IsNullOrWhiteSpace(settings.PreparationSortMode) && SortModes.Contains(settings.PreparationSortMode))
                PreparationSortMode = settings.PreparationSortMode;
            RushMode = settings.RushMode;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Overwrites the file with the current values, clamped to the same ranges that LoadSettings
    /// uses. Write errors are ignored.
    /// </summary>
    private void SaveSettings()
    {
        try
        {
            var settings = new KitchenDisplaySettings
            {
                OrderColumnCount = Math.Clamp(OrderColumnCount, 1, 6),
                TicketFontSize = Math.Clamp(TicketFontSize, 14, 28),
                PreparationSortMode = PreparationSortMode,
                RushMode = RushMode
            };

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_settingsPath, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Lists the active areas, built-in ones first, and falls back to two default names if there
    /// are none. After the selection it opens a window with its own DI scope, so the new view model
    /// gets its own context and notifier. Closing the window disposes both.
    /// </summary>
    [RelayCommand]
    private async Task OpenExternalWindow()
    {
        try
        {
            var areas = await _context.PreparationAreas
                .AsNoTracking()
                .Where(a => a.IsActive)
                .OrderByDescending(a => a.IsBuiltIn)
                .ThenBy(a => a.Name)
                .Select(a => a.Name)
                .ToListAsync();

            if (!areas.Any())
                areas = new List<string> { "Cocina", "Barra" };

            var selector = new KitchenAreaSelectionWindow(areas);
            selector.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (selector.ShowDialog() != true || selector.SelectedAreas.Count == 0)
                return;

            var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
            var notifier = scope.ServiceProvider.GetRequiredService<IKdsNotifier>();
            var factory = scope.ServiceProvider.GetRequiredService<IServiceScopeFactory>();

            var title = selector.SelectedAreas.Count == 1
                ? "KDS - " + selector.SelectedAreas[0]
                : "KDS - Areas seleccionadas";

            var vm = new KitchenViewModel(context, notifier, factory, selector.SelectedAreas, title);
            var window = new KitchenDisplayWindow
            {
                Title = title,
                DataContext = vm
            };

            window.Closed += (_, _) =>
            {
                vm.Dispose();
                scope.Dispose();
            };

            window.Show();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al abrir ventana KDS: {ex.Message}");
        }
    }

    /// <summary>
    /// If the group is cancelled, its items are set to Served and a removal is sent instead of a
    /// state change, with no stage sync. Otherwise each item moves one step on its own: for
    /// example, a Pending item and a Ready item become InPreparation and Served. Only items in this
    /// area's card change.
    /// </summary>
    [RelayCommand]
    private async Task AdvanceOrder(KitchenOrderGroup group)
    {
        if (group == null || group.Items == null || group.Items.Count == 0)
            return;

        try
        {
            if (group.IsCancelled)
            {
                foreach (var item in group.Items)
                {
                    item.Status = ItemStatus.Served;
                }

                await _contextGate.WaitAsync();
                try
                {
                    await _context.SaveChangesAsync();
                }
                finally
                {
                    _contextGate.Release();
                }

                foreach (var item in group.Items)
                {
                    await _notifier.NotifyOrderRemoved(item.Id);
                }

                await LoadOrdersAsync();
                return;
            }

            foreach (var item in group.Items)
            {
                if (item.Status == ItemStatus.Pending) item.Status = ItemStatus.InPreparation;
                else if (item.Status == ItemStatus.InPreparation) item.Status = ItemStatus.Ready;
                else if (item.Status == ItemStatus.Ready) item.Status = ItemStatus.Served;
            }

            await _contextGate.WaitAsync();
            try
            {
                await _context.SaveChangesAsync();

                foreach (var orderId in group.Items.Select(i => i.OrderId).Distinct())
                {
                    await SyncPedidoStageFromItemsAsync(orderId);
                }
            }
            finally
            {
                _contextGate.Release();
            }

            foreach (var item in group.Items)
            {
                await _notifier.NotifyOrderStateChanged(item.Id, (OrderState)item.Status);
            }

            await LoadOrdersAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al avanzar el pedido: {ex.Message}");
        }
    }

    /// <summary>
    /// Redirect targets are the active areas other than the card's area, with duplicates removed
    /// case-insensitively. The dialog's view model closes it through CloseAction, and a reload runs
    /// only when the result is true.
    /// </summary>
    [RelayCommand]
    private async Task OpenRedirect(KitchenOrderGroup group)
    {
        if (group == null || group.Items == null || group.Items.Count == 0) return;

        try
        {
            var availableAreas = await _context.PreparationAreas
                .AsNoTracking()
                .Where(a => a.IsActive)
                .OrderByDescending(a => a.IsBuiltIn)
                .ThenBy(a => a.Name)
                .Select(a => a.Name)
                .ToListAsync();

            if (!availableAreas.Any())
                availableAreas = new List<string> { "Cocina", "Barra" };

            var targets = availableAreas
                .Where(a => !string.Equals(a, group.AreaName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (!targets.Any())
            {
                MessageBox.Show("No hay otra área disponible para redirigir.");
                return;
            }

            var vm = new RedirectOrderItemsViewModel(_scopeFactory, _notifier, group, targets);
            var win = new RestaurantPOS.Client.Views.RedirectOrderItemsWindow
            {
                Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive),
                DataContext = vm
            };

            vm.CloseAction = result => win.DialogResult = result;

            var result = win.ShowDialog();
            if (result == true)
            {
                await LoadOrdersAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al abrir redirección: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops polling and removes the notifier handlers so the notifier no longer holds this view
    /// model. It then disposes the context that this instance owns.
    /// </summary>
    public void Dispose()
    {
        _timer?.Stop();
        _timer = null;
        if (_notifier != null)
        {
            _notifier.OrderAddedLocal -= OnOrderAdded;
            _notifier.OrderStateChangedLocal -= OnOrderStateChanged;
            _notifier.OrderRemovedLocal -= OnOrderRemoved;
        }
        _context?.Dispose();
    }
}
