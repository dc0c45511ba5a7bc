using RestaurantPOS.Application;

namespace RestaurantPOS.Infrastructure.Tse;

/// <summary>
/// Signs through the USB TSE stick set up in TseWindow, over the maker's driver. Each maker's
/// driver is an IUsbTseDriver; without the driver for the chosen maker nothing is signed.
/// </summary>
public sealed class UsbTseFiscalTransactionService : IFiscalTransactionService, IFiscalProviderIdentity
{
    public const string Provider = "USB-TSE";

    private readonly IReadOnlyList<IUsbTseDriver> _drivers;
    /// <summary>
    /// Serialises OpenAsync, so concurrent first calls open the driver only once.
    /// </summary>
    private readonly SemaphoreSlim _openLock = new(1, 1);
    /// <summary>
    /// Set only after the driver opened. A failed open leaves it null, so the next call tries
    /// again. Once it is set, later changes to the saved setup are not read.
    /// </summary>
    private IUsbTseDriver? _opened;

    public UsbTseFiscalTransactionService(IEnumerable<IUsbTseDriver> drivers)
    {
        // Copied to a list once, so the sequence is not enumerated again on every lookup.
        _drivers = drivers?.ToList() ?? throw new ArgumentNullException(nameof(drivers));
    }

    public string ProviderName => Provider;

    /// <summary>True when the driver of this maker is built in.</summary>
    public bool HasDriver(string? vendorKey) =>
        vendorKey is not null && _drivers.Any(d => string.Equals(d.VendorKey, vendorKey, StringComparison.Ordinal));

    public async Task<FiscalTransactionStarted> StartAsync(FiscalTransactionStartRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var driver = await OpenAsync(cancellationToken);
        var started = await driver.StartAsync(request, cancellationToken);
        // The driver's result is stamped with this service's provider name, whatever the driver
        // put there.
        return started with { Provider = Provider };
    }

    public async Task<FiscalTransactionCompleted> FinishAsync(FiscalTransactionFinishRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var driver = await OpenAsync(cancellationToken);
        var completed = await driver.FinishAsync(request, cancellationToken);
        return completed with { Provider = Provider };
    }

    public async Task<FiscalTransactionCompleted> CancelAsync(string transactionReference, DateTime requestedAtUtc, CancellationToken cancellationToken = default)
    {
        var driver = await OpenAsync(cancellationToken);
        var completed = await driver.CancelAsync(transactionReference, requestedAtUtc, cancellationToken);
        return completed with { Provider = Provider };
    }

    /// <summary>The chosen maker's driver, opened once on the saved drive with the register serial.</summary>
    private async Task<IUsbTseDriver> OpenAsync(CancellationToken cancellationToken)
    {
        // WaitAsync sits outside the try. If it is cancelled, the lock was never taken, so finally
        // must not release it.
        await _openLock.WaitAsync(cancellationToken);
        try
        {
            if (_opened is not null)
                return _opened;

            var settings = TseSetup.Load();
            // The checks run in order: mode and drive, then client id, then driver. The first gap
            // decides the message.
            if (settings.Mode != TseMode.UsbStick || string.IsNullOrWhiteSpace(settings.DrivePath))
                throw new InvalidOperationException("No USB TSE stick is set up.");
            if (string.IsNullOrWhiteSpace(settings.ClientId))
                throw new InvalidOperationException("The register serial (TSE client id) is missing in the TSE setup.");
            // The comparison is ordinal, so the saved Vendor must match a driver's VendorKey
            // exactly, case included.
            var driver = _drivers.FirstOrDefault(d => string.Equals(d.VendorKey, settings.Vendor, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("The driver for this TSE maker is not installed.");

            // _opened is assigned only after this call returns, so a failed open is not cached.
            await driver.OpenAsync(settings.DrivePath, settings.ClientId, cancellationToken);
            _opened = driver;
            return driver;
        }
        finally
        {
            _openLock.Release();
        }
    }
}
