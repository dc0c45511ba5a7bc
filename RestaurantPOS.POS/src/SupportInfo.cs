using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.Infrastructure.Licensing;
using RestaurantPOS.POS.Localization;

namespace RestaurantPOS.POS.Views;

/// <summary>
/// Support contact details and the diagnostics block that goes with support and license messages.
/// The version comes from the assembly, so a new build is never reported with a stale number.
/// </summary>
internal static class SupportInfo
{
    public const string WhatsAppNumber = "15550100000";
    public const string Email = "support@vendor.example";
    public const string Website = "https://vendor.example/software.html";

    /// <summary>
    /// Build metadata after '+' is dropped from the informational version; without that attribute
    /// the assembly version is used, and "?" if neither exists.
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?.Split('+')[0]
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "?";

    /// <summary>The restaurant name, or "" when it cannot be read.</summary>
    public static string RestaurantName()
    {
        try
        {
            using var scope = App.CreateScope();
            // The earliest created restaurant is taken as the one reported.
            return scope.ServiceProvider.GetRequiredService<AppDbContext>()
                .Restaurants.AsNoTracking().OrderBy(r => r.CreatedAt).Select(r => r.Name)
                .FirstOrDefault() ?? "";
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException)
        {
            return "";
        }
    }

    /// <summary>The diagnostics block that accompanies every support/license message.</summary>
    public static string Describe()
    {
        LicenseStatus license = LicenseService.GetStatus();
        AutoBackupSettings backup = AutoBackup.Load();

        var b = new StringBuilder();
        b.AppendLine($"Meldevik.18.21 {Version}");
        b.AppendLine($"Restaurant: {RestaurantName()}");
        b.AppendLine($"Device code: {LicenseService.MachineCode}");
        b.AppendLine($"Subscription: {license.State}" +
                     (license.ValidUntil is { } until ? $" (until {until:yyyy-MM-dd}, {license.DaysLeft} days)" : ""));
        b.AppendLine($"Currency: {CurrencyInfo.ActiveCode}, VAT: {(CurrencyInfo.VatEnabled ? "yes" : "no")}");
        b.AppendLine($"Windows: {Environment.OSVersion.VersionString}");
        b.AppendLine($"Language: {LocalizationManager.CurrentLanguage}");
        b.AppendLine($"Last backup: {backup.LastSuccessUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "none"}");

        // The trailing newline is trimmed so callers can append their own text directly.
        return b.ToString().TrimEnd();
    }

    /// <summary>The body the “Request a license” item opens with.</summary>
    public static string LicenseRequestMessage() =>
        $"License request\n{Describe()}";

    /// <summary>
    /// Ends with a "Problem:" heading for the user to fill in.
    /// </summary>
    public static string SupportMessage() =>
        $"{Describe()}\n\nProblem:\n";

    public static void OpenWhatsApp(string text)
    {
        // The text is escaped so line breaks and symbols survive in the URL query.
        Open($"https://wa.me/{WhatsAppNumber}?text={Uri.EscapeDataString(text)}");
    }

    public static void OpenMail(string subject, string body)
    {
        Open($"mailto:{Email}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
    }

    public static void OpenWebsite() => Open(Website);

    /// <summary>
    /// Failure to launch a handler is swallowed; opening a contact channel never throws to the
    /// caller.
    /// </summary>
    private static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// The last error-log lines from the two most recently written log files.
    /// Best-effort — a conversation must never fail because the files are busy.
    /// </summary>
    public static string RecentErrors(int maxLines = 200)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RestaurantPOS", "Logs");
            if (!Directory.Exists(dir))
                return "(no error log)";

            // The two most recently written log files are taken, then ordered oldest first so the
            // newest lines come last.
            var files = Directory.GetFiles(dir, "*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Take(2)
                .Reverse()
                .ToList();
            if (files.Count == 0)
                return "(no error log)";

            // Each file is preceded by a "== name" header line so the output shows where lines
            // came from.
            var lines = files.SelectMany(file => new[] { $"== {Path.GetFileName(file)}" }
                .Concat(File.ReadAllLines(file)))
                .ToList();

            return string.Join(Environment.NewLine,
                lines.Count <= maxLines ? lines : lines.Skip(lines.Count - maxLines));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "(the error log could not be read)";
        }
    }
}
