/*
 * Reports a cash register's open period and the payments made during it. The period starts where
 * the register's latest cash closing ended, or at a caller-given first start if there is no
 * closing. Payments come from the restaurant's orders, paid from that start up to a given end.
 * Both public methods check ids, UTC kinds and restaurant access before querying, and the payments
 * query reuses the period-start lookup.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using AppAuthorizationService = RestaurantPOS.Application.IAuthorizationService;

namespace RestaurantPOS.Infrastructure;

public sealed class OverviewService : IOverviewService
{
    private readonly AppDbContext _context;
    private readonly AppAuthorizationService _authorization;

    public OverviewService(
        AppDbContext context,
        AppAuthorizationService authorization)
    {
        _context = context;
        _authorization = authorization;
    }

    public async Task<DateTime> GetCurrentPeriodStartUtcAsync(
        Guid restaurantId,
        Guid cashRegisterId,
        DateTime firstPeriodStartUtc)
    {
        Validate(restaurantId, cashRegisterId, firstPeriodStartUtc);
        _authorization.RequireRestaurant(restaurantId);

        // The cast to DateTime? makes FirstOrDefaultAsync return null when the register has no
        // closings, rather than DateTime.MinValue, which would look like a real period end.
        var latestClosingEndUtc = await _context.CashClosings
            .AsNoTracking()
            .Where(x =>
                x.RestaurantId == restaurantId &&
                x.CashRegisterId == cashRegisterId)
            .OrderByDescending(x => x.PeriodEndUtc)
            .Select(x => (DateTime?)x.PeriodEndUtc)
            .FirstOrDefaultAsync();

        // The stored end is re-marked as UTC without shifting its clock value, because the kind
        // read back from the database may not be Utc.
        return latestClosingEndUtc.HasValue
            ? DateTime.SpecifyKind(
                latestClosingEndUtc.Value,
                DateTimeKind.Utc)
            : firstPeriodStartUtc;
    }

    public async Task<IReadOnlyList<OverviewPayment>> GetCurrentPaymentsAsync(
        Guid restaurantId,
        Guid cashRegisterId,
        DateTime firstPeriodStartUtc,
        DateTime toUtc)
    {
        Validate(restaurantId, cashRegisterId, firstPeriodStartUtc);
        EnsureUtc(toUtc, nameof(toUtc));
        _authorization.RequireRestaurant(restaurantId);

        var fromUtc = await GetCurrentPeriodStartUtcAsync(
            restaurantId,
            cashRegisterId,
            firstPeriodStartUtc);

        // An empty or inverted window, such as a closing that ended after toUtc, returns no
        // payments without querying.
        if (fromUtc >= toUtc) return Array.Empty<OverviewPayment>();

        // The window is half-open: with a start of 18:00 and toUtc of 22:00, a payment at 18:00 is
        // listed and one at 22:00 is not. Voided payments stay in the list, flagged true when any
        // audit entry for them has the Voided action.
        return await _context.Payments
            .AsNoTracking()
            .Join(
                _context.Orders.AsNoTracking(),
                payment => payment.OrderId,
                order => order.Id,
                (payment, order) => new { payment, order })
            .Where(x =>
                x.order.RestaurantId == restaurantId &&
                x.payment.PaidAt >= fromUtc &&
                x.payment.PaidAt < toUtc)
            .OrderByDescending(x => x.payment.PaidAt)
            .Select(x => new OverviewPayment(
                x.payment.Id,
                x.payment.OrderId,
                x.order.OrderNumber,
                x.order.Type,
                x.order.TableNumber,
                x.payment.Amount,
                x.payment.TipAmount,
                x.payment.TipRecipient,
                x.payment.Method,
                x.payment.CurrencyCode,
                x.payment.PaidAt,
                _context.PaymentAuditEntries.Any(a =>
                    a.PaymentId == x.payment.Id &&
                    (int)a.Action == (int)PaymentAuditAction.Voided)))
            .ToListAsync();
    }

    private static void Validate(
        Guid restaurantId,
        Guid cashRegisterId,
        DateTime firstPeriodStartUtc)
    {
        if (restaurantId == Guid.Empty)
            throw new ArgumentException("Restaurant is required.", nameof(restaurantId));
        if (cashRegisterId == Guid.Empty)
            throw new ArgumentException("Cash register is required.", nameof(cashRegisterId));
        EnsureUtc(firstPeriodStartUtc, nameof(firstPeriodStartUtc));
    }

    /// <summary>
    /// Only the Kind flag is checked, so a Local or Unspecified value is rejected even if its clock
    /// time is already UTC.
    /// </summary>
    private static void EnsureUtc(DateTime value, string parameterName)
    {
        if (value.Kind != DateTimeKind.Utc)
            throw new ArgumentException("The date and time must be UTC.", parameterName);
    }
}
