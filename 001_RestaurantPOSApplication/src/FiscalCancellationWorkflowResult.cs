namespace RestaurantPOS.Application;

public sealed record FiscalCancellationWorkflowResult(
    Guid OrderId,
    Domain.FiscalTransaction? FiscalTransaction,
    Exception? FiscalizationError)
{
    /// <summary>
    /// Complete only when the transaction reached Voided and no error was captured; a Voided status
    /// with an error still counts as incomplete.
    /// </summary>
    public bool IsFiscalizationComplete => FiscalTransaction?.Status == Domain.FiscalTransactionStatus.Voided && FiscalizationError == null;

    public bool RequiresFiscalRecovery => !IsFiscalizationComplete;
}
