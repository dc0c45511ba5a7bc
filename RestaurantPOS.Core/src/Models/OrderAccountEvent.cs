/*
 * One log record about an order's account, optionally tied to a related order and to a user, with
 * length-limited text fields. CreatedAt defaults to local time when the object is constructed.
 */
using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models;

public sealed class OrderAccountEvent
{
    public long Id { get; set; }
    public int OrderId { get; set; }
    public int? RelatedOrderId { get; set; }
    public int? UserId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// The empty default fails Required validation, so a type of up to 30 characters must be set.
    /// </summary>
    [Required, MaxLength(30)]
    public string EventType { get; set; } = string.Empty;

    [MaxLength(120)]
    public string FromLabel { get; set; } = string.Empty;

    [MaxLength(120)]
    public string ToLabel { get; set; } = string.Empty;

    [MaxLength(500)]
    public string Details { get; set; } = string.Empty;
}
