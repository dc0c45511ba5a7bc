/*
 * Draws a faint grey grid with 20-unit spacing behind a separate content canvas. The grid is
 * rebuilt on load, on every size change and when ShowGrid turns on, and turning it off collapses
 * the grid layer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RestaurantPOS.Client.Controls;

public partial class GridCanvasControl : UserControl
{
    /// <summary>
    /// Defaults to true; each change runs UpdateGridVisibility.
    /// </summary>
    public static readonly DependencyProperty ShowGridProperty =
        DependencyProperty.Register("ShowGrid", typeof(bool), typeof(GridCanvasControl),
            new PropertyMetadata(true, OnShowGridChanged));

    public bool ShowGrid
    {
        get => (bool)GetValue(ShowGridProperty);
        set => SetValue(ShowGridProperty, value);
    }

    private const double GridSize = 20;

    public GridCanvasControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
    }

    private static void OnShowGridChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is GridCanvasControl control)
        {
            control.UpdateGridVisibility();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        DrawGrid();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        DrawGrid();
    }

    private void DrawGrid()
    {
        // Old lines are cleared first so redraws don't pile up; with ShowGrid off, the layer is
        // simply left empty.
        GridCanvas.Children.Clear();

        if (!ShowGrid) return;

        var brush = new SolidColorBrush(Colors.LightGray) { Opacity = 0.3 };

        // Lines fall at every multiple of 20 up to and including the size, so a width of 100 gives
        // six vertical lines, at 0 through 100.
        for (double x = 0; x <= ActualWidth; x += GridSize)
        {
            var line = new Line { X1 = x, Y1 = 0, X2 = x, Y2 = ActualHeight, Stroke = brush, StrokeThickness = 0.5 };
            GridCanvas.Children.Add(line);
        }

        for (double y = 0; y <= ActualHeight; y += GridSize)
        {
            var line = new Line { X1 = 0, Y1 = y, X2 = ActualWidth, Y2 = y, Stroke = brush, StrokeThickness = 0.5 };
            GridCanvas.Children.Add(line);
        }
    }

    private void UpdateGridVisibility()
    {
        if (ShowGrid)
        {
            DrawGrid();
            GridCanvas.Visibility = Visibility.Visible;
        }
        else
        {
            GridCanvas.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Content goes on MainCanvas, apart from GridCanvas, so clearing the grid lines never removes
    /// placed items.
    /// </summary>
    public Canvas Canvas => MainCanvas;
}
