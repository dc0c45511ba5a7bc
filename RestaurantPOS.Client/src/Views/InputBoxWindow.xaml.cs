/*
 * Prompt dialog that binds to its own TitleText, PromptText and ResultText through DataContext =
 * this, and closes with a true DialogResult on OK.
 */
using System.Windows;
namespace RestaurantPOS.Client.Views
{
    public partial class InputBoxWindow : Window
    {
        public string TitleText { get; set; }
        public string PromptText { get; set; }
        public string ResultText { get; set; }

        public InputBoxWindow(string prompt, string title, string defaultText = "")
        {
            InitializeComponent();
            TitleText = title;
            PromptText = prompt;
            ResultText = defaultText;
            DataContext = this;

            // The text box gets focus with the default text selected, so typing replaces it.
            InputTextBox.Focus();
            InputTextBox.SelectAll();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
