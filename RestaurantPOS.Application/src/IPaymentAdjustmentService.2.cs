using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Post-check-out changes to a payment: correct a wrong method, void/refund a payment, or adjust tips.
/// Implementations validate the payment's current state before changing it.
/// </summary>
public interface IPaymentAdjustmentService
{
    /// <summary>
    /// Changes an unchecked payment's method (e.g. a wrong Cash ↔ Card entry).
    /// </summary>
    Task ChangePaymentMethodAsync(Guid paymentId, PaymentMethod newMethod, string? reason = null);

    /// <summary>
    /// Voids a previously accepted (but not yet checked) payment, moving it off its check and off the settlement
    /// roll-ups. The voided slip stays in the system, filterable.
    /// </summary>
    Task VoidPaymentAsync(Guid paymentId, string reason);

    /// <summary>
    /// Sets the recorded tip amount and who it's attributed to — used to fix a forgotten tip or a wrong attribution
    /// on a closed check. The caller is responsible for reflecting a changed tip onto any currently-printed receipt.
    /// </summary>
    Task AdjustTipAsync(Guid paymentId, decimal tipAmount, TipRecipient tipRecipient);

    /// <summary>
    /// Adds to the existing tip amount (rather than setting it) and attributes the whole resulting tip to the given
    /// recipient — used for an after-the-fact add like "the guest tipped (or tipped again) when leaving."
    /// </summary>
    Task AddTipAsync(Guid paymentId, decimal additionalTip, TipRecipient tipRecipient);
}
