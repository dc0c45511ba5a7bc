/*
 * Dialog that lists the distinct, non-blank kitchen area names as checkable items, all
 * preselected, and binds to itself. Open returns the checked names in SelectedAreas with
 * DialogResult true, and Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RestaurantPOS.Client.Views;

public partial class KitchenAreaSelectionWindow : Window
{
    public ObservableCollection<KitchenAreaSelectionItem> AreaItems { get; } = new();

    public List<string> SelectedAreas { get; private set; } = new();

    public KitchenAreaSelectionWindow(IEnumerable<string> areaNames)
    {
        InitializeComponent();

        // Distinct compares the untrimmed names ignoring case, so "Grill" and " Grill" both pass
        // and produce two items named "Grill".
        foreach (var area in areaNames.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            AreaItems.Add(new KitchenAreaSelectionItem
            {
                Name = area.Trim(),
                IsSelected = true
            });
        }

        DataContext = this;
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in AreaItems) item.IsSelected = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        SelectedAreas = AreaItems.Where(i => i.IsSelected).Select(i => i.Name).ToList();
        // With nothing checked, the dialog stays open, but SelectedAreas has already been replaced
        // by an empty list.
        if (SelectedAreas.Count == 0)
        {
            MessageBox.Show("Selecciona al menos un area.");
            return;
        }

        DialogResult = true;
    }
}

public partial class KitchenAreaSelectionItem : ObservableObject
{
    /// <summary>
    /// The generated IsSelected and Name properties raise change notifications, so SelectAll_Click
    /// updates the bound checkboxes.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private string _name = string.Empty;
}
