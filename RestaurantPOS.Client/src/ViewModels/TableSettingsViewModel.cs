/*
 * Backs the table-layout settings screen: it loads the selected salon's tables and decorative
 * layout items, lets the user add, paste, move and delete them on a virtual canvas, and writes
 * them back when SaveChanges runs. Table rows go through RestaurantDbContext, while shapes,
 * rotations, label offsets and decorations go through LayoutDbContext, keyed by table Id.
 * SaveLayoutAsync skips tables whose Id is not positive, which is why SaveChanges commits table
 * rows first. Mobile-waiter, order-window and operation settings are loaded once and saved on each
 * property change, with loading flags that stop loads from triggering saves.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class TableSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Source of Table, Order and OrderTableLink data; tables added or removed here stay
        /// pending in the change tracker until SaveChanges or DeleteAllTables commits them.
        /// </summary>
        private readonly RestaurantDbContext _context;
        /// <summary>
        /// Holds TableVisuals and LayoutItems; the schema behind it is created on demand by
        /// EnsureLayoutTables before each load or save that touches it.
        /// </summary>
        private readonly LayoutDbContext _layoutContext;
        private readonly MobileWaiterPermissionsService _mobilePermissionsService;
        private readonly OrderWindowSettingsService _orderWindowSettingsService;
        private readonly OperationSettingsService _operationSettingsService;
        /// <summary>
        /// _isLoadingTables marks a running load, and a reload asked for meanwhile sets
        /// _reloadTablesRequested so that QueueLoadTables runs one more pass instead of two loads
        /// rewriting the same collections at once.
        /// </summary>
        private bool _isLoadingTables;
        private bool _reloadTablesRequested;
        /// <summary>
        /// Set while LoadSalonsAsync rebuilds Salons and reassigns SelectedSalon, so that the
        /// change handler does not queue a reload from inside a load.
        /// </summary>
        private bool _suppressSalonReload;
        /// <summary>
        /// Each of these three flags is true only while its Load method copies stored values into
        /// properties; the matching Save method returns early while it is set, so loading never
        /// writes the just-read values back.
        /// </summary>
        private bool _loadingMobilePermissions;
        private bool _loadingOrderWindowSettings;
        private bool _loadingOperationSettings;

        /// <summary>
        /// Visible viewport in map coordinates, set from outside; FindFreeSpot starts its search
        /// here, using 0,0 and 800x600 for values that are not positive.
        /// </summary>
        [ObservableProperty]
        private double visibleLeft;

        [ObservableProperty]
        private double visibleTop;

        [ObservableProperty]
        private double visibleWidth;

        [ObservableProperty]
        private double visibleHeight;

        /// <summary>
        /// Mobile waiter permissions; a change to any one of the five saves the whole set through
        /// SaveMobilePermissions.
        /// </summary>
        [ObservableProperty]
        private bool mobileOnlyOwnTables;

        [ObservableProperty]
        private bool mobileCanCharge;

        [ObservableProperty]
        private bool mobileCanOpenCashDrawer;

        [ObservableProperty]
        private bool mobileCanPrintTicket = true;

        [ObservableProperty]
        private bool mobileCanFreeTable;

        /// <summary>
        /// Number of product columns in the order window; OrderWindowColumnOptions offers the
        /// values 2 to 8 for it.
        /// </summary>
        [ObservableProperty]
        private int orderWindowProductColumnCount = 4;

        /// <summary>
        /// Operation flags and print polling values; a change to any of them saves all ten through
        /// SaveOperationSettings.
        /// </summary>
        [ObservableProperty]
        private bool counterRequirePaymentBeforeKitchen = true;

        [ObservableProperty]
        private bool counterAutoSendToKitchenAfterPayment = true;

        [ObservableProperty]
        private bool warnWhenPreparationPrinterMissing = true;

        [ObservableProperty]
        private bool allowZeroOpeningCashFund = true;

        [ObservableProperty]
        private bool autoCompletePreparationOnTableRelease;

        [ObservableProperty]
        private bool showWaiterNameOnPreparationTicket = true;

        [ObservableProperty]
        private bool enablePreparationKds = true;

        /// <summary>
        /// Clamped to 250..10000 on load and on save; a stored 50 loads as 250.
        /// </summary>
        [ObservableProperty]
        private int printStatusPollIntervalMs = 1000;

        /// <summary>
        /// Clamped to 1..60 on load and on save, so a stored 0 loads as 1.
        /// </summary>
        [ObservableProperty]
        private int printStatusPollAttempts = 10;

        /// <summary>
        /// Also clamped to 1..60 on load and on save.
        /// </summary>
        [ObservableProperty]
        private int printJobStaleAfterMinutes = 5;

        /// <summary>
        /// View models for the selected salon only, without the reserved internal tables that
        /// LoadTablesAsync skips.
        /// </summary>
        public ObservableCollection<TableItemViewModel> Tables { get; } = new();
        /// <summary>
        /// Chairs, benches and walls of the selected salon; SaveLayoutAsync stores them by
        /// replacing every row the salon has.
        /// </summary>
        public ObservableCollection<LayoutItemViewModel> LayoutItems { get; } = new();
        /// <summary>
        /// Salon names from tables, layout items and manual additions, always including Principal,
        /// de-duplicated case-insensitively and sorted.
        /// </summary>
        public ObservableCollection<string> Salons { get; } = new();
        public ObservableCollection<int> OrderWindowColumnOptions { get; } = new(new[] { 2, 3, 4, 5, 6, 7, 8 });

        [ObservableProperty]
        private bool showGrid = true;

        /// <summary>
        /// Snap step used by FindFreeSpot when placing new items; ArrangeTablesOnGrid receives its
        /// own grid value instead.
        /// </summary>
        [ObservableProperty]
        private int gridSize = 20;

        /// <summary>
        /// KdsPort, KdsToken, HubPath and LocalIp are combined by CopyHubUrl into the URL it puts
        /// on the clipboard.
        /// </summary>
        [ObservableProperty]
        private int kdsPort = 5099;

        [ObservableProperty]
        private string kdsToken = KdsTokenProvider.GetToken();

        [ObservableProperty]
        private string hubPath = "/kdsHub";

        /// <summary>
        /// Filled once by UpdateConnectionInfo in the constructor; stays empty when no usable IPv4
        /// address is found.
        /// </summary>
        [ObservableProperty]
        private string localIp = "";

        /// <summary>
        /// Canvas size, kept by RecomputeVirtualSize at the farthest item edge plus 100, and never
        /// below 800 by 600.
        /// </summary>
        [ObservableProperty]
        private double virtualWidth = 1200;

        [ObservableProperty]
        private double virtualHeight = 800;

        /// <summary>
        /// Changing it queues a reload of that salon's tables and items unless _suppressSalonReload
        /// is set.
        /// </summary>
        [ObservableProperty]
        private string selectedSalon = "Principal";

        /// <summary>
        /// Input text for AddSalon, cleared after each add.
        /// </summary>
        [ObservableProperty]
        private string newSalonName = string.Empty;

        /// <summary>
        /// Holds a reference to the view model last copied, not a snapshot, so PasteSelected uses
        /// its size, shape and rotation as they are at paste time.
        /// </summary>
        private object? _copyBuffer;
        private int _zSeed = 1; // to assign increasing Z-index on creation
        /// <summary>
        /// Salons created with AddSalon that may have no tables or items yet; LoadSalonsAsync
        /// merges them in so a reload does not drop them from the list.
        /// </summary>
        private readonly HashSet<string> _manualSalons = new(StringComparer.OrdinalIgnoreCase);

        public TableSettingsViewModel(
            RestaurantDbContext context,
            LayoutDbContext layoutContext,
            MobileWaiterPermissionsService mobilePermissionsService,
            OrderWindowSettingsService orderWindowSettingsService,
            OperationSettingsService operationSettingsService)
        {
            _context = context;
            _layoutContext = layoutContext;
            _mobilePermissionsService = mobilePermissionsService;
            _orderWindowSettingsService = orderWindowSettingsService;
            _operationSettingsService = operationSettingsService;
            // Settings load before the tables; QueueLoadTables is async void and not awaited, so
            // the constructor continues once the table load first yields.
            LoadMobilePermissions();
            LoadOrderWindowSettings();
            LoadOperationSettings();
            QueueLoadTables();
            UpdateConnectionInfo();
            Tables.CollectionChanged += OnTablesCollectionChanged;
            LayoutItems.CollectionChanged += OnLayoutItemsCollectionChanged;
        }

        /// <summary>
        /// Copies stored permissions into the properties; each generated change handler calls
        /// SaveMobilePermissions, which returns at once while the flag is set, and finally clears
        /// the flag even if GetSettings throws.
        /// </summary>
        private void LoadMobilePermissions()
        {
            _loadingMobilePermissions = true;
            try
            {
                var settings = _mobilePermissionsService.GetSettings();
                MobileOnlyOwnTables = settings.OnlyOwnTables;
                MobileCanCharge = settings.CanCharge;
                MobileCanOpenCashDrawer = settings.CanOpenCashDrawer;
                MobileCanPrintTicket = settings.CanPrintTicket;
                MobileCanFreeTable = settings.CanFreeTable;
            }
            finally
            {
                _loadingMobilePermissions = false;
            }
        }

        /// <summary>
        /// Writes all five permissions together, whichever one changed.
        /// </summary>
        private void SaveMobilePermissions()
        {
            if (_loadingMobilePermissions)
            {
                return;
            }

            _mobilePermissionsService.SaveSettings(new MobileWaiterPermissions
            {
                OnlyOwnTables = MobileOnlyOwnTables,
                CanCharge = MobileCanCharge,
                CanOpenCashDrawer = MobileCanOpenCashDrawer,
                CanPrintTicket = MobileCanPrintTicket,
                CanFreeTable = MobileCanFreeTable
            });
        }

        /// <summary>
        /// Same guard pattern as LoadMobilePermissions: setting the property fires
        /// OnOrderWindowProductColumnCountChanged, which must not save during the load.
        /// </summary>
        private void LoadOrderWindowSettings()
        {
            _loadingOrderWindowSettings = true;
            try
            {
                OrderWindowProductColumnCount = _orderWindowSettingsService.GetSettings().ProductColumnCount;
            }
            finally
            {
                _loadingOrderWindowSettings = false;
            }
        }

        /// <summary>
        /// Persists the single column count; skipped while LoadOrderWindowSettings is assigning it.
        /// </summary>
        private void SaveOrderWindowSettings()
        {
            if (_loadingOrderWindowSettings)
            {
                return;
            }

            _orderWindowSettingsService.SaveSettings(new OrderWindowSettings
            {
                ProductColumnCount = OrderWindowProductColumnCount
            });
        }

        /// <summary>
        /// The three polling values are clamped while loading so the screen never shows
        /// out-of-range numbers; since the loading flag is set, a clamped value is not written back
        /// until some later change saves the whole set.
        /// </summary>
        private void LoadOperationSettings()
        {
            _loadingOperationSettings = true;
            try
            {
                var settings = _operationSettingsService.GetSettings();
                CounterRequirePaymentBeforeKitchen = settings.CounterRequirePaymentBeforeKitchen;
                CounterAutoSendToKitchenAfterPayment = settings.CounterAutoSendToKitchenAfterPayment;
                WarnWhenPreparationPrinterMissing = settings.WarnWhenPreparationPrinterMissing;
                AllowZeroOpeningCashFund = settings.AllowZeroOpeningCashFund;
                AutoCompletePreparationOnTableRelease = settings.AutoCompletePreparationOnTableRelease;
                ShowWaiterNameOnPreparationTicket = settings.ShowWaiterNameOnPreparationTicket;
                EnablePreparationKds = settings.EnablePreparationKds;
                PrintStatusPollIntervalMs = Math.Clamp(settings.PrintStatusPollIntervalMs, 250, 10000);
                PrintStatusPollAttempts = Math.Clamp(settings.PrintStatusPollAttempts, 1, 60);
                PrintJobStaleAfterMinutes = Math.Clamp(settings.PrintJobStaleAfterMinutes, 1, 60);
            }
            finally
            {
                _loadingOperationSettings = false;
            }
        }

        /// <summary>
        /// Saves every operation setting together, clamping the polling values again because the
        /// bound properties accept any int; an interval of 20000 is stored as 10000 while the
        /// property still shows 20000.
        /// </summary>
        private void SaveOperationSettings()
        {
            if (_loadingOperationSettings)
            {
                return;
            }

            _operationSettingsService.SaveSettings(new OperationSettings
            {
                CounterRequirePaymentBeforeKitchen = CounterRequirePaymentBeforeKitchen,
                CounterAutoSendToKitchenAfterPayment = CounterAutoSendToKitchenAfterPayment,
                WarnWhenPreparationPrinterMissing = WarnWhenPreparationPrinterMissing,
                AllowZeroOpeningCashFund = AllowZeroOpeningCashFund,
                AutoCompletePreparationOnTableRelease = AutoCompletePreparationOnTableRelease,
                ShowWaiterNameOnPreparationTicket = ShowWaiterNameOnPreparationTicket,
                EnablePreparationKds = EnablePreparationKds,
                PrintStatusPollIntervalMs = Math.Clamp(PrintStatusPollIntervalMs, 250, 10000),
                PrintStatusPollAttempts = Math.Clamp(PrintStatusPollAttempts, 1, 60),
                PrintJobStaleAfterMinutes = Math.Clamp(PrintJobStaleAfterMinutes, 1, 60)
            });
        }

        /// <summary>
        /// The generated setter calls this only when the value actually changes, so reselecting the
        /// same salon does not reload.
        /// </summary>
        partial void OnSelectedSalonChanged(string value)
        {
            if (!_suppressSalonReload)
            {
                QueueLoadTables();
            }
        }

        /// <summary>
        /// Permission toggles persist at once; there is no separate save step for these settings.
        /// </summary>
        partial void OnMobileOnlyOwnTablesChanged(bool value)
        {
            SaveMobilePermissions();
        }

        partial void OnMobileCanChargeChanged(bool value)
        {
            SaveMobilePermissions();
        }

        partial void OnMobileCanOpenCashDrawerChanged(bool value)
        {
            SaveMobilePermissions();
        }

        partial void OnMobileCanPrintTicketChanged(bool value)
        {
            SaveMobilePermissions();
        }

        partial void OnMobileCanFreeTableChanged(bool value)
        {
            SaveMobilePermissions();
        }

        /// <summary>
        /// Persists immediately; skipped while LoadOrderWindowSettings is running.
        /// </summary>
        partial void OnOrderWindowProductColumnCountChanged(int value)
        {
            SaveOrderWindowSettings();
        }

        /// <summary>
        /// Each operation flag persists at once through the shared save method.
        /// </summary>
        partial void OnCounterRequirePaymentBeforeKitchenChanged(bool value)
        {
            SaveOperationSettings();
        }

        partial void OnCounterAutoSendToKitchenAfterPaymentChanged(bool value)
        {
            SaveOperationSettings();
        }

        partial void OnWarnWhenPreparationPrinterMissingChanged(bool value)
        {
            SaveOperationSettings();
        }

        partial void OnAllowZeroOpeningCashFundChanged(bool value)
        {
            SaveOperationSettings();
        }

        partial void OnAutoCompletePreparationOnTableReleaseChanged(bool value)
        {
            SaveOperationSettings();
        }

        partial void OnShowWaiterNameOnPreparationTicketChanged(bool value)
        {
            SaveOperationSettings();
        }

        partial void OnEnablePreparationKdsChanged(bool value)
        {
            SaveOperationSettings();
        }

        /// <summary>
        /// Runs for every edit of the bound number, so each intermediate value is saved, clamped.
        /// </summary>
        partial void OnPrintStatusPollIntervalMsChanged(int value)
        {
            SaveOperationSettings();
        }

        partial void OnPrintStatusPollAttemptsChanged(int value)
        {
            SaveOperationSettings();
        }

        partial void OnPrintJobStaleAfterMinutesChanged(int value)
        {
            SaveOperationSettings();
        }

        /// <summary>
        /// Entry point for every reload. If a load is running it only records the request;
        /// otherwise it loops loads until none was asked for during the last one. Two salon
        /// switches during one load cause a single extra pass, which reads the latest
        /// SelectedSalon. LoadTablesAsync catches its own exceptions, so none escape this async
        /// void method.
        /// </summary>
        private async void QueueLoadTables()
        {
            if (_isLoadingTables)
            {
                _reloadTablesRequested = true;
                return;
            }

            do
            {
                _reloadTablesRequested = false;
                await LoadTablesAsync();
            }
            while (_reloadTablesRequested);
        }

        /// <summary>
        /// Rebuilds Tables and LayoutItems for the selected salon. Schema checks run first so the
        /// SalonName filters have a column to read, and LoadSalonsAsync runs before the salon is
        /// read because it may switch SelectedSalon to Principal. Rows whose SalonName is null or
        /// empty are shown under Principal.
        /// </summary>
        private async Task LoadTablesAsync()
        {
            // Guard for callers other than QueueLoadTables, which already checks the same flag
            // before calling.
            if (_isLoadingTables)
            {
                _reloadTablesRequested = true;
                return;
            }

            _isLoadingTables = true;
            try
            {
                EnsureLayoutTables();
                await EnsureRestaurantSalonColumnAsync();
                await LoadSalonsAsync();
                var salon = NormalizeSalon(SelectedSalon);
                // Read with tracking, so these entities are the instances SaveChanges later
                // writes.
                var tables = await _context.Tables
                    .Where(t => t.SalonName == salon ||
                                (t.SalonName == null && salon == "Principal") ||
                                (t.SalonName == "" && salon == "Principal"))
                    .ToListAsync();
                // Every visual is read untracked and indexed by TableId; ToDictionary would throw
                // on a repeated TableId, which the unique index created by EnsureLayoutTables
                // rules out.
                var visuals = (await _layoutContext.TableVisuals.AsNoTracking().ToListAsync())
                    .ToDictionary(v => v.TableId, v => v);

                // Clear raises a Reset event whose OldItems is null, so OnTablesCollectionChanged
                // only recomputes the size for it.
                Tables.Clear();
                LayoutItems.Clear();
                foreach (var t in tables)
                {
                    // Reserved internal tables live in the same table but never appear on the map.
                    if (IsInternalTable(t.Name))
                    {
                        continue;
                    }

                    var vm = new TableItemViewModel(t);
                    // Tables without a stored visual keep the view model's defaults for shape,
                    // rotation and label offsets.
                    if (visuals.TryGetValue(t.Id, out var v))
                    {
                        vm.Shape = v.Shape;
                        vm.Rotation = v.Rotation;
                        vm.LabelOffsetX = v.LabelOffsetX;
                        vm.LabelOffsetY = v.LabelOffsetY;
                    }
                    // Fresh Z values on each load stack later items above earlier ones; _zSeed
                    // only grows, across reloads too.
                    vm.ZIndex = ++_zSeed;
                    Tables.Add(vm);
                    HookTableVm(vm);
                }

                // Optional: initial layout if everything is at 0,0 → arrange simple grid
                if (Tables.Count > 0)
                {
                    // True only when every table sits at 0,0; a single placed table leaves all
                    // positions as they are.
                    bool anyZero = Tables.All(t => (t.X == 0 && t.Y == 0));
                    if (anyZero)
                    {
                        // With these values the seventh table (index 6) lands in row 1, column 1
                        // at 10 + 140 = 150 on both axes, which snaps to 160.
                        ArrangeTablesOnGrid(Tables, perRow: 5, gridSize: 20, width: 120, height: 120, marginLeft: 10, marginTop: 10);
                    }
                }

                // Read untracked because SaveLayoutAsync deletes the salon's rows and inserts the
                // collection again instead of updating these entities.
                var layoutItems = await _layoutContext.LayoutItems
                    .AsNoTracking()
                    .Where(i => i.SalonName == salon ||
                                (i.SalonName == null && salon == "Principal") ||
                                (i.SalonName == "" && salon == "Principal"))
                    .ToListAsync();
                foreach (var item in layoutItems)
                {
                    var vm = new LayoutItemViewModel(item)
                    {
                        ZIndex = ++_zSeed
                    };
                    LayoutItems.Add(vm);
                    HookLayoutVm(vm);
                }

                // Recomputed once after both collections are filled.
                RecomputeVirtualSize();
            }
            catch (Exception ex)
            {
                // Any failure in the schema steps or queries is shown to the user, and the
                // collections keep whatever was added before it.
                MessageBox.Show("Error cargando mesas: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared in finally so a failed load does not block later reloads.
                _isLoadingTables = false;
            }
        }

        /// <summary>
        /// Maps null, empty or whitespace to Principal and trims anything else; "  Patio " becomes
        /// "Patio".
        /// </summary>
        private static string NormalizeSalon(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "Principal" : value.Trim();
        }

        /// <summary>
        /// Case-insensitive match of the three reserved names; the database queries elsewhere
        /// compare the same names with !=, whose case handling follows the database collation.
        /// </summary>
        private static bool IsInternalTable(string? name)
        {
            return string.Equals(name, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "PARA LLEVAR", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(name, "PEDIDOS_INTERNAL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds SalonName to dbo.Tables when the column is missing, filling existing rows with
        /// Principal through the default; on later calls the check finds the column and nothing
        /// changes.
        /// </summary>
        private async Task EnsureRestaurantSalonColumnAsync()
        {
            await _context.Database.ExecuteSqlRawAsync(@"
                IF COL_LENGTH('dbo.Tables', 'SalonName') IS NULL
                    ALTER TABLE dbo.Tables ADD SalonName nvarchar(80) NOT NULL DEFAULT('Principal');
            ");
        }

        /// <summary>
        /// Builds the salon list from three sources and keeps the current selection if it is still
        /// present, otherwise falls back to Principal; null names from either query normalize to
        /// Principal.
        /// </summary>
        private async Task LoadSalonsAsync()
        {
            var currentSalon = NormalizeSalon(SelectedSalon);
            var tableSalons = await _context.Tables
                .AsNoTracking()
                .Where(t => t.Name != "TAKEAWAY_INTERNAL" &&
                            t.Name != "PARA LLEVAR" &&
                            t.Name != "PEDIDOS_INTERNAL")
                .Select(t => t.SalonName)
                .ToListAsync();
            var layoutSalons = await _layoutContext.LayoutItems
                .AsNoTracking()
                .Select(i => i.SalonName)
                .ToListAsync();

            // Table salons [null, "Patio"], layout salons ["patio"] and manual ["Bar"] give Bar,
            // Patio, Principal; Distinct keeps the first spelling seen, so "Patio" wins over
            // "patio".
            var salons = tableSalons
                .Concat(layoutSalons)
                .Concat(_manualSalons)
                .Select(NormalizeSalon)
                .Append("Principal")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s)
                .ToList();

            // Clearing Salons and reassigning SelectedSalon would otherwise fire
            // OnSelectedSalonChanged and queue a reload from inside this load.
            _suppressSalonReload = true;
            try
            {
                Salons.Clear();
                foreach (var salon in salons)
                {
                    Salons.Add(salon);
                }

                // currentSalon was captured before the list was cleared, so the choice survives
                // the rebuild when it still exists.
                SelectedSalon = salons.Contains(currentSalon, StringComparer.OrdinalIgnoreCase)
                    ? currentSalon
                    : "Principal";
            }
            finally
            {
                _suppressSalonReload = false;
            }
        }

        /// <summary>
        /// A new salon exists only in memory until a table or item is saved in it; selecting it
        /// queues a reload that shows an empty map. An empty name normalizes to Principal, which is
        /// already listed and is just selected.
        /// </summary>
        [RelayCommand]
        private void AddSalon()
        {
            var salon = NormalizeSalon(NewSalonName);
            if (!Salons.Contains(salon, StringComparer.OrdinalIgnoreCase))
            {
                _manualSalons.Add(salon);
                Salons.Add(salon);
            }

            // Queues a reload through OnSelectedSalonChanged unless this salon was already
            // selected.
            SelectedSalon = salon;
            NewSalonName = string.Empty;
        }

        /// <summary>
        /// Square table with the default 120x120 size and Mesa numbering.
        /// </summary>
        [RelayCommand]
        private void AddTable()
        {
            AddTableInternal(TableShape.Square, "Mesa");
        }

        [RelayCommand]
        private void AddRoundTable()
        {
            AddTableInternal(TableShape.Round, "Mesa");
        }

        private void AddTableInternal(TableShape shape)
        {
            AddTableInternal(shape, "Mesa");
        }

        /// <summary>
        /// Bench seat drawn as a 40x40 round table, named Banco N with numbering separate from
        /// Mesa.
        /// </summary>
        [RelayCommand]
        private void AddBankTable()
        {
            AddTableInternal(TableShape.Round, "Banco", 40, 40);
        }

        private void AddTableInternal(TableShape shape, string prefix)
        {
            AddTableInternal(shape, prefix, 120, 120);
        }

        /// <summary>
        /// Creates the Table entity and its view model and adds them to the context and the
        /// collection; nothing reaches the database until SaveChanges. New tables get capacity 4,
        /// Free status and the current salon, and their visual is stored only once a save gives
        /// them an Id.
        /// </summary>
        private void AddTableInternal(TableShape shape, string prefix, double defaultWidth, double defaultHeight)
        {
            // find a free spot in current visible area grid from the left-top
            var spot = FindFreeSpot(width: defaultWidth, height: defaultHeight, spacing: 10);

            // generate a progressive name: Mesa/Banco/etc N
            var nextIndex = GetNextTableIndex(prefix);
            var defaultName = $"{prefix} {nextIndex}";

            var t = new Table
            {
                Name = defaultName,
                Capacity = 4,
                Status = TableStatus.Free,
                SalonName = NormalizeSalon(SelectedSalon),
                XPosition = spot.X,
                YPosition = spot.Y,
                Width = defaultWidth,
                Height = defaultHeight
            };
            var vm = new TableItemViewModel(t)
            {
                Shape = shape,
                Rotation = 0,
                ZIndex = ++_zSeed
            };
            Tables.Add(vm);
            // Tracked as Added so SaveChanges inserts it; GetNextTableIndex reads Local, so
            // several adds before saving get increasing numbers.
            _context.Tables.Add(t);
            HookTableVm(vm);
            RecomputeVirtualSize();
        }

        /// <summary>
        /// Returns one more than the highest number after the prefix among tracked and stored
        /// names, so gaps are not refilled: Mesa 1, Mesa 4 and Banco 2 give Mesa 5. The database is
        /// queried synchronously and across all salons.
        /// </summary>
        private int GetNextTableIndex(string prefix)
        {
            try
            {
                // Local includes tables added in this session that are not in the database yet.
                var localNames = _context.Tables.Local.Select(t => t.Name).ToList();
                var dbNames = _context.Tables
                    .AsNoTracking()
                    .Where(t => t.Name != "TAKEAWAY_INTERNAL" &&
                                t.Name != "PARA LLEVAR" &&
                                t.Name != "PEDIDOS_INTERNAL")
                    .Select(t => t.Name)
                    .ToList();

                var maxIndex = localNames
                    .Concat(dbNames)
                    .Select(name => TryParseTableIndex(name, prefix))
                    .DefaultIfEmpty(0)
                    .Max();

                return maxIndex + 1;
            }
            catch
            {
                // Fallback when the query fails: counts the shown tables whose name starts with
                // the prefix, which covers only the current salon.
                return Tables.Count(t => t.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) + 1;
            }
        }

        /// <summary>
        /// Returns the number after the prefix, or 0 for an empty name, another prefix or a
        /// non-integer rest: " mesa 12 " gives 12, "Mesa 3A" gives 0.
        /// </summary>
        private static int TryParseTableIndex(string? name, string prefix)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return 0;
            }

            var trimmed = name.Trim();
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            var numberPart = trimmed.Substring(prefix.Length).Trim();
            return int.TryParse(numberPart, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Refuses tables that orders or order links refer to; otherwise removes the view model and
        /// marks the entity for deletion at the next SaveChanges. For an Added entity, EF Core's
        /// Remove detaches it instead, so an unsaved table simply vanishes.
        /// </summary>
        [RelayCommand]
        private async Task DeleteTable(TableItemViewModel? tableVm)
        {
            if (tableVm == null) return;

            if (await TableHasOrdersAsync(tableVm.Id))
            {
                MessageBox.Show(
                    "Esta mesa ya tiene pedidos o historial asociado, por eso no se puede eliminar sin romper tickets y registros. Puedes renombrarla, moverla o cambiarla de salon.",
                    "Mesa con historial",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            Tables.Remove(tableVm);

            // Finds the tracked instance by reference or, for saved tables, by Id, because EF Core
            // refuses to attach a second instance with a key it already tracks.
            var localTable = _context.Tables.Local.FirstOrDefault(t =>
                ReferenceEquals(t, tableVm.Model) ||
                (tableVm.Id > 0 && t.Id == tableVm.Id));

            var tableToDelete = localTable ?? tableVm.Model;
            // A detached model with Id 0 was never saved, so only the screen state needs cleanup.
            if (_context.Entry(tableToDelete).State == Microsoft.EntityFrameworkCore.EntityState.Detached)
            {
                if (tableVm.Id <= 0)
                {
                    UnhookTableVm(tableVm);
                    RecomputeVirtualSize();
                    return;
                }

                // A detached saved table is attached first so Remove can mark it Deleted.
                _context.Tables.Attach(tableToDelete);
            }

            _context.Tables.Remove(tableToDelete);
            UnhookTableVm(tableVm);

            RecomputeVirtualSize();
        }

        /// <summary>
        /// Id 0 means the table was never saved and cannot have orders. The || short-circuits, so
        /// the link query runs only when no order refers to the table.
        /// </summary>
        private async Task<bool> TableHasOrdersAsync(int tableId)
        {
            if (tableId <= 0)
            {
                return false;
            }

            return await _context.Orders
                .AsNoTracking()
                .AnyAsync(o => o.TableId == tableId) ||
                await _context.OrderTableLinks
                .AsNoTracking()
                .AnyAsync(link => link.TableId == tableId);
        }

        /// <summary>
        /// Saves table rows, then layout data. Protected deletes are undone first so the table save
        /// cannot remove tables that orders refer to; if any were restored the map is reloaded to
        /// show them again. The two saves commit separately, so a layout failure leaves the table
        /// changes already stored.
        /// </summary>
        [RelayCommand]
        private async Task SaveChanges()
        {
            try
            {
                var protectedDeletes = await RestoreProtectedTableDeletesAsync();

                // Normalize NaN values to avoid DB errors
                foreach (var a in Tables)
                {
                    // NaN positions and sizes are replaced with 0 and 120 before the values reach
                    // the database.
                    if (double.IsNaN(a.X)) a.X = 0;
                    if (double.IsNaN(a.Y)) a.Y = 0;
                    if (double.IsNaN(a.Width)) a.Width = 120;
                    if (double.IsNaN(a.Height)) a.Height = 120;
                }

                // Runs before SaveLayoutAsync so newly inserted tables have database Ids for their
                // visuals to reference.
                await _context.SaveChangesAsync();
                await SaveLayoutAsync();

                if (protectedDeletes > 0)
                {
                    // DeleteTable already removed the restored tables from Tables, so a reload is
                    // needed to show them.
                    QueueLoadTables();
                    MessageBox.Show(
                        $"{protectedDeletes} mesa(s) no se eliminaron porque ya tienen pedidos o historial asociado. Se conservaron para no romper tickets y registros.",
                        "Mesas protegidas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                MessageBox.Show("Configuración de mesas guardada correctamente.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // EF Core update errors carry the provider's message as InnerException, so both
                // texts are shown.
                var inner = ex.InnerException?.Message ?? "";
                MessageBox.Show($"Error al guardar: {ex.Message}\n{inner}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Finds saved tables (Id &gt; 0) marked Deleted that still have rows in Orders, resets
        /// them to Unchanged so SaveChanges leaves them, and returns how many were kept. Tracked
        /// orders of those tables that are marked Deleted are reset as well.
        /// </summary>
        private async Task<int> RestoreProtectedTableDeletesAsync()
        {
            var deletedTables = _context.ChangeTracker
                .Entries<Table>()
                .Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Deleted && e.Entity.Id > 0)
                .ToList();

            if (deletedTables.Count == 0)
            {
                return 0;
            }

            var tableIds = deletedTables
                .Select(e => e.Entity.Id)
                .Distinct()
                .ToList();

            // Selects the nullable TableId, so the set holds int? values; Contains with an int Id
            // still matches through the implicit conversion.
            var protectedTableIds = (await _context.Orders
                .AsNoTracking()
                .Where(o => o.TableId.HasValue && tableIds.Contains(o.TableId.Value))
                .Select(o => o.TableId)
                .Distinct()
                .ToListAsync())
                .ToHashSet();

            if (protectedTableIds.Count == 0)
            {
                return 0;
            }

            // Unchanged makes SaveChanges skip these rows entirely.
            foreach (var entry in deletedTables.Where(e => protectedTableIds.Contains(e.Entity.Id)))
            {
                entry.State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
            }

            foreach (var entry in _context.ChangeTracker
                .Entries<Order>()
                .Where(e => e.State == Microsoft.EntityFrameworkCore.EntityState.Deleted && protectedTableIds.Contains(e.Entity.TableId))
                .ToList())
            {
                entry.State = Microsoft.EntityFrameworkCore.EntityState.Unchanged;
            }

            // Distinct protected tables, the number reported to the user.
            return protectedTableIds.Count;
        }

        /// <summary>
        /// Each of these three commands adds one decorative item with its type's default size.
        /// </summary>
        [RelayCommand]
        private void AddChair() => AddLayoutItem(LayoutItemType.Chair);

        [RelayCommand]
        private void AddBench() => AddLayoutItem(LayoutItemType.Bench);

        [RelayCommand]
        private void AddWall() => AddLayoutItem(LayoutItemType.Wall);

        /// <summary>
        /// Removes the item from the collection only; SaveLayoutAsync rebuilds the salon's rows
        /// from the collection, so the row disappears at the next save.
        /// </summary>
        [RelayCommand]
        private void DeleteLayoutItem(LayoutItemViewModel? item)
        {
            if (item == null)
            {
                return;
            }

            LayoutItems.Remove(item);
        }

        [RelayCommand]
        private void ToggleGrid()
        {
            ShowGrid = !ShowGrid;
        }

        /// <summary>
        /// Any failure while looking up addresses leaves LocalIp empty instead of failing the
        /// constructor.
        /// </summary>
        private void UpdateConnectionInfo()
        {
            try
            {
                LocalIp = GetPreferredIPv4Address() ?? "";
            }
            catch
            {
                LocalIp = "";
            }
        }

        /// <summary>
        /// Prefers the address of the outbound route. Otherwise it scans up Ethernet and Wi-Fi
        /// adapters whose names do not look virtual, skipping 169.254.x and 127.x addresses; the
        /// first address on an adapter with an IPv4 gateway wins, then the first usable address
        /// seen, else null.
        /// </summary>
        private static string? GetPreferredIPv4Address()
        {
            // Primero intenta el camino real por el que saldría al exterior:
            // algunas PCs no muestran claramente la interfaz física y, con VirtualBox
            // funcionando, el método anterior podía dar la IP equivocada.
            var outboundIp = GetOutboundIPv4Address();
            if (!string.IsNullOrWhiteSpace(outboundIp))
            {
                return outboundIp;
            }

            string? fallbackCandidate = null;

            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                {
                    continue;
                }

                if (ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet &&
                    ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                {
                    continue;
                }

                if (IsVirtualInterface(ni))
                {
                    continue;
                }

                var props = ni.GetIPProperties();
                bool hasGateway = props.GatewayAddresses.Any(g =>
                    g?.Address != null &&
                    g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    !System.Net.IPAddress.Any.Equals(g.Address) &&
                    !System.Net.IPAddress.None.Equals(g.Address));

                foreach (var ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    var ip = ua.Address.ToString();
                    if (ip.StartsWith("169.254.") || ip.StartsWith("127."))
                    {
                        continue;
                    }

                    if (hasGateway)
                    {
                        return ip; // Mejor candidata para el POS visible por red
                    }

                    // Kept only while no candidate exists yet, so the first one in enumeration
                    // order is used.
                    fallbackCandidate ??= ip;
                }
            }

            return fallbackCandidate;
        }

        private static string? GetOutboundIPv4Address()
        {
            try
            {
                using var socket = new System.Net.Sockets.Socket(
                    System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Dgram,
                    System.Net.Sockets.ProtocolType.Udp);

                // No envía paquetes: solo calcula qué adaptador usaría Windows para salir
                // hacia internet o hacia la red de celulares, evitando adaptadores virtuales
                // como VirtualBox, Hyper-V o Docker.
                socket.Connect("8.8.8.8", 53);

                // Connect on a UDP socket fixes the local endpoint, so its address is the one for
                // that route.
                if (socket.LocalEndPoint is System.Net.IPEndPoint endpoint)
                {
                    var ip = endpoint.Address.ToString();
                    if (!ip.StartsWith("127.") && !ip.StartsWith("169.254."))
                    {
                        return ip;
                    }
                }
            }
            catch
            {
                // Si no hay internet o el antivirus bloquea el uso indirecto, volvemos
                // al listado de adaptadores como método secundario.
            }

            return null;
        }

        /// <summary>
        /// Matches lowercase substrings of the name plus description; short patterns such as tun
        /// and tap match anywhere in that text, not only as whole words.
        /// </summary>
        private static bool IsVirtualInterface(System.Net.NetworkInformation.NetworkInterface ni)
        {
            string name = (ni.Name + " " + ni.Description).ToLowerInvariant();
            return name.Contains("virtualbox") ||
                   name.Contains("vmware") ||
                   name.Contains("hyper-v") ||
                   name.Contains("vethernet") ||
                   name.Contains("host-only") ||
                   name.Contains("loopback") ||
                   name.Contains("tun") ||
                   name.Contains("tap") ||
                   name.Contains("npcap");
        }

        [RelayCommand]
        private void CopyHubUrl()
        {
            try
            {
                var url = $"http://{LocalIp}:{KdsPort}{HubPath}?token={KdsToken}";
                System.Windows.Clipboard.SetText(url);
                System.Windows.MessageBox.Show("URL copiada: " + url, "Copiado", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch { }
        }

        /// <summary>
        /// Default sizes are 120x20 for a wall, 80x40 for a bench and 40x40 for a chair, placed
        /// with spacing 8; the item gets no database row until SaveLayoutAsync.
        /// </summary>
        private void AddLayoutItem(LayoutItemType type)
        {
            double width = type == LayoutItemType.Wall ? 120 : (type == LayoutItemType.Bench ? 80 : 40);
            double height = type == LayoutItemType.Wall ? 20 : (type == LayoutItemType.Bench ? 40 : 40);
            var spot = FindFreeSpot(width: width, height: height, spacing: 8);

            var item = new LayoutItem
            {
                SalonName = NormalizeSalon(SelectedSalon),
                Type = type,
                XPosition = spot.X,
                YPosition = spot.Y,
                Width = width,
                Height = height,
                Rotation = 0
            };

            var vm = new LayoutItemViewModel(item)
            {
                ZIndex = ++_zSeed
            };
            LayoutItems.Add(vm);
            HookLayoutVm(vm);
            RecomputeVirtualSize();
        }

        /// <summary>
        /// Hooks added view models and unhooks removed ones, then recomputes the canvas size.
        /// </summary>
        private void OnTablesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var it in e.NewItems.OfType<TableItemViewModel>()) HookTableVm(it);
            }
            if (e.OldItems != null)
            {
                foreach (var it in e.OldItems.OfType<TableItemViewModel>()) UnhookTableVm(it);
            }
            RecomputeVirtualSize();
        }

        private void OnLayoutItemsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (var it in e.NewItems.OfType<LayoutItemViewModel>()) HookLayoutVm(it);
            }
            if (e.OldItems != null)
            {
                foreach (var it in e.OldItems.OfType<LayoutItemViewModel>()) UnhookLayoutVm(it);
            }
            RecomputeVirtualSize();
        }

        private void HookTableVm(TableItemViewModel vm)
        {
            vm.PropertyChanged += OnItemPropertyChanged;
        }

        private void UnhookTableVm(TableItemViewModel vm)
        {
            vm.PropertyChanged -= OnItemPropertyChanged;
        }

        private void HookLayoutVm(LayoutItemViewModel vm)
        {
            vm.PropertyChanged += OnItemPropertyChanged;
        }

        private void UnhookLayoutVm(LayoutItemViewModel vm)
        {
            vm.PropertyChanged -= OnItemPropertyChanged;
        }

        /// <summary>
        /// Shared by table and layout view models; only the four geometry properties trigger a
        /// resize, and both nameof sets give the same strings X, Y, Width and Height.
        /// </summary>
        private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TableItemViewModel.X) ||
                e.PropertyName == nameof(TableItemViewModel.Y) ||
                e.PropertyName == nameof(TableItemViewModel.Width) ||
                e.PropertyName == nameof(TableItemViewModel.Height) ||
                e.PropertyName == nameof(LayoutItemViewModel.X) ||
                e.PropertyName == nameof(LayoutItemViewModel.Y) ||
                e.PropertyName == nameof(LayoutItemViewModel.Width) ||
                e.PropertyName == nameof(LayoutItemViewModel.Height))
            {
                RecomputeVirtualSize();
            }
        }

        /// <summary>
        /// Takes the farthest right and bottom edges, counting NaN sizes as 0, then adds 100 and
        /// enforces at least 800x600: a table at X 900 with width 120 gives 1120, while an empty
        /// map stays 800x600.
        /// </summary>
        private void RecomputeVirtualSize()
        {
            double maxRight = 0, maxBottom = 0;
            foreach (var t in Tables)
            {
                var w = double.IsNaN(t.Width) ? 0 : t.Width;
                var h = double.IsNaN(t.Height) ? 0 : t.Height;
                maxRight = Math.Max(maxRight, t.X + w);
                maxBottom = Math.Max(maxBottom, t.Y + h);
            }

            foreach (var item in LayoutItems)
            {
                var w = double.IsNaN(item.Width) ? 0 : item.Width;
                var h = double.IsNaN(item.Height) ? 0 : item.Height;
                maxRight = Math.Max(maxRight, item.X + w);
                maxBottom = Math.Max(maxBottom, item.Y + h);
            }

            // Give some padding and clamp minimal area
            maxRight = Math.Max(maxRight + 100, 800);
            maxBottom = Math.Max(maxBottom + 100, 600);
            VirtualWidth = maxRight;
            VirtualHeight = maxBottom;
        }

        /// <summary>
        /// After confirmation, deletes the selected salon's tables that have no orders or order
        /// links, their visuals, and every layout item in the salon, saving both contexts at once
        /// instead of waiting for SaveChanges. Any other pending changes in either context are
        /// saved with it. Protected tables are kept and counted.
        /// </summary>
        [RelayCommand]
        private async Task DeleteAllTables()
        {
            try
            {
                if (MessageBox.Show("¿Seguro que deseas borrar todas las mesas y elementos del mapa? Esta acción no se puede deshacer.", "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                var salon = NormalizeSalon(SelectedSalon);
                // Tracked query so RemoveRange can mark these very instances Deleted.
                var toDelete = await _context.Tables
                    .Where(t => t.Name != "TAKEAWAY_INTERNAL" &&
                                t.Name != "PARA LLEVAR" &&
                                t.Name != "PEDIDOS_INTERNAL" &&
                                (t.SalonName == salon ||
                                 (t.SalonName == null && salon == "Principal") ||
                                 (t.SalonName == "" && salon == "Principal")))
                    .ToListAsync();
                var tableIds = toDelete.Select(t => t.Id).ToList();
                // Skips the queries when the salon has no tables; EF Core translates Contains on
                // the list into an SQL IN.
                var protectedTableIds = tableIds.Count == 0
                    ? new HashSet<int>()
                    : (await _context.Orders
                        .AsNoTracking()
                        .Where(o => o.TableId.HasValue && tableIds.Contains(o.TableId.Value))
                        .Select(o => o.TableId!.Value)
                        .Distinct()
                        .ToListAsync())
                        .ToHashSet();

                var linkedTableIds = tableIds.Count == 0
                    ? new List<int>()
                    : await _context.OrderTableLinks
                        .AsNoTracking()
                        .Where(link => tableIds.Contains(link.TableId))
                        .Select(link => link.TableId)
                        .Distinct()
                        .ToListAsync();
                // A table is protected if either orders or order links refer to it.
                protectedTableIds.UnionWith(linkedTableIds);

                var deletableTables = toDelete.Where(t => !protectedTableIds.Contains(t.Id)).ToList();
                if (deletableTables.Count > 0)
                {
                    _context.Tables.RemoveRange(deletableTables);
                }

                // The layout schema must exist before TableVisuals and LayoutItems are queried.
                EnsureLayoutTables();
                var safeTableIds = deletableTables.Select(t => t.Id).ToList();
                var layoutVisuals = safeTableIds.Count == 0
                    ? new List<TableVisual>()
                    : await _layoutContext.TableVisuals
                        .Where(v => safeTableIds.Contains(v.TableId))
                        .ToListAsync();
                if (layoutVisuals.Count > 0)
                {
                    _layoutContext.TableVisuals.RemoveRange(layoutVisuals);
                }

                var layoutItems = await _layoutContext.LayoutItems
                    .Where(i => i.SalonName == salon ||
                                (i.SalonName == null && salon == "Principal") ||
                                (i.SalonName == "" && salon == "Principal"))
                    .ToListAsync();
                _layoutContext.LayoutItems.RemoveRange(layoutItems);

                // Tables are committed before layout rows, so a layout failure leaves the table
                // deletions already stored.
                await _context.SaveChangesAsync();
                await _layoutContext.SaveChangesAsync();

                if (protectedTableIds.Count > 0)
                {
                    MessageBox.Show(
                        $"{protectedTableIds.Count} mesa(s) no se eliminaron porque ya tienen pedidos o historial asociado. Se conservaron para no romper tickets y registros.",
                        "Mesas protegidas",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                // The queued load also drops the deleted items from the screen; the recompute
                // below runs at once, before that load finishes.
                QueueLoadTables();
                RecomputeVirtualSize();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al borrar mesas: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Updates or adds one TableVisual per saved table shown and replaces the salon's layout
        /// items wholesale: old rows are deleted and every current item is inserted again, so item
        /// Ids change on each save. Visuals of tables in other salons stay as they are; those with
        /// a TableId of 0 or less are removed.
        /// </summary>
        private async Task SaveLayoutAsync()
        {
            EnsureLayoutTables();

            var existingVisuals = await _layoutContext.TableVisuals.ToListAsync();
            var savedVisualIds = new HashSet<int>();
            foreach (var tableVm in Tables)
            {
                // Skips unsaved tables and repeated Ids; HashSet.Add returns false for an Id
                // already handled.
                if (tableVm.Id <= 0 || !savedVisualIds.Add(tableVm.Id))
                {
                    continue;
                }

                var visual = existingVisuals.FirstOrDefault(v => v.TableId == tableVm.Id);
                if (visual == null)
                {
                    visual = new TableVisual { TableId = tableVm.Id };
                    _layoutContext.TableVisuals.Add(visual);
                }

                visual.Shape = tableVm.Shape;
                visual.Rotation = tableVm.Rotation;
                visual.LabelOffsetX = tableVm.LabelOffsetX;
                visual.LabelOffsetY = tableVm.LabelOffsetY;
                // Local time, as CreatedAt below also uses.
                visual.UpdatedAt = DateTime.Now;
            }

            var orphanVisuals = existingVisuals.Where(v => v.TableId <= 0).ToList();
            if (orphanVisuals.Count > 0)
            {
                _layoutContext.TableVisuals.RemoveRange(orphanVisuals);
            }

            var salon = NormalizeSalon(SelectedSalon);
            var existingItems = await _layoutContext.LayoutItems
                .Where(i => i.SalonName == salon ||
                            (i.SalonName == null && salon == "Principal") ||
                            (i.SalonName == "" && salon == "Principal"))
                .ToListAsync();
            // Deletes and inserts go out in the same SaveChanges, which EF Core runs in one
            // transaction, so the salon never keeps half of the old and new items.
            _layoutContext.LayoutItems.RemoveRange(existingItems);

            // Agregar nuevos decorativos
            foreach (var item in LayoutItems)
            {
                _layoutContext.LayoutItems.Add(new LayoutItem
                {
                    SalonName = salon,
                    Type = item.ItemType,
                    XPosition = item.X,
                    YPosition = item.Y,
                    Width = item.Width,
                    Height = item.Height,
                    Rotation = item.Rotation,
                    CreatedAt = DateTime.Now
                });
            }

            await _layoutContext.SaveChangesAsync();
        }

        /// <summary>
        /// EnsureCreated builds the schema for a missing database, and the raw SQL adds each table,
        /// the unique TableId index and the label offset and SalonName columns only when absent, so
        /// it can run before every load and save. Errors are appended to startup_log.txt in the
        /// working directory instead of being raised.
        /// </summary>
        private void EnsureLayoutTables()
        {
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

                    IF NOT EXISTS (SELECT * FROM sysobjects WHERE name='LayoutItems' AND xtype='U')
                    CREATE TABLE [LayoutItems] (
                        [Id] int NOT NULL IDENTITY,
                        [Type] int NOT NULL,
                        [XPosition] float NOT NULL,
                        [YPosition] float NOT NULL,
                        [Width] float NOT NULL,
                        [Height] float NOT NULL,
                        [Rotation] float NOT NULL,
                        [CreatedAt] datetime2 NOT NULL,
                        CONSTRAINT [PK_LayoutItems] PRIMARY KEY ([Id])
                    );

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
                File.AppendAllText("startup_log.txt", $"EnsureLayoutTables failed: {ex.Message}\n");
            }
        }

        /// <summary>
        /// Places tables row by row, perRow per row, stepping width + gridSize, then snaps to
        /// gridSize. Math.Round rounds halves to even here, so the first table at margin 10 snaps
        /// to 0 (10 / 20 = 0.5 becomes 0), while the second at 150 snaps to 160.
        /// </summary>
        private static void ArrangeTablesOnGrid(IEnumerable<TableItemViewModel> tables, int perRow, int gridSize, double width, double height, double marginLeft, double marginTop)
        {
            int index = 0;
            foreach (var t in tables)
            {
                int r = index / perRow;
                int c = index % perRow;
                double x = marginLeft + c * (width + gridSize);
                double y = marginTop + r * (height + gridSize);

                // Snap
                x = Math.Round(x / gridSize) * gridSize;
                y = Math.Round(y / gridSize) * gridSize;

                t.X = x;
                t.Y = y;
                index++;
            }
        }

        private struct Spot { public double X, Y; }
        /// <summary>
        /// Scans the viewport in steps of width+spacing across and height+spacing down, starting 10
        /// units inside its top-left, and returns the first snapped spot whose rectangle, grown by
        /// spacing on each side, touches nothing. Otherwise the snapped corner is returned even if
        /// occupied. For viewport 0,0,800x600, a 120x120 table and spacing 10, x runs 10, 140, ...
        /// 660, and 10 snaps to 0.
        /// </summary>
        private Spot FindFreeSpot(double width, double height, double spacing)
        {
            // start from visible area (in map coordinates)
            double startX = VisibleLeft > 0 ? VisibleLeft : 0;
            double startY = VisibleTop > 0 ? VisibleTop : 0;
            double viewW  = VisibleWidth > 0 ? VisibleWidth : 800;
            double viewH  = VisibleHeight > 0 ? VisibleHeight : 600;

            // bounds within visible area
            double minX = startX + 10;
            double minY = startY + 10;
            double maxX = startX + viewW - width - spacing - 10;
            double maxY = startY + viewH - height - spacing - 10;

            // safety if area too small
            if (maxX < minX) maxX = minX;
            if (maxY < minY) maxY = minY;

            for (double y = minY; y <= maxY; y += (height + spacing))
            {
                for (double x = minX; x <= maxX; x += (width + spacing))
                {
                    var rect = new Rect(x - spacing, y - spacing, width + spacing * 2, height + spacing * 2); // include spacing around
                    if (!IntersectsAny(rect))
                    {
                        // snap to grid
                        double snappedX = Math.Round(x / GridSize) * GridSize;
                        double snappedY = Math.Round(y / GridSize) * GridSize;
                        return new Spot { X = snappedX, Y = snappedY };
                    }
                }
            }

            // fallback: snap the min point
            double fx = Math.Round(minX / GridSize) * GridSize;
            double fy = Math.Round(minY / GridSize) * GridSize;
            return new Spot { X = fx, Y = fy };
        }

        /// <summary>
        /// Existing items count as at least 1x1, which keeps zero sizes in play and keeps Rect's
        /// constructor from a negative size it would reject; Rect.IntersectsWith also counts
        /// rectangles that only share an edge.
        /// </summary>
        private bool IntersectsAny(Rect rect)
        {
            foreach (var t in Tables)
            {
                var r = new Rect(t.X, t.Y, Math.Max(1, t.Width), Math.Max(1, t.Height));
                if (r.IntersectsWith(rect)) return true;
            }
            foreach (var item in LayoutItems)
            {
                var r = new Rect(item.X, item.Y, Math.Max(1, item.Width), Math.Max(1, item.Height));
                if (r.IntersectsWith(rect)) return true;
            }
            return false;
        }

        /// <summary>
        /// Buffers a reference to the first selected table, or else to the first selected layout
        /// item; with nothing selected the earlier buffer stays.
        /// </summary>
        [RelayCommand]
        private void CopySelected()
        {
            // Intenta copiar la mesa seleccionada o el elemento de layout
            var table = Tables.FirstOrDefault(t => t.IsSelected);
            if (table != null)
            {
                _copyBuffer = table;
                return;
            }
            var layout = LayoutItems.FirstOrDefault(i => i.IsSelected);
            if (layout != null)
            {
                _copyBuffer = layout;
                return;
            }
        }

        /// <summary>
        /// Creates a new item from the buffered one at a free spot in the current salon, copying
        /// size, shape and rotation but not name or label offsets; a pasted table is always Mesa N
        /// with capacity 4, even when copied from a Banco. The Tables CollectionChanged handler
        /// hooks the new view model and recomputes the canvas.
        /// </summary>
        [RelayCommand]
        private void PasteSelected()
        {
            // Esta funcionalidad solo pega lo copiado con Ctrl+C
            if (_copyBuffer is TableItemViewModel copiedTable)
            {
                // Buscar espacio libre similar al botón +Mesa
                var spot = FindFreeSpot(copiedTable.Width, copiedTable.Height, 10);
                var nextIndex = GetNextTableIndex("Mesa");
                var newTable = new RestaurantPOS.Core.Models.Table
                {
                    Name = $"Mesa {nextIndex}",
                    Capacity = 4,
                    Status = RestaurantPOS.Core.Models.TableStatus.Free,
                    SalonName = NormalizeSalon(SelectedSalon),
                    XPosition = spot.X,
                    YPosition = spot.Y,
                    Width = copiedTable.Width,
                    Height = copiedTable.Height
                };
                var vm = new TableItemViewModel(newTable)
                {
                    Shape = copiedTable.Shape,
                    Rotation = copiedTable.Rotation,
                    ZIndex = ++_zSeed
                };
                Tables.Add(vm);
                // Tracked as Added, so the row is inserted at the next SaveChanges.
                _context.Tables.Add(newTable);
            }
            else if (_copyBuffer is LayoutItemViewModel copiedLayout)
            {
                var spot = FindFreeSpot(copiedLayout.Width, copiedLayout.Height, 8);
                // The salon comes from the current selection, so an item can be pasted into a
                // different salon than its source.
                var item = new RestaurantPOS.Core.Models.LayoutItem
                {
                    SalonName = NormalizeSalon(SelectedSalon),
                    Type = copiedLayout.ItemType,
                    XPosition = spot.X,
                    YPosition = spot.Y,
                    Width = copiedLayout.Width,
                    Height = copiedLayout.Height,
                    Rotation = copiedLayout.Rotation
                };
                var vm = new LayoutItemViewModel(item)
                {
                    ZIndex = ++_zSeed
                };
                LayoutItems.Add(vm);
            }
        }
    }
}
