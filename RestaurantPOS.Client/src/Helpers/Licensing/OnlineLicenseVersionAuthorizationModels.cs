/*
 * Records for a version authorization check: a response shape and a derived result.
 */
namespace RestaurantPOS.Client.Helpers.Licensing
{
    public sealed record OnlineLicenseVersionAuthorizationResponse(
        bool Allowed,
        string? Message,
        string? Status,
        DateTime? UpdatesUntil,
        string? MaxAllowedVersion
    );

    /// <summary>
    /// Keeps the response's fields except Status, and adds Reachable.
    /// </summary>
    public sealed record OnlineLicenseVersionAuthorizationResult(
        bool Reachable,
        bool Allowed,
        string? Message,
        DateTime? UpdatesUntil,
        string? MaxAllowedVersion
    );
}
