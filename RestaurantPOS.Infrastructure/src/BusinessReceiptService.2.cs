/*
 * Issues and looks up business receipts for payments, scoped to the signed-in user's restaurant.
 * Both public methods load the payment and then its order. They pass the order's restaurant to
 * RequireCurrentRestaurant before reading receipts, so access is checked against the restaurant
 * the payment belongs to, not a restaurant the caller names. CreateAsync returns an existing
 * receipt for the payment before it checks cancellation or paid status. Only then does it number a
 * new receipt inside a transaction, with a counter kept per restaurant.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Creates and reads business receipts for paid payments. Once a receipt
/// exists for a payment, it is returned unchanged on every later request.
/// </summary>
public sealed class BusinessReceiptService : IBusinessReceiptService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;
    private readonly ICurrentUserContext _currentUser;

    public BusinessReceiptService(
        AppDbContext context,
        IAuthorizationService authorization,
        ICurrentUserContext currentUser)
    {
        _context = context;
        _authorization = authorization;
        _currentUser = currentUser;
    }

    /// <inheritdoc />
    public async Task<BusinessReceipt?> GetByPaymentIdAsync(Guid paymentId)
    {
        // An empty id is a caller error and throws, while an id that matches no payment returns
        // null below.
        if (paymentId == Guid.Empty)
            throw new ArgumentException("Payment is required.", nameof(paymentId));

        var payment = await _context.Payments.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == paymentId);

        // An unknown payment yields null, but a payment whose order is missing throws.
        if (payment == null)
            return null;

        var order = await _context.Orders.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == payment.OrderId);

        if (order == null)
            throw new InvalidOperationException("Payment order was not found.");

        // The access check runs before the receipt query, so a user from another restaurant gets
        // an exception even when no receipt exists for the payment.
        RequireCurrentRestaurant(order.RestaurantId);

        return await _context.BusinessReceipts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.PaymentId == paymentId);
    }

    /// <inheritdoc />
    public async Task<BusinessReceipt> CreateAsync(
        Guid paymentId, string customerName, string customerAddress,
        DateTime serviceDate)
    {
        if (paymentId == Guid.Empty)
            throw new ArgumentException("Payment is required.", nameof(paymentId));

        // Null becomes an empty string, so blank names and addresses are accepted. The length
        // limits apply after trimming: a 252-character name with one space at each end passes as
        // 250.
        customerName = customerName?.Trim() ?? string.Empty;
        customerAddress = customerAddress?.Trim() ?? string.Empty;
        if (customerName.Length > 250)
            throw new ArgumentException("Customer name cannot exceed 250 characters.", nameof(customerName));
        if (customerAddress.Length > 500)
            throw new ArgumentException("Customer address cannot exceed 500 characters.", nameof(customerAddress));
        // default(DateTime) is 0001-01-01 00:00, which stands for a missing service date.
        if (serviceDate == default)
            throw new ArgumentException("Service date is required.", nameof(serviceDate));

        var payment = await _context.Payments.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == paymentId);
        if (payment == null)
            throw new InvalidOperationException("Payment was not found.");

        var order = await _context.Orders.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == payment.OrderId);
        if (order == null)
            throw new InvalidOperationException("Payment order was not found.");

        RequireCurrentRestaurant(order.RestaurantId);

        // Any existing receipt wins and is returned unchanged – customer,
        // address and date are never overwritten.
        var existing = await _context.BusinessReceipts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.PaymentId == paymentId);
        if (existing != null)
            return existing;

        // A payment counts as cancelled if it has a Cancelled audit entry or if its order is in
        // Cancelled status.
        var cancelled = await _context.PaymentAuditEntries.AsNoTracking().AnyAsync(
            x => x.PaymentId == paymentId && x.Action == PaymentAuditAction.Cancelled);
        if (cancelled || order.Status == OrderStatus.Cancelled)
            throw new InvalidOperationException(
                "A business receipt cannot be created for a cancelled payment.");

        // This check comes after the cancellation check, so a cancelled order gets the
        // cancellation message rather than this one.
        if (order.Status != OrderStatus.Paid)
            throw new InvalidOperationException("A business receipt requires a paid order.");

        // Receipt numbers are an independent counter per restaurant.
        await using var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // The nullable cast makes MaxAsync return null for a restaurant with no receipts
            // instead of throwing, so the first receipt is number 1. If the highest existing
            // number is 41, the new one is 42.
            var current = await _context.BusinessReceipts
                .Where(x => x.RestaurantId == order.RestaurantId)
                .MaxAsync(x => (long?)x.InvoiceNumber) ?? 0;

            var receipt = new BusinessReceipt
            {
                RestaurantId = order.RestaurantId,
                OrderId = order.Id,
                PaymentId = payment.Id,
                InvoiceNumber = checked(current + 1),
                CustomerName = customerName,
                CustomerAddress = customerAddress,
                ServiceDate = serviceDate,
                CreatedAtUtc = DateTime.UtcNow
            };

            await _context.BusinessReceipts.AddAsync(receipt);
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
            return receipt;
        }
        catch
        {
            // Any failure, including one from SaveChangesAsync, rolls back the transaction, and
            // the original exception is rethrown.
            await transaction.RollbackAsync();
            throw;
        }
    }

    private void RequireCurrentRestaurant(Guid restaurantId)
    {
        var user = _currentUser.User;

        // An unauthenticated, missing or inactive user is rejected before the authorization
        // service is consulted.
        if (!_currentUser.IsAuthenticated || user == null || !user.IsActive)
            throw new UnauthorizedAccessException("An authenticated active user is required.");

        _authorization.RequireRestaurant(restaurantId);

        // Passing RequireRestaurant is not enough on its own: the user's own RestaurantId must
        // also equal the order's restaurant.
        if (user.RestaurantId != restaurantId)
            throw new UnauthorizedAccessException(
                "The current user cannot access business receipts for another restaurant.");
    }
}
