/*
 * Lets the user split a bill by dragging items between the main item list and per-person lists. A
 * left press records the pointer position, and a move past the system drag threshold starts a
 * move-drag carrying the SplitBillItem. A drop hands that item to the SplitBillViewModel: back to
 * the main list when the target is tagged MainList, or otherwise to the SplitBillPerson bound to
 * the target list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RestaurantPOS.Client.ViewModels;

// ReSharper disable InconsistentNaming

namespace RestaurantPOS.Client.Views;

public partial class SplitBillView : UserControl
{
    /// <summary>
    /// The press and move handlers share this press position, measured relative to the root of the
    /// visual tree. It keeps its last value between drags.
    /// </summary>
    private Point _startPoint;

    public SplitBillView()
    {
        InitializeComponent();
    }

    private void ListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _startPoint = e.GetPosition(null);
    }

    private void ListBoxItem_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // Verificar que el mouse se haya movido lo suficiente para clickear/arrastrar
            Vector diff = _startPoint - e.GetPosition(null);

            // Movement on either axis past the system minimum drag distance counts, so small
            // jitters during a click do not start a drag.
            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {

                if (sender is ListBoxItem listBoxItem)
                {
                    var SplitBillItem = listBoxItem.DataContext as SplitBillItem;

                    // Only items bound to a SplitBillItem can be dragged, and DoDragDrop does not
                    // return until the drag ends.
                    if (SplitBillItem != null)
                    {
                        // Iniciar Drag & Drop
                        DragDrop.DoDragDrop(listBoxItem, SplitBillItem, DragDropEffects.Move);
                    }
                }
            }
        }
    }

    private void ListBox_Drop(object? sender, DragEventArgs e)
    {
        // Drops carrying anything other than a SplitBillItem are ignored.
        if (e.Data.GetDataPresent(typeof(RestaurantPOS.Client.ViewModels.SplitBillItem)))
        {
            var droppedData = e.Data.GetData(typeof(RestaurantPOS.Client.ViewModels.SplitBillItem)) as RestaurantPOS.Client.ViewModels.SplitBillItem;
            if (droppedData == null) return;

            if (sender is ListBox targetListBox)
            {
                if (DataContext is not SplitBillViewModel vm) return;

                // Determinar si soltamos en la lista izquierda o en algún Next person
                if (targetListBox.Tag as string == "MainList")
                {
                    vm.ReturnItem(droppedData);
                }
                else
                {
                    // Si el DataContext de la listbox contiene SplitBillPerson actualicemos o el target es un nuevo person
                    if (targetListBox.DataContext is SplitBillPerson targetPerson)
                    {
                        // A non-main list whose DataContext is not a SplitBillPerson ignores the
                        // drop.
                        vm.MoveItem(droppedData, targetPerson);
                    }
                }
            }
        }
    }
}
