// Stands for: a USB TSE stick with its maker's driver (IUsbTseDriver), which cannot be had here.
// The "stick" is a folder: it counts as plugged in while the folder exists. It keeps its
// transactions in memory, numbers them and their signatures, signs each completion with a local
// ECDSA key, and writes its log as a TAR file for the export.
using System.Formats.Tar;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure.Tse;

namespace RestaurantPOS.Stubs;

public sealed class UsbTseDriverStandIn(string vendorKey) : IUsbTseDriver, IDisposable
{
    private sealed record Transaction(string Reference, long Number, DateTime StartedAtUtc)
    {
        public FiscalTransactionCompleted? Completion { get; set; }
    }

    /// <summary>
    /// The key and counters live only in this object, so each new instance has a new serial and
    /// numbers from 1 again; a real stick keeps them.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly Dictionary<string, Transaction> _transactions = [];
    private readonly Dictionary<Guid, string> _operations = [];
    private readonly object _gate = new();
    private string? _drivePath, _clientId;
    private long _signatureCounter;

    public string VendorKey { get; } = vendorKey;

    /// <summary>A TSE's serial number is the SHA-256 of its public key.</summary>
    private string Serial => Convert.ToHexStringLower(SHA256.HashData(_key.ExportSubjectPublicKeyInfo()));

    public Task<string> OpenAsync(string drivePath, string clientId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(clientId)) throw new ArgumentException("Client id is required.", nameof(clientId));
        RequirePlugged(drivePath);
        lock (_gate) (_drivePath, _clientId) = (drivePath, clientId);
        return Task.FromResult(Serial);
    }

    /// <summary>A repeated start of the same operation returns its transaction.</summary>
    public Task<FiscalTransactionStarted> StartAsync(FiscalTransactionStartRequest request, CancellationToken cancellationToken = default)
    {
        RequireOpen();
        lock (_gate)
        {
            if (!_operations.TryGetValue(request.OperationId, out var reference))
            {
                reference = Guid.NewGuid().ToString("N");
                _transactions[reference] = new Transaction(reference, _transactions.Count + 1, DateTime.UtcNow);
                _operations[request.OperationId] = reference;
            }
            var tx = _transactions[reference];
            return Task.FromResult(new FiscalTransactionStarted(VendorKey, tx.Reference, tx.StartedAtUtc));
        }
    }

    public Task<FiscalTransactionCompleted> FinishAsync(FiscalTransactionFinishRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(Complete(request.TransactionReference, FiscalTransactionStatus.Finished,
            string.Create(CultureInfo.InvariantCulture, $"{request.Amount:0.00}|{request.CurrencyCode}")));

    public Task<FiscalTransactionCompleted> CancelAsync(string transactionReference, DateTime requestedAtUtc, CancellationToken cancellationToken = default) =>
        Task.FromResult(Complete(transactionReference, FiscalTransactionStatus.Cancelled, string.Empty));

    public async Task ExportTarAsync(string targetFile, CancellationToken cancellationToken = default)
    {
        RequireOpen();
        string log;
        lock (_gate)
            log = string.Join('\n', _transactions.Values.OrderBy(t => t.Number).Select(t =>
                $"{t.Number};{t.Reference};{t.StartedAtUtc:O};{t.Completion?.Status};{t.Completion?.SignatureCounter};{t.Completion?.SignatureValue}"));
        await using var file = File.Create(targetFile);
        await using var tar = new TarWriter(file, TarEntryFormat.Pax);
        var entry = new PaxTarEntry(TarEntryType.RegularFile, "transactions.log") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(log)) };
        await tar.WriteEntryAsync(entry, cancellationToken);
    }

    public void Dispose() => _key.Dispose();

    /// <summary>Finishing or cancelling twice returns the first completion.</summary>
    private FiscalTransactionCompleted Complete(string reference, FiscalTransactionStatus status, string data)
    {
        RequireOpen();
        lock (_gate)
        {
            if (!_transactions.TryGetValue(reference?.Trim() ?? string.Empty, out var tx))
                throw new InvalidOperationException("The TSE has no transaction with this reference.");
            if (tx.Completion is not null)
                return tx.Completion.Status == status ? tx.Completion : throw new InvalidOperationException("The TSE transaction is already completed.");
            var counter = ++_signatureCounter;
            var completedAt = DateTime.UtcNow;
            var signed = $"{Serial}|{_clientId}|{tx.Reference}|{tx.Number}|{counter}|{status}|{tx.StartedAtUtc:O}|{completedAt:O}|{data}";
            tx.Completion = new FiscalTransactionCompleted(status, VendorKey, tx.Reference,
                tx.Number.ToString(CultureInfo.InvariantCulture), tx.StartedAtUtc, completedAt,
                counter.ToString(CultureInfo.InvariantCulture),
                Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256)),
                _clientId, Serial);
            return tx.Completion;
        }
    }

    private void RequireOpen()
    {
        string? drive;
        lock (_gate) drive = _drivePath;
        if (drive is null) throw new InvalidOperationException("The TSE is not opened.");
        RequirePlugged(drive);
    }

    private static void RequirePlugged(string drivePath)
    {
        if (!Directory.Exists(drivePath)) throw new IOException("The TSE stick is not plugged in.");
    }
}
