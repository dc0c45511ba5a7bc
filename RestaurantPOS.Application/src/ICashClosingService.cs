/*
 * Contract for Z closings of a cash register: reading them by id or by restaurant and date range,
 * creating one for a period, and building report snapshots, either as a preview over any range or
 * for an existing closing.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>Z closings of a cash register, each with its report snapshot.</summary>
public interface ICashClosingService
{
    Task<CashClosing?> GetByIdAsync(Guid id);
    Task<IEnumerable<CashClosing>> GetByRestaurantAndDateRangeAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc);
    /// <summary>
    /// Leaving out cashCount or comment passes null for them.
    /// </summary>
    Task<CashClosing> CreateNextAsync(Guid restaurantId, Guid cashRegisterId, DateTime firstPeriodStartUtc, DateTime periodEndUtc, CashCountInput cashCount = null!, string comment = null!);
    Task<CashClosing> CreateAsync(Guid restaurantId, Guid cashRegisterId, DateTime periodStartUtc, DateTime periodEndUtc, CashCountInput cashCount = null!, string comment = null!);
    Task<CashReportSnapshot> PreviewReportAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc);
    Task<CashReportSnapshot> GetReportAsync(Guid closingId);
}
