/*
 * Code-behind for the table settings screen. Button handlers open modal settings windows owned by
 * the main window, passing this view's DataContext to those that need it. Other handlers delete
 * data through a freshly built view model or pop up a button's context menu below it. Both scroll
 * handlers copy the ScrollViewer's offsets and viewport size into the view model, so it tracks the
 * visible region after every resize or scroll.
 */
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.Views;

public partial class TableSettingsView : UserControl
{
    public TableSettingsView()
    {
        InitializeComponent();
    }

    private void OnConnectClick(object sender, RoutedEventArgs e)
    {
        var window = new KdsConnectionWindow();
        window.Owner = Application.Current.MainWindow;
        window.DataContext = this.DataContext;
        window.ShowDialog();
    }

    private void OnPrintersClick(object sender, RoutedEventArgs e)
    {
        var window = new PrinterSettingsWindow();
        window.Owner = Application.Current.MainWindow;
        window.ShowDialog();
    }

    private void OnDeleteDatabaseClick(object sender, RoutedEventArgs e)
    {
        // A new view model is created on each click rather than using the DataContext, and its
        // command's CanExecute decides whether deletion runs.
        var vm = new RestaurantPOS.Client.ViewModels.DatabaseViewModel(new StationSettingsService());
        if (vm.DeleteAllDatabaseCommand.CanExecute(null))
        {
            vm.DeleteAllDatabaseCommand.Execute(null);
        }
    }

    private void OnElementsClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu != null)
        {
            // Setting PlacementTarget ties the menu's position to the clicked button, so Bottom
            // places it just beneath that button.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }

    private void OnOperationSettingsClick(object sender, RoutedEventArgs e)
    {
        var window = new OperationSettingsWindow();
        window.Owner = Application.Current.MainWindow;
        window.DataContext = this.DataContext;
        window.ShowDialog();
    }
    /// <summary>
    /// Resizes change the viewport size and scrolls change the offsets; handling both events keeps
    /// the view model's visible area current in either case.
    /// </summary>
    private void OnScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is RestaurantPOS.Client.ViewModels.TableSettingsViewModel vm)
        {
            if (sender is System.Windows.Controls.ScrollViewer sv)
            {
                vm.VisibleLeft = sv.HorizontalOffset;
                vm.VisibleTop = sv.VerticalOffset;
                vm.VisibleWidth = sv.ViewportWidth;
                vm.VisibleHeight = sv.ViewportHeight;
            }
        }
    }

    private void OnScrollViewerScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        if (DataContext is RestaurantPOS.Client.ViewModels.TableSettingsViewModel vm)
        {
            if (sender is System.Windows.Controls.ScrollViewer sv)
            {
                vm.VisibleLeft = sv.HorizontalOffset;
                vm.VisibleTop = sv.VerticalOffset;
                vm.VisibleWidth = sv.ViewportWidth;
                vm.VisibleHeight = sv.ViewportHeight;
            }
        }
    }
}
