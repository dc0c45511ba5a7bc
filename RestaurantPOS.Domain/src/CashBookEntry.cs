namespace RestaurantPOS.Domain;

public enum CashBookKind { Deposit, Expense, Wage, Tips, OwnerIn, OwnerOut, OutgoingPayment }

public static class CashBookKinds
{
    /// <summary>Deposits and owner cash-ins bring money into the till; every other kind takes it out.</summary>
    public static bool IsIncoming(CashBookKind kind) => kind is CashBookKind.Deposit or CashBookKind.OwnerIn;
}

public class CashBookEntry
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public long Number { get; set; }
    public CashBookKind Kind { get; set; }
    public decimal Amount { get; set; }
    public string Reason { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; }
    public string? CreatedByName { get; set; }
    public Guid? ReversalOfId { get; set; }

    /// <summary>
    /// The entry's effect on the till: plus for money in, minus for money out, and the opposite
    /// for a reversal, which repeats its original's kind and amount.
    /// </summary>
    public decimal SignedAmount =>
        (CashBookKinds.IsIncoming(Kind) ? Amount : -Amount) * (ReversalOfId is null ? 1 : -1);
}
