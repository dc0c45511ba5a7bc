/*
 * Dialog for editing a table's guest count, service stage, order channel and customer name; the
 * caller reads the values through the properties after DialogResult becomes true.
 */
using System.Windows;

namespace RestaurantPOS.Client.Views;

public partial class TableOperationWindow : Window
{
    /// <summary>
    /// Unparsable text gives 1 and anything below 1 is raised to 1, so "0" or "-3" both yield 1.
    /// </summary>
    public int GuestCount => int.TryParse(GuestsText.Text, out var value) ? Math.Max(1, value) : 1;
    public string ServiceStage => StageCombo.Text;
    public string Channel => ChannelCombo.Text;
    public string CustomerName => CustomerText.Text.Trim();

    public TableOperationWindow(int guests, string stage, string channel)
    {
        InitializeComponent();
        GuestsText.Text = Math.Max(1, guests).ToString();
        StageCombo.ItemsSource = new[] { "Sentando", "Ordenando", "En preparación", "Sirviendo", "Postre", "Por cobrar" };
        ChannelCombo.ItemsSource = new[] { "Salón", "Teléfono", "Web", "Uber Eats", "DiDi Food", "Rappi", "Otro" };
        StageCombo.Text = stage;
        ChannelCombo.Text = channel;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
