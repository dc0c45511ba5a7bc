namespace RestaurantPOS.Application;

/// GoBD "Datenexport" (DSFinV-K): writes the period's full transaction log
/// as the DSFinV-K CSV tables into a new subdirectory of outputDirectory,
/// ready to be zipped for a Betriebsprüfung.
public interface IDsfinvkExportService
{
    /// <summary>
    /// Period bounds are UTC. The returned result carries the outcome, and the token can stop a
    /// long export.
    /// </summary>
    Task<DsfinvkExportResult> ExportAsync(
        Guid restaurantId,
        DateTime fromUtc,
        DateTime toUtc,
        string outputDirectory,
        CancellationToken cancellationToken = default);
}
