/*
 * Carries the outcome of an export run: the output directory, the zip path, the UTC creation time,
 * and counts of exported orders, payments and cash closings.
 */
using System.IO.Compression;
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed class DsfinvkExportResult
{
    public string ExportDirectory { get; init; } =
        string.Empty;

    public string ZipFilePath { get; init; } =
        string.Empty;

    public DateTime CreatedAtUtc { get; init; } =
        DateTime.UtcNow;

    public int ExportedOrders { get; init; }

    public int ExportedPayments { get; init; }

    public int ExportedCashClosings { get; init; }
}
