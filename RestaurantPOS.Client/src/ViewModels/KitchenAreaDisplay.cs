/*
 * Pairs a KitchenArea value with the text shown for it. Display starts as an empty string until it
 * is set.
 */
using System.Windows;
using RestaurantPOS.Client.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace RestaurantPOS.Client.ViewModels;

public class KitchenAreaDisplay
{
    public KitchenAreaDisplay()
    {
        Display = string.Empty;
    }

    public KitchenArea Value { get; set; }
    public string Display { get; set; }
}
