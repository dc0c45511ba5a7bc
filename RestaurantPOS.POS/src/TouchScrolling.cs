using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Lets a finger drag scroll any ScrollViewer and makes the mouse wheel scroll
/// in larger steps. ScrollViewers inside text inputs, password boxes and
/// comboboxes keep their own panning behaviour.
/// </summary>
public static class TouchScrolling
{
    private static bool _enabled;

    public static void Enable()
    {
        // Class handlers cannot be removed, so a second registration would scroll twice per wheel
        // notch.
        if (_enabled) return;
        _enabled = true;

        // Class handlers receive events that bubbled up from inner elements,
        // so this one registration covers every ScrollViewer in every window.
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));

        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler(OnScrollChanged));
    }

    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Text inputs and combo boxes keep their template's panning so a touch inside them is not
        // taken over as a scroll.
        if (sender is not ScrollViewer viewer || viewer.TemplatedParent is
            TextBoxBase or PasswordBox or ComboBox)
        {
            return;
        }

        var canScrollY = viewer.ScrollableHeight > 0 &&
                         viewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled;
        var canScrollX = viewer.ScrollableWidth > 0 &&
                         viewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled;

        // The panning mode is recomputed on every scroll change because ScrollableHeight and
        // ScrollableWidth change with content and size. A viewer with nothing to scroll gets None,
        // so touches pass through to buttons.
        var wanted = canScrollX && canScrollY ? PanningMode.HorizontalFirst
                   : canScrollY ? PanningMode.VerticalOnly
                   : canScrollX ? PanningMode.HorizontalOnly
                   : PanningMode.None;

        // The value is written only when it differs, so repeated scroll events do not reset the
        // property needlessly.
        if (viewer.PanningMode != wanted)
        {
            viewer.PanningMode = wanted;
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A Delta of 0 gives no direction and is ignored. An event already handled by an inner
        // viewer is not scrolled again by an outer one.
        if (e.Handled || sender is not ScrollViewer viewer || e.Delta == 0)
        {
            return;
        }

        // An inner list that can still scroll in the wheel direction gets it;
        // only at its limit does the wheel drive the page behind it.
        for (DependencyObject? node = e.OriginalSource as DependencyObject;
             node is not null && !ReferenceEquals(node, viewer);
             node = ParentOf(node))
        {
            if (node is ScrollViewer { } inner && CanScroll(inner, e.Delta))
            {
                return;
            }
        }

        // When this viewer is already at its limit, the event stays unhandled and bubbles to an
        // outer viewer.
        if (!CanScroll(viewer, e.Delta))
        {
            return;
        }

        // Three steps per notch.
        for (var i = 0; i < 3; i++)
        {
            if (e.Delta > 0) viewer.LineUp();
            else viewer.LineDown();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Only vertical scrolling counts, because the wheel handler moves only up or down. A positive
    /// delta means up.
    /// </summary>
    private static bool CanScroll(ScrollViewer viewer, int delta)
    {
        if (viewer.ScrollableHeight <= 0 || viewer.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
        {
            return false;
        }

        return delta > 0 ? viewer.VerticalOffset > 0
                         : viewer.VerticalOffset < viewer.ScrollableHeight;
    }

    private static DependencyObject? ParentOf(DependencyObject node)
    {
        // Text elements such as Run are not Visuals, so VisualTreeHelper cannot climb from them.
        // Their content or logical parent is used to get back to the visual tree.
        if (node is Visual or Visual3D)
        {
            return VisualTreeHelper.GetParent(node);
        }
        if (node is ContentElement content)
        {
            return ContentOperations.GetParent(content) ?? LogicalTreeHelper.GetParent(node);
        }
        return LogicalTreeHelper.GetParent(node);
    }
}

public sealed class IsTextInputConverter : IValueConverter
{
    public static readonly IsTextInputConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is TextBoxBase or PasswordBox or ComboBox;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
