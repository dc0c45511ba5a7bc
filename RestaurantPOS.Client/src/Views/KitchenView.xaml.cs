/*
 * Kitchen order board bound to KitchenViewModel. It offers F5 refresh, Space to advance the first
 * order, a settings popup, and drag-and-drop of order cards. A drag works in three steps:
 * mouse-down records the pointer position and the order group under it, mouse-move starts
 * DoDragDrop once the system drag threshold is passed, and drop finds the target group and calls
 * vm.MoveOrderGroup.
 */
using System.Windows;
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Client.KDS;

namespace RestaurantPOS.Client.Views
{
    public partial class KitchenView : UserControl
    {
        /// <summary>
        /// Reset on every mouse-down on a card. A move only starts a drag while the left button is
        /// held.
        /// </summary>
        private Point _dragStartPoint;
        private KitchenOrderGroup? _dragSourceGroup;

        public KitchenView()
        {
            InitializeComponent();

            PreviewKeyDown += OnPreviewKeyDown;
            // The control must be focusable, or focus within it, for its key events to fire.
            Focusable = true;
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = DataContext as KitchenViewModel;
            if (vm == null) return;

            // F5 Refresh
            if (e.Key == Key.F5)
            {
                vm.RefreshCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Space advances the first order's status.
            if (e.Key == Key.Space)
            {
                // Groups are flattened in column order, so this is the first group of the first
                // column that has any. With no groups, Space is left unhandled.
                var firstGroup = vm.AreaColumns.SelectMany(a => a.Groups).FirstOrDefault();
                if (firstGroup != null)
                {
                    vm.AdvanceOrderCommand.Execute(firstGroup);
                    e.Handled = true;
                }
            }
        }

        private void KitchenSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            KitchenSettingsPopup.IsOpen = true;
        }

        private void OrderCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
            _dragSourceGroup = FindOrderGroup(sender as DependencyObject);
        }

        private void OrderCard_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragSourceGroup == null) return;

            Point currentPosition = e.GetPosition(null);
            // The drag starts as soon as either axis reaches the system minimum. Moves smaller
            // than that on both axes are treated as a click.
            if (Math.Abs(currentPosition.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(currentPosition.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // The payload is the KitchenOrderGroup object itself, which OrderCard_Drop reads back
            // by type.
            DragDrop.DoDragDrop((DependencyObject)sender, _dragSourceGroup, DragDropEffects.Move);
        }

        private void OrderCard_Drop(object sender, DragEventArgs e)
        {
            if (DataContext is not KitchenViewModel vm) return;
            // Drops carrying anything other than an order group are ignored.
            if (!e.Data.GetDataPresent(typeof(KitchenOrderGroup))) return;

            var sourceGroup = e.Data.GetData(typeof(KitchenOrderGroup)) as KitchenOrderGroup;
            var targetGroup = FindOrderGroup(sender as DependencyObject);
            if (sourceGroup == null || targetGroup == null) return;

            vm.MoveOrderGroup(sourceGroup, targetGroup);
        }

        /// <summary>
        /// Walks up the visual tree from the element until one has a KitchenOrderGroup DataContext.
        /// Inherited DataContext usually makes the starting element match. Returns null if the root
        /// is reached first.
        /// </summary>
        private static KitchenOrderGroup? FindOrderGroup(DependencyObject? start)
        {
            DependencyObject? current = start;
            while (current != null)
            {
                if (current is FrameworkElement fe && fe.DataContext is KitchenOrderGroup group)
                {
                    return group;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
