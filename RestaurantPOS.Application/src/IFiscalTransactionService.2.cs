/*
 * Works with request and result types rather than domain entities. Start takes a start request and
 * returns a started result, while finish and cancel both return a completed result, and cancel
 * identifies the transaction by its string reference.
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

    Task<FiscalTransactionCompleted> CancelAsync(
        string transactionReference,
        DateTime requestedAtUtc,
        CancellationToken cancellationToken = default);
}
