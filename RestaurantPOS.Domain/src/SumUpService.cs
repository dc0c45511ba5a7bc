/*
 * Tip recipients and a tip request; None builds a new zero-amount request on each access.
 */
namespace RestaurantPOS.Domain;

public enum TipRecipient { Employee = 1, BusinessOwner = 2 }

public sealed record TipPaymentRequest(decimal Amount, TipRecipient Recipient)
{
    public static TipPaymentRequest None => new(0m, TipRecipient.Employee);
}
