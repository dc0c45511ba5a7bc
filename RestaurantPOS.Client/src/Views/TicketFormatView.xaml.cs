/*
 * Creates a default TicketFormatViewModel only when no DataContext has been set by the time
 * InitializeComponent returns.
 */
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Views;

public partial class TicketFormatView : UserControl
{
    public TicketFormatView()
    {
        InitializeComponent();
        if (DataContext == null)
        {
            DataContext = new TicketFormatViewModel();
        }
    }
}
