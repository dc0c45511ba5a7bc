using RestaurantPOS.Client.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace RestaurantPOS.Client.Controls;

/// <summary>
/// Control que representa un elemento individual del layout de mesas/sillas
/// Soporta drag & drop, rotación con Ctrl+Rueda, y resize
/// </summary>
public partial class DraggableLayoutItemControl : UserControl
{
    private bool _isDragging = false;
    private Point _startPoint;
    private Canvas? _parentCanvas;
    /// <summary>
    /// Positions and sizes snap to multiples of 20 when a drag or resize ends, e.g. 47 becomes 40
    /// and 51 becomes 60.
    /// </summary>
    private const double GridSize = 20.0; // Tamaño de cuadrícula para alineación
    private const double MinimumWidth = 30.0;
    private const double MinimumHeight = 30.0;
    /// <summary>
    /// Pointer position minus item corner at press time, so the item does not jump to put its
    /// corner under the pointer.
    /// </summary>
    private Vector _dragOffset; // Offset del mouse al hacer click (en coordenadas del canvas)

    // Dependency Property para mostrar/ocultar botón eliminar
    public static readonly DependencyProperty ShowDeleteButtonProperty =
        DependencyProperty.Register(
            nameof(ShowDeleteButton),
            typeof(bool),
            typeof(DraggableLayoutItemControl),
            new PropertyMetadata(true));

    public bool ShowDeleteButton
    {
        get => (bool)GetValue(ShowDeleteButtonProperty);
        set => SetValue(ShowDeleteButtonProperty, value);
    }

    public DraggableLayoutItemControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Buscar Canvas padre o cualquier contenedor
        _parentCanvas = FindParentCanvas(this);
        
        // Suscribirse a eventos
        MouseLeftButtonDown += OnMouseLeftButtonDown;
        // Handlers are attached on every Loaded; if the control is unloaded and loaded again they
        // are attached twice.
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseLeftButtonUp;
        PreviewMouseWheel += OnPreviewMouseWheel; // Para rotación con Ctrl+Rueda
    }

    private Canvas? FindParentCanvas(DependencyObject child)
    {
        var parent = VisualTreeHelper.GetParent(child);
        while (parent != null && parent is not Canvas)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        return parent as Canvas;
    }

    #region Mouse Events - Drag & Drop

    private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Si el click es en un Thumb de resize, ignorar (tiene su propio handler)
        if (e.OriginalSource is Thumb || e.OriginalSource is Button)
            return;

        // === CLEAR ALL SELECTIONS FIRST ===
        ClearOtherSelections<LayoutItemViewModel>();

        // === SELECT THIS ITEM ===
        if (DataContext is LayoutItemViewModel vm)
        {
            vm.IsSelected = true;
        }

        _isDragging = true;
        // Canvas coordinates are used when a parent Canvas exists so that start point, offset and
        // later moves share one frame.
        _startPoint = _parentCanvas != null 
            ? e.GetPosition(_parentCanvas) 
            : e.GetPosition(this);
        
        // Calcular offset del mouse respecto a la esquina del elemento
        // Debemos usar coordenadas del canvas para ser consistentes
        double elementLeft = 0;
        double elementTop = 0;
        
        if (_parentCanvas != null)
        {
            // Corner of this control in canvas coordinates, which can differ from the container's
            // Canvas.Left/Top if the template adds margins.
            var elementPos = this.TransformToVisual(_parentCanvas).Transform(new Point(0, 0));
            elementLeft = elementPos.X;
            elementTop = elementPos.Y;
        }
        else
        {
            // Si no hay canvas, usar posición local del contenedor
            var container = GetContainer();
            if (container != null)
            {
                elementLeft = GetCanvasLeft(container);
                elementTop = GetCanvasTop(container);
            }
        }
        
        _dragOffset = new Vector(_startPoint.X - elementLeft, _startPoint.Y - elementTop);
        
        // Capture keeps move and release events coming when the pointer leaves the item during a
        // fast drag.
        CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging)
            return;

        // Calcular nueva posición usando el offset guardado
        Point currentPoint = _parentCanvas != null 
            ? e.GetPosition(_parentCanvas) 
            : e.GetPosition(this);

        double newX = currentPoint.X - _dragOffset.X;
        double newY = currentPoint.Y - _dragOffset.Y;

        // Limitar dentro del canvas
        if (_parentCanvas != null)
        {
            // Clamps so the whole item stays inside the canvas; if the item is wider than the
            // canvas the result is 0.
            newX = Math.Max(0, Math.Min(newX, _parentCanvas.ActualWidth - ActualWidth));
            newY = Math.Max(0, Math.Min(newY, _parentCanvas.ActualHeight - ActualHeight));
        }
        else
        {
            // Si no hay canvas padre, limitar al menos a valores positivos
            newX = Math.Max(0, newX);
            newY = Math.Max(0, newY);
        }

        // Actualizar directamente la posición del contenedor
        var container = GetContainer();
        if (container != null)
        {
            Canvas.SetLeft(container, newX);
            Canvas.SetTop(container, newY);
        }

        // Actualizar ViewModel
        if (DataContext is ILayoutItem item)
        {
            // The view model follows the unsnapped position while dragging; snapping happens only
            // on release.
            item.X = newX;
            item.Y = newY;
        }
    }

    private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDragging)
        {
            _isDragging = false;
            ReleaseMouseCapture();

            // Obtener posición final
            var container = GetContainer();
            if (container != null)
            {
                double finalX = GetCanvasLeft(container);
                double finalY = GetCanvasTop(container);
                
                // Aplicar snap to grid
                double snappedX = SnapToGrid(finalX);
                double snappedY = SnapToGrid(finalY);
                
                // Actualizar posición final
                Canvas.SetLeft(container, snappedX);
                Canvas.SetTop(container, snappedY);
                
                // Actualizar ViewModel
                if (DataContext is ILayoutItem item)
                {
                    item.X = snappedX;
                    item.Y = snappedY;
                }
            }
        }
    }

    #endregion

    #region Mouse Events - Resize

    private void OnResizeDragDelta(object sender, DragDeltaEventArgs e)
    {
        if (sender is not Thumb thumb || thumb.Tag is not string handle)
            return;

        var container = GetContainer();
        if (container == null)
            return;

        double currentX = GetCanvasLeft(container);
        double currentY = GetCanvasTop(container);
        // Width is NaN until first set, so the rendered size is used as the starting value.
        double currentWidth = double.IsNaN(container.Width) ? container.ActualWidth : container.Width;
        double currentHeight = double.IsNaN(container.Height) ? container.ActualHeight : container.Height;

        // Calcular delta del move
        double newX = currentX;
        double newY = currentY;
        double newWidth = currentWidth;
        double newHeight = currentHeight;

        // Manejar resize según el handle
        bool resizeW = handle.Contains("W");
        bool resizeE = handle.Contains("E");
        bool resizeN = handle.Contains("N");
        bool resizeS = handle.Contains("S");

        // Calcular nuevo tamaño y posición
        if (resizeW)
        {
            // West and north edges move the origin and shrink by the same amount so the opposite
            // edge stays put.
            newX += e.HorizontalChange;
            newWidth -= e.HorizontalChange;
        }
        if (resizeE)
        {
            newWidth += e.HorizontalChange;
        }
        if (resizeN)
        {
            newY += e.VerticalChange;
            newHeight -= e.VerticalChange;
        }
        if (resizeS)
        {
            newHeight += e.VerticalChange;
        }

        // Asegurar tamaño mínimo
        if (newWidth < MinimumWidth)
        {
            // When clamped to the minimum from the left or top, the origin is pulled back so the
            // far edge does not move, e.g. width 20 from W moves X back 10.
            if (resizeW)
                newX -= (MinimumWidth - newWidth);
            newWidth = MinimumWidth;
        }
        if (newHeight < MinimumHeight)
        {
            if (resizeN)
                newY -= (MinimumHeight - newHeight);
            newHeight = MinimumHeight;
        }

        // No permitir posiciones negativas dentro del canvas
        if (_parentCanvas != null)
        {
            if (newX < 0)
            {
                // Dragging past the canvas edge trims the size by the overshoot, keeping the far
                // edge in place; this can bring the size below the minimum again.
                newWidth += newX; // Compensar el offset
                newX = 0;
            }
            if (newY < 0)
            {
                newHeight += newY;
                newY = 0;
            }
        }

        // Aplicar tamaños (los actualizaremos al completar el drag)
        container.Width = newWidth;
        container.Height = newHeight;
        Canvas.SetLeft(container, newX);
        Canvas.SetTop(container, newY);
        
        // Actualizar ViewModel
        if (DataContext is ILayoutItem item)
        {
            item.Width = newWidth;
            item.Height = newHeight;
            item.X = newX;
            item.Y = newY;
        }
        
        // Marks the delta handled so it does not bubble to the item's drag logic.
        e.Handled = true;
    }

    private void OnResizeDragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Aplicar snap to grid al finalizar resize
        var container = GetContainer();
        if (container == null)
            return;

        double currentX = GetCanvasLeft(container);
        double currentY = GetCanvasTop(container);
        double currentWidth = double.IsNaN(container.Width) ? container.ActualWidth : container.Width;
        double currentHeight = double.IsNaN(container.Height) ? container.ActualHeight : container.Height;

        // Aplicar snap
        double finalWidth = Math.Max(MinimumWidth, SnapToGrid(currentWidth));
        double finalHeight = Math.Max(MinimumHeight, SnapToGrid(currentHeight));
        double finalX = SnapToGrid(currentX);
        double finalY = SnapToGrid(currentY);

        container.Width = finalWidth;
        container.Height = finalHeight;
        Canvas.SetLeft(container, finalX);
        Canvas.SetTop(container, finalY);

        // Actualizar ViewModel
        if (DataContext is ILayoutItem item)
        {
            item.Width = finalWidth;
            item.Height = finalHeight;
            item.X = finalX;
            item.Y = finalY;
        }
    }

    #endregion

    #region Mouse Events - Rotation with Ctrl+Wheel

    /// <summary>
    /// Preview event so Ctrl+wheel is seen before a scrolling parent consumes it; without Ctrl the
    /// wheel scrolls as usual.
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Verificar si Ctrl está presionado
        if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            return;

        // Obtener ViewModel
        if (DataContext is ILayoutItem item)
        {
            // Rotar en incrementos de 5 grados para mejor control
            double rotationDelta = e.Delta > 0 ? 5 : -5;
            item.Rotation = NormalizeAngle(item.Rotation + rotationDelta);
            
            e.Handled = true; // Prevenir scroll del canvas
        }
    }

    #endregion

    #region Helper Methods

    private double SnapToGrid(double value)
    {
        // Validar que el valor no sea NaN
        if (double.IsNaN(value))
        {
            // NaN maps to 0 so an unset position or size never propagates into layout.
            return 0; // Valor por defecto seguro
        }
        
        // Math.Round uses banker's rounding, so a value exactly halfway, such as 30, rounds to the
        // even multiple 40 and 10 rounds to 0.
        return Math.Round(value / GridSize) * GridSize;
    }
    
    /// <summary>
    /// Obtiene el valor de Canvas.Left de un elemento, con validación para evitar NaN
    /// </summary>
    private static double GetCanvasLeft(FrameworkElement element)
    {
        var left = Canvas.GetLeft(element);
        return double.IsNaN(left) ? 0 : left;
    }
    
    /// <summary>
    /// Obtiene el valor de Canvas.Top de un elemento, con validación para evitar NaN
    /// </summary>
    private static double GetCanvasTop(FrameworkElement element)
    {
        var top = Canvas.GetTop(element);
        return double.IsNaN(top) ? 0 : top;
    }

    private static double NormalizeAngle(double angle)
    {
        // Keeps the angle in [0, 360); e.g. -5 becomes 355 and 365 becomes 5.
        angle = angle % 360;
        if (angle < 0)
            angle += 360;
        return angle;
    }

    /// <summary>
    /// Clears selection state from all layout items in the same ItemsControl
    /// Ensures only ONE item is selected at a time
    /// </summary>
    private void ClearOtherSelections<T>() where T : class
    {
        // Find the parent ItemsControl
        var itemsControl = FindItemsControl(this);
        if (itemsControl == null)
        {
            return;
        }

        var itemsSource = itemsControl.ItemsSource;
        if (itemsSource == null)
        {
            return;
        }

        // Iterate all items and clear their selected state
        foreach (var item in itemsSource)
        {
            if (item is LayoutItemViewModel vm)
            {
                vm.IsSelected = false;
            }
        }
    }

    /// <summary>
    /// Finds the parent ItemsControl of this element
    /// </summary>
    private static ItemsControl? FindItemsControl(DependencyObject child)
    {
        var parent = child;
        while (parent != null)
        {
            // Starts with this control itself, so a control that is an ItemsControl would match
            // first.
            if (parent is ItemsControl itemsControl)
                return itemsControl;

            parent = VisualTreeHelper.GetParent(parent);
        }
        return null;
    }

    /// <summary>
    /// Obtiene el FrameworkElement contenedor principal de este control.
    /// Intenta encontrar el ContentPresenter del ItemsControl o retorna el padre directo.
    /// </summary>
    private FrameworkElement? GetContainer()
    {
        // Buscar el ContentPresenter padre que es el contenedor del Canvas.SetLeft
        var parent = this as DependencyObject;
        while (parent != null)
        {
            // The nearest ContentPresenter is taken to be the item container carrying
            // Canvas.Left/Top; a presenter inside a template would be found first instead.
            if (parent is ContentPresenter contentPresenter)
                return contentPresenter;
            parent = VisualTreeHelper.GetParent(parent);
        }
        
        // Si no hay ContentPresenter, retornar el padre directo
        return Parent as FrameworkElement;
    }

    #endregion
}
