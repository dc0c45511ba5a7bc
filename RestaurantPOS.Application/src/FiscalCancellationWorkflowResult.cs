namespace RestaurantPOS.Application;

public sealed record FiscalCancellationWorkflowResult(
    Guid OrderId,
    Domain.FiscalTransaction? FiscalTransaction,
    Exception? FiscalizationError)
{
    /// <summary>
    /// Complete only when the transaction reached Cancelled and no error was captured; a Cancelled
    /// status with an error still counts as incomplete.
    /// </summary>
    public bool IsFiscalizationComplete => FiscalTransaction?.Status == Domain.FiscalTransactionStatus.Cancelled && FiscalizationError == null;

    public bool RequiresFiscalRecovery => !IsFiscalizationComplete;
}
