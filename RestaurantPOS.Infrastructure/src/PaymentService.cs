/*
 * Records payments against orders and reads them back, scoping every read and write to a
 * restaurant through the injected authorization service. Reads load the payment or order rows
 * without change tracking, look up the owning restaurant, and call RequireRestaurant before
 * returning data. A full payment validates amounts, tip and cash, moves the order from Open to
 * Paid with a conditional update, and inserts one Payment row. A split payment copies the selected
 * item quantities into a new, already-paid order, takes them out of the source order, and marks
 * the source paid once it has no items left. Both payment paths save their changes inside a
 * database transaction.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
namespace RestaurantPOS.Infrastructure;

public class PaymentService : IPaymentService
{
    /// <summary>
    /// Shared by every query and by the payment transactions, so all work in one call sees the same
    /// change tracker.
    /// </summary>
    private readonly AppDbContext _context;
    /// <summary>
    /// Supplies the permission and restaurant checks, and the user name stamped on each new
    /// payment.
    /// </summary>
    private readonly IAuthorizationService _authorization;

    public PaymentService(AppDbContext context, IAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    /// <summary>
    /// The payment is loaded first, so an unknown id returns null before any restaurant check. A
    /// payment whose order row is missing throws instead of returning null.
    /// </summary>
    public async Task<Payment?> GetByIdAsync(Guid id)
    {
        var payment = await _context.Payments
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id);

        if (payment == null)
        {
            return null;
        }

        // Casting to Guid? makes a missing order come back as null rather than Guid.Empty, which
        // is what the null test below relies on.
        var restaurantId = await _context.Orders
            .Where(o => o.Id == payment.OrderId)
            .Select(o => (Guid?)o.RestaurantId)
            .FirstOrDefaultAsync();

        if (restaurantId == null)
        {
            throw new InvalidOperationException("Payment order was not found.");
        }

        _authorization.RequireRestaurant(restaurantId.Value);

        return payment;
    }

    /// <summary>
    /// Throws if the order does not exist, then runs the restaurant check before any payment rows
    /// are read. Results are newest first by PaidAt.
    /// </summary>
    public async Task<IEnumerable<Payment>> GetByOrderIdAsync(Guid orderId)
    {
        var restaurantId = await GetOrderRestaurantIdAsync(orderId);
        _authorization.RequireRestaurant(restaurantId);

        return await _context.Payments
            .AsNoTracking()
            .Where(p => p.OrderId == orderId)
            .OrderByDescending(p => p.PaidAt)
            .ToListAsync();
    }

    /// <summary>
    /// Uses the same order lookup and restaurant check as GetByOrderIdAsync, but takes only the
    /// newest payment by PaidAt. Returns null when the order has no payments.
    /// </summary>
    public async Task<Payment?> GetLatestByOrderIdAsync(Guid orderId)
    {
        var restaurantId = await GetOrderRestaurantIdAsync(orderId);
        _authorization.RequireRestaurant(restaurantId);

        return await _context.Payments
            .AsNoTracking()
            .Where(p => p.OrderId == orderId)
            .OrderByDescending(p => p.PaidAt)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// The range is half-open: PaidAt must be at least fromUtc and strictly before toUtc, so
    /// back-to-back ranges never count a payment twice. Equal bounds are rejected.
    /// </summary>
    public async Task<IEnumerable<Payment>> GetByRestaurantAndDateRangeAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc)
    {
        if (restaurantId == Guid.Empty)
        {
            throw new ArgumentException("Restaurant is required.", nameof(restaurantId));
        }

        _authorization.RequireRestaurant(restaurantId);

        if (fromUtc >= toUtc)
        {
            throw new ArgumentException("The start date must be earlier than the end date.");
        }

        // Payments carry no restaurant id of their own here, so the Any subquery keeps only
        // payments whose order belongs to the requested restaurant.
        return await _context.Payments
            .AsNoTracking()
            .Where(payment =>
                payment.PaidAt >= fromUtc &&
                payment.PaidAt < toUtc &&
                _context.Orders.Any(order =>
                    order.Id == payment.OrderId &&
                    order.RestaurantId == restaurantId))
            .OrderByDescending(payment => payment.PaidAt)
            .ToListAsync();
    }

    /// <summary>
    /// Convenience overload for payments without a tip; it forwards TipPaymentRequest.None as the
    /// tip.
    /// </summary>
    public Task<Payment> ProcessPaymentAsync(Guid orderId, PaymentMethod method, decimal? cashReceived = null)
        => ProcessPaymentAsync(
            orderId,
            method,
            cashReceived,
            TipPaymentRequest.None);

    /// <summary>
    /// Pays the whole order in one payment. The amount is the order total, plus the delivery fee
    /// for delivery orders, plus the tip. Every check runs before the status update, so a rejected
    /// request changes nothing.
    /// </summary>
    public async Task<Payment> ProcessPaymentAsync(
        Guid orderId,
        PaymentMethod method,
        decimal? cashReceived,
        TipPaymentRequest tip)
    {
        _authorization.RequirePermission(AppPermission.Payments);

        // Starts its own transaction only when none is active. Otherwise it joins the caller's
        // transaction and leaves commit and rollback to the caller, which is why each use below is
        // guarded by a null check.
        var transaction = _context.Database.CurrentTransaction == null
            ? await _context.Database.BeginTransactionAsync()
            : null;

        try
        {
            // Read without tracking because the status change is made by the direct ExecuteUpdate
            // below, not by saving this instance.
            var order = await _context.Orders
                .AsNoTracking()
                .Include(o => o.Items)
                .FirstOrDefaultAsync(o => o.Id == orderId);

            if (order == null)
                throw new InvalidOperationException("Order was not found.");
            _authorization.RequireRestaurant(order.RestaurantId);

            var currencyCode = await _context.Restaurants
                .AsNoTracking()
                .Where(r => r.Id == order.RestaurantId)
                .Select(r => r.CurrencyCode)
                .FirstOrDefaultAsync();

            // The stored code is normalised before checking, so " eur " becomes "EUR". Anything
            // that is not exactly three characters after trimming is rejected.
            currencyCode = currencyCode?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(currencyCode) ||
                currencyCode.Length != 3)
            {
                throw new InvalidOperationException(
                    "The restaurant currency is invalid.");
            }

            if (order.Status != OrderStatus.Open)
                throw new InvalidOperationException("This order is not open for payment.");

            if (method != PaymentMethod.Cash &&
                method != PaymentMethod.Card)
                throw new InvalidOperationException("Unsupported payment method.");

            if (!order.Items.Any())
                throw new InvalidOperationException("Cannot process payment for an empty order.");

            var amount = order.TotalAmount;
            // For a delivery order the amount grows by the matching delivery fee, e.g. a total of
            // 20.00 plus a fee of 3.50 gives 23.50. The delivery row must also belong to the same
            // restaurant.
            if (order.Type == OrderType.Delivery)
            {
                var delivery = await _context.DeliveryOrders
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x =>
                        x.OrderId == order.Id &&
                        x.RestaurantId == order.RestaurantId);

                if (delivery == null)
                    throw new InvalidOperationException(
                        "Delivery details were not found for this order.");

                amount += delivery.DeliveryFee;
            }

            if (amount <= 0)
                throw new InvalidOperationException("Payment amount must be greater than zero.");

            // Rounding to two places and comparing rejects values with extra precision. For
            // example, 10.005 rounds to 10.00 under ToEven, which differs from 10.005, so it
            // throws. 10.50 passes because it equals 10.5.
            if (decimal.Round(
                    amount,
                    2,
                    MidpointRounding.ToEven) != amount)
                throw new InvalidOperationException(
                    "Payment amount cannot have more than two decimal places.");

            if (tip is null)
                throw new InvalidOperationException(
                    "Tip information is required.");

            if (tip.Amount < 0)
                throw new InvalidOperationException(
                    "Tip amount cannot be negative.");

            if (decimal.Round(
                    tip.Amount,
                    2,
                    MidpointRounding.ToEven) != tip.Amount)
                throw new InvalidOperationException(
                    "Tip amount cannot have more than two decimal places.");

            // A recipient is only required when a tip is actually given. With a zero tip, any
            // recipient value is ignored.
            if (tip.Amount > 0 &&
                tip.Recipient is not
                    (TipRecipient.BusinessOwner or TipRecipient.Employee))
                throw new InvalidOperationException(
                    "A valid tip recipient is required.");

            var tipAmount = tip.Amount;

            // A zero tip is stored with a null recipient, even if the request named one.
            var tipRecipient = tipAmount > 0
                ? tip.Recipient
                : (TipRecipient?)null;

            // Cash must cover the order amount and the tip together.
            var totalToCollect = amount + tipAmount;

            decimal? savedCashReceived = null;
            decimal? changeAmount = null;

            if (method == PaymentMethod.Cash)
            {
                if (cashReceived == null)
                    throw new InvalidOperationException(
                        "Cash received is required for cash payments.");

                if (decimal.Round(
                        cashReceived.Value,
                        2,
                        MidpointRounding.ToEven) != cashReceived.Value)
                    throw new InvalidOperationException(
                        "Cash received cannot have more than two decimal places.");

                // Worked example: an amount of 18.50 and a tip of 1.50 give 20.00 to collect, so
                // 25.00 received leaves 5.00 change. Card payments store null for both cash
                // fields.
                if (cashReceived.Value < totalToCollect)
                    throw new InvalidOperationException(
                        "Cash received cannot be less than the order total.");

                savedCashReceived = cashReceived.Value;
                changeAmount = cashReceived.Value - totalToCollect;
            }

            // The WHERE clause repeats the Open check, so the database settles concurrent
            // attempts. Only one caller gets a row count of 1, and the rest fail below without
            // creating a second payment. This update runs directly in the database and bypasses
            // the change tracker.
            var updatedRows = await _context.Orders
                .Where(o => o.Id == orderId && o.Status == OrderStatus.Open)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(o => o.Status, OrderStatus.Paid));

            if (updatedRows != 1)
                throw new InvalidOperationException(
                    "This order is no longer open for payment.");

            // Only orders bound to a table call the helper. It receives the table id and the
            // restaurant id.
            if (order.TableId.HasValue)
            {
                await TableMergeReleaseHelper.ReleaseAsync(
                    _context,
                    order.TableId.Value,
                    order.RestaurantId);
            }

            // The stored Amount excludes the tip, which is kept separately in TipAmount. PaidAt is
            // set in UTC so the date-range query compares like with like.
            var payment = new Payment
            {
                OrderId = order.Id,
                Amount = amount,
                TipAmount = tipAmount,
                TipRecipient = tipRecipient,
                Method = method,
                CashReceived = savedCashReceived,
                ChangeAmount = changeAmount,
                CurrencyCode = currencyCode,
                PaidAt = DateTime.UtcNow,
                CreatedByName = _authorization.CurrentUserName
            };

            await _context.Payments.AddAsync(payment);
            await _context.SaveChangesAsync();

            // The commit only happens when this method opened the transaction. An outer
            // transaction stays open for its owner.
            if (transaction != null)
            {
                await transaction.CommitAsync();
            }

            return payment;
        }
        catch
        {
            // On any failure, a transaction owned by this method is rolled back, so the status
            // update and the payment insert are undone together. The original exception is then
            // rethrown.
            if (transaction != null)
            {
                await transaction.RollbackAsync();
            }
            throw;
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Convenience overload for split payments without a tip; it forwards TipPaymentRequest.None.
    /// </summary>
    public Task<Payment> ProcessSplitPaymentAsync(
        Guid orderId,
        IReadOnlyCollection<SplitPaymentItem> items,
        PaymentMethod method,
        decimal? cashReceived = null)
        => ProcessSplitPaymentAsync(
            orderId,
            items,
            method,
            cashReceived,
            TipPaymentRequest.None);

    /// <summary>
    /// Pays for part of an order. The selected quantities move into a new order marked Paid, which
    /// receives the payment, and the source order shrinks. Input checks that need no database
    /// access run before the transaction starts.
    /// </summary>
    public async Task<Payment> ProcessSplitPaymentAsync(
        Guid orderId,
        IReadOnlyCollection<SplitPaymentItem> items,
        PaymentMethod method,
        decimal? cashReceived,
        TipPaymentRequest tip)
    {
        _authorization.RequirePermission(AppPermission.Payments);

        if (items == null || items.Count == 0)
        {
            throw new InvalidOperationException(
                "At least one item must be selected for split payment.");
        }

        // Each selection needs a real item id and a positive quantity. Zero or negative quantities
        // are rejected here rather than later.
        if (items.Any(x => x.OrderItemId == Guid.Empty || x.Quantity <= 0))
        {
            throw new InvalidOperationException(
                "Split payment contains an invalid item selection.");
        }

        // Grouping by item id catches two selections of the same line. Without this, their
        // quantities could pass the per-line remaining-quantity check one at a time.
        if (items
            .GroupBy(x => x.OrderItemId)
            .Any(group => group.Count() > 1))
        {
            throw new InvalidOperationException(
                "Split payment contains duplicate item selections.");
        }

        if (method != PaymentMethod.Cash &&
            method != PaymentMethod.Card)
        {
            throw new InvalidOperationException(
                "Unsupported payment method.");
        }

        // This path always opens a transaction of its own. The using declaration disposes it
        // whether the method commits or throws.
        await using var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // EF Core returns an already-tracked instance from a query without refreshing its
            // values. Detaching the order and its items first makes the Include query below load
            // current database values.
            var trackedOrderChange = _context.ChangeTracker
                .Entries<Order>()
                .FirstOrDefault(entry => entry.Entity.Id == orderId);

            if (trackedOrderChange != null)
            {
                trackedOrderChange.State = EntityState.Detached;
            }

            foreach (var trackedItemChange in _context.ChangeTracker
                         .Entries<OrderItem>()
                         .Where(entry => entry.Entity.OrderId == orderId)
                         .ToList())
            {
                trackedItemChange.State = EntityState.Detached;
            }

            // Loaded with tracking because the item quantity changes, removals and the final
            // status change are saved through this instance.
            var sourceOrder = await _context.Orders
                .Include(o => o.Items)
                .FirstOrDefaultAsync(o => o.Id == orderId);

            if (sourceOrder == null)
            {
                throw new InvalidOperationException("Order was not found.");
            }

            _authorization.RequireRestaurant(sourceOrder.RestaurantId);

            if (sourceOrder.Status != OrderStatus.Open)
            {
                throw new InvalidOperationException(
                    "This order is not open for payment.");
            }

            // Restaurant orders must be tied to a table, and only restaurant and take-away orders
            // can be split. Delivery orders are refused here.
            if (sourceOrder.Type == OrderType.Restaurant &&
                sourceOrder.TableId == null)
            {
                throw new InvalidOperationException(
                    "Restaurant split payment requires a table order.");
            }

            if (sourceOrder.Type != OrderType.Restaurant &&
                sourceOrder.Type != OrderType.TakeAway)
            {
                throw new InvalidOperationException(
                    "Split payment is only available for restaurant and take away orders.");
            }

            if (!sourceOrder.Items.Any())
            {
                throw new InvalidOperationException(
                    "Cannot process payment for an empty order.");
            }

            var currencyCode = await _context.Restaurants
                .AsNoTracking()
                .Where(r => r.Id == sourceOrder.RestaurantId)
                .Select(r => r.CurrencyCode)
                .FirstOrDefaultAsync();

            currencyCode = currencyCode?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(currencyCode) ||
                currencyCode.Length != 3)
            {
                throw new InvalidOperationException(
                    "The restaurant currency is invalid.");
            }

            var selectedLines = new List<(OrderItem Item, int Quantity)>();

            // Each selection must match an item of this order and may not exceed that line's
            // current quantity.
            foreach (var selection in items)
            {
                var item = sourceOrder.Items
                    .FirstOrDefault(x => x.Id == selection.OrderItemId);

                if (item == null)
                {
                    throw new InvalidOperationException(
                        "A selected order item was not found.");
                }

                if (selection.Quantity > item.Quantity)
                {
                    throw new InvalidOperationException(
                        "Selected quantity exceeds the remaining quantity.");
                }

                selectedLines.Add((item, selection.Quantity));
            }

            // The selected lines are priced at their unit prices, and the order's discount
            // percentage is applied to that subtotal. Example: 2 × 4.50 + 1 × 3.00 = 12.00; a 10%
            // discount gives 1.20, so the amount is 10.80. Delivery fees are not part of this
            // path.
            var itemAmount = selectedLines.Sum(x =>
                x.Quantity * x.Item.UnitPrice);
            var splitDiscountAmount = MoneyRounding.Round(
                itemAmount * (sourceOrder.DiscountPercentage / 100m));
            // Math.Max keeps the amount from going negative. A zero result is then rejected by the
            // check below.
            var amount = Math.Max(0m, itemAmount - splitDiscountAmount);

            if (amount <= 0)
            {
                throw new InvalidOperationException(
                    "Payment amount must be greater than zero.");
            }

            if (decimal.Round(
                    amount,
                    2,
                    MidpointRounding.ToEven) != amount)
            {
                throw new InvalidOperationException(
                    "Payment amount cannot have more than two decimal places.");
            }

            if (tip is null)
                throw new InvalidOperationException(
                    "Tip information is required.");

            if (tip.Amount < 0)
                throw new InvalidOperationException(
                    "Tip amount cannot be negative.");

            if (decimal.Round(
                    tip.Amount,
                    2,
                    MidpointRounding.ToEven) != tip.Amount)
                throw new InvalidOperationException(
                    "Tip amount cannot have more than two decimal places.");

            if (tip.Amount > 0 &&
                tip.Recipient is not
                    (TipRecipient.BusinessOwner or TipRecipient.Employee))
                throw new InvalidOperationException(
                    "A valid tip recipient is required.");

            var tipAmount = tip.Amount;

            var tipRecipient = tipAmount > 0
                ? tip.Recipient
                : (TipRecipient?)null;

            // As in the full payment path, the tip is added on top of the amount when checking
            // cash and working out change.
            var totalToCollect = amount + tipAmount;

            decimal? savedCashReceived = null;
            decimal? changeAmount = null;

            if (method == PaymentMethod.Cash)
            {
                if (cashReceived == null)
                    throw new InvalidOperationException(
                        "Cash received is required for cash payments.");

                if (decimal.Round(
                        cashReceived.Value,
                        2,
                        MidpointRounding.ToEven) != cashReceived.Value)
                    throw new InvalidOperationException(
                        "Cash received cannot have more than two decimal places.");

                if (cashReceived.Value < totalToCollect)
                    throw new InvalidOperationException(
                        "Cash received cannot be less than the payment total.");

                savedCashReceived = cashReceived.Value;
                changeAmount = cashReceived.Value - totalToCollect;
            }

            // The next number is one more than the highest number in this restaurant. With no
            // orders yet, the maximum is null and falls back to 0, so the first number is 1.
            var nextOrderNumber = await _context.Orders
                .Where(o => o.RestaurantId == sourceOrder.RestaurantId)
                .MaxAsync(o => (int?)o.OrderNumber) ?? 0;

            // Refusing at int.MaxValue stops the +1 below from overflowing.
            if (nextOrderNumber == int.MaxValue)
            {
                throw new InvalidOperationException(
                    "The maximum order number has been reached.");
            }

            // The split-off order is created already paid with no table link, so it does not hold
            // the table. It still copies the table number and discount percentage for display and
            // reporting.
            var paidOrder = new Order
            {
                OrderNumber = nextOrderNumber + 1,
                CreatedAt = DateTime.UtcNow,
                CancelledAt = null,
                Status = OrderStatus.Paid,
                Type = sourceOrder.Type,
                RestaurantId = sourceOrder.RestaurantId,
                TableId = null,
                TableNumber = sourceOrder.TableNumber,
                DiscountPercentage = sourceOrder.DiscountPercentage
            };

            // Copies product, variant, price and tax data from each source line, using only the
            // selected quantity.
            foreach (var line in selectedLines)
            {
                paidOrder.Items.Add(new OrderItem
                {
                    ProductId = line.Item.ProductId,
                    ProductPriceVariantId = line.Item.ProductPriceVariantId,
                    VariantLabel = line.Item.VariantLabel,
                    ProductNumber = line.Item.ProductNumber,
                    ProductName = line.Item.ProductName,
                    Quantity = line.Quantity,
                    UnitPrice = line.Item.UnitPrice,
                    TaxRate = line.Item.TaxRate,
                    OrderId = paidOrder.Id
                });
            }

            await _context.Orders.AddAsync(paidOrder);

            // The payment belongs to the new order, not the source order, so the source order's
            // payment list does not show split payments.
            var payment = new Payment
            {
                OrderId = paidOrder.Id,
                Amount = amount,
                TipAmount = tipAmount,
                TipRecipient = tipRecipient,
                Method = method,
                CashReceived = savedCashReceived,
                ChangeAmount = changeAmount,
                CurrencyCode = currencyCode,
                PaidAt = DateTime.UtcNow,
                CreatedByName = _authorization.CurrentUserName
            };

            await _context.Payments.AddAsync(payment);

            // A line that is fully taken is deleted, and a partly taken one is reduced. For
            // example, selecting 2 of 3 leaves 1 on the source order, while selecting all 3
            // removes the line.
            foreach (var line in selectedLines)
            {
                if (line.Quantity == line.Item.Quantity)
                {
                    _context.OrderItems.Remove(line.Item);
                }
                else
                {
                    line.Item.Quantity -= line.Quantity;
                }
            }

            // Saved before the remaining-items query, so the database check sees the removals made
            // above.
            await _context.SaveChangesAsync();

            var sourceOrderHasRemainingItems = await _context.OrderItems
                .AnyAsync(x => x.OrderId == sourceOrder.Id);

            // Once every line has been split off, the source order is marked paid too. If it has a
            // table, the table and restaurant ids are passed to the release helper, and the second
            // save writes these changes.
            if (!sourceOrderHasRemainingItems)
            {
                sourceOrder.Status = OrderStatus.Paid;

                if (sourceOrder.TableId.HasValue)
                {
                    await TableMergeReleaseHelper.ReleaseAsync(
                        _context,
                        sourceOrder.TableId.Value,
                        sourceOrder.RestaurantId);
                }

                await _context.SaveChangesAsync();
            }

            await transaction.CommitAsync();
            return payment;
        }
        catch
        {
            // Rolls back the new order, the payment and the source order changes together, then
            // rethrows.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Shared by the by-order reads. It throws when the order does not exist, so callers never run
    /// the restaurant check against an empty id.
    /// </summary>
    private async Task<Guid> GetOrderRestaurantIdAsync(Guid orderId)
    {
        var restaurantId = await _context.Orders
            .AsNoTracking()
            .Where(o => o.Id == orderId)
            .Select(o => (Guid?)o.RestaurantId)
            .FirstOrDefaultAsync();

        if (restaurantId == null)
        {
            throw new InvalidOperationException("Order was not found.");
        }

        return restaurantId.Value;
    }
}
