/*
 * A user's work shift with start and end times in UTC and who started, ended and corrected it,
 * plus Employee rows that carry no user link.
 */
namespace RestaurantPOS.Domain;

public class WorkShift
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = "";
    public DateTime StartUtc { get; set; }
    /// <summary>
    /// Nullable, so a shift can exist with only a start.
    /// </summary>
    public DateTime? EndUtc { get; set; }
    public string? StartedByName { get; set; }
    public string? EndedByName { get; set; }
    public string? CorrectedByName { get; set; }
    public DateTime? CorrectedAtUtc { get; set; }
}

/// <summary>A roster entry for staff without a sign-in.</summary>
public class Employee
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string Name { get; set; } = "";
    public string? JobTitle { get; set; }
    public string? Phone { get; set; }
    public bool IsActive { get; set; } = true;
}
