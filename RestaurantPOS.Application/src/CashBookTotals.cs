namespace RestaurantPOS.Application;

/// <summary>Cash book in/out totals and net.</summary>
public sealed record CashBookTotals(decimal In, decimal Out, int Entries)
{
    /// <summary>
    /// Computed on each read, not stored: In 150, Out 40 gives 110.
    /// </summary>
    public decimal Net => In - Out;
}
