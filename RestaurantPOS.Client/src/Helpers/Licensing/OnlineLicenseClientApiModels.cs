/*
 * Immutable records hold licensing-service data: a license download outcome, plus a telemetry
 * request, its response, and a separate success-and-message result.
 */
namespace RestaurantPOS.Client.Helpers.Licensing
{
    /// <summary>
    /// FilePath and Sha256 are nullable, so a result can carry only Success and Message.
    /// </summary>
    public sealed record OnlineLicenseDownloadResult(
        bool Success,
        string Message,
        string? FilePath,
        string? Sha256
    );

    public sealed record OnlineInstallationTelemetryRequest(
        string InstallationId,
        string MachineId,
        string? DeviceName,
        string? AppVersion,
        string? StationMode,
        string? LicenseStatus,
        string? LicenseKey,
        string EventType
    );

    public sealed record OnlineInstallationTelemetryResponse(
        bool Success,
        string InstallationId,
        DateTime LastSeenAt
    );

    public sealed record OnlineInstallationTelemetryResult(
        bool Success,
        string Message
    );
}
