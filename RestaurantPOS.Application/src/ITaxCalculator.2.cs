namespace RestaurantPOS.Application
{
    /// <summary>
    /// Calculates net, tax, and gross values from a gross (customer-paid) amount.
    /// </summary>
    public interface ITaxCalculator
    {
        /// <summary>
        /// Tax is taken out of grossAmount, not added on top.
        /// </summary>
        TaxCalculation CalculateFromGross(decimal grossAmount, decimal taxRate);
    }
}
