/*
 * Shows a list of TableUnmergeGroup entries in a modal dialog and lets the user pick one. The
 * chosen group is exposed through SelectedGroup after the dialog closes with a true result, so the
 * caller reads it only when ShowDialog returned true.
 */
using RestaurantPOS.Domain;
using System.Windows;
using Application = System.Windows.Application;
using Table = RestaurantPOS.Domain.Table;

namespace RestaurantPOS.POS.Views;

public partial class TableUnmergeWindow : Window
{
    public TableUnmergeGroup? SelectedGroup { get; private set; }

    public TableUnmergeWindow(IEnumerable<TableUnmergeGroup> groups)
    {
        InitializeComponent();

        // The incoming sequence is copied to a list once, so the caller's enumerable is enumerated
        // only here.
        GroupsList.ItemsSource = groups.ToList();

        // Preselecting the first group lets the user confirm at once. With an empty list nothing
        // is selected, and the button shows a prompt instead of closing.
        if (GroupsList.Items.Count > 0)
        {
            GroupsList.SelectedIndex = 0;
        }
    }

    private void UnmergeButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (GroupsList.SelectedItem is not
            TableUnmergeGroup selectedGroup)
        {
            MessageBox.Show(
                L("TableUnmerge_SelectGroup"),
                L("TableUnmerge_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        SelectedGroup = selectedGroup;
        // SelectedGroup is assigned first, so it is already set when ShowDialog returns true to
        // the caller.
        DialogResult = true;
    }

    /// <summary>
    /// Returns the localized resource text for the key, or the key itself when no resource matches.
    /// </summary>
    private static string L(string key)
    {
        return System.Windows.Application.Current
            .TryFindResource(key)
            ?.ToString()
            ?? key;
    }
}

public sealed class TableUnmergeGroup
{
    public Table MainTable { get; init; } = null!;
    public string DisplayName { get; init; } = string.Empty;
    public string StatusText { get; init; } = string.Empty;
    public bool HasOpenOrder { get; init; }
}
