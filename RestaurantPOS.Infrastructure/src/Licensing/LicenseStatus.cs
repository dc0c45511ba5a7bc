namespace RestaurantPOS.Infrastructure.Licensing;

/// <summary>
/// DaysLeft is 0 for Expired and ClockProblem, where ValidUntil may also be null.
/// </summary>
public record LicenseStatus(LicenseState State, int DaysLeft, DateOnly? ValidUntil, string? LicensedTo)
{
    /// <summary>
    /// Whether new restaurant work may be created / data changed. ClockProblem counts
    /// as no.
    /// </summary>
    public bool CanWrite => State is LicenseState.Trial or LicenseState.Active or LicenseState.Grace;
}
