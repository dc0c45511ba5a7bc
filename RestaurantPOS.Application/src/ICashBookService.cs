using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface ICashBookService
{
    /// <summary>
    /// Both bounds are UTC. Convert local business-day limits before calling, or entries near
    /// midnight fall into the wrong period.
    /// </summary>
    Task<IReadOnlyList<CashBookEntry>> GetAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc);
    Task<CashBookEntry> AddAsync(Guid restaurantId, CashBookKind kind, decimal amount, string reason);

    /// A mistake-proof correction: reverses an entry with its exact opposite
    /// amount instead of editing/deleting it (GoBD, § 146 AO).
    Task<CashBookEntry> ReverseAsync(Guid restaurantId, Guid entryId, string reason);

    /// Cash-in, cash-out and computed movement (Bewegung) for a period —
    /// backs the Cash Register tab's three summary numbers and the receipt.
    Task<CashBookTotals> GetTotalsAsync(Guid restaurantId, DateTime fromUtc, DateTime toUtc);
}
