using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

/// <summary>Which colored panel the Save Table outcome is reported in.</summary>
public enum SaveTableMessageType
{
    Success,
    Information,
    Error
}
