using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

/// <summary>
/// Closes an order, together with the accounts merged into it, with one payment taken on this
/// server's terminal, and releases its tables.
/// </summary>
public static class TableMergeCloseService
{
    /// <summary>
    /// Returns null when the order was paid, otherwise why it was not (nothing is saved then).
    /// The steps run in this order: payment and status saved, onOrderPaid, each table of the order
    /// recalculated, onTablesReleased, onChangeTableFreed (its changes are saved), the merge
    /// callbacks, and last the sale event.
    /// </summary>
    public static async Task<string?> CloseOrderCoreAsync(
        RestaurantDbContext db,
        ISalesEventService salesEventService,
        TerminalStateService terminalStateService,
        Terminal terminal,
        Order order,
        decimal amount,
        string paymentMethod,
        string? referenceFolio,
        int? cashierUserId,
        Func<Order, Task> onOrderPaid,
        Func<int?, Task> onTableOccupiedRecalculate,
        Func<Task> onTablesReleased,
        Func<Order, Task> onChangeTableFreed,
        Func<Order, List<int>, Task> onAfterMergeFinalize,
        Func<Order, Task> onMergedOrderPaid)
    {
        if (order.Status is OrderStatus.Paid or OrderStatus.Cancelled)
        {
            return "La orden ya no está abierta.";
        }

        if (amount < order.Total)
        {
            return $"El monto recibido ({amount:0.00}) no cubre el total de la orden ({order.Total:0.00}).";
        }

        var paidAt = DateTime.Now;
        var (folioNumber, folioText) = terminalStateService.NextSaleFolio(terminal.Code);
        var payment = new Payment
        {
            OrderId = order.Id,
            CashierUserId = cashierUserId,
            TerminalId = terminal.Id > 0 ? terminal.Id : null,
            TerminalCodeSnapshot = terminal.Code,
            LocalFolioNumber = folioNumber,
            LocalFolioText = folioText,
            PaymentMethod = paymentMethod,
            Amount = order.Total,
            CashAmount = paymentMethod == "Cash" ? order.Total : 0m,
            CardAmount = paymentMethod == "Card" ? order.Total : 0m,
            TransferAmount = paymentMethod == "Transfer" ? order.Total : 0m,
            ReferenceFolio = string.IsNullOrWhiteSpace(referenceFolio) ? null : referenceFolio.Trim(),
            CreatedAt = paidAt
        };

        // The payment joins the shift open at this terminal, as the till's payments do.
        payment.CashRegisterId = await db.CashRegisters
            .Where(register => register.ClosedAt == null
                && (register.TerminalId == terminal.Id || register.TerminalCodeSnapshot == terminal.Code))
            .OrderByDescending(register => register.OpenedAt)
            .Select(register => (int?)register.Id)
            .FirstOrDefaultAsync();
        db.Payments.Add(payment);

        order.Status = OrderStatus.Paid;
        order.ClosedAt = paidAt;

        var tableIds = new List<int?> { order.TableId };
        var links = await db.OrderTableLinks
            .Where(link => link.OrderId == order.Id && link.IsActive)
            .ToListAsync();
        foreach (var link in links)
        {
            link.IsActive = false;
            tableIds.Add(link.TableId);
        }

        await db.SaveChangesAsync();
        await onOrderPaid(order);

        foreach (var tableId in tableIds.Where(id => id.HasValue).Distinct())
        {
            await onTableOccupiedRecalculate(tableId);
        }

        await onTablesReleased();
        await onChangeTableFreed(order);
        await db.SaveChangesAsync();

        // Accounts merged into this one were closed at the merge; their items and totals are
        // this order's now, so they are only announced as paid with it.
        var mergedOrders = await db.Orders
            .Include(merged => merged.Table)
            .Where(merged => merged.MergedIntoOrderId == order.Id)
            .ToListAsync();
        await onAfterMergeFinalize(order, mergedOrders.Select(merged => merged.Id).ToList());
        foreach (var merged in mergedOrders)
        {
            await onMergedOrderPaid(merged);
        }

        salesEventService.NotifySaleCompleted(order);
        return null;
    }
}
