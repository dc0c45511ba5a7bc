/*
 * Checks whether the KDS server answers a /health request, first on loopback and then on the LAN
 * IP if one is set, using the port and IP from a TableSettingsViewModel DataContext. If loopback
 * fails, it tries to start the local host through KdsServerHost.EnsureStartedAsync, waits at most
 * four seconds, and probes loopback again. The outcome is shown in a message box: a success, a
 * warning that only localhost answers, or an error with each tested URL, its result and the host's
 * last start error.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Views
{
    public partial class KdsConnectionWindow : Window
    {
        public KdsConnectionWindow()
        {
            InitializeComponent();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// async void event handler, so the outer catch turns any unexpected exception into an
        /// error box. If the DataContext is not a TableSettingsViewModel, the click does nothing.
        /// </summary>
        private async void OnVerify(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = this.DataContext as TableSettingsViewModel;
                if (vm != null)
                {
                    int port = vm.KdsPort;
                    string urlLoopback = $"http://127.0.0.1:{port}/health";
                    // An empty urlLan means no LAN probe, and the checks below then treat loopback
                    // alone as enough for success.
                    string urlLan = string.IsNullOrWhiteSpace(vm.LocalIp) ? "" : $"http://{vm.LocalIp}:{port}/health";

                    // Probe does not let exceptions out: it returns (true, null) on a 2xx status,
                    // (false, "HTTP 503") for a non-success status, or (false, exception message)
                    // for a timeout or connection failure. Each call uses its own HttpClient with
                    // a 2-second timeout.
                    async Task<(bool ok, string? msg)> Probe(string url)
                    {
                        try
                        {
                            using var http = new HttpClient();
                            http.Timeout = TimeSpan.FromSeconds(2);
                            var resp = await http.GetAsync(url);
                            var okResp = resp.IsSuccessStatusCode;
                            return (okResp, okResp ? null : $"HTTP {(int)resp.StatusCode}");
                        }
                        catch (Exception ex)
                        {
                            return (false, ex.Message);
                        }
                    }

                    var okLoopback = false;
                    var okLan = false;
                    string? errLoopback = null;
                    string? errLan = null;

                    (okLoopback, errLoopback) = await Probe(urlLoopback);

                    if (!okLoopback)
                    {
                        try
                        {
                            // Si no hay nada escuchando, intentamos levantar el host local.
                            // Timeout corto para no "bloquear" la UI.
                            var startTask = Task.Run(async () => await KdsServerHost.EnsureStartedAsync(port));
                            // The 4-second delay caps the wait. If the start has not finished by
                            // then, it keeps running in the background and loopback is probed
                            // again anyway. Awaiting startTask only when it completed brings its
                            // exception into the empty catch, which discards it.
                            var completed = await Task.WhenAny(startTask, Task.Delay(TimeSpan.FromSeconds(4)));
                            if (completed == startTask) await startTask;
                        }
                        catch
                        {
                            // Se reporta por error y se muestra mensaje final.
                        }

                        (okLoopback, errLoopback) = await Probe(urlLoopback);
                    }

                    if (!string.IsNullOrWhiteSpace(urlLan))
                    {
                        (okLan, errLan) = await Probe(urlLan);
                    }

                    // Example: loopback ok and LocalIp blank gives success; loopback ok and LAN
                    // failing gives the warning; loopback failing gives the error whatever the LAN
                    // result.
                    if (okLoopback && (string.IsNullOrWhiteSpace(urlLan) || okLan))
                    {
                        MessageBox.Show("Servidor accesible", "Verificación", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (okLoopback && !string.IsNullOrWhiteSpace(urlLan) && !okLan)
                    {
                        MessageBox.Show("Servidor accesible en localhost pero NO responde por red." +
                                       $"\n\nPrueba para dispositivos: {urlLan.Replace("/health", "")}" +
                                       $"\nError red: {errLan}",
                                       "Verificación", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        // The start error is read from KdsServerHost here because exceptions from
                        // the start attempt were discarded above.
                        var hostErr = KdsServerHost.LastStartErrorMessage;
                        var diag = $"Probado: {urlLoopback}\nResultado: {errLoopback}\n\n";
                        if (!string.IsNullOrWhiteSpace(urlLan)) diag += $"Probado: {urlLan}\nResultado: {errLan}\n\n";
                        if (!string.IsNullOrWhiteSpace(hostErr)) diag += "Error al iniciar KDS: " + hostErr;

                        MessageBox.Show("Servidor no responde." + "\n\n" + diag,
                            "Verificación", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error verificando: " + ex.Message, "Verificación", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
