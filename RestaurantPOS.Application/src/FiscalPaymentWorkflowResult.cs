namespace RestaurantPOS.Application;

public sealed record FiscalPaymentWorkflowResult(
    Domain.Payment Payment,
    Domain.FiscalTransaction? FiscalTransaction,
    Exception? FiscalizationError)
{
    /// <summary>
    /// Any state other than Finished, or any captured error, marks the payment as needing
    /// recovery.
    /// </summary>
    public bool IsFiscalizationComplete => FiscalTransaction?.Status == Domain.FiscalTransactionStatus.Finished && FiscalizationError == null;

    public bool RequiresFiscalRecovery => !IsFiscalizationComplete;
}
