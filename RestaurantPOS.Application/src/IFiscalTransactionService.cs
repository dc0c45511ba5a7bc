/*
 * Works at the request level: starting a fiscal transaction, finishing it, and cancelling it by
 * reference.
 */
namespace RestaurantPOS.Application;

public interface IFiscalTransactionService
{
    Task<FiscalTransactionStarted> StartAsync(
        FiscalTransactionStartRequest request,
        CancellationToken cancellationToken = default);

    Task<FiscalTransactionCompleted> FinishAsync(
        FiscalTransactionFinishRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancel needs only the reference and the request time, and yields a completed result just as
    /// finish does.
    /// </summary>
    Task<FiscalTransactionCompleted> CancelAsync(
        string transactionReference,
        DateTime requestedAtUtc,
        CancellationToken cancellationToken = default);
}
