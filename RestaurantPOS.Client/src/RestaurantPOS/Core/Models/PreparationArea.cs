/*
 * Holds one preparation area: a kitchen-area value, name, built-in and active flags, creation time
 * and destinations. Display only echoes Name, and NotMapped keeps it out of the database mapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace RestaurantPOS.Core.Models;

public class PreparationArea
{
    public int Id { get; set; }
    public KitchenArea KitchenArea { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    [NotMapped]
    public string Display => Name;

    public List<PreparationDestination> Destinations { get; set; } = new();
}
