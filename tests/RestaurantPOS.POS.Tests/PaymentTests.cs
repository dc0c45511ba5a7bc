/*
 * Takes payments through the payment service over a freshly seeded PosDb. It covers a full payment
 * with change and tip, a split payment that moves chosen quantities into a new paid order, and
 * later adjustments to a payment's method and tip and its voiding. Each adjustment must leave an
 * audit entry, and a voided payment refuses further changes. Order totals come from the seed price
 * of 9.50 for product 6.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Xunit;

namespace RestaurantPOS.POS.Tests;

public class PaymentTests
{
    [Fact]
    public async Task AnOrderIsPaidInFullWithChangeAndATipAndItsTableIsFreed()
    {
        using var pos = await PosDb.CreateAsync();
        var table = await pos.TableAsync(3);
        // The order totals 19.00.
        var order = await pos.OrderAsync(OrderType.Restaurant, 6, 2, table.Id);   // 2 x 9.50

        // 20.00 in cash cannot cover 19.00 plus a 2.00 tip.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Cash, 20.00m, new TipPaymentRequest(2.00m, TipRecipient.Employee)));
        // 25.00 − 19.00 − 2.00 leaves 4.00 in change. The recorded amount excludes the tip.
        var payment = await pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Cash, 25.00m, new TipPaymentRequest(2.00m, TipRecipient.Employee));

        Assert.Equal(19.00m, payment.Amount);
        Assert.Equal(4.00m, payment.ChangeAmount);
        Assert.Equal(TipRecipient.Employee, payment.TipRecipient);
        Assert.Equal("EUR", payment.CurrencyCode);
        Assert.Equal(OrderStatus.Paid, (await pos.Orders.GetByIdAsync(order.Id))!.Status);
        Assert.False((await pos.Db.Tables.AsNoTracking().SingleAsync(t => t.Id == table.Id)).IsOccupied);
        // An order that is already paid cannot be paid again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Card));
    }

    [Fact]
    public async Task SplittingPaysTheChosenLinesAsANewOrderAndLeavesTheRest()
    {
        using var pos = await PosDb.CreateAsync();
        // Three pizzas plus one cola, with 10 % off the whole order.
        var order = await pos.OrderAsync(OrderType.Restaurant, 6, 3, (await pos.TableAsync(2)).Id);   // 3 x 9.50
        await pos.Orders.AddItemToOrderAsync(order.Id, new OrderItem { ProductId = (await pos.ProductAsync(11)).Id, Quantity = 1 });
        await pos.Orders.ApplyDiscountAsync(order.Id, 10m);
        var pizzaLine = (await pos.Orders.GetByIdAsync(order.Id))!.Items.Single(i => i.UnitPrice == 9.50m);

        var payment = await pos.Payments.ProcessSplitPaymentAsync(order.Id, [new SplitPaymentItem(pizzaLine.Id, 2)], PaymentMethod.Card);

        Assert.Equal(17.10m, payment.Amount);                                  // 19.00 less 10 %
        // A card payment records no change.
        Assert.Null(payment.ChangeAmount);
        var rest = (await pos.Orders.GetByIdAsync(order.Id))!;
        Assert.Equal(OrderStatus.Open, rest.Status);
        Assert.Equal(1, rest.Items.Single(i => i.Id == pizzaLine.Id).Quantity);
        var paid = (await pos.Orders.GetByIdAsync(payment.OrderId))!;
        Assert.Equal(OrderStatus.Paid, paid.Status);
        // The split-off lines become a new order, numbered 2, which is paid at once.
        Assert.Equal(2, paid.OrderNumber);
        // Only one pizza remains on the original order, so paying two again is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            pos.Payments.ProcessSplitPaymentAsync(order.Id, [new SplitPaymentItem(pizzaLine.Id, 2)], PaymentMethod.Card));

        // Paying every remaining line closes the original order as Paid.
        await pos.Payments.ProcessSplitPaymentAsync(order.Id, rest.Items.Select(i => new SplitPaymentItem(i.Id, i.Quantity)).ToList(), PaymentMethod.Cash, 20m);
        Assert.Equal(OrderStatus.Paid, (await pos.Orders.GetByIdAsync(order.Id))!.Status);
    }

    [Fact]
    public async Task MethodChangesVoidsAndTipAdjustmentsLeaveAuditEntries()
    {
        using var pos = await PosDb.CreateAsync();
        var order = await pos.OrderAsync(OrderType.TakeAway, 6);
        var payment = await pos.Payments.ProcessPaymentAsync(order.Id, PaymentMethod.Cash, 10.00m);

        // The reason is stored trimmed, as the audit check below shows.
        await pos.PaymentAdjustments.ChangePaymentMethodAsync(payment.Id, PaymentMethod.Card, " wrong key ");
        // Switching to the method the payment already has is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.PaymentAdjustments.ChangePaymentMethodAsync(payment.Id, PaymentMethod.Card));
        // The adjustment sets the tip to 1.50, and the addition raises it by 1.00 to 2.50. The
        // second tip entry records that 1.50 to 2.50 step.
        await pos.PaymentAdjustments.AdjustTipAsync(payment.Id, 1.50m, TipRecipient.BusinessOwner);
        await pos.PaymentAdjustments.AddTipAsync(payment.Id, 1.00m, TipRecipient.Employee);
        await pos.PaymentAdjustments.VoidPaymentAsync(payment.Id, "guest left");

        var stored = await pos.Db.Payments.AsNoTracking().SingleAsync(p => p.Id == payment.Id);
        Assert.Equal(PaymentMethod.Card, stored.Method);
        // Switching to card clears the cash received.
        Assert.Null(stored.CashReceived);
        Assert.Equal(2.50m, stored.TipAmount);
        // Voiding the payment cancels its order.
        Assert.Equal(OrderStatus.Cancelled, (await pos.Orders.GetByIdAsync(order.Id))!.Status);

        var audit = await pos.Db.PaymentAuditEntries.AsNoTracking().Where(a => a.PaymentId == payment.Id).OrderBy(a => a.CreatedAtUtc).ToListAsync();
        Assert.Equal([PaymentAuditAction.PaymentMethodChanged, PaymentAuditAction.TipAdjusted, PaymentAuditAction.TipAdjusted, PaymentAuditAction.Voided],
            audit.Select(a => a.Action));
        Assert.Equal("wrong key", audit[0].Reason);
        Assert.Equal((1.50m, 2.50m), (audit[2].PreviousTipAmount!.Value, audit[2].NewTipAmount!.Value));
        Assert.All(audit, a => Assert.Equal(pos.Admin.Id, a.UserId));
        // Once a payment is voided, neither another void nor a further tip is accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.PaymentAdjustments.VoidPaymentAsync(payment.Id, "again"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => pos.PaymentAdjustments.AddTipAsync(payment.Id, 1.00m, TipRecipient.Employee));
    }
}
