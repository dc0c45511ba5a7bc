using RestaurantPOS.Application;

namespace RestaurantPOS.Infrastructure.Tse;

/// <summary>
/// The native part of TSE/USB: it opens the stick, starts a transaction, finishes or cancels it,
/// and writes the export.
/// </summary>
public interface IUsbTseDriver
{
    /// <summary>The provider key this driver stands for.</summary>
    string VendorKey { get; }

    /// <summary>Opens the stick at the given drive with the given client id.</summary>
    Task<string> OpenAsync(string drivePath, string clientId,
        CancellationToken cancellationToken = default);

    Task<FiscalTransactionStarted> StartAsync(
        FiscalTransactionStartRequest request,
        CancellationToken cancellationToken = default);

    Task<FiscalTransactionCompleted> FinishAsync(
        FiscalTransactionFinishRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancelling takes only the transaction reference and the time of the request, while finishing
    /// takes a full request.
    /// </summary>
    Task<FiscalTransactionCompleted> CancelAsync(string transactionReference,
        DateTime requestedAtUtc, CancellationToken cancellationToken = default);

    /// <summary>Writes this stick's content as a TAR file.</summary>
    Task ExportTarAsync(string targetFile, CancellationToken cancellationToken = default);
}
