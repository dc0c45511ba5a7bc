/*
 * Looks up and issues business receipts for a payment. Both public methods load the payment, then
 * its order, and check the caller's access to the order's restaurant before they read any receipt.
 * CreateAsync returns the payment's existing receipt if there is one. Otherwise it requires the
 * order to be paid and neither voided nor cancelled, then stores a new receipt inside a
 * transaction with the restaurant's next invoice number.
 */
using Microsoft.EntityFrameworkCore;

using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public sealed class BusinessReceiptService : IBusinessReceiptService
{
    private readonly AppDbContext _context;
    private readonly IAuthorizationService _authorization;
    private readonly ICurrentUserContext _currentUser;

    public BusinessReceiptService(AppDbContext context,
        IAuthorizationService authorization,
        ICurrentUserContext currentUser)
    {
        _context = context;
        _authorization = authorization;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Returns null only when no payment has this id. A payment whose order is missing throws
    /// instead, and a failed access check throws even when no receipt exists.
    /// </summary>
    public async Task<BusinessReceipt?> GetByPaymentIdAsync(Guid paymentId)
    {
        // An empty id is rejected before any query runs.
        if (paymentId == Guid.Empty)
        {
            throw new ArgumentException("Payment is required.", nameof(paymentId));
        }

        var payment = await _context.Payments
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == paymentId);
        if (payment is null)
        {
            return null;
        }

        var order = await _context.Orders.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == payment.OrderId);
        if (order is null)
        {
            throw new InvalidOperationException("Payment order was not found.");
        }

        // Access is checked against the restaurant that owns the order, not against anything the
        // caller passed in.
        RequireCurrentRestaurant(order.RestaurantId);
        return await _context.BusinessReceipts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.PaymentId == paymentId);
    }

    public async Task<BusinessReceipt> CreateAsync(Guid paymentId,
        string customerName,
        string customerAddress,
        DateTime serviceDate)
    {
        if (paymentId == Guid.Empty)
        {
            throw new ArgumentException("Payment is required.", nameof(paymentId));
        }

        // Null input becomes an empty string, so name and address may be empty. The length limits
        // apply after trimming, so 255 characters made of 250 letters and 5 surrounding spaces
        // still pass.
        customerName = customerName?.Trim() ?? string.Empty;
        customerAddress = customerAddress?.Trim() ?? string.Empty;
        if (customerName.Length > 250)
        {
            throw new ArgumentException(
                "Customer name cannot exceed 250 characters.", nameof(customerName));
        }
        if (customerAddress.Length > 500)
        {
            throw new ArgumentException(
                "Customer address cannot exceed 500 characters.", nameof(customerAddress));
        }
        // Only the default DateTime value (DateTime.MinValue) is rejected. Any other date is
        // accepted and stored as given.
        if (serviceDate == default)
        {
            throw new ArgumentException("Service date is required.", nameof(serviceDate));
        }

        var payment = await _context.Payments.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == paymentId);
        if (payment is null)
        {
            throw new InvalidOperationException("Payment was not found.");
        }

        var order = await _context.Orders.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == payment.OrderId);
        if (order is null)
        {
            throw new InvalidOperationException("Payment order was not found.");
        }

        RequireCurrentRestaurant(order.RestaurantId);
        // A repeat call returns the stored receipt unchanged, even if the new name, address or
        // date differ. This keeps it to one receipt per payment.
        var existing = await _context.BusinessReceipts.AsNoTracking()
            .FirstOrDefaultAsync(x => x.PaymentId == paymentId);
        if (existing is not null)
        {
            return existing;
        }

        // A Voided audit entry for the payment blocks creation the same way a cancelled order
        // does. This check runs before the paid check, so a cancelled order gets the cancellation
        // message rather than the paid-order one.
        var cancelled = await _context.PaymentAuditEntries.AsNoTracking().AnyAsync(x =>
            x.PaymentId == paymentId && x.Action == PaymentAuditAction.Voided);
        if (cancelled || order.Status == OrderStatus.Cancelled)
        {
            throw new InvalidOperationException(
                "A business receipt cannot be created for a cancelled payment.");
        }

        if (order.Status != OrderStatus.Paid)
        {
            throw new InvalidOperationException(
                "A business receipt requires a paid order.");
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync();
        try
        {
            // The cast to long? makes MaxAsync return null when the restaurant has no receipts, so
            // the first invoice number is 1. If the highest number is 41, the next is 42. The
            // checked addition throws OverflowException rather than wrapping at long.MaxValue.
            var maximum = await _context.BusinessReceipts
                .Where(x => x.RestaurantId == order.RestaurantId)
                .Select(x => (long?)x.InvoiceNumber)
                .MaxAsync();
            var receipt = new BusinessReceipt
            {
                RestaurantId = order.RestaurantId,
                OrderId = order.Id,
                PaymentId = payment.Id,
                InvoiceNumber = checked((maximum ?? 0L) + 1),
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
            // The rollback discards the insert if saving or committing fails, and the bare throw
            // passes the original exception on to the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Applies three gates in order: an authenticated, active user; the authorization service's
    /// restaurant check; and a match with the user's own RestaurantId. Authentication is tested
    /// first so that a null user is never dereferenced.
    /// </summary>
    private void RequireCurrentRestaurant(Guid restaurantId)
    {
        var user = _currentUser.User;
        if (!_currentUser.IsAuthenticated || user is null || !user.IsActive)
        {
            throw new UnauthorizedAccessException(
                "An authenticated active user is required.");
        }

        _authorization.RequireRestaurant(restaurantId);
        if (user.RestaurantId != restaurantId)
        {
            throw new UnauthorizedAccessException(
                "The current user cannot access business receipts for another restaurant.");
        }
    }
}
