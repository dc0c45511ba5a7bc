/*
 * Changes an existing payment, found by id, in one of three ways: switching its method with an
 * optional reason, voiding it with a required reason, or setting or adding tips.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface IPaymentAdjustmentService
{
    Task ChangePaymentMethodAsync(
        Guid paymentId,
        PaymentMethod newMethod,
        string? reason = null);

    Task VoidPaymentAsync(
        Guid paymentId,
        string reason);

    Task AdjustTipAsync(
        Guid paymentId,
        decimal tipAmount,
        TipRecipient tipRecipient);

    /// <summary>
    /// AdjustTipAsync takes a tip amount while this takes an additional tip; both name a recipient.
    /// </summary>
    Task AddTipAsync(
        Guid paymentId,
        decimal additionalTip,
        TipRecipient tipRecipient);
}
