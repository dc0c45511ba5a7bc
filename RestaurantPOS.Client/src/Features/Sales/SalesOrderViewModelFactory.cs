/*
 * Builds sales order view models from one set of injected services, so callers pass only
 * per-screen values: the main view model, the table, an optional order id and the takeaway,
 * external and bar-account flags. Every view model created by one factory instance receives the
 * same service instances, including the same RestaurantDbContext. As a result, entities tracked by
 * one such screen are also tracked for the others.
 */
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

public sealed class SalesOrderViewModelFactory
{
    /// <summary>
    /// These are assigned once in the constructor and handed unchanged to each created view model.
    /// </summary>
    private readonly RestaurantDbContext _context;
    private readonly IKdsNotifier _kdsNotifier;
    private readonly IPrinterService _printerService;
    private readonly ISalesEventService _salesEventService;
    private readonly IInventoryService _inventoryService;
    private readonly TerminalContext _terminalContext;
    private readonly TerminalStateService _terminalStateService;
    private readonly OfflineOutboxService _offlineOutboxService;
    private readonly ICashDrawerService _cashDrawerService;
    private readonly OperationSettingsService _operationSettingsService;
    private readonly OrderPricingService _pricingService;
    private readonly PromotionCatalogService _promotionCatalogService;

    public SalesOrderViewModelFactory(
        RestaurantDbContext context,
        IKdsNotifier kdsNotifier,
        IPrinterService printerService,
        ISalesEventService salesEventService,
        IInventoryService inventoryService,
        TerminalContext terminalContext,
        TerminalStateService terminalStateService,
        OfflineOutboxService offlineOutboxService,
        ICashDrawerService cashDrawerService,
        OperationSettingsService operationSettingsService,
        OrderPricingService pricingService,
        PromotionCatalogService promotionCatalogService)
    {
        _context = context;
        _kdsNotifier = kdsNotifier;
        _printerService = printerService;
        _salesEventService = salesEventService;
        _inventoryService = inventoryService;
        _terminalContext = terminalContext;
        _terminalStateService = terminalStateService;
        _offlineOutboxService = offlineOutboxService;
        _cashDrawerService = cashDrawerService;
        _operationSettingsService = operationSettingsService;
        _pricingService = pricingService;
        _promotionCatalogService = promotionCatalogService;
    }

    /// <summary>
    /// Forwards the per-call values and the stored services in the positional order the
    /// SalesOrderViewModel constructor expects. Only isBarAccount is passed by name. Nothing is
    /// validated here, and tableId and orderId may both be null.
    /// </summary>
    public SalesOrderViewModel Create(
        MainViewModel mainViewModel,
        int? tableId,
        bool isTakeaway = false,
        int? orderId = null,
        bool isExternalOrder = false,
        bool isBarAccount = false)
    {
        return new SalesOrderViewModel(
            _context,
            tableId,
            mainViewModel,
            _kdsNotifier,
            _printerService,
            _salesEventService,
            _inventoryService,
            _terminalContext,
            _terminalStateService,
            _offlineOutboxService,
            _cashDrawerService,
            isTakeaway,
            orderId,
            isExternalOrder,
            _operationSettingsService,
            _pricingService,
            _promotionCatalogService,
            isBarAccount: isBarAccount);
    }
}
