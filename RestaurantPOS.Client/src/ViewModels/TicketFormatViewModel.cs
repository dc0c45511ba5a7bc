/*
 * Holds the editable ticket layout settings and shows a plain-text sample ticket built from them.
 * Settings are loaded from ticket_settings.json in the current working directory by the
 * constructor, written back by Save and read again by Cancel. Changing most settings runs
 * UpdatePreview, which writes a fixed sample order into PreviewText at a 28-character width. The
 * Center, AlignLeftRight and FormatItem helpers do all of the column layout.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.CodeDom.Compiler;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class TicketFormatViewModel : ObservableObject
    {
        /// <summary>
        /// Each [ObservableProperty] field becomes a public property of the same name without the
        /// underscore, and its setter raises change notification for that property.
        /// </summary>
        [ObservableProperty] private string _storeName = "TIENDA";
        [ObservableProperty] private string _address = string.Empty;
        [ObservableProperty] private string _phone = string.Empty;
        [ObservableProperty] private string _footerMessage = "¡Gracias por su compra!";
        
        /// <summary>
        /// The logo, tip, final-ticket and cash-cut values are only stored, loaded and saved here.
        /// LogoPath, ShowCashCutSales and ShowCashCutMovements have no change handler, so editing
        /// them leaves PreviewText as it is.
        /// </summary>
        [ObservableProperty] private string _logoPath = string.Empty;
        [ObservableProperty] private bool _showLogo = true;
        [ObservableProperty] private bool _showAddress = true;
        [ObservableProperty] private bool _showPhone = true;
        [ObservableProperty] private double _logoScale = 0.5;
        [ObservableProperty] private int _logoOffsetX = 0;
        [ObservableProperty] private int _logoOffsetY = 0;
        [ObservableProperty] private bool _showSuggestedTip = false;
        [ObservableProperty] private int _suggestedTipPercentage = 15;
        [ObservableProperty] private bool _printFinalTicket = false;
        [ObservableProperty] private bool _showCashCutSales = true;
        [ObservableProperty] private bool _showCashCutMovements = false;
        /// <summary>
        /// The font sizes stay between 10 and 24 when loaded from the file; values set while the
        /// app is running are not clamped.
        /// </summary>
        [ObservableProperty] private double _productNameFontSize = 12;
        [ObservableProperty] private double _quantityFontSize = 12;
        [ObservableProperty] private double _orderFontSize = 12;
        [ObservableProperty] private double _reportFontSize = 11;

        /// <summary>
        /// Output only: UpdatePreview rebuilds this text in full each time it runs.
        /// </summary>
        [ObservableProperty] private string _previewText = string.Empty;

        /// <summary>
        /// Each property assignment below that changes a value runs UpdatePreview through its
        /// change handler. The last call still matters when the file is missing or nothing changed.
        /// </summary>
        public TicketFormatViewModel()
        {
            // Load saved settings (if any)
            try
            {
                // The relative path is resolved against the current working directory, not the
                // executable's folder.
                if (File.Exists("ticket_settings.json"))
                {
                    var json = File.ReadAllText("ticket_settings.json");
                    // Keys missing from the JSON keep the DTO initializers. For example,
                    // ShowAddress comes back false even though the view model's own default is
                    // true.
                    var saved = JsonSerializer.Deserialize<TicketSettingsDto>(json);
                    if (saved != null)
                    {
                        StoreName = saved.StoreName;
                        Address = saved.Address;
                        Phone = saved.Phone;
                        FooterMessage = saved.FooterMessage;
                        LogoPath = saved.LogoPath;
                        ShowLogo = saved.ShowLogo;
                        ShowAddress = saved.ShowAddress;
                        ShowPhone = saved.ShowPhone;
                        LogoScale = saved.LogoScale;
                        LogoOffsetX = saved.LogoOffsetX;
                        LogoOffsetY = saved.LogoOffsetY;
                        ShowSuggestedTip = saved.ShowSuggestedTip;
                        SuggestedTipPercentage = saved.SuggestedTipPercentage;
                        PrintFinalTicket = saved.PrintFinalTicket;
                        ShowCashCutSales = saved.ShowCashCutSales;
                        ShowCashCutMovements = saved.ShowCashCutMovements;
                        // Math.Clamp bounds each size, so a stored 8 becomes 10 and a stored 30
                        // becomes 24.
                        ProductNameFontSize = Math.Clamp(saved.ProductNameFontSize, 10, 24);
                        QuantityFontSize = Math.Clamp(saved.QuantityFontSize, 10, 24);
                        OrderFontSize = Math.Clamp(saved.OrderFontSize, 10, 24);
                        ReportFontSize = Math.Clamp(saved.ReportFontSize, 10, 24);
                    }
                }
            }
            catch { /* ignore load errors, defaults will be used */ }
            // Any read or parse error falls through to here with the field defaults still in
            // place.
            UpdatePreview();
        }

        /// <summary>
        /// The toolkit's generated setters call these partial methods after the stored value
        /// changes.
        /// </summary>
        partial void OnStoreNameChanged(string value) => UpdatePreview();
        partial void OnAddressChanged(string value) => UpdatePreview();
        partial void OnPhoneChanged(string value) => UpdatePreview();
        partial void OnFooterMessageChanged(string value) => UpdatePreview();
        partial void OnShowLogoChanged(bool value) => UpdatePreview();
        partial void OnShowAddressChanged(bool value) => UpdatePreview();
        partial void OnShowPhoneChanged(bool value) => UpdatePreview();
        partial void OnLogoScaleChanged(double value) => UpdatePreview();
        partial void OnLogoOffsetXChanged(int value) => UpdatePreview();
        partial void OnLogoOffsetYChanged(int value) => UpdatePreview();
        partial void OnShowSuggestedTipChanged(bool value) => UpdatePreview();
        partial void OnSuggestedTipPercentageChanged(int value) => UpdatePreview();
        partial void OnPrintFinalTicketChanged(bool value) => UpdatePreview();
        partial void OnProductNameFontSizeChanged(double value) => UpdatePreview();
        partial void OnQuantityFontSizeChanged(double value) => UpdatePreview();
        partial void OnOrderFontSizeChanged(double value) => UpdatePreview();
        partial void OnReportFontSizeChanged(double value) => UpdatePreview();

        /// <summary>
        /// The sample ticket uses fixed data: ticket 000123, table 2 and three items totalling 190.
        /// Only the store text, the visibility flags, the tip settings, the final-ticket flag and
        /// the footer change its content.
        /// </summary>
        private void UpdatePreview()
        {
            // Simple text preview using monospace formatting
            const int chars = 28;
            // Full-width rules: '=' lines divide sections, and '-' lines frame the item table.
            var line = new string('=', chars);
            var sep = new string('-', chars);

            var sb = new StringBuilder();
            sb.AppendLine(line);
            // ToUpper uses the current culture.
            sb.AppendLine(Center(StoreName.ToUpper(), chars));
            if (ShowAddress && !string.IsNullOrWhiteSpace(Address))
                sb.AppendLine(Center(Address, chars));
            if (ShowPhone && !string.IsNullOrWhiteSpace(Phone))
                sb.AppendLine(Center(Phone, chars));
            sb.AppendLine(line);
            sb.AppendLine(Center("Ticket: 000123", chars));
            // The date text is 16 characters, so Center adds 6 leading spaces.
            sb.AppendLine(Center(System.DateTime.Now.ToString("dd/MM/yyyy HH:mm"), chars));
            sb.AppendLine(line);
            sb.AppendLine(Center("Mesa: Mesa 2", chars));
            sb.AppendLine(sep);
            // "CANT  PRODUCTO" (14) plus "IMP" (3) leaves 11 spaces to fill 28 columns.
            sb.AppendLine(AlignLeftRight("CANT  PRODUCTO", "IMP", chars));
            sb.AppendLine(sep);
            // Amounts are line totals: 120 + 40 + 30 gives the 190 shown as TOTAL.
            sb.AppendLine(FormatItem("3", "Hamburguesa", 120m, chars));
            sb.AppendLine(FormatItem("1", "Cerveza", 40m, chars));
            sb.AppendLine(FormatItem("1", "Malteada", 30m, chars));
            sb.AppendLine(sep);
            // The total is a fixed string, so it does not follow the item amounts above.
            sb.AppendLine(AlignLeftRight("TOTAL:", "$190.00", chars));
            if (ShowSuggestedTip && SuggestedTipPercentage > 0)
            {
                sb.AppendLine(line);
                sb.AppendLine(Center("PROPINA NO INCLUIDA", chars));
                // With 15%, 190.00 × 0.15 = 28.50. A percentage of zero or less skips this block
                // entirely.
                var suggestedTip = 190.00m * ((decimal)SuggestedTipPercentage / 100m);
                sb.AppendLine(Center($"Propina sugerida {SuggestedTipPercentage}%", chars));
                // "C" formats with the current culture's currency symbol and decimals.
                sb.AppendLine(Center(suggestedTip.ToString("C"), chars));
            }
            if (PrintFinalTicket)
            {
                sb.AppendLine(line);
                sb.AppendLine(Center("TICKET FINAL ACTIVO", chars));
                sb.AppendLine(Center("Al liberar mesa se cobra", chars));
                sb.AppendLine(Center("y se imprime cambio", chars));
            }
            sb.AppendLine(line);
            if (!string.IsNullOrWhiteSpace(FooterMessage))
                sb.AppendLine(Center(FooterMessage, chars));
            sb.AppendLine(line);
            // Assigning the property raises its change notification, so a bound view picks up the
            // new text.
            PreviewText = sb.ToString();
        }

        /// <summary>
        /// Only left padding is added, and trailing spaces are never appended.
        /// </summary>
        private static string Center(string text, int width)
        {
            text = text ?? string.Empty;
            // Text at or beyond the width is cut to the first 28 characters, not wrapped.
            if (text.Length >= width) return text.Substring(0, width);
            // Integer division rounds down: "TIENDA" (6) gives (28 - 6) / 2 = 11 leading spaces.
            var pad = (width - text.Length) / 2;
            return new string(' ', pad) + text;
        }

        /// <summary>
        /// The right text ends exactly at the width when both parts fit. For example, "TOTAL:" (6)
        /// and "$190.00" (7) get 15 spaces between them.
        /// </summary>
        private static string AlignLeftRight(string left, string right, int width)
        {
            left = left ?? string.Empty;
            right = right ?? string.Empty;
            var space = width - left.Length - right.Length;
            // When the two parts together reach the width, one space is still kept, so the line
            // runs past 28 characters instead of being trimmed.
            if (space < 1) space = 1;
            return left + new string(' ', space) + right;
        }

        /// <summary>
        /// Builds the left part as quantity, two spaces, then name, with the price right-aligned at
        /// two decimals. For example, "3  Hamburguesa" (14) plus "120.00" (6) gets 8 spaces between
        /// them.
        /// </summary>
        private static string FormatItem(string qty, string name, decimal price, int width)
        {
            // qty name price
            qty = qty ?? "";
            name = name ?? "";
            var left = $"{qty}  {name}";
            // "0.00" adds no currency symbol, unlike the tip line.
            var right = price.ToString("0.00");
            return AlignLeftRight(left, right, width);
        }

        [RelayCommand]
        private void BrowseLogo()
        {
            // The filter lists PNG first, so that is the type selected when the dialog opens.
            var dlg = new OpenFileDialog
            {
                Filter = "PNG (*.png)|*.png|JPG (*.jpg;*.jpeg)|*.jpg;*.jpeg|All Files|*.*"
            };
            // ShowDialog returns a nullable bool, and only an explicit true (a file was picked)
            // updates the path.
            if (dlg.ShowDialog() == true)
            {
                LogoPath = dlg.FileName;
            }
        }

        /// <summary>
        /// Writes the anonymous object's property names, which match the DTO's, so the constructor
        /// and Cancel can read the file back. Font sizes are written unclamped, and IO errors are
        /// not caught here.
        /// </summary>
        [RelayCommand]
        private void Save()
        {
            // Serialize current settings to JSON file. The JSON indentation is for readability.
            var json = JsonSerializer.Serialize(new {
                StoreName,
                Address,
                Phone,
                FooterMessage,
                LogoPath,
                ShowLogo,
                ShowAddress,
                ShowPhone,
                LogoScale,
                LogoOffsetX,
                LogoOffsetY,
                ShowSuggestedTip,
                SuggestedTipPercentage,
                PrintFinalTicket,
                ShowCashCutSales,
                ShowCashCutMovements,
                ProductNameFontSize,
                QuantityFontSize,
                OrderFontSize,
                ReportFontSize
            }, new JsonSerializerOptions { WriteIndented = true });
            // Write to a file in the current working directory
            File.WriteAllText("ticket_settings.json", json);
        }

        /// <summary>
        /// Restores the saved state without writing anything. If the file is absent, the current
        /// values stay as they are.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Attempt to reload the previously saved settings
            if (File.Exists("ticket_settings.json"))
            {
                // A bad or unreadable file leaves every property at its value from before Cancel
                // was invoked.
                try
                {
                    var json = File.ReadAllText("ticket_settings.json");
                    var saved = JsonSerializer.Deserialize<TicketSettingsDto>(json);
                    if (saved != null)
                    {
                        StoreName = saved.StoreName;
                        Address = saved.Address;
                        Phone = saved.Phone;
                        FooterMessage = saved.FooterMessage;
                        LogoPath = saved.LogoPath;
                        ShowLogo = saved.ShowLogo;
                        ShowAddress = saved.ShowAddress;
                        ShowPhone = saved.ShowPhone;
                        LogoScale = saved.LogoScale;
                        LogoOffsetX = saved.LogoOffsetX;
                        LogoOffsetY = saved.LogoOffsetY;
                        ShowSuggestedTip = saved.ShowSuggestedTip;
                        SuggestedTipPercentage = saved.SuggestedTipPercentage;
                        PrintFinalTicket = saved.PrintFinalTicket;
                        ShowCashCutSales = saved.ShowCashCutSales;
                        ShowCashCutMovements = saved.ShowCashCutMovements;
                        ProductNameFontSize = Math.Clamp(saved.ProductNameFontSize, 10, 24);
                        QuantityFontSize = Math.Clamp(saved.QuantityFontSize, 10, 24);
                        OrderFontSize = Math.Clamp(saved.OrderFontSize, 10, 24);
                        ReportFontSize = Math.Clamp(saved.ReportFontSize, 10, 24);
                    }
                }
                catch
                {
                    // If reload fails, we simply keep the current values
                }
            }
            // Refresh preview after potentially reloading settings
            UpdatePreview();
        }

        // Helper DTO for deserialization (not used for public ViewModel)
        private class TicketSettingsDto
        {
            /// <summary>
            /// The string defaults apply when a key is missing from the JSON. A key written with an
            /// explicit null still sets null.
            /// </summary>
            public string StoreName { get; set; } = "";
            public string Address { get; set; } = "";
            public string Phone { get; set; } = "";
            public string FooterMessage { get; set; } = "";
            public string LogoPath { get; set; } = "";
            /// <summary>
            /// These bool, double and int members default to false or 0 when missing, which differs
            /// from several of the view model's initial values.
            /// </summary>
            public bool ShowLogo { get; set; }
            public bool ShowAddress { get; set; }
            public bool ShowPhone { get; set; }
            public double LogoScale { get; set; }
            public int LogoOffsetX { get; set; }
            public int LogoOffsetY { get; set; }
            public bool ShowSuggestedTip { get; set; }
            /// <summary>
            /// These initializers match the view model's own defaults, so older files without these
            /// keys load the same values.
            /// </summary>
            public int SuggestedTipPercentage { get; set; } = 15;
            public bool PrintFinalTicket { get; set; }
            public bool ShowCashCutSales { get; set; } = true;
            public bool ShowCashCutMovements { get; set; }
            public double ProductNameFontSize { get; set; } = 12;
            public double QuantityFontSize { get; set; } = 12;
            public double OrderFontSize { get; set; } = 12;
            public double ReportFontSize { get; set; } = 11;
        }
    }
}
