/*
 * Checks out restaurant orders in four ways: a full payment, a split bill by selected items, a
 * partial payment of an amount, and an external sale with no table service.
 * RegisterExternalSaleAsync and FinalizeSplitBillPaymentAsync prepare orders on the shared context
 * and then hand off to FinalizePaymentAsync. RegisterSplitAmountPaymentAsync runs its own
 * serializable transaction. Each path writes the payment together with the order and table status
 * inside a transaction under the EF execution strategy. After the commit come printing, inventory,
 * the sale event and the cash drawer, whose failures end as warnings or are swallowed. Order of
 * calls matters, because edits tracked before a transaction are pending on the same context when
 * it runs.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RestaurantPOS.Client.Features.Sales;

public sealed partial class SalesCheckoutService
{
    /// <summary>
    /// The single context used by every method here. Entities tracked by one step stay tracked for
    /// the next, so a caller's edits are still pending when FinalizePaymentAsync opens its
    /// transaction.
    /// </summary>
    private readonly RestaurantDbContext _context;
    /// <summary>
    /// Only its standalone flag is read here; a standalone station does not take the offline
    /// fallback.
    /// </summary>
    private readonly TerminalContext _terminalContext;
    /// <summary>
    /// Receives a sale as plain values when the server cannot be reached; see EnqueueOfflineSale.
    /// </summary>
    private readonly OfflineOutboxService _offlineOutboxService;
    /// <summary>
    /// Called inside each payment transaction: TryApplyToRegisterAsync when the open-shift rule is
    /// on, and PersistAsync just before commit.
    /// </summary>
    private readonly SalesPaymentPersistenceService _salesPaymentPersistenceService;
    /// <summary>
    /// Checks stock before a sale through ValidateStockAsync, which returns a message or null, and
    /// deducts it after commit through ProcessAsync.
    /// </summary>
    private readonly PaidOrderInventoryService _paidOrderInventoryService;
    /// <summary>
    /// Opens the drawer after a committed payment; a required opening that fails only produces a
    /// warning.
    /// </summary>
    private readonly SalesCashDrawerService _salesCashDrawerService;
    private readonly ISalesEventService _salesEventService;
    /// <summary>
    /// Prints customer tickets; print errors are caught and shown as warnings.
    /// </summary>
    private readonly TicketPrintService _ticketPrintService;
    /// <summary>
    /// Supplies the rule that marks items served when a split bill frees its table.
    /// </summary>
    private readonly OperationSettingsService _operationSettingsService;

    /// <summary>
    /// The settings service is optional; without one, a default instance is created here.
    /// </summary>
    public SalesCheckoutService(
        RestaurantDbContext context,
        TerminalContext terminalContext,
        OfflineOutboxService offlineOutboxService,
        SalesPaymentPersistenceService salesPaymentPersistenceService,
        PaidOrderInventoryService paidOrderInventoryService,
        SalesCashDrawerService salesCashDrawerService,
        ISalesEventService salesEventService,
        TicketPrintService ticketPrintService,
        OperationSettingsService? operationSettingsService = null)
    {
        _context = context;
        _terminalContext = terminalContext;
        _offlineOutboxService = offlineOutboxService;
        _salesPaymentPersistenceService = salesPaymentPersistenceService;
        _paidOrderInventoryService = paidOrderInventoryService;
        _salesCashDrawerService = salesCashDrawerService;
        _salesEventService = salesEventService;
        _ticketPrintService = ticketPrintService;
        _operationSettingsService = operationSettingsService ?? new OperationSettingsService();
    }

    /// <summary>
    /// Records a sale with no table service. The order is bound to a takeaway table and marked paid
    /// with no tax or discounts and a total equal to the requested amount, then it is settled
    /// through FinalizePaymentAsync.
    /// </summary>
    public async Task<SalesCheckoutResult> RegisterExternalSaleAsync(
        SalesPaymentCheckoutRequest request,
        Product externalProduct,
        User user,
        CancellationToken cancellationToken = default)
    {
        // The request's table is used when given; otherwise the first table carrying either of the
        // two takeaway names is reused.
        var takeawayTable = request.Table
            ?? await _context.Tables.FirstOrDefaultAsync(
                t => t.Name == "PARA LLEVAR" || t.Name == "TAKEAWAY_INTERNAL",
                cancellationToken);

        if (takeawayTable is null)
        {
            // No takeaway table exists yet, so one is created and saved at once, outside any
            // transaction, which gives the order below a real Id. The table row stays even if the
            // payment later fails.
            takeawayTable = new Table
            {
                Name = "TAKEAWAY_INTERNAL",
                Capacity = 0,
                Status = TableStatus.Free
            };
            _context.Tables.Add(takeawayTable);
            await _context.SaveChangesAsync(cancellationToken);
        }

        // Both the key and the navigation are set, so the order points at the takeaway table
        // either way.
        request.Order.TableId = takeawayTable.Id;
        request.Order.Table = takeawayTable;
        request.Order.User = user;
        request.Order.UserId = user.Id;
        request.Order.IsExternalSale = true;
        request.Order.ServiceMode = OrderServiceMode.External;
        request.Order.Status = OrderStatus.Paid;
        // Example: a 150.00 sale gives Subtotal 150.00, Tax 0 and Total 150.00. Paid status and
        // close time are set again inside the payment transaction.
        request.Order.Subtotal = request.TotalAmount;
        request.Order.Tax = 0m;
        request.Order.Total = request.TotalAmount;
        request.Order.PromotionDiscountAmount = 0m;
        request.Order.DiscountType = OrderDiscountType.None;
        request.Order.DiscountValue = 0m;
        request.Order.DiscountAmount = 0m;
        request.Order.CreatedAt = request.PaidAt;
        request.Order.ClosedAt = request.PaidAt;

        // An order with no items gets one line for the external product at quantity 1, with the
        // whole amount as its unit price, already marked served and sent.
        if (request.Order.OrderItems.Count == 0)
        {
            request.Order.OrderItems.Add(new OrderItem
            {
                ProductId = externalProduct.Id,
                Product = externalProduct,
                Quantity = 1,
                UnitPrice = request.TotalAmount,
                CustomName = "VENTA EXTERNA",
                Status = ItemStatus.Served,
                SendState = SendState.Sent,
                CreatedAt = request.PaidAt
            });
        }

        // Added here, so FinalizePaymentAsync finds the order tracked as Added and skips its
        // attach-or-add step.
        _context.Orders.Add(request.Order);
        return await FinalizePaymentAsync(request, cancellationToken);
    }

    /// <summary>
    /// Pays for the items one person selected from a shared order. They move into a new paid order
    /// and leave the current one, which stays open or closes depending on what is left. Stock is
    /// checked first. The payment then goes through FinalizePaymentAsync, which runs with these
    /// tracked changes pending on the same context.
    /// </summary>
    public async Task<SalesSplitBillCheckoutResult> FinalizeSplitBillPaymentAsync(
        SalesSplitBillCheckoutRequest request,
        CancellationToken cancellationToken = default)
    {
        await PaymentSchemaService.EnsureAsync(_context);

        // Built in memory only; nothing is tracked until the stock check passes.
        var paidOrder = BuildSplitPaidOrder(request);
        if (request.ProcessInventory)
        {
            // A non-null result is a stock message. Returning here leaves the current order
            // untouched, because its items are removed only further down.
            var retainedInventoryIssue = await _paidOrderInventoryService.ValidateStockAsync(paidOrder);
            if (retainedInventoryIssue is not null)
            {
                // Failure with no offline flag and no remaining items; the fourth value carries
                // the stock message.
                return new SalesSplitBillCheckoutResult(
                    false,
                    false,
                    false,
                    retainedInventoryIssue,
                    null);
            }
        }

        _context.Orders.Add(paidOrder);
        // Changes the current order's items and marks the deleted rows and extras for removal on
        // the context.
        RemoveSplitItemsFromCurrentOrder(request.CurrentOrder, request.SelectedItems);

        // Only live items count: a line that is cancelled or down to zero quantity does not keep
        // the table open.
        var remainingItems = request.CurrentOrder.OrderItems
            .Where(i => i.Status != ItemStatus.Cancelled && i.Quantity > 0)
            .ToList();
        var hasRemainingItems = remainingItems.Count > 0;
        // Items are auto-completed only when the table is being released; with items left, nothing
        // is marked served.
        var completedItems = hasRemainingItems
            ? new List<OrderItem>()
            : CompletePreparationForReleasedTable(
                request.CurrentTable,
                paidOrder.OrderItems,
                request.IsTakeaway,
                request.IsExternalOrder);

        if (hasRemainingItems)
        {
            // Partial payment: the current order is reopened with no close time and its table is
            // marked occupied.
            request.CurrentOrder.Status = OrderStatus.Open;
            request.CurrentOrder.ClosedAt = null;

            if (request.CurrentTable != null)
            {
                request.CurrentTable.Status = TableStatus.Occupied;
            }
        }
        else
        {
            // Everything is paid: the current order closes at the payment time, its table is freed
            // and its linked tables are released. All of this is tracked before the payment
            // transaction starts.
            request.CurrentOrder.Status = OrderStatus.Paid;
            request.CurrentOrder.ClosedAt = request.PaidAt;

            if (request.CurrentTable != null)
            {
                request.CurrentTable.Status = TableStatus.Free;
            }

            await ReleaseLinkedTablesAsync(request.CurrentOrder.Id, cancellationToken);
        }

        // The table is passed only when it is being released, so FinalizePaymentAsync frees it
        // only then. Cancelled items on the paid order are left off the ticket. Dispatching
        // preparation after payment is off, and the completed-preparation list holds the items
        // marked served above, or is null when the table stays open.
        var paymentRequest = new SalesPaymentCheckoutRequest(
            paidOrder,
            hasRemainingItems ? null : request.CurrentTable,
            request.Terminal,
            request.CashierUserId,
            request.IsTakeaway,
            request.IsExternalOrder,
            request.TotalAmount,
            request.PaymentMethod,
            request.CashAmount,
            request.CashReceivedAmount,
            request.CardAmount,
            request.TransferAmount,
            request.ReferenceFolio,
            request.AllowCashDrawer,
            paidOrder.OrderItems.Where(i => i.Status != ItemStatus.Cancelled).ToList(),
            request.LocalFolioNumber,
            request.LocalFolioText,
            null,
            null,
            request.TicketTitle,
            request.PrinterName,
            request.PaperWidth,
            request.CutMode,
            request.PaidAt,
            SendPreparationAfterPayment: false,
            PreparationContext: null!,
            PrintTicket: request.PrintTicket,
            ProcessInventory: request.ProcessInventory,
            UseOfflineFallback: request.UseOfflineFallback,
            NotifyPreparationCompletedAsync: request.NotifyPreparationCompletedAsync,
            PreparationCompletedItems: hasRemainingItems ? null : completedItems);

        // The new order is still tracked as Added at this point; FinalizePaymentAsync adds the
        // payment next to it inside its transaction.
        var result = await FinalizePaymentAsync(paymentRequest, cancellationToken);

        // The third value tells the caller whether items remain; success and the offline details
        // come from the payment result.
        return new SalesSplitBillCheckoutResult(
            result.Success,
            result.WasOffline,
            hasRemainingItems,
            hasRemainingItems
                ? "Pago parcial registrado. La mesa queda abierta con el resto pendiente."
                : "Cuenta dividida liquidada. Mesa liberada.",
            result.OfflineMessage);
    }

    /// <summary>
    /// Settles one order in full: the payment goes to the terminal's open shift, the order is
    /// closed as paid and its tables are freed, all in one transaction. Printing, stock, preparation
    /// and the drawer follow the commit and never undo it. When the shift rule is on, a terminal
    /// without an open shift is refused before anything changes. A connection failure on a
    /// non-standalone station queues the sale in the offline outbox instead.
    /// </summary>
    public async Task<SalesCheckoutResult> FinalizePaymentAsync(
        SalesPaymentCheckoutRequest request,
        CancellationToken cancellationToken = default)
    {
        // A null order is refused before any payment is built or any database call is made.
        var order = request.Order;
        if (order is null)
        {
            return new SalesCheckoutResult(false, "No hay una cuenta para cobrar.");
        }

        // The payment reuses the order's operation id when it has one and otherwise receives a
        // fresh Guid. The tip is zero.
        var payment = SalesPaymentFactory.Create(new SalesPaymentRequest(
            order.OperationId ?? Guid.NewGuid(),
            request.CashierUserId,
            request.Terminal,
            request.LocalFolioNumber,
            request.LocalFolioText,
            request.PaymentMethod,
            request.TotalAmount,
            request.CashAmount,
            request.CardAmount,
            request.TransferAmount,
            request.ReferenceFolio ?? string.Empty,
            0m,
            request.PaidAt,
            order));
        // Read fresh on every payment, as the sales screen does, so a changed rule applies at once.
        var requireOpenShift = new PaymentSettingsService().GetSettings().RequireOpenShiftForSales;

        // Holds a refusal message from the stock or shift check, or null once the payment has
        // committed.
        string? refusal;
        try
        {
            await PaymentSchemaService.EnsureAsync(_context);
            // Stock is checked only when inventory is processed and the caller has not already
            // validated it. This check runs before the transaction opens.
            refusal = request.ProcessInventory && !request.StockValidated
                ? await _paidOrderInventoryService.ValidateStockAsync(order)
                : null;
            if (refusal is null)
            {
                // The execution strategy may run this delegate again after a transient failure,
                // which is why the transaction begins inside it.
                refusal = await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
                {
                    await using var transaction = await _context.Database.BeginTransactionAsync(cancellationToken);
                    try
                    {
                        // An untracked order is attached when it has a database Id and added as
                        // new otherwise. An order already tracked, such as one added by the
                        // methods above, is left as it is.
                        if (_context.Entry(order).State == EntityState.Detached)
                        {
                            if (order.Id > 0) _context.Attach(order);
                            else _context.Orders.Add(order);
                        }

                        _context.Payments.Add(payment);
                        // The shift is checked before the order changes, so a refused sale leaves
                        // the order exactly as it was.
                        if (requireOpenShift
                            && !await _salesPaymentPersistenceService.TryApplyToRegisterAsync(payment, request.Terminal, cancellationToken))
                        {
                            // Detaching the payment stops a later SaveChanges on this shared
                            // context from inserting the refused payment.
                            await transaction.RollbackAsync(cancellationToken);
                            _context.Entry(payment).State = EntityState.Detached;
                            return "No se puede cobrar porque esta caja no tiene un turno abierto. Abre un turno en Caja para continuar.";
                        }

                        // Paid status, close time and operation id are set only after the shift
                        // check passes.
                        order.Status = OrderStatus.Paid;
                        order.ClosedAt = request.PaidAt;
                        // An existing operation id is kept; an order without one takes the
                        // payment's.
                        order.OperationId ??= payment.OperationId;

                        // The request table is freed only when one is given; a split bill with
                        // items left passes none.
                        if (request.Table != null)
                        {
                            if (_context.Entry(request.Table).State == EntityState.Detached)
                            {
                                _context.Attach(request.Table);
                            }

                            request.Table.Status = TableStatus.Free;
                        }

                        // Links are looked up by order Id, so a new order with Id 0 has no linked
                        // tables to release.
                        if (order.Id > 0)
                        {
                            await ReleaseLinkedTablesAsync(order.Id, cancellationToken);
                        }

                        // The pending inventory job commits with the payment, so a deduction that
                        // fails after commit is retried by the worker.
                        if (request.ProcessInventory
                            && (order.Id == 0 || !await _context.InventoryProcessingJobs.AnyAsync(job => job.OrderId == order.Id, cancellationToken)))
                        {
                            // The job refers to the order by navigation, so it receives the
                            // order's key when both are saved, even for a new order.
                            _context.InventoryProcessingJobs.Add(new InventoryProcessingJob { Order = order });
                        }

                        // The commit follows persisting the payment. An exception in any step
                        // rolls back and is rethrown to the filter on the outer catch.
                        await _salesPaymentPersistenceService.PersistAsync(payment, request.Terminal, cancellationToken);
                        await transaction.CommitAsync(cancellationToken);
                        return null;
                    }
                    catch
                    {
                        // Rethrowing lets the execution strategy and the outer catch both see the
                        // error.
                        await transaction.RollbackAsync(cancellationToken);
                        throw;
                    }
                });
            }
        }
        catch (Exception ex) when (request.UseOfflineFallback
                                   && !_terminalContext.IsStandaloneStation
                                   && IsConnectivityFailure(ex))
        {
            // The tracked changes never reached the server; the outbox keeps the sale as plain
            // values until the sync replays it.
            _context.ChangeTracker.Clear();
            // The sale is queued from the request and the payment, and a ticket can still print
            // from the same data.
            EnqueueOfflineSale(request, payment, request.CashReceivedAmount);
            if (request.PrintTicket)
            {
                TryPrintTicket(request, payment, request.CashReceivedAmount);
            }

            // Reported as a success, with the offline flag set and the base exception message as
            // detail.
            return new SalesCheckoutResult(
                true,
                "Sin conexión con el servidor: la venta quedó guardada en este equipo y se enviará al recuperar la conexión.",
                true,
                ex.GetBaseException().Message);
        }

        // A stock or shift refusal ends here, before printing or any other side effect.
        if (refusal is not null)
        {
            return new SalesCheckoutResult(false, refusal);
        }

        // Everything below runs after the commit, so nothing here undoes the sale.
        if (request.PrintTicket)
        {
            TryPrintTicket(request, payment, request.CashReceivedAmount);
        }

        // Deducts stock and raises the sale-completed event; exceptions from either are swallowed
        // inside.
        await ProcessInventoryAndSaleEventAsync(order, request.ProcessInventory, request.NotifyPreparationCompletedAsync, cancellationToken);

        // Completion is announced only for items this checkout marked served. An exception thrown
        // by the callback is swallowed.
        if (request.NotifyPreparationCompletedAsync != null && request.PreparationCompletedItems is { Count: > 0 })
        {
            try
            {
                await request.NotifyPreparationCompletedAsync(request.PreparationCompletedItems);
            }
            catch
            {
            }
        }

        // Kitchen, bar and custom areas are dispatched in that order, and only when the caller
        // asked for it and passed a context.
        if (request.SendPreparationAfterPayment && request.PreparationContext != null)
        {
            await SalesPreparationDispatchService.SendToKitchenAsync(order, request.IsTakeaway, request.PreparationContext);
            await SalesPreparationDispatchService.SendToBarAsync(order, request.IsTakeaway, request.PreparationContext);
            await SalesPreparationDispatchService.PrintPendingCustomAreasAsync(order, request.IsTakeaway, request.PreparationContext);
        }

        // Opening the drawer depends on the payment's cash amount; the drawer service decides
        // whether opening is required.
        await TryOpenCashDrawerAsync(payment.CashAmount, request.AllowCashDrawer, cancellationToken);

        // Change is what the customer handed over beyond the cash applied to the bill.
        var change = request.CashReceivedAmount - request.CashAmount;
        // Example: 200 received against 170 in cash gives change 30, formatted as currency in the
        // current culture. With no change, a plain message is returned.
        return new SalesCheckoutResult(
            true,
            change > 0 ? $"Venta registrada. Cambio: {change:C}" : "Venta registrada.");
    }

    /// <summary>
    /// Takes a partial payment against an order's balance. Inside a serializable transaction it
    /// locks the order row, rejects a closed order or an amount above the balance, and records the
    /// payment. The payment that brings the balance to zero also closes the order and frees its
    /// tables.
    /// </summary>
    public async Task<SalesSplitAmountPaymentResult> RegisterSplitAmountPaymentAsync(
        SalesSplitAmountPaymentRequest request,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative amount is refused before any database work, and the order's total is
        // reported as the balance.
        if (request.Amount <= 0)
        {
            return new SalesSplitAmountPaymentResult(false, false, request.Order.Total, "El monto debe ser mayor que cero.");
        }

        await PaymentSchemaService.EnsureAsync(_context);

        // A new id on each call. A payment already carrying it is reported as recorded instead of
        // being added a second time.
        var operationId = Guid.NewGuid();
        var persisted = await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            // Serializable isolation, together with the row lock on SQL Server below, keeps the
            // sum of payments from changing between the moment it is read and the insert.
            await using var transaction = await _context.Database.BeginTransactionAsync(
                IsolationLevel.Serializable,
                cancellationToken);

            try
            {
                // Attaching tracks the order as unchanged, so only the properties flagged as
                // modified below are written.
                if (_context.Entry(request.Order).State == EntityState.Detached)
                {
                    _context.Attach(request.Order);
                }

                // If a payment with this operation id exists, the call ends successfully with the
                // current balance and the already-recorded flag set.
                var existingPayment = await _context.Payments
                    .AsNoTracking()
                    .FirstOrDefaultAsync(value => value.OperationId == operationId, cancellationToken);
                if (existingPayment != null)
                {
                    // The balance here is the total minus every payment on the order, floored at
                    // zero.
                    var alreadyPaid = await _context.Payments
                        .AsNoTracking()
                        .Where(value => value.OrderId == request.Order.Id)
                        .SumAsync(value => (decimal?)value.Amount, cancellationToken) ?? 0m;
                    await transaction.CommitAsync(cancellationToken);
                    return (true, request.Order.Status == OrderStatus.Paid, Math.Max(0m, request.Order.Total - alreadyPaid), existingPayment, true, string.Empty);
                }

                // UPDLOCK with HOLDLOCK holds the order row until commit. Other providers rely on
                // the serializable transaction alone.
                if (_context.Database.IsSqlServer())
                {
                    await _context.Database.ExecuteSqlInterpolatedAsync(
                        $"SELECT Id FROM dbo.Orders WITH (UPDLOCK, HOLDLOCK) WHERE Id = {request.Order.Id}",
                        cancellationToken);
                }

                // Total and status are read fresh from the database rather than taken from the
                // order that was passed in.
                var state = await _context.Orders
                    .AsNoTracking()
                    .Where(value => value.Id == request.Order.Id)
                    .Select(value => new { value.Total, value.Status })
                    .SingleOrDefaultAsync(cancellationToken);

                // A missing order, or one that is already paid, closed or cancelled, accepts no
                // more payments.
                if (state == null || state.Status is OrderStatus.Paid or OrderStatus.Closed or OrderStatus.Cancelled)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return (false, false, 0m, (Payment?)null, false, "La cuenta ya no está abierta para recibir abonos.");
                }

                // The cast to decimal? makes an order with no payments yield null, which becomes
                // zero.
                var paidAmount = await _context.Payments
                    .AsNoTracking()
                    .Where(value => value.OrderId == request.Order.Id)
                    .SumAsync(value => (decimal?)value.Amount, cancellationToken) ?? 0m;

                // Example: total 300 with 120 already paid leaves 180. An amount of 200 is then
                // refused, and 180 is reported as the balance.
                var remaining = Math.Max(0m, state.Total - paidAmount);
                if (request.Amount > remaining)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return (false, false, remaining, (Payment?)null, false, $"El monto supera el saldo pendiente de {remaining:C}.");
                }

                // Rounded to two places, away from zero. Example: remaining 100.00 and amount
                // 99.995 leave 0.01, so the order is not settled. An amount of exactly 100.00
                // leaves 0 and settles it.
                var remainingAfterPayment = Math.Max(0m, decimal.Round(remaining - request.Amount, 2, MidpointRounding.AwayFromZero));
                var settlesOrder = remainingAfterPayment == 0m;
                // Stock is validated only for the payment that settles the order, which is also
                // the only time inventory is processed.
                var inventoryIssue = settlesOrder && request.ProcessInventory
                    ? await _paidOrderInventoryService.ValidateStockAsync(request.Order)
                    : null;
                if (inventoryIssue is not null)
                {
                    await transaction.RollbackAsync(cancellationToken);
                    return (false, false, remaining, (Payment?)null, false, inventoryIssue);
                }

                // The amount is the requested part, not the order total; the cash, card and
                // transfer split comes from the request.
                var payment = SalesPaymentFactory.Create(new SalesPaymentRequest(
                    operationId,
                    request.CashierUserId,
                    request.Terminal,
                    request.LocalFolioNumber,
                    request.LocalFolioText,
                    request.PaymentMethod,
                    request.Amount,
                    request.CashAmount,
                    request.CardAmount,
                    request.TransferAmount,
                    request.ReferenceFolio,
                    0m,
                    request.PaidAt,
                    request.Order,
                    null));
                _context.Payments.Add(payment);

                // A settling payment queues an inventory job in the same transaction, unless the
                // order already has one.
                if (settlesOrder && request.ProcessInventory && request.Order.Id > 0)
                {
                    var hasInventoryJob = await _context.InventoryProcessingJobs
                        .AnyAsync(job => job.OrderId == request.Order.Id, cancellationToken);
                    if (!hasInventoryJob)
                        _context.InventoryProcessingJobs.Add(new InventoryProcessingJob { OrderId = request.Order.Id });
                }

                // The order keeps its first operation id. The column is flagged so it is written
                // even though the attached order looked unchanged.
                request.Order.OperationId ??= payment.OperationId;
                _context.Entry(request.Order).Property(value => value.OperationId).IsModified = true;

                if (settlesOrder)
                {
                    // Status and close time are flagged as modified, just as the operation id is,
                    // so they are written for the attached order.
                    request.Order.Status = OrderStatus.Paid;
                    request.Order.ClosedAt = request.PaidAt;
                    _context.Entry(request.Order).Property(value => value.Status).IsModified = true;
                    _context.Entry(request.Order).Property(value => value.ClosedAt).IsModified = true;
                    await ReleaseLinkedTablesAsync(request.Order.Id, cancellationToken);
                    var table = request.Table;
                    if (table != null)
                    {
                        if (_context.Entry(table).State == EntityState.Detached)
                        {
                            _context.Attach(table);
                        }

                        table.Status = TableStatus.Free;
                        _context.Entry(table).Property(value => value.Status).IsModified = true;
                    }
                }

                // The returned tuple holds success, settled, remaining balance, payment,
                // already-recorded flag and message.
                await _salesPaymentPersistenceService.PersistAsync(payment, request.Terminal, cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return (true, settlesOrder, remainingAfterPayment, payment, false, string.Empty);
            }
            catch
            {
                // Rolling back and clearing the tracker drops the attached order and any added
                // payment before the exception leaves the strategy.
                await transaction.RollbackAsync(cancellationToken);
                _context.ChangeTracker.Clear();
                throw;
            }
        });

        // Item1 false means the payment was refused; Item3 carries the balance and Item6 the
        // reason.
        if (!persisted.Item1)
        {
            return new SalesSplitAmountPaymentResult(false, false, persisted.Item3, persisted.Item6);
        }

        // Item5 means the payment already existed, so nothing is printed, deducted or opened
        // again.
        if (persisted.Item5)
        {
            return new SalesSplitAmountPaymentResult(true, persisted.Item2, persisted.Item3, "El abono ya estaba registrado.");
        }

        var settled = persisted.Item2;
        var payment = persisted.Item4;

        // The ticket has no item lines. It shows the paid amount, with card and transfer summed
        // into one figure, and its title depends on whether this payment settled the order.
        if (request.PrintTicket)
        {
            try
            {
                _ticketPrintService.Print(new TicketPrintRequest(
                    request.Order,
                    [],
                    request.Amount,
                    request.CashReceivedAmount,
                    request.CardAmount + request.TransferAmount,
                    null,
                    settled ? "Pago de cuenta" : "Abono a cuenta",
                    request.PrinterName,
                    request.PaperWidth,
                    request.CutMode,
                    request.LocalFolioText,
                    request.PaidAt));
            }
            catch (Exception ex)
            {
                ShowWarning(
                    $"El pago se registró, pero hubo un error al imprimir: {ex.Message}",
                    "Dividir cuenta");
            }
        }

        // Inventory and the sale event run only once the order is settled.
        if (settled)
        {
            await ProcessInventoryAndSaleEventAsync(
                request.Order,
                request.ProcessInventory,
                null,
                cancellationToken);
        }

        // The drawer is handled on every new partial payment, keyed on that payment's cash amount.
        await TryOpenCashDrawerAsync(payment.CashAmount, request.AllowCashDrawer, cancellationToken);
        return new SalesSplitAmountPaymentResult(
            true,
            settled,
            persisted.Item3,
            settled
                ? "Cuenta liquidada. Mesa liberada."
                : $"Abono registrado. Saldo pendiente: {persisted.Item3:C}.");
    }

    /// <summary>
    /// Runs after a commit. It deducts stock for the order, then either removes the order's job on
    /// success or reschedules it on failure, and finally raises the sale-completed event.
    /// Exceptions in both parts are swallowed, so the caller's result stays a success.
    /// </summary>
    private async Task ProcessInventoryAndSaleEventAsync(
        Order order,
        bool processInventory,
        Func<IReadOnlyList<OrderItem>, Task>? notifyPreparationCompletedAsync,
        CancellationToken cancellationToken)
    {
        if (processInventory)
        {
            try
            {
                // An order without a database Id gets no job lookup and no job.
                var job = order.Id > 0
                    ? await _context.InventoryProcessingJobs.FirstOrDefaultAsync(
                        value => value.OrderId == order.Id,
                        cancellationToken)
                    : null;

                // A missing job is created and saved first, so a failed deduction still leaves a
                // record to retry.
                if (job is null && order.Id > 0)
                {
                    job = new InventoryProcessingJob { OrderId = order.Id };
                    _context.InventoryProcessingJobs.Add(job);
                    await _context.SaveChangesAsync(cancellationToken);
                }

                // Failure is reported through the result; an exception thrown here falls to the
                // empty catch.
                var inventoryResult = await _paidOrderInventoryService.ProcessAsync(order, cancellationToken);
                if (inventoryResult.Succeeded)
                {
                    if (job is not null)
                    {
                        _context.InventoryProcessingJobs.Remove(job);
                    }

                    // Saves the job removal together with any changes the inventory step left on
                    // the shared context.
                    if (_context.ChangeTracker.HasChanges())
                    {
                        await _context.SaveChangesAsync(cancellationToken);
                    }
                }
                else if (job is not null)
                {
                    job.Attempts++;
                    job.LastError = inventoryResult.Exception?.Message
                                    ?? "Error no identificado al descontar inventario.";
                    // The delay doubles with each attempt and is capped at 30 minutes: attempts 1
                    // to 4 wait 2, 4, 8 and 16 minutes, and attempt 5 onward waits 30. The time is
                    // local.
                    job.NextAttemptAt = DateTime.Now.AddMinutes(Math.Min(30, Math.Pow(2, Math.Min(job.Attempts, 5))));
                    await _context.SaveChangesAsync(cancellationToken);

                    // The warning shows the stored error, and the job stays in place for a later
                    // attempt.
                    ShowWarning(
                        $"La venta se registró. El descuento de inventario quedó pendiente y se reintentará automáticamente: {job.LastError}",
                        "Inventario pendiente");
                }
            }
            catch
            {
            }
        }

        try
        {
            // Raised whether inventory ran or not, and whether it succeeded or not.
            _salesEventService.NotifySaleCompleted(order);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds the new paid order for a split. The header is copied from the current order with the
    /// request's amounts, each selected unit becomes its own line, and the original line's extras
    /// are shared out among those lines.
    /// </summary>
    private Order BuildSplitPaidOrder(SalesSplitBillCheckoutRequest request)
    {
        var paidOrder = new Order
        {
            TableId = request.CurrentOrder.TableId,
            ServiceMode = request.CurrentOrder.ServiceMode,
            AccountLabel = request.CurrentOrder.AccountLabel,
            UserId = request.CurrentOrder.UserId,
            OperationId = Guid.NewGuid(),
            Status = OrderStatus.Paid,
            CreatedAt = request.CurrentOrder.CreatedAt,
            ClosedAt = request.PaidAt,
            Subtotal = request.SubtotalAmount,
            Tax = 0m,
            Total = request.TotalAmount,
            DiscountType = request.DiscountType,
            DiscountValue = request.DiscountValue,
            DiscountAmount = request.DiscountAmount,
            PromotionDiscountAmount = request.Person.PromotionDiscountAmount,
            Table = request.CurrentTable,
            User = request.CurrentOrder.User
        };

        // Maps each original line to the clones made from it; the extras step below uses this map.
        var cloneByOriginal = new Dictionary<OrderItem, List<OrderItem>>();
        foreach (var item in request.SelectedItems)
        {
            var original = item.OriginalItem;
            // Each selected entry becomes a quantity-1 line at the entry's own price, keeping the
            // original's status and send state.
            var cloned = new OrderItem
            {
                ProductId = original.ProductId,
                Product = original.Product,
                Quantity = 1,
                UnitPrice = item.Price,
                Notes = original.Notes,
                Status = original.Status,
                SendState = original.SendState,
                CreatedAt = original.CreatedAt,
                RedirectAreaName = original.RedirectAreaName
            };

            paidOrder.OrderItems.Add(cloned);
            if (!cloneByOriginal.TryGetValue(original, out var clones))
            {
                clones = [];
                cloneByOriginal[original] = clones;
            }
            clones.Add(cloned);
        }

        foreach (var group in request.SelectedItems.GroupBy(item => item.OriginalItem))
        {
            var original = group.Key;
            if (original.Extras is null
                || !cloneByOriginal.TryGetValue(original, out var clones)
                || clones.Count == 0)
            {
                continue;
            }

            // The original quantity is floored at 1 to keep the ratio below from dividing by zero.
            var originalQuantity = Math.Max(original.Quantity, 1);
            foreach (var extra in original.Extras)
            {
                if (extra.Quantity <= 0) continue;
                // Extras follow the share of units taken, rounded up, at least 1 and never more
                // than the extra's quantity. Example: original quantity 3, extra quantity 2, 2
                // units selected gives ceiling(2 × 2/3) = 2.
                var extraQuantitySelected = Math.Min(
                    extra.Quantity,
                    Math.Max(1, (int)Math.Ceiling(extra.Quantity * ((decimal)group.Count() / originalQuantity))));
                // The selected extras are spread over the clones. Two extras over two clones give
                // one each; three over two give 2 and 1, with earlier clones taking the remainder.
                var baseQuantity = extraQuantitySelected / clones.Count;
                var extraRemainder = extraQuantitySelected % clones.Count;
                for (var index = 0; index < clones.Count; index++)
                {
                    var extraQuantity = baseQuantity + (index < extraRemainder ? 1 : 0);
                    if (extraQuantity <= 0) continue;
                    // Extras on the paid order carry a zero unit price.
                    clones[index].Extras.Add(new OrderItemExtra
                    {
                        ExtraId = extra.ExtraId,
                        ExtraGroupId = extra.ExtraGroupId,
                        Extra = extra.Extra,
                        ExtraGroup = extra.ExtraGroup,
                        Quantity = extraQuantity,
                        UnitPrice = 0m
                    });
                }
            }
        }

        return paidOrder;
    }

    /// <summary>
    /// Marks the paid items served when the setting asks for it and a dine-in table is being
    /// released; takeaway, external and tableless checkouts get an empty list. Only the changed
    /// items are returned, and the payment step passes them to the preparation-completed callback.
    /// </summary>
    private List<OrderItem> CompletePreparationForReleasedTable(
        Table? currentTable,
        IEnumerable<OrderItem> items,
        bool isTakeaway,
        bool isExternalOrder)
    {
        var settings = _operationSettingsService.GetSettings();
        if (!settings.AutoCompletePreparationOnTableRelease || isTakeaway || isExternalOrder || currentTable is null)
        {
            return [];
        }

        var completedItems = new List<OrderItem>();
        foreach (var item in items ?? Enumerable.Empty<OrderItem>())
        {
            // Cancelled and already served items are left as they are and are not reported.
            if (item.Status is ItemStatus.Cancelled or ItemStatus.Served)
            {
                continue;
            }

            item.Status = ItemStatus.Served;
            completedItems.Add(item);
        }

        return completedItems;
    }

    /// <summary>
    /// Deactivates the order's active table links and frees each linked table that still exists.
    /// The changes stay tracked until the context is saved next.
    /// </summary>
    private async Task ReleaseLinkedTablesAsync(int orderId, CancellationToken cancellationToken)
    {
        var links = await _context.OrderTableLinks
            .Where(link => link.OrderId == orderId && link.IsActive)
            .ToListAsync(cancellationToken);

        if (links.Count == 0)
        {
            return;
        }

        foreach (var link in links)
        {
            link.IsActive = false;
            // FindAsync returns a table the context already tracks without querying again.
            var linkedTable = await _context.Tables.FindAsync(new object[] { link.TableId }, cancellationToken);
            if (linkedTable is not null)
            {
                linkedTable.Status = TableStatus.Free;
            }
        }
    }

    /// <summary>
    /// Takes the selected units off the shared order. A line whose whole quantity was selected is
    /// deleted together with its extras; otherwise its quantity drops and each extra loses its
    /// proportional share.
    /// </summary>
    private void RemoveSplitItemsFromCurrentOrder(Order currentOrder, IReadOnlyCollection<SplitBillItem> selectedItems)
    {
        foreach (var group in selectedItems.GroupBy(i => i.OriginalItem))
        {
            // Matched by reference; a line missing from the collection is still handled through
            // the selected entry's own object.
            var currentItem = currentOrder.OrderItems.FirstOrDefault(i => i == group.Key) ?? group.Key;
            var selectedCount = group.Count();
            var originalQuantity = Math.Max(currentItem.Quantity, 1);

            // Example: with quantity 3, selecting 3 units removes the line, while selecting 1
            // leaves 2.
            if (selectedCount >= currentItem.Quantity)
            {
                if (currentItem.Extras?.Any() == true)
                {
                    _context.OrderItemExtras.RemoveRange(currentItem.Extras);
                }

                _context.OrderItems.Remove(currentItem);
                currentOrder.OrderItems.Remove(currentItem);
                continue;
            }

            currentItem.Quantity -= selectedCount;
            if (!(currentItem.Extras?.Any() == true))
                continue;

            foreach (var extra in currentItem.Extras.ToList())
            {
                // The original quantity was read before the reduction. Example: quantity 3, extra
                // 2 and 1 unit selected gives ceiling(2 × 1/3) = 1, so the extra drops to 1 while
                // BuildSplitPaidOrder gives the paid order 1 by the same formula.
                var portion = (int)Math.Ceiling(extra.Quantity * ((decimal)selectedCount / originalQuantity));
                extra.Quantity -= Math.Min(extra.Quantity, Math.Max(1, portion));

                // An extra reduced to zero is deleted from the context and removed from the line.
                if (extra.Quantity <= 0)
                {
                    _context.OrderItemExtras.Remove(extra);
                    currentItem.Extras.Remove(extra);
                }
            }
        }
    }

    /// <summary>
    /// Skipped when the caller disallows the drawer. A warning appears only when the drawer service
    /// reports that opening was required and failed.
    /// </summary>
    private async Task TryOpenCashDrawerAsync(decimal cashAmount, bool allowCashDrawer, CancellationToken cancellationToken)
    {
        if (!allowCashDrawer)
        {
            return;
        }

        var cashDrawerResult = await _salesCashDrawerService.OpenForCashPaymentAsync(cashAmount, cancellationToken);
        if (cashDrawerResult.Required && !cashDrawerResult.Succeeded)
        {
            ShowWarning(
                $"La venta se registró, pero no se pudo abrir el cajón: {cashDrawerResult.Message}",
                "Cajón de dinero");
        }
    }

    /// <summary>
    /// Copies the sale into an outbox item made of plain values: the non-cancelled lines with their
    /// extras, the payment's amounts, and the order's totals and discounts. ServerOrderId is the
    /// order's Id, which is 0 when the order never had a database Id.
    /// </summary>
    private void EnqueueOfflineSale(
        SalesPaymentCheckoutRequest request,
        Payment payment,
        decimal cashReceived)
    {
        var offlineItems = (request.Order.OrderItems ?? new List<OrderItem>())
            .Where(i => i.Status != ItemStatus.Cancelled)
            .Select(i => new OfflineSaleItemLine
            {
                ProductId = i.ProductId,
                Quantity = i.Quantity,
                UnitPrice = i.UnitPrice,
                Notes = i.Notes,
                Extras = (i.Extras ?? new List<OrderItemExtra>())
                    .Select(e => new OfflineSaleExtraLine
                    {
                        ExtraId = e.ExtraId,
                        Quantity = e.Quantity,
                        UnitPrice = e.UnitPrice
                    })
                    .ToList()
            })
            .ToList();

        // The operation id is the payment's, or a new Guid when the payment has none.
        _offlineOutboxService.EnqueueSale(new OfflineSaleOutboxItem
        {
            OperationId = payment.OperationId ?? Guid.NewGuid(),
            TerminalCode = request.Terminal.Code,
            CreatedAt = request.PaidAt,
            Status = OfflineOutboxStatus.Pending,
            Sale = new OfflineSalePayload
            {
                ServerOrderId = request.Order.Id,
                CashierUserId = payment.CashierUserId,
                WaiterUserId = request.Order.UserId,
                PaymentMethod = payment.PaymentMethod,
                CashAmount = payment.CashAmount,
                CardAmount = payment.CardAmount,
                TransferAmount = payment.TransferAmount,
                ReferenceFolio = payment.ReferenceFolio ?? string.Empty,
                Tip = payment.Tip,
                Subtotal = request.Order.Subtotal,
                Tax = request.Order.Tax,
                Total = payment.Amount,
                PromotionDiscountAmount = request.Order.PromotionDiscountAmount,
                DiscountType = request.Order.DiscountType,
                DiscountValue = request.Order.DiscountValue,
                DiscountAmount = request.Order.DiscountAmount,
                LocalFolioNumber = request.LocalFolioNumber,
                LocalFolioText = request.LocalFolioText,
                CreatedAt = request.Order.CreatedAt,
                ClosedAt = request.PaidAt,
                Items = offlineItems
            }
        });
    }

    /// <summary>
    /// Prints the customer ticket from the request's item list and amounts, with card and transfer
    /// shown as one figure. A print error becomes a warning captioned with the ticket title.
    /// </summary>
    private void TryPrintTicket(
        SalesPaymentCheckoutRequest request,
        Payment payment,
        decimal cashReceived)
    {
        try
        {
            _ticketPrintService.Print(new TicketPrintRequest(
                request.Order,
                request.ItemsForTicket,
                request.TotalAmount,
                cashReceived,
                request.CardAmount + request.TransferAmount,
                request.OrderNumber,
                request.TicketTitle,
                request.PrinterName,
                request.PaperWidth,
                request.CutMode,
                request.LocalFolioText,
                request.PaidAt));
        }
        catch (Exception ex)
        {
            ShowWarning(
                $"La venta se registró, pero hubo un error al imprimir: {ex.Message}",
                request.TicketTitle);
        }
    }

    /// <summary>
    /// The sale is already recorded when one of these warnings shows. The window lives in its own
    /// method, so a checkout only loads WPF when a warning is actually shown.
    /// </summary>
    private static void ShowWarning(string message, string caption) =>
        MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Treats a SqlException or a TimeoutException anywhere in the inner-exception chain as a lost
    /// connection, which selects the offline fallback. Example: a DbUpdateException wrapping a
    /// SqlException matches through its inner exception.
    /// </summary>
    private static bool IsConnectivityFailure(Exception ex)
    {
        if (ex is SqlException or TimeoutException)
        {
            return true;
        }

        if (ex is DbUpdateException updateException && updateException.InnerException is not null)
        {
            return IsConnectivityFailure(updateException.InnerException);
        }

        return ex.InnerException is not null && IsConnectivityFailure(ex.InnerException);
    }

}
