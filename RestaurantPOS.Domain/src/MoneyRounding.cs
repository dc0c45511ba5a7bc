namespace RestaurantPOS.Domain;

/// <summary>
/// Rounds money to the active currency's decimals (CurrencyInfo.Activate sets them), halves away
/// from zero.
/// </summary>
public static class MoneyRounding
{
    public static int Decimals { get; set; } = 2;

    public static decimal Round(decimal amount) =>
        Math.Round(amount, Decimals, MidpointRounding.AwayFromZero);
}
