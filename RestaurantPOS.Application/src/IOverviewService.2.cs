/*
 * Both methods take a restaurant, a cash register and a first period start in UTC. One resolves
 * the current period's start; the other lists payments up to a given time.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IOverviewService
{
    Task<DateTime> GetCurrentPeriodStartUtcAsync(Guid restaurantId, Guid cashRegisterId, DateTime firstPeriodStartUtc);

    Task<IReadOnlyList<OverviewPayment>> GetCurrentPaymentsAsync(
        Guid restaurantId,
        Guid cashRegisterId,
        DateTime firstPeriodStartUtc,
        DateTime toUtc);
}
