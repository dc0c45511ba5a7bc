/*
 * Calculates tax from a gross amount and a tax rate.
 */
namespace RestaurantPOS.Application;

public interface ITaxCalculator
{
    TaxCalculation CalculateFromGross(decimal grossAmount, decimal taxRate);
}
