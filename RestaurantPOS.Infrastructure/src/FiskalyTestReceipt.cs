/*
 * Turns a paid order and its payment into the JSON receipt sent for signing. It first rejects any
 * case it cannot map: a different order, currency or unsupported VAT rate, a tip, extra charges,
 * or an invalid amount. It then splits the paid amount across the VAT-rate groups in whole cents,
 * and emits one payment-type entry for the full amount.
 */
using System.Globalization;
using System.Text.Json;

using RestaurantPOS.Domain;

namespace RestaurantPOS.Infrastructure;

public static class FiskalyTestReceipt
{
    public static string Create(Order order, Payment payment)
    {
        if (payment.OrderId != order.Id || order.Status != OrderStatus.Paid)
            throw new InvalidOperationException("TEST: only paid orders can be signed in this test panel.");

        if (payment.CurrencyCode != "EUR")
            throw new InvalidOperationException("TEST: only EUR is supported by this German signing test.");

        if (payment.TipAmount != 0m)
            throw new InvalidOperationException("TEST: tip VAT mapping is not enabled yet; this payment has not been signed.");

        // Equality with the order total means every cent paid comes from the items, so splitting
        // by item VAT rate accounts for the whole payment.
        if (payment.Amount != order.TotalAmount)
            throw new InvalidOperationException("TEST: extra charges need a stored VAT classification (for example a delivery fee).");

        if (order.Items.Count == 0 ||
            order.Items.Any(x => x.Quantity <= 0 || x.UnitPrice < 0 || x.TaxRate is null or not 0m and not 7m and not 19m))
            throw new InvalidOperationException("TEST: every item needs a supported stored VAT rate: 19%, 7% or 0%.");

        if (payment.Amount <= 0 ||
            decimal.Round(payment.Amount, 2) != payment.Amount ||
            order.DiscountPercentage < 0 ||
            order.DiscountPercentage > 100)
            throw new InvalidOperationException("TEST: invalid payment amount or discount.");

        var paymentType =
            payment.Method switch
            {
                PaymentMethod.Cash => "CASH",
                PaymentMethod.Card => "NON_CASH",
                _ => throw new InvalidOperationException("TEST: unsupported payment method.")
            };

        // Groups are sorted by rate so that index i in cents and allocated matches groups[i] when
        // the receipt is built.
        var groups = order.Items
            .GroupBy(x => x.TaxRate!.Value)
            .OrderBy(x => x.Key)
            .Select(g => new
            {
                Rate = g.Key,
                Gross = g.Sum(x => x.TotalPrice)
            })
            .ToList();

        // Each group's share of the paid cents is proportional to its gross value in the subtotal,
        // which spreads any discount evenly. With a 3.00 subtotal split 2.00 and 1.00 and a 2.00
        // payment, this gives 133.33 and 66.67.
        var cents = groups.Select(g =>
            payment.Amount * 100m * g.Gross / order.SubtotalAmount)
            .ToArray();

        var allocated = cents.Select(decimal.Floor).ToArray();

        // Counts the cents lost by rounding down. In the example, 200 − (133 + 66) = 1.
        var missing =
            (int)(payment.Amount * 100m - allocated.Sum());

        // Gives the lost cents one by one to the largest fractional remainders, with the lower
        // index winning a tie. In the example, 0.67 wins, so the result is 133 and 67, which sums
        // exactly to 200.
        foreach (var index in
            Enumerable.Range(0, cents.Length)
                .OrderByDescending(i => cents[i] - allocated[i])
                .ThenBy(i => i)
                .Take(missing))
        {
            allocated[index]++;
        }

        // A 19% rate maps to "NORMAL", 7% to "REDUCED_1" and 0% to "NULL". Amounts are formatted
        // with two decimals and an invariant "." separator.
        var receipt = new
        {
            receipt_type = "RECEIPT",
            amounts_per_vat_rate = groups.Select((g, i) => new
            {
                vat_rate =
                    g.Rate == 19m ? "NORMAL" :
                    g.Rate == 7m ? "REDUCED_1" :
                    "NULL",
                amount =
                    (allocated[i] / 100m).ToString("F2", CultureInfo.InvariantCulture)
            }),
            amounts_per_payment_type = new[]
            {
                new
                {
                    payment_type = paymentType,
                    amount = payment.Amount.ToString("F2", CultureInfo.InvariantCulture)
                }
            }
        };

        return JsonSerializer.Serialize(receipt);
    }
}
