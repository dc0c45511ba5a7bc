/*
 * Lets a table on a floor-plan canvas be moved, resized, rotated and renamed with the mouse. Each
 * change is written both to the hosting container (its Canvas.Left/Top and size) and to the
 * TableItemViewModel in DataContext. A body drag follows the pointer at a fixed offset, stays
 * inside the canvas, and snaps to a 20-unit grid on release. Resize thumbs move the edges named by
 * their Tag letters and snap when the drag completes, and Alt plus the mouse wheel rotates the
 * table in 5-degree steps. The name label can be dragged to a new offset, or double-clicked to
 * show an edit box that hides again on Escape, Return or lost focus.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RestaurantPOS.Client.ViewModels;
using System.Windows.Media;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using ContentPresenter = System.Windows.Controls.ContentPresenter;

namespace RestaurantPOS.Client.Controls
{
    public partial class DraggableTableControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// True from a left press on the body until its release; OnMouseMove does nothing while it
        /// is false.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Label drags keep their own flag, so body and label drags never share state.
        /// </summary>
        private bool _isLabelDragging;
        private Point _startPoint;
        /// <summary>
        /// Pointer position at the label press, in this control's coordinates; each move adds the
        /// total delta since the press to _labelStartX/Y instead of accumulating small steps.
        /// </summary>
        private Point _labelStart;
        private double _labelStartX;
        private double _labelStartY;
        /// <summary>
        /// Stays null until OnLoaded runs, or if no Canvas ancestor exists; the drag and resize
        /// handlers branch on it.
        /// </summary>
        private Canvas? _parentCanvas;
        /// <summary>
        /// Same spacing as the lines drawn by GridCanvasControl.
        /// </summary>
        private const double GridSize = 20;
        private const double MinimumWidth = 60;
        private const double MinimumHeight = 60;
        /// <summary>
        /// Pointer position minus the control's top-left corner at the press, so the table keeps
        /// its grip point instead of jumping its corner to the pointer.
        /// </summary>
        private Vector _dragOffset;
        private System.Windows.Controls.TextBox? _nameEditBox;
        private System.Windows.Controls.TextBlock? _nameLabel;

        public DraggableTableControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The visual parent chain is only complete once loaded, so the canvas is looked up
            // here rather than in the constructor.
            _parentCanvas = FindParentCanvas(this);

            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseMove += OnMouseMove;
            MouseLeftButtonUp += OnMouseLeftButtonUp;
            PreviewMouseWheel += OnPreviewMouseWheel;

            // FindName returns null when no element has that name; every later use checks these
            // fields for null.
            _nameEditBox = FindName("NameEditBox") as System.Windows.Controls.TextBox;
            _nameLabel = FindName("NameLabel") as System.Windows.Controls.TextBlock;
        }

        /// <summary>
        /// Walks up the visual parents from the child and returns the first Canvas, or null after
        /// passing the root.
        /// </summary>
        private Canvas? FindParentCanvas(DependencyObject child)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is Canvas))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as Canvas;
        }

        private void OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Presses on resize thumbs or buttons are left to those elements, so starting a resize
            // does not also start a move.
            if (e.OriginalSource is Thumb || e.OriginalSource is System.Windows.Controls.Button)
            {
                return;
            }

            // Clears IsSelected on every TableItemViewModel in the nearest ItemsControl's
            // ItemsSource, including this one, and then selects this table alone.
            ClearOtherSelections<TableItemViewModel>();
            if (DataContext is TableItemViewModel viewModel)
            {
                viewModel.IsSelected = true;
            }

            _isDragging = true;
            // The start point is in canvas coordinates when a canvas was found, otherwise in this
            // control's own coordinates.
            _startPoint = _parentCanvas != null ? e.GetPosition(_parentCanvas) : e.GetPosition(this);

            double currentLeft = 0;
            double currentTop = 0;

            if (_parentCanvas != null)
            {
                // Maps this control's origin into the canvas. With the control at (100,40) and a
                // press at (130,55), the offset becomes (30,15).
                var transform = TransformToVisual(_parentCanvas);
                var point = transform.Transform(new Point(0, 0));
                currentLeft = point.X;
                currentTop = point.Y;
            }
            else
            {
                // Without a canvas, the container's Canvas.Left/Top are used, with unset values
                // read as 0.
                var container = GetContainer();
                if (container != null)
                {
                    currentLeft = GetCanvasLeft(container);
                    currentTop = GetCanvasTop(container);
                }
            }

            _dragOffset = new Vector(_startPoint.X - currentLeft, _startPoint.Y - currentTop);

            // Capturing the mouse keeps move and release events arriving when a fast drag leaves
            // the control's bounds.
            CaptureMouse();
        }

        private void OnMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_isDragging)
            {
                return;
            }

            var currentPoint = _parentCanvas != null ? e.GetPosition(_parentCanvas) : e.GetPosition(this);
            // With an offset of (30,15) and the pointer at (250,95), the new position is (220,80).
            double newLeft = currentPoint.X - _dragOffset.X;
            double newTop = currentPoint.Y - _dragOffset.Y;

            if (_parentCanvas != null)
            {
                // Keeps the whole table inside the canvas. With an 800-wide canvas and a 120-wide
                // control, left is limited to 0..680; a control wider than the canvas gets a
                // negative upper bound, which Math.Max turns into 0.
                newLeft = Math.Max(0, Math.Min(newLeft, _parentCanvas.ActualWidth - ActualWidth));
                newTop = Math.Max(0, Math.Min(newTop, _parentCanvas.ActualHeight - ActualHeight));
            }
            else
            {
                // With no canvas size known, only the top and left edges are clamped.
                newLeft = Math.Max(0, newLeft);
                newTop = Math.Max(0, newTop);
            }

            // The position goes on the container, because Canvas.Left/Top act on a canvas's direct
            // children.
            var container = GetContainer();
            if (container != null)
            {
                Canvas.SetLeft(container, newLeft);
                Canvas.SetTop(container, newTop);
            }

            // The view model is updated on every move, so bound values follow the drag live.
            if (DataContext is TableItemViewModel viewModel)
            {
                viewModel.X = newLeft;
                viewModel.Y = newTop;
            }
        }

        /// <summary>
        /// Ending a drag releases the capture and rounds the container position to the grid,
        /// replacing the unsnapped move values; (227,83) becomes (220,80).
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                _isDragging = false;
                ReleaseMouseCapture();

                var container = GetContainer();
                if (container != null)
                {
                    double currentLeft = GetCanvasLeft(container);
                    double currentTop = GetCanvasTop(container);

                    double snappedLeft = SnapToGrid(currentLeft);
                    double snappedTop = SnapToGrid(currentTop);

                    Canvas.SetLeft(container, snappedLeft);
                    Canvas.SetTop(container, snappedTop);

                    if (DataContext is TableItemViewModel viewModel)
                    {
                        viewModel.X = snappedLeft;
                        viewModel.Y = snappedTop;
                    }
                }
            }
        }

        /// <summary>
        /// The thumb's Tag names the edges it moves: W is left, E is right, N is top and S is
        /// bottom, so "NW" drags the top-left corner. Thumbs without a string Tag are ignored.
        /// </summary>
        private void OnResizeDragDelta(object sender, DragDeltaEventArgs e)
        {
            if (sender is not Thumb thumb || thumb.Tag is not string direction) return;

            var container = GetContainer();
            if (container == null) return;

            double currentLeft = GetCanvasLeft(container);
            double currentTop = GetCanvasTop(container);
            // A NaN Width means no explicit size has been set yet, so the rendered ActualWidth is
            // used.
            double currentWidth = double.IsNaN(container.Width) ? container.ActualWidth : container.Width;
            double currentHeight = double.IsNaN(container.Height) ? container.ActualHeight : container.Height;

            double newLeft = currentLeft;
            double newTop = currentTop;
            double newWidth = currentWidth;
            double newHeight = currentHeight;

            bool moveLeft = direction.Contains("W");
            bool moveRight = direction.Contains("E");
            bool moveTop = direction.Contains("N");
            bool moveBottom = direction.Contains("S");

            if (moveLeft)
            {
                // Moving the left edge shifts left and shrinks width by the same amount, so the
                // right edge stays put; left 100 and width 120 with a change of -20 give left 80
                // and width 140.
                newLeft += e.HorizontalChange;
                newWidth -= e.HorizontalChange;
            }
            if (moveRight)
            {
                newWidth += e.HorizontalChange;
            }
            if (moveTop)
            {
                newTop += e.VerticalChange;
                newHeight -= e.VerticalChange;
            }
            if (moveBottom)
            {
                newHeight += e.VerticalChange;
            }

            // Below the minimum, width is forced to 60 and, for a left-edge drag, left is pulled
            // back so the right edge stays fixed. Left 100, width 120 dragged +80 gives left 180
            // and width 40, then left 160 and width 60.
            if (newWidth < MinimumWidth)
            {
                if (moveLeft) newLeft -= MinimumWidth - newWidth;
                newWidth = MinimumWidth;
            }
            if (newHeight < MinimumHeight)
            {
                if (moveTop) newTop -= MinimumHeight - newHeight;
                newHeight = MinimumHeight;
            }

            // An edge past the canvas origin loses the overhang from its size and is pinned at 0;
            // left -10 with width 140 becomes left 0 with width 130.
            if (_parentCanvas != null)
            {
                if (newLeft < 0)
                {
                    newWidth += newLeft;
                    newLeft = 0;
                }
                if (newTop < 0)
                {
                    newHeight += newTop;
                    newTop = 0;
                }
            }

            container.Width = newWidth;
            container.Height = newHeight;
            Canvas.SetLeft(container, newLeft);
            Canvas.SetTop(container, newTop);

            if (DataContext is TableItemViewModel viewModel)
            {
                viewModel.Width = newWidth;
                viewModel.Height = newHeight;
                viewModel.X = newLeft;
                viewModel.Y = newTop;
            }

            // Marks the delta handled so it goes no further along the route.
            e.Handled = true;
        }

        private void OnResizeDragCompleted(object sender, DragCompletedEventArgs e)
        {
            var container = GetContainer();
            if (container == null) return;

            double currentLeft = GetCanvasLeft(container);
            double currentTop = GetCanvasTop(container);
            // Size snaps to the grid with a floor of 60: width 133 becomes 140, and height 47
            // snaps to 40 and is then raised to 60.
            double currentWidth = Math.Max(MinimumWidth, SnapToGrid(double.IsNaN(container.Width) ? container.ActualWidth : container.Width));
            double currentHeight = Math.Max(MinimumHeight, SnapToGrid(double.IsNaN(container.Height) ? container.ActualHeight : container.Height));
            double snappedLeft = SnapToGrid(currentLeft);
            double snappedTop = SnapToGrid(currentTop);

            container.Width = currentWidth;
            container.Height = currentHeight;
            Canvas.SetLeft(container, snappedLeft);
            Canvas.SetTop(container, snappedTop);

            if (DataContext is TableItemViewModel viewModel)
            {
                viewModel.Width = currentWidth;
                viewModel.Height = currentHeight;
                viewModel.X = snappedLeft;
                viewModel.Y = snappedTop;
            }
        }

        private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Alt the wheel event is left unhandled, so other handlers still receive it.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != ModifierKeys.Alt)
            {
                return;
            }

            if (DataContext is TableItemViewModel viewModel)
            {
                // Only the sign of Delta counts, and a zero delta turns backwards. The sum is
                // brought into 0..360, so 355 + 5 gives 0.
                var delta = e.Delta > 0 ? 5 : -5;
                viewModel.Rotation = NormalizeAngle(viewModel.Rotation + delta);
                e.Handled = true;
            }
        }

        private void OnLabelMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is not TableItemViewModel viewModel) return;

            // A second press within the double-click time enters name editing; any other press
            // starts a label drag.
            if (e.ClickCount == 2)
            {
                // Double-click: enter edit mode
                viewModel.IsEditingName = true;
                if (_nameEditBox != null)
                {
                    _nameEditBox.Visibility = Visibility.Visible;
                    _nameEditBox.Focus();
                    // Selecting all text after focusing makes typing replace the whole name.
                    _nameEditBox.SelectAll();
                }
                if (_nameLabel != null)
                    _nameLabel.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
            else
            {
                // Start dragging label
                _isLabelDragging = true;
                _labelStart = e.GetPosition(this);
                _labelStartX = viewModel.LabelOffsetX;
                _labelStartY = viewModel.LabelOffsetY;
                (sender as System.Windows.UIElement)?.CaptureMouse();
                e.Handled = true;
            }
        }

        private void OnLabelMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_isLabelDragging || DataContext is not TableItemViewModel viewModel) return;

            // The offset is the start offset plus the total movement since the press: a press at
            // (40,10) with offset (0,0) and the pointer at (55,4) give (15,-6).
            var delta = e.GetPosition(this) - _labelStart;
            viewModel.LabelOffsetX = _labelStartX + delta.X;
            viewModel.LabelOffsetY = _labelStartY + delta.Y;
            e.Handled = true;
        }

        private void OnLabelMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_isLabelDragging) return;

            _isLabelDragging = false;
            (sender as System.Windows.UIElement)?.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void OnNameEditBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape or Return clears IsEditingName and swaps the box and label back; other keys
            // reach the text box normally.
            if (DataContext is not TableItemViewModel viewModel) return;

            if (e.Key == Key.Escape)
            {
                viewModel.IsEditingName = false;
                if (_nameEditBox != null)
                    _nameEditBox.Visibility = Visibility.Collapsed;
                if (_nameLabel != null)
                    _nameLabel.Visibility = Visibility.Visible;
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                viewModel.IsEditingName = false;
                if (_nameEditBox != null)
                    _nameEditBox.Visibility = Visibility.Collapsed;
                if (_nameLabel != null)
                    _nameLabel.Visibility = Visibility.Visible;
                e.Handled = true;
            }
        }

        private void OnNameEditBoxLostFocus(object sender, RoutedEventArgs e)
        {
            // Losing focus ends editing the same way, so the box closes when the user clicks
            // elsewhere.
            if (DataContext is not TableItemViewModel viewModel) return;

            viewModel.IsEditingName = false;
            if (_nameEditBox != null)
                _nameEditBox.Visibility = Visibility.Collapsed;
            if (_nameLabel != null)
                _nameLabel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rounds to the nearest multiple of 20: 227 gives 220 and 231 gives 240. Math.Round rounds
        /// exact halves to even, so 30 and 50 both give 40. NaN gives 0.
        /// </summary>
        private double SnapToGrid(double value)
        {
            if (double.IsNaN(value)) return 0;
            return Math.Round(value / GridSize) * GridSize;
        }

        /// <summary>
        /// Canvas.GetLeft returns NaN for an element whose position was never set; here that reads
        /// as 0.
        /// </summary>
        private static double GetCanvasLeft(FrameworkElement element)
        {
            var value = Canvas.GetLeft(element);
            return double.IsNaN(value) ? 0 : value;
        }

        private static double GetCanvasTop(FrameworkElement element)
        {
            var value = Canvas.GetTop(element);
            return double.IsNaN(value) ? 0 : value;
        }

        /// <summary>
        /// The % operator keeps the sign of its left operand, so negative results get 360 added: -5
        /// gives 355, and 725 gives 5.
        /// </summary>
        private static double NormalizeAngle(double angle)
        {
            angle %= 360;
            if (angle < 0) angle += 360;
            return angle;
        }

        private void ClearOtherSelections<T>() where T : class
        {
            var itemsControl = FindItemsControl(this);
            if (itemsControl?.ItemsSource is IEnumerable items)
            {
                foreach (var item in items)
                {
                    if (item is TableItemViewModel vm)
                    {
                        vm.IsSelected = false;
                    }
                }
            }
        }

        /// <summary>
        /// The search starts at the child itself, so it is returned if it is an ItemsControl; null
        /// means no ItemsControl was found up to the root.
        /// </summary>
        private static ItemsControl? FindItemsControl(DependencyObject child)
        {
            DependencyObject parent = child;
            while (parent != null)
            {
                if (parent is ItemsControl itemsControl)
                {
                    return itemsControl;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>
        /// Returns the first ContentPresenter found walking up from this control, counting the
        /// control itself; if there is none, it falls back to the logical Parent.
        /// </summary>
        private FrameworkElement? GetContainer()
        {
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is ContentPresenter presenter)
                {
                    return presenter;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }

            return Parent as FrameworkElement;
        }
    }
}
