using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models;

/// <summary>
/// Compact local queue for deferred inventory side effects.
/// </summary>
public sealed class InventoryProcessingJob
{
    public int Id { get; set; }
    public int OrderId { get; set; }

    /// <summary>Number of completed failed attempts; zero means never processed.</summary>
    public int Attempts { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    /// <summary>
    /// Defaults to creation time, so a new job is due immediately.
    /// </summary>
    public DateTime NextAttemptAt { get; set; } = DateTime.Now;

    [MaxLength(1000)]
    public string LastError { get; set; } = string.Empty;

    public Order Order { get; set; } = null!;
}
