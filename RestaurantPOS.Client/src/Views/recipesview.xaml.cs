/*
 * Switches the recipe workspace between a stacked layout below 1050 pixels wide and a side-by-side
 * layout at or above it. The grid's rows, columns, panel positions and margins are rebuilt only
 * when the width crosses that threshold.
 */
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.Client.Views;

public partial class RecipesView : UserControl
{
    /// <summary>
    /// Starts false, so the first resize at 1050 or wider returns early and keeps the layout
    /// defined in XAML.
    /// </summary>
    private bool _compactLayout;

    public RecipesView()
    {
        InitializeComponent();
    }

    private void WorkspaceGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width < 1050;
        // Skipping rebuilds while the mode is unchanged avoids recreating the grid definitions on
        // every resize.
        if (compact == _compactLayout)
            return;

        _compactLayout = compact;
        WorkspaceGrid.RowDefinitions.Clear();
        WorkspaceGrid.ColumnDefinitions.Clear();

        if (compact)
        {
            WorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // In stacked mode the list gets 0.9 and the editor 1.1 of the height, with minimums of
            // 280 and 360. Their margins leave an 8-pixel gap on each side of the split.
            WorkspaceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.9, GridUnitType.Star), MinHeight = 280 });
            WorkspaceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.1, GridUnitType.Star), MinHeight = 360 });

            Grid.SetColumn(RecipeListPanel, 0);
            Grid.SetRow(RecipeListPanel, 0);

            Grid.SetColumn(RecipeEditorPanel, 0);
            Grid.SetRow(RecipeEditorPanel, 1);

            RecipeListPanel.Margin = new Thickness(0, 0, 0, 8);
            RecipeEditorPanel.Margin = new Thickness(0, 8, 0, 0);
        }
        else
        {
            WorkspaceGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // Side by side, the list and editor split the width 0.9 to 1.1, with minimums of 390
            // and 490. Their margins leave a 6-pixel gap on each side of the split.
            WorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star), MinWidth = 390 });
            WorkspaceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star), MinWidth = 490 });

            Grid.SetColumn(RecipeListPanel, 0);
            Grid.SetRow(RecipeListPanel, 0);

            Grid.SetColumn(RecipeEditorPanel, 1);
            Grid.SetRow(RecipeEditorPanel, 0);

            RecipeListPanel.Margin = new Thickness(0, 0, 6, 0);
            RecipeEditorPanel.Margin = new Thickness(6, 0, 0, 0);
        }
    }
}
