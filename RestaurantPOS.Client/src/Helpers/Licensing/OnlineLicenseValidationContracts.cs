using System.Net.Http;

namespace RestaurantPOS.Client.Helpers.Licensing;

/// <summary>Result from calling the online license validation endpoint.</summary>
public sealed record OnlineLicenseValidationResult(
    bool Success,
    bool Reachable,
    string Message,
    string? Status,
    DateTime? UpdatesUntil);

/// <summary>Response envelope returned by the online license validation endpoint.</summary>
public sealed record OnlineLicenseValidationResponse(
    bool Success,
    string Message,
    string? Status,
    DateTime? UpdatesUntil,
    string? BoundMachineId);

/// <summary>DTO representing a published release.</summary>
public sealed record OnlineLicenseReleaseResponse(
    int Id,
    string Version,
    string FileName,
    string Notes,
    bool IsPublished,
    bool IsMandatory,
    DateTime PublishedAt,
    string DownloadUrl,
    string Sha256);

/// <summary>Envelope returned by the online update check.</summary>
public sealed record OnlineLicenseUpdateResponse(
    bool UpdatesAllowed,
    bool UpdateAvailable,
    string? LatestVersion,
    string? DownloadUrl,
    string? Sha256,
    string Message);

/// <summary>Normalised result of an online update check.</summary>
public sealed record OnlineLicenseUpdateResult(
    bool UpdatesAllowed,
    bool UpdateAvailable,
    string? LatestVersion,
    string? DownloadUrl,
    string? Sha256,
    string Message);
