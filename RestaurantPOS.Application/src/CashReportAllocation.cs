using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public static class CashReportAllocation
{
    /// <summary>
    /// Répartit un montant au centime entier sur des tranches.
    /// </summary>
    public static decimal[] Allocate(decimal amount, IReadOnlyList<decimal> weights)
    {
        // Negative weights throw. Zero weights are allowed and receive nothing.
        if (weights.Any(w => w < 0)) throw new ArgumentOutOfRangeException(nameof(weights));
        var sum = weights.Sum();
        var result = new decimal[weights.Count];
        if (sum == 0 || weights.Count == 0) return result;                   // tout à zéro

        // Works in whole cents of the absolute amount and applies the sign at the end, so -10.00
        // splits as the negation of 10.00.
        var cents = decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        var raw = weights.Select(w => Math.Abs(cents) * w / sum).ToArray();
        var whole = raw.Select(decimal.Floor).ToArray();
        // Each floor loses less than one cent, so remainder is below the slice count. Example:
        // 10.00 over weights 1,1,1 gives 333 cents each plus 1 left, which goes to slice 0, giving
        // 3.34, 3.33, 3.33.
        var remainder = (int)(Math.Abs(cents) - whole.Sum());
        // Le reste va aux plus fortes fractions, à poids égal dans l'ordre de tranche.
        foreach (var i in Enumerable.Range(0, weights.Count)
                                    .OrderByDescending(i => raw[i] - whole[i]).ThenBy(i => i)
                                    .Take(remainder))
            whole[i]++;

        for (var i = 0; i < result.Length; i++)
            result[i] = whole[i] / 100m * Math.Sign(cents);
        return result;
    }
}
