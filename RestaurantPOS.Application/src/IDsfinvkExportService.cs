/*
 * Runs an export for one restaurant over a UTC time range into an output directory, with
 * cancellation.
 */
namespace RestaurantPOS.Application;

public interface IDsfinvkExportService
{
    Task<DsfinvkExportResult> ExportAsync(
        Guid restaurantId,
        DateTime fromUtc,
        DateTime toUtc,
        string outputDirectory,
        CancellationToken cancellationToken = default);
}
