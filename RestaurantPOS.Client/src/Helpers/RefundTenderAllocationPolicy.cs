/*
 * Splits a refund across cash, card and transfer in proportion to the original payment. Allocate
 * first checks that every amount is whole cents, non-negative and consistent. It answers zero and
 * full refunds directly. Otherwise it computes the cash share and divides the rest between card
 * and transfer by their share of the non-cash total. The three parts always add up to
 * refundAmount.
 */
namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Distribuye una devolución parcial por método de pago sin exceder los saldos
/// netos cobrados en la transacción original.
/// </summary>
public static class RefundTenderAllocationPolicy
{
    public static RefundTenderAllocation Allocate(decimal refundAmount, decimal paidTotal, decimal cashAmount,
        decimal cardAmount, decimal transferAmount)
    {
        EnsureCurrencyPrecision(refundAmount, nameof(refundAmount));
        EnsureCurrencyPrecision(paidTotal, nameof(paidTotal));
        EnsureCurrencyPrecision(cashAmount, nameof(cashAmount));
        EnsureCurrencyPrecision(cardAmount, nameof(cardAmount));
        EnsureCurrencyPrecision(transferAmount, nameof(transferAmount));

        if (refundAmount < 0 || paidTotal < 0 || cashAmount < 0 || cardAmount < 0 || transferAmount < 0)
            throw new ArgumentOutOfRangeException(nameof(refundAmount),
                "Los importes no pueden ser negativos.");
        // The check uses exact equality, so method amounts that differ from paidTotal by even one
        // cent are rejected.
        if (cashAmount + cardAmount + transferAmount != paidTotal)
            throw new ArgumentException("Los importes por método deben coincidir con el saldo pagado.");
        if (refundAmount > paidTotal)
            throw new ArgumentOutOfRangeException(nameof(refundAmount),
                "El reembolso supera el saldo pendiente de devolver.");
        if (refundAmount == 0 || paidTotal == 0)
            return new RefundTenderAllocation(0, 0, 0);
        if (refundAmount == paidTotal)
            return new RefundTenderAllocation(cashAmount, cardAmount, transferAmount);

        // Example: refund 10.00 of 30.00 paid as cash 10, card 15, transfer 5. Cash is 3.33 and
        // the remainder is 6.67. Card is round(6.67*15/20) = 5.00 and transfer is 1.67.
        // decimal.Round here uses banker's rounding.
        decimal cash = Math.Min(cashAmount,
            decimal.Round(cashAmount * refundAmount / paidTotal, 2));
        decimal remainder = refundAmount - cash;
        decimal nonCashBase = cardAmount + transferAmount;

        if (remainder == 0 || nonCashBase == 0)
            return new RefundTenderAllocation(refundAmount, 0, 0);

        decimal card = cardAmount == 0 ? 0 : Math.Min(cardAmount, decimal.Round(
            remainder * cardAmount / nonCashBase, 2));
        decimal transfer = remainder - card;

        // Rounding can push transfer over its balance. The excess then moves to card.
        if (transfer > transferAmount)
        {
            transfer = transferAmount;
            card = remainder - transfer;
        }

        // Throws rather than return a part larger than what was paid with that method.
        if (card > cardAmount || transfer < 0 || transfer > transferAmount)
            throw new InvalidOperationException(
                "No se pudo distribuir el reembolso sin exceder los medios originales.");

        return new RefundTenderAllocation(cash, card, transfer);
    }

    private static void EnsureCurrencyPrecision(decimal amount, string parameterName)
    {
        // Rejects sub-cent values such as 1.005.
        if (decimal.Round(amount, 2, MidpointRounding.AwayFromZero) != amount)
            throw new ArgumentOutOfRangeException(parameterName,
                "El importe debe expresarse en centavos.");
    }
}

public sealed record RefundTenderAllocation(
    decimal CashAmount,
    decimal CardAmount,
    decimal TransferAmount);
