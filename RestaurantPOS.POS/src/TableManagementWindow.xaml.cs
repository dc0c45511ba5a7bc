/*
 * Dialog for choosing one table's shape with three radio buttons, a live preview and a save
 * through ITableService. The constructor ticks the button that matches the table's current shape.
 * SelectedShape reads the buttons back and falls back to Square when neither Circle nor Triangle
 * is checked.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Controls;
using RestaurantPOS.Domain;
using RestaurantPOS.Application;

namespace RestaurantPOS.POS.Views;

public partial class TableManagementWindow : Window
{
    private readonly Table _table;
    private readonly ITableService _service;

    public TableManagementWindow(Table table, ITableService service)
    {
        InitializeComponent();
        
        _table = table;
        _service = service;
        
        // Setup RTL
        FlowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        
        // Load table data
        TableTitle.Text = $"{FindResource("Common_Table")} {table.TableNumber}";
        SquareOption.IsChecked = table.Shape == TableShape.Square;
        CircleOption.IsChecked = table.Shape == TableShape.Circle;
        TriangleOption.IsChecked = table.Shape == TableShape.Triangle;
    }
    
    /// <summary>
    /// Checks Circle first, then Triangle; any other state, including none checked, counts as
    /// Square.
    /// </summary>
    private TableShape SelectedShape =>
        CircleOption.IsChecked == true ? TableShape.Circle
        : TriangleOption.IsChecked == true ? TableShape.Triangle
        : TableShape.Square;

    // The picture previews the choice the instant a radio button changes
    private void Shape_Checked(object sender, RoutedEventArgs e)
    {
        // The null check guards Checked events that arrive before Preview exists, such as those
        // raised while the XAML is still loading.
        if (Preview is not null)
        {
            Preview.TableShape = SelectedShape;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // On success the button stays disabled because setting DialogResult closes the window; on
        // failure the message is shown and the button is enabled again for a retry.
        SaveButton.IsEnabled = false;
        try
        {
            await _service.SetShapeAsync(_table.Id, SelectedShape);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            SaveButton.IsEnabled = true;
        }
    }
}
