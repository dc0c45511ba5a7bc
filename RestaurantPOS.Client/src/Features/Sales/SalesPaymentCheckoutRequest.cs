/*
 * Bundles every input of one sales checkout into an immutable positional record: the order and
 * table context, the split of the payment across cash, card and transfer, the ticket's folio and
 * printer settings, and whether preparation is dispatched after payment.
 */
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// The last five parameters are optional; a caller who omits them gets inventory processing and
/// offline fallback turned on, no completion callback or items, and StockValidated set to false.
/// </summary>
public sealed record SalesPaymentCheckoutRequest(
    Order? Order,
    Table? Table,
    Terminal Terminal,
    int? CashierUserId,
    bool IsTakeaway,
    bool IsExternalOrder,
    decimal TotalAmount,
    string PaymentMethod,
    decimal CashAmount,
    decimal CashReceivedAmount,
    decimal CardAmount,
    decimal TransferAmount,
    string? ReferenceFolio,
    bool AllowCashDrawer,
    IReadOnlyList<OrderItem> ItemsForTicket,
    int LocalFolioNumber,
    string LocalFolioText,
    int? OrderNumber,
    string FolioText,
    string TicketTitle,
    string PrinterName,
    int PaperWidth,
    PrintCutMode CutMode,
    DateTime PaidAt,
    bool SendPreparationAfterPayment,
    SalesPreparationDispatchContext PreparationContext,
    bool PrintTicket,
    bool ProcessInventory = true,
    bool UseOfflineFallback = true,
    Func<IReadOnlyList<OrderItem>, System.Threading.Tasks.Task>? NotifyPreparationCompletedAsync = null,
    IReadOnlyList<OrderItem>? PreparationCompletedItems = null,
    bool StockValidated = false);
