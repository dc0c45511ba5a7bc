/*
 * One point-of-sale terminal record. A new one defaults to code CAJA1, name Caja 1, active, in
 * Standalone mode, with optional machine and local identifiers, a last-seen time and notes.
 */
using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models;

public class Terminal
{
    public int Id { get; set; }

    [MaxLength(20)]
    public string Code { get; set; } = "CAJA1";

    [MaxLength(60)]
    public string Name { get; set; } = "Caja 1";

    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    public TerminalMode Mode { get; set; } = TerminalMode.Standalone;
    [MaxLength(200)]
    public string? MachineId { get; set; }
    [MaxLength(200)]
    public string? LocalIdentifier { get; set; }
    public DateTime? LastSeenAt { get; set; }
    [MaxLength(500)]
    public string? Notes { get; set; }
}
