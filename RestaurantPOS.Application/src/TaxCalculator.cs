using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>Net, tax and gross of one amount.</summary>
public sealed record TaxCalculation(decimal GrossAmount, decimal NetAmount, decimal TaxAmount, decimal TaxRate);

public sealed class TaxCalculator : ITaxCalculator
{
    /// <summary>
    /// Takes the tax out of the gross amount (rate in percent): 119.00 at 19 gives net 100.00 and
    /// tax 19.00. The tax is rounded to the active currency, the net is the rest.
    /// </summary>
    public TaxCalculation CalculateFromGross(decimal grossAmount, decimal taxRate)
    {
        if (taxRate < 0) throw new ArgumentOutOfRangeException(nameof(taxRate));
        var tax = MoneyRounding.Round(grossAmount * taxRate / (100m + taxRate));
        return new TaxCalculation(grossAmount, grossAmount - tax, tax, taxRate);
    }
}
