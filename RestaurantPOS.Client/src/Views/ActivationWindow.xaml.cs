using System.Reflection;
using System.Windows;
using RestaurantPOS.Client.Helpers.Licensing;
using RestaurantPOS.Core.Security;

namespace RestaurantPOS.Client.Views
{
    /// <summary>
    /// The licence gate App shows while no commercial licence is installed: it shows this machine's
    /// id, activates the key online through OnlineLicenseClient and installs the licence the server
    /// returns through LicenseManager (true). A refusal, or a licence that does not validate on
    /// this machine, is shown and ends the dialog with false, and App shuts down.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        private readonly string _machineId = HardwareIdGenerator.GetMachineId();

        public ActivationWindow()
        {
            InitializeComponent();
            MachineIdText.Text = _machineId;
            LicenseKeyBox.Focus();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            ActivateButton.IsEnabled = false;
            StatusText.Text = "Activando...";

            var appVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
            var result = await new OnlineLicenseClient(null).ActivateAsync(LicenseKeyBox.Text, _machineId, appVersion);
            if (result.Success && await new LicenseManager().InstallLicenseContentAsync(result.LicenseContent!))
            {
                DialogResult = true;
                return;
            }

            var reason = !result.Success
                ? (string.IsNullOrWhiteSpace(result.Message) ? "El servidor de licencias rechazó la activación." : result.Message)
                : "La licencia recibida no es válida para este equipo.";
            StatusText.Text = reason;
            MessageBox.Show(this, reason, "Activación de licencia", MessageBoxButton.OK, MessageBoxImage.Warning);
            DialogResult = false;
        }
    }
}
