using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Interfaces;

namespace RestaurantPOS.Client.ViewModels;

/// <summary>
/// Represents one row in the compatibility matrix.
/// Holds an ExtraGroup and tracks per-extra compatibility state.
/// </summary>
public sealed partial class ExtraGroupCompatibilityRow : ObservableObject
{
    /// <summary>
    /// null! only silences the nullable warning; Group must be set right after construction.
    /// </summary>
    public Core.Models.ExtraGroup Group { get; set; } = null!;
    public ObservableCollection<ExtraCompatibilityOption> Extras { get; } = new();

    /// <summary>
    /// The generated IsSelected property raises PropertyChanged only when the value actually
    /// changes.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// Represents one selectable extra in the compatibility list.
/// Holds the extra itself and whether it is currently compatible.
/// </summary>
public sealed partial class ExtraCompatibilityOption : ObservableObject
{
    public Extra Extra { get; set; } = null!;
    /// <summary>
    /// Id, Name and Price read through Extra on each access and raise no change notifications, so
    /// Extra must be assigned before binding and replacing it later does not refresh the view.
    /// </summary>
    public int Id => Extra.Id;
    public string Name => Extra.Name;
    public decimal Price => Extra.Price;

    [ObservableProperty]
    private bool _isSelected;
}
