/*
 * View model behind one sales order screen, which serves a table, a takeaway order, an external
 * order or a bar account. The constructor builds any sales services it is not given, all sharing
 * one RestaurantDbContext, and then starts loading the active order without awaiting it.
 * RecalculateTotals is the central step: it rebuilds the visible item list, subtracts promotion
 * discounts and then the manual discount, writes the amounts back onto the tracked Order and can
 * save them. Category commands keep at most one root category expanded and reload the product grid
 * on every selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using RestaurantPOS.Client.Views;
using System.Threading;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Core.Interfaces;



namespace RestaurantPOS.Client.ViewModels;

public partial class SalesOrderViewModel : ObservableObject
{
    /// <summary>
    /// One context shared by every service built in the constructor, so entity changes made through
    /// any of them are persisted by the SaveChangesAsync call in RecalculateTotals.
    /// </summary>
    private readonly RestaurantDbContext _context;
    private readonly int? _tableId;
    private readonly int? _orderId;
    private readonly MainViewModel _mainViewModel;
    private readonly IKdsNotifier _kdsNotifier;
    private readonly IPrinterService _printerService;
    private readonly ISalesEventService _salesEventService;
    private readonly TerminalContext _terminalContext;
    private readonly TerminalStateService _terminalStateService;
    private readonly OfflineOutboxService _offlineOutboxService;
    private readonly Features.Sales.SalesCashDrawerService _salesCashDrawerService;
    private readonly Features.Sales.SalesCheckoutService _salesCheckoutService;
    private readonly Helpers.OperationSettingsService _operationSettingsService;
    private readonly Features.Sales.OrderPricingService _pricingService;
    private readonly Features.Sales.PromotionCatalogService _promotionCatalogService;
    private readonly Features.Sales.PromotionRuleService _promotionRuleService;
    private readonly Features.Sales.OrderItemExtrasService _orderItemExtrasService;
    private readonly Features.Sales.CashRegisterPaymentService _cashRegisterPaymentService;
    private readonly Features.Sales.SalesPaymentPersistenceService _salesPaymentPersistenceService;
    private readonly Features.Sales.OpenShiftQueryService _openShiftQueryService;
    private readonly Features.Sales.ExternalSaleCatalogService _externalSaleCatalogService;
    private readonly Features.Sales.TicketPrintService _ticketPrintService;
    private readonly Features.Sales.PaidOrderInventoryService _paidOrderInventoryService;
    private readonly Features.Sales.SalesCounterOrderService _salesCounterOrderService;
    private readonly Features.Sales.SalesOrderCatalogService _salesOrderCatalogService;
    private readonly Features.Sales.SalesOrderItemService _salesOrderItemService;
    private readonly Features.Sales.SalesKdsNotificationService _salesKdsNotificationService;
    private readonly Features.Sales.OpenAccountService _openAccountService;

    /// <summary>
    /// Sentinel id. SelectCategory sends a category with this id to LoadPromotionsList instead of
    /// querying subcategories.
    /// </summary>
    private const int PromotionsCategoryId = -1;
    private const int PromotionProductIdBase = -1000;

    [ObservableProperty]
    private Table? currentTable;

    [ObservableProperty]
    private Order? currentOrder;

    [ObservableProperty]
    private decimal totalAmount;

    [ObservableProperty]
    private Category? selectedCategory;

    [ObservableProperty]
    private SplitBillViewModel? splitBillViewModel;

    [ObservableProperty]
    private bool isTakeaway;

    [ObservableProperty]
    private bool isExternalOrder;

    [ObservableProperty]
    private bool isBarAccount;

    /// <summary>
    /// Id of the root category whose active children are currently listed in ExpandedSubcategories,
    /// or null when no root is expanded. SelectCategory compares against it to toggle expansion.
    /// </summary>
    private int? _expandedRootCategoryId;
    /// <summary>
    /// Bumped once per RecalculateTotals call. A call whose awaited promotion calculation finishes
    /// after a newer call has started sees a mismatch and stops before writing any totals.
    /// </summary>
    private int _recalcVersion;

    public bool HasAppliedPromotions => AppliedPromotions.Count > 0;

    public bool HasCategories => Categories.Count > 0;

    public bool HasProducts => Products.Count > 0;

    public string EmptyMenuMessage
    {
        get
        {
            if (!HasCategories)
            {
                return "No hay categorias ni productos activos. Agrega productos desde el apartado Productos.";
            }
            return "No hay productos activos en esta categoria.";
        }
    }

    public bool HasOrderDiscount => OrderDiscountAmount > 0m;

    /// <summary>
    /// Extras for the selected item's product. A missing selection, a missing key, a null list or
    /// any exception all yield a new empty list, so bindings never receive null.
    /// </summary>
    public List<Extra> CompatibleExtrasForSelectedItem
    {
        get
        {
            try
            {
                if (SelectedOrderItem != null && CompatibleExtrasByProduct.TryGetValue(SelectedOrderItem.ProductId, out var extras))
                {
                    return extras ?? new List<Extra>();
                }
            }
            catch
            {
            }
            return new List<Extra>();
        }
    }

    /// <summary>
    /// The constructor overwrites this and hides split bill for takeaway and external orders.
    /// </summary>
    [ObservableProperty]
    private bool _showSplitBill = true;

    [ObservableProperty]
    private bool _canSend = true;

    [ObservableProperty]
    private string _headerUserName = string.Empty;

    public ObservableCollection<OrderItem> OrderItems { get; } = new();
    public ObservableCollection<Category> Categories { get; } = new();
    public ObservableCollection<Category> ExpandedSubcategories { get; } = new();
    public ObservableCollection<Product> Products { get; } = new();

    /// <summary>
    /// Passed into each promotion calculation by CalculatePromotions.
    /// </summary>
    public Dictionary<int, string> ProductNameLookup { get; } = new();
    private readonly Dictionary<int, List<int>> _promotionMap = new();

    public ObservableCollection<Extra> Extras { get; } = new();
    public Dictionary<int, List<Extra>> CompatibleExtrasByProduct { get; } = new();
    public ObservableCollection<int> ProductsWithCompatibleExtras { get; } = new();

    public ObservableCollection<Features.Sales.AppliedPromotionInfo> AppliedPromotions { get; } = new();
    public ObservableCollection<int> PromotedProductIds { get; } = new();

    [ObservableProperty]
    private decimal promotionDiscountTotal;

    [ObservableProperty]
    private decimal orderDiscountAmount;

    [ObservableProperty]
    private string orderDiscountLabel = string.Empty;

    [ObservableProperty]
    private OrderItem? selectedOrderItem;

    [ObservableProperty]
    private string _displayTableName = "";

    [ObservableProperty]
    private string _displayUserLabel = "Mesero";

    [ObservableProperty]
    private int _cocinaPendingCount;

    [ObservableProperty]
    private int _barraPendingCount;

    [ObservableProperty]
    private string _payButtonText = "COBRAR";

    [ObservableProperty]
    private bool _hasCocinaPending;

    [ObservableProperty]
    private bool _hasBarraPending;

    [ObservableProperty]
    private bool _hasSentItems;

    // Bloques pendientes exactos por área, para que la app nunca infiera áreas desde un receipt global.
    public class AreaPending
    {
        public string AreaName { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    public ObservableCollection<AreaPending> CustomAreaPendings { get; } = new();

    /// <summary>
    /// Receipt printer settings for the Caja zone, filled by LoadPrinterConfigAsync. Width stays at
    /// 58 until a config with a positive width is read.
    /// </summary>
    private string? _cajaPrinterName;
    private int _cajaPaperWidth = 58;
    private PrintCutMode _cajaCutMode;

    /// <summary>
    /// Each optional service falls back to a new instance built on the shared context. The defaults
    /// depend on one another, so their order matters: the promotion rule service needs the catalog
    /// service, payment persistence needs the cash register payment service, and the checkout
    /// service needs persistence, inventory, cash drawer and ticket services, which are all
    /// assigned earlier. The counter-order, catalog, item, KDS and open-account services are always
    /// created here.
    /// </summary>
    public SalesOrderViewModel(RestaurantDbContext context, int? tableId, MainViewModel mainViewModel, IKdsNotifier kdsNotifier, IPrinterService printerService, ISalesEventService salesEventService, IInventoryService inventoryService, TerminalContext terminalContext, TerminalStateService terminalStateService, OfflineOutboxService offlineOutboxService, ICashDrawerService cashDrawerService, bool isTakeaway = false, int? orderId = null, bool isExternalOrder = false, Helpers.OperationSettingsService? operationSettingsService = null, Features.Sales.OrderPricingService? pricingService = null, Features.Sales.PromotionCatalogService? promotionCatalogService = null, Features.Sales.PromotionRuleService? promotionRuleService = null, Features.Sales.OrderItemExtrasService? orderItemExtrasService = null, Features.Sales.CashRegisterPaymentService? cashRegisterPaymentService = null, Features.Sales.OpenShiftQueryService? openShiftQueryService = null, Features.Sales.ExternalSaleCatalogService? externalSaleCatalogService = null, Features.Sales.TicketPrintService? ticketPrintService = null, Features.Sales.PaidOrderInventoryService? paidOrderInventoryService = null, Features.Sales.SalesPaymentPersistenceService? salesPaymentPersistenceService = null, Features.Sales.SalesCashDrawerService? salesCashDrawerService = null, Features.Sales.SalesCheckoutService? salesCheckoutService = null, bool isBarAccount = false)
    {
        _context = context;
        _tableId = tableId;
        _orderId = orderId;
        _mainViewModel = mainViewModel;
        _kdsNotifier = kdsNotifier;
        _printerService = printerService;
        _salesEventService = salesEventService;
        _paidOrderInventoryService = paidOrderInventoryService ?? new Features.Sales.PaidOrderInventoryService(inventoryService);
        _terminalContext = terminalContext;
        _terminalStateService = terminalStateService;
        _offlineOutboxService = offlineOutboxService;
        _salesCashDrawerService = salesCashDrawerService ?? new Features.Sales.SalesCashDrawerService(cashDrawerService);
        _operationSettingsService = operationSettingsService ?? new Helpers.OperationSettingsService();
        _pricingService = pricingService ?? new Features.Sales.OrderPricingService();
        _promotionCatalogService = promotionCatalogService ?? new Features.Sales.PromotionCatalogService(_context);
        _promotionRuleService = promotionRuleService ?? new Features.Sales.PromotionRuleService(_promotionCatalogService);
        _orderItemExtrasService = orderItemExtrasService ?? new Features.Sales.OrderItemExtrasService(_context);
        _cashRegisterPaymentService = cashRegisterPaymentService ?? new Features.Sales.CashRegisterPaymentService(_context);
        _salesPaymentPersistenceService = salesPaymentPersistenceService ?? new Features.Sales.SalesPaymentPersistenceService(_context, _cashRegisterPaymentService);
        _openShiftQueryService = openShiftQueryService ?? new Features.Sales.OpenShiftQueryService(_context);
        _externalSaleCatalogService = externalSaleCatalogService ?? new Features.Sales.ExternalSaleCatalogService(_context);
        _ticketPrintService = ticketPrintService ?? new Features.Sales.TicketPrintService();
        _salesCounterOrderService = new Features.Sales.SalesCounterOrderService(_context);
        _salesOrderCatalogService = new Features.Sales.SalesOrderCatalogService(_context, _promotionRuleService);
        _salesOrderItemService = new Features.Sales.SalesOrderItemService(_context);
        _salesKdsNotificationService = new Features.Sales.SalesKdsNotificationService(_context, kdsNotifier);
        _openAccountService = new Features.Sales.OpenAccountService(_context);
        _salesCheckoutService = salesCheckoutService ?? new Features.Sales.SalesCheckoutService(_context, terminalContext, offlineOutboxService, _salesPaymentPersistenceService, _paidOrderInventoryService, _salesCashDrawerService, _salesEventService, _ticketPrintService, _operationSettingsService);
        IsTakeaway = isTakeaway;
        IsExternalOrder = isExternalOrder;
        IsBarAccount = isBarAccount;
        // Split bill is shown only for a table-style order, meaning neither takeaway nor external.
        // A bar account still shows it.
        ShowSplitBill = !isTakeaway && !isExternalOrder;

        // The handlers are attached before the load starts, so promotions filled during that load
        // already raise their change notifications.
        AppliedPromotions.CollectionChanged += OnAppliedPromotionsChanged;
        PromotedProductIds.CollectionChanged += OnPromotedProductIdsChanged;
        // The load is started without awaiting it, so the constructor returns before the order
        // exists and its exceptions are not observed here.
        _ = LoadActiveOrderAsync();
    }

    private void OnAppliedPromotionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasAppliedPromotions));
    }

    private void OnPromotedProductIdsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Raises a change for the collection property itself, so bindings that read
        // PromotedProductIds as a whole are evaluated again after each add or clear.
        OnPropertyChanged(nameof(PromotedProductIds));
    }

    /// <summary>
    /// Semaphore with a single slot, so at most one holder passes at a time.
    /// </summary>
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    /// <summary>
    /// Reads the first Caja-zone printer config without tracking it. If no config exists or the
    /// query throws, the three printer fields keep their previous values.
    /// </summary>
    private async Task LoadPrinterConfigAsync()
    {
        try
        {
            var printerConfig = await _context.PrinterConfigs
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Zone == PrintZone.Caja);

            if (printerConfig != null)
            {
                _cajaPrinterName = printerConfig.PrinterName;
                // A width of zero or less falls back to 58.
                _cajaPaperWidth = printerConfig.PaperWidth > 0 ? printerConfig.PaperWidth : 58;
                _cajaCutMode = printerConfig.CutMode;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Recalculates order totals.
    /// </summary>
    public async Task RecalculateTotals(bool saveToDb)
    {
        // Without an order nothing is touched, not even the visible OrderItems list.
        if (CurrentOrder == null) return;

        // Interlocked gives each call a distinct version even when calls overlap.
        var recalcVersion = Interlocked.Increment(ref _recalcVersion);

        // The visible list is emptied before the await. If this call turns out to be stale, the
        // newer call refills the list.
        OrderItems.Clear();
        // The subtotal comes from the order's full item collection, not from the non-cancelled
        // list built below.
        var subtotal = _pricingService.CalculateSubtotal(CurrentOrder.OrderItems);

        Features.Sales.PromotionCalculationResult promo;
        try
        {
            // Only failures that IsTransientReadFailure accepts are swallowed, and they leave an
            // empty result, which means no promotion discount this time. Any other exception
            // escapes RecalculateTotals before any totals are written.
            promo = await CalculatePromotions(CurrentOrder);
        }
        catch (Exception ex) when (IsTransientReadFailure(ex))
        {
            // A transient SQL failure must not remove product/category buttons.
            // Keep the order usable and let the next refresh/sync operation recover.
            promo = new Features.Sales.PromotionCalculationResult();
        }

        // Stale result: a later call owns the displayed state, so this one returns without writing
        // totals or saving.
        if (recalcVersion != _recalcVersion)
        {
            return;
        }

        PromotionDiscountTotal = promo.TotalDiscount;

        // Limpia y actualiza las promociones aplicadas
        AppliedPromotions.Clear();
        foreach (var promoInfo in promo.AppliedPromotions)
        {
            AppliedPromotions.Add(promoInfo);
        }

        // Actualiza los productos con promoción
        PromotedProductIds.Clear();
        foreach (var productId in promo.PromotedProductIds)
        {
            PromotedProductIds.Add(productId);
        }

        // Cancelled items stay in the order but are not displayed.
        var activeItems = CurrentOrder.OrderItems.Where(i => i.Status != ItemStatus.Cancelled).ToList();

        foreach (var item in activeItems)
        {
            OrderItems.Add(item);
        }

        // Example: a subtotal of 200 with 30 of promotions gives 170. The manual discount is then
        // computed on 170, not on 200. If it returns 17, the final total is 153. Each step is
        // clamped at zero, so discounts never produce a negative amount.
        var totalAfterPromotions = subtotal - promo.TotalDiscount;
        if (totalAfterPromotions < 0m)
        {
            totalAfterPromotions = 0m;
        }

        // These writes go to the tracked entity, so they reach the database only when saveToDb is
        // true or when a later save runs.
        CurrentOrder.PromotionDiscountAmount = promo.TotalDiscount;

        var manualDiscount = _pricingService.CalculateManualDiscount(totalAfterPromotions, CurrentOrder.DiscountType, CurrentOrder.DiscountValue);
        CurrentOrder.DiscountAmount = manualDiscount;

        var finalTotal = totalAfterPromotions - manualDiscount;
        if (finalTotal < 0m)
        {
            finalTotal = 0m;
        }

        TotalAmount = finalTotal;
        OrderDiscountAmount = manualDiscount;
        OrderDiscountLabel = _pricingService.BuildDiscountLabel(CurrentOrder.DiscountType, CurrentOrder.DiscountValue, manualDiscount);
        // HasOrderDiscount is computed from OrderDiscountAmount, so it needs its own change
        // notification.
        OnPropertyChanged(nameof(HasOrderDiscount));

        CurrentOrder.Total = finalTotal;
        CurrentOrder.Subtotal = subtotal;

        // Callers pass false when they only need fresh figures. OpenDiscount does this before
        // showing its dialog.
        if (saveToDb)
        {
            await _context.SaveChangesAsync();
        }

        // The send counters are refreshed after the item list has been rebuilt.
        UpdateSendCounts();
    }

    /// <summary>
    /// Treats SqlException, TimeoutException and an InvalidOperationException whose message
    /// contains "connection is closed" (ignoring case) as transient, and checks inner exceptions
    /// recursively. Example: a DbUpdateException wrapping a SqlException returns true, while a
    /// plain ArgumentException with no inner exception returns false.
    /// </summary>
    private static bool IsTransientReadFailure(Exception ex)
    {
        if (ex is SqlException) return true;
        if (ex is TimeoutException) return true;
        if (ex is InvalidOperationException ioe && ioe.Message.Contains("connection is closed", StringComparison.OrdinalIgnoreCase)) return true;
        if (ex is DbUpdateException && ex.InnerException is not null) return IsTransientReadFailure(ex.InnerException);
        return ex.InnerException is not null && IsTransientReadFailure(ex.InnerException);
    }

    /// <summary>
    /// Recalculates first without saving, so the dialog receives the current TotalAmount.
    /// Cancelling the dialog changes and saves nothing.
    /// </summary>
    [RelayCommand]
    private async Task OpenDiscount()
    {
        if (CurrentOrder == null)
        {
            return;
        }

        await RecalculateTotals(saveToDb: false);

        var win = new RestaurantPOS.Client.Views.DiscountWindow(
                CurrentOrder.DiscountType,
                CurrentOrder.DiscountValue,
                TotalAmount)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (win.ShowDialog() == true)
        {
            CurrentOrder.DiscountType = win.SelectedDiscountType;
            CurrentOrder.DiscountValue = win.DiscountValue;

            // Choosing None also resets the stored value to zero, so no leftover value remains on
            // the order.
            if (win.SelectedDiscountType == Core.Models.OrderDiscountType.None)
            {
                CurrentOrder.DiscountValue = 0m;
            }

            // The new discount goes through the full recalculation and is saved in the same pass.
            await RecalculateTotals(saveToDb: true);
        }
    }

    /// <summary>
    /// Reloads the current order through LoadActiveOrderAsync. Any exception it throws is shown as
    /// a warning rather than propagated.
    /// </summary>
    [RelayCommand]
    private async Task SyncCurrentOrder()
    {
        if (CurrentOrder == null)
        {
            return;
        }

        try
        {
            // This reloads through LoadActiveOrderAsync. The success message appears whenever that call
            // completes without throwing.
            await LoadActiveOrderAsync();
            MessageBox.Show("La orden se sincronizó con la información actual del servidor.", "Sincronizar mesa", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo sincronizar la orden: " + ex.Message, "Sincronizar mesa", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Delegates to the catalog service and passes ProductNameLookup along with the order.
    /// </summary>
    private Task<Features.Sales.PromotionCalculationResult> CalculatePromotions(Order order)
    {
        return _salesOrderCatalogService.CalculatePromotionsAsync(order, ProductNameLookup);
    }

    /// <summary>
    /// Handles three cases. The promotions sentinel collapses any expansion and lists promotions. A
    /// root category toggles: clicking the expanded root again collapses it, while clicking any
    /// other root lists its active children sorted by name. A child category leaves the expansion
    /// as it is. Example: clicking root 5 once expands it and loads its products, and clicking it
    /// again collapses it and loads the same products. A null category is ignored.
    /// </summary>
    [RelayCommand]
    private async Task SelectCategory(Category category)
    {
        if (category == null)
        {
            return;
        }

        SelectedCategory = category;

        if (category.Id == PromotionsCategoryId)
        {
            ExpandedSubcategories.Clear();
            _expandedRootCategoryId = null;
            await LoadPromotionsList();
            return;
        }

        if (category.ParentCategoryId == null)
        {
            if (_expandedRootCategoryId == category.Id)
            {
                ExpandedSubcategories.Clear();
                _expandedRootCategoryId = null;
                // Load products from this root category
                await LoadProductsForCategory(category.Id);
                return;
            }

            // Expandir
            _expandedRootCategoryId = category.Id;
            ExpandedSubcategories.Clear();

            // Children are read untracked, so these Category instances are not tracked by the
            // shared context.
            var children = await _context.Categories
                .AsNoTracking()
                .Where(child => child.IsActive && child.ParentCategoryId == category.Id)
                .OrderBy(child => child.Name)
                .ToListAsync();

            foreach (var child in children)
            {
                ExpandedSubcategories.Add(child);
            }
        }

        await LoadProductsForCategory(category.Id);
    }

    /// <summary>
    /// Selecting a subcategory leaves the expanded root and its child list unchanged. It only
    /// switches the selection and reloads the products for that subcategory.
    /// </summary>
    [RelayCommand]
    private async Task SelectSubcategory(Category category)
    {
        if (category == null)
        {
            return;
        }

        SelectedCategory = category;
        await LoadProductsForCategory(category.Id);
    }
}
