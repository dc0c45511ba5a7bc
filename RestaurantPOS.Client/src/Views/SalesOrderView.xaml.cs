/*
 * Sizes the product menu and ticket grid of the sales order screen to the control's width, and
 * relays ticket grid actions to the SalesOrderViewModel. On load and on every size change,
 * ApplyResponsiveSizing picks one of three width tiers for fonts, category buttons and the
 * menu/ticket column split. It then derives product card size from the menu area and the
 * configured number of product columns. The XAML reads all of these through the dependency
 * properties. Cell edits and double-clicks on ticket rows do something only when the DataContext
 * is a SalesOrderViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Views;

public partial class SalesOrderView : UserControl
{
    /// <summary>
    /// These defaults apply until the first sizing pass with a nonzero ActualWidth, which
    /// overwrites every one of these properties.
    /// </summary>
    public static readonly DependencyProperty CardWidthProperty =
        DependencyProperty.Register(nameof(CardWidth), typeof(double), typeof(SalesOrderView), new PropertyMetadata(220d));

    public static readonly DependencyProperty CardHeightProperty =
        DependencyProperty.Register(nameof(CardHeight), typeof(double), typeof(SalesOrderView), new PropertyMetadata(180d));

    public static readonly DependencyProperty ProductNameFontSizeProperty =
        DependencyProperty.Register(nameof(ProductNameFontSize), typeof(double), typeof(SalesOrderView), new PropertyMetadata(14d));

    public static readonly DependencyProperty ProductPriceFontSizeProperty =
        DependencyProperty.Register(nameof(ProductPriceFontSize), typeof(double), typeof(SalesOrderView), new PropertyMetadata(16d));

    public static readonly DependencyProperty CategoryButtonWidthProperty =
        DependencyProperty.Register(nameof(CategoryButtonWidth), typeof(double), typeof(SalesOrderView), new PropertyMetadata(120d));

    public static readonly DependencyProperty CategoryButtonHeightProperty =
        DependencyProperty.Register(nameof(CategoryButtonHeight), typeof(double), typeof(SalesOrderView), new PropertyMetadata(50d));

    public static readonly DependencyProperty DataGridFontSizeProperty =
        DependencyProperty.Register(nameof(DataGridFontSize), typeof(double), typeof(SalesOrderView), new PropertyMetadata(16d));

    /// <summary>
    /// Star values are relative weights: 65 and 35 give the menu 65% of the shared width.
    /// </summary>
    public static readonly DependencyProperty MenuColumnWidthProperty =
        DependencyProperty.Register(nameof(MenuColumnWidth), typeof(GridLength), typeof(SalesOrderView), new PropertyMetadata(new GridLength(65, GridUnitType.Star)));

    public static readonly DependencyProperty TicketColumnWidthProperty =
        DependencyProperty.Register(nameof(TicketColumnWidth), typeof(GridLength), typeof(SalesOrderView), new PropertyMetadata(new GridLength(35, GridUnitType.Star)));

    public double CardWidth
    {
        get => (double)GetValue(CardWidthProperty);
        set => SetValue(CardWidthProperty, value);
    }

    public double CardHeight
    {
        get => (double)GetValue(CardHeightProperty);
        set => SetValue(CardHeightProperty, value);
    }

    public double ProductNameFontSize
    {
        get => (double)GetValue(ProductNameFontSizeProperty);
        set => SetValue(ProductNameFontSizeProperty, value);
    }

    public double ProductPriceFontSize
    {
        get => (double)GetValue(ProductPriceFontSizeProperty);
        set => SetValue(ProductPriceFontSizeProperty, value);
    }

    public double CategoryButtonWidth
    {
        get => (double)GetValue(CategoryButtonWidthProperty);
        set => SetValue(CategoryButtonWidthProperty, value);
    }

    public double CategoryButtonHeight
    {
        get => (double)GetValue(CategoryButtonHeightProperty);
        set => SetValue(CategoryButtonHeightProperty, value);
    }

    public double DataGridFontSize
    {
        get => (double)GetValue(DataGridFontSizeProperty);
        set => SetValue(DataGridFontSizeProperty, value);
    }

    public GridLength MenuColumnWidth
    {
        get => (GridLength)GetValue(MenuColumnWidthProperty);
        set => SetValue(MenuColumnWidthProperty, value);
    }

    public GridLength TicketColumnWidth
    {
        get => (GridLength)GetValue(TicketColumnWidthProperty);
        set => SetValue(TicketColumnWidthProperty, value);
    }

    /// <summary>
    /// Queried on every sizing pass rather than once at construction.
    /// </summary>
    private readonly OrderWindowSettingsService _orderWindowSettingsService = new();

    public SalesOrderView()
    {
        InitializeComponent();
        Loaded += OnLoaded;

        // Each resize reruns the whole sizing pass.
        SizeChanged += OnSizeChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyResponsiveSizing();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyResponsiveSizing();
    }

    private void ApplyResponsiveSizing()
    {
        double width = ActualWidth;
        // ActualWidth is 0 before the first layout, so nothing is set then.
        if (width <= 0) return;

        var orderWindowSettings = _orderWindowSettingsService.GetSettings();
        int columns = orderWindowSettings.ProductColumnCount;

        // Tier bounds are inclusive: a width of exactly 1100 uses the smallest settings, and 1366
        // uses the middle ones.
        if (width <= 1100)
        {
            ProductNameFontSize = 12;
            ProductPriceFontSize = 14;
            CategoryButtonWidth = 92;
            CategoryButtonHeight = 36;
            DataGridFontSize = 14;
            MenuColumnWidth = new GridLength(58, GridUnitType.Star);
            TicketColumnWidth = new GridLength(42, GridUnitType.Star);
        }
        else if (width <= 1366)
        {
            ProductNameFontSize = 13;
            ProductPriceFontSize = 15;
            CategoryButtonWidth = 100;
            CategoryButtonHeight = 38;
            DataGridFontSize = 15;
            MenuColumnWidth = new GridLength(62, GridUnitType.Star);
            TicketColumnWidth = new GridLength(38, GridUnitType.Star);
        }
        else
        {
            ProductNameFontSize = 14;
            ProductPriceFontSize = 16;
            CategoryButtonWidth = 108;
            CategoryButtonHeight = 40;
            DataGridFontSize = 16;
            MenuColumnWidth = new GridLength(65, GridUnitType.Star);
            TicketColumnWidth = new GridLength(35, GridUnitType.Star);
        }

        // The scroll viewer's measured width is preferred; before it is measured, the menu's share
        // of the control width is estimated instead.
        double scrollWidth = ProductsScrollViewer?.ActualWidth ?? 0;
        if (scrollWidth <= 0)
        {
            double star = MenuColumnWidth.Value;
            double star2 = TicketColumnWidth.Value;
            double ratio = (star + star2) > 0 ? star / (star + star2) : 0.65;
            // For example, a width of 1200 picks the 62/38 tier, giving a ratio of 0.62 and an
            // estimate of 1200 × 0.62 − 20 = 724.
            scrollWidth = width * ratio - 20;
        }

        // Subtracts 18, plus 12 per column; 724 with 4 columns leaves 658, and the floor below
        // gives 164 per card.
        double availableWidth = scrollWidth - 18 - (12 * columns);
        double w = Math.Floor(availableWidth / columns);
        if (w < 90) w = 90; // enforce a sensible minimum
        CardWidth = w;
        // Cards keep a fixed aspect ratio: 164 wide gives round(134.48) = 134 high, and the 90
        // minimum gives 74.
        CardHeight = Math.Round(CardWidth * 0.82);
    }

    /// <summary>
    /// When the edited row holds an OrderItem, its new quantity is sent to the view model by item
    /// id. Any other row triggers a totals recalculation instead.
    /// </summary>
    private async void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (DataContext is SalesOrderViewModel vm)
        {
            if (e.Row?.Item is OrderItem orderItem)
            {
                // Let the grid write the edited value to the item before reading it.
                await Dispatcher.Yield(DispatcherPriority.Background);
                await vm.UpdateOrderItemQuantityAsync(orderItem.Id, orderItem.Quantity);
            }
            else
            {
                await vm.RecalculateTotals(true);
            }
        }
    }

    /// <summary>
    /// Acts on the grid's selected item, not on the point clicked. Nothing happens without a
    /// SalesOrderViewModel or a selected OrderItem.
    /// </summary>
    private async void OnOrderItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not SalesOrderViewModel vm)
        {
            return;
        }

        if (sender is not DataGrid grid || grid.SelectedItem is not OrderItem item)
        {
            return;
        }

        await vm.EditOrderItemConfigurationAsync(item);
    }
}
