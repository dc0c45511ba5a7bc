/*
 * Tracks a seven-day trial by storing the first-run time in two places: a registry value under the
 * current user and a hidden config.dat under local application data. Both places hold the date as
 * round-trip text encoded in base64. CheckTrialStatus reads both, keeps the earlier date, writes
 * it back to both, and counts the whole days that have passed. Read and write failures are
 * ignored, so a missing store is refilled from the other one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace RestaurantPOS.Core.Security;

[SupportedOSPlatform("windows")]
public static class TrialManager
{
    private const string RegistryPath = @"Software\Classes\CLSID\{D4A8C9B2-1234-4A5B-8C9D-E1F2A3B4C5D6}";
    private const string RegistryValueName = "Config";

    /// <summary>
    /// Creates the folder when needed, so both reading and writing can use the returned path
    /// directly.
    /// </summary>
    private static string GetTrialFilePath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(localAppData, "RaldatixPOS");
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return Path.Combine(dir, "config.dat");
    }

    public static (bool IsTrialValid, int DaysRemaining, string Message) CheckTrialStatus()
    {
        var firstInstallDate = ReadInstallDate();

        if (!firstInstallDate.HasValue)
        {
            firstInstallDate = DateTime.Now;
            SaveInstallDate(firstInstallDate.Value);
        }
        else
        {
            // Writing back the date that was found restores a store that was missing or later, so
            // both end up holding the earliest date.
            SaveInstallDate(firstInstallDate.Value);
        }

        var timeUsed = DateTime.Now - firstInstallDate.Value;
        var totalTrialDays = 7;
        // TimeSpan.Days drops partial days, so 7 days and 23 hours of use gives 7 - 7 = 0
        // remaining, which is still valid. The trial ends only once 8 full days have passed and
        // the result goes below zero.
        var daysRemaining = totalTrialDays - timeUsed.Days;

        if (daysRemaining < 0)
        {
            return (false, 0, "El periodo de prueba ha expirado.");
        }

        return (true, daysRemaining, $"Periodo de prueba activo. Quedan {daysRemaining} días.");
    }

    private static void SaveInstallDate(DateTime date)
    {
        try
        {
            // The "O" round-trip format keeps full precision, so ReadInstallDate can parse the
            // same moment back.
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(date.ToString("O")));
            // The registry write has its own catch, so a registry failure does not stop the file
            // copy from being written.
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key?.SetValue(RegistryValueName, encoded);
                }
            }
            catch { /* Ignore registry write failures */ }

            var filePath = GetTrialFilePath();
            File.WriteAllText(filePath, encoded);
            // The hidden flag is added to the file's existing attributes and does not replace
            // them.
            File.SetAttributes(filePath, File.GetAttributes(filePath) | FileAttributes.Hidden);
        }
        catch
        {
            // Ignore exceptions during save
        }
    }

    private static DateTime? ReadInstallDate()
    {
        DateTime? regDate = null;
        DateTime? fileDate = null;

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key != null)
            {
                var value = key.GetValue(RegistryValueName) as string;
                if (!string.IsNullOrEmpty(value))
                {
                    var bytes = Convert.FromBase64String(value);
                    if (DateTime.TryParse(Encoding.UTF8.GetString(bytes), out var date))
                    {
                        regDate = date;
                    }
                }
            }
        }
        catch { }

        try
        {
            var filePath = GetTrialFilePath();
            if (File.Exists(filePath))
            {
                var content = File.ReadAllText(filePath);
                var bytes = Convert.FromBase64String(content);
                if (DateTime.TryParse(Encoding.UTF8.GetString(bytes), out var date))
                {
                    fileDate = date;
                }
            }
        }
        catch { }

        if (regDate.HasValue && fileDate.HasValue)
        {
            // Take the earlier of the two stored dates
            return regDate.Value < fileDate.Value ? regDate : fileDate;
        }

        // If only one store could be read, its date is used. If neither could, null makes
        // CheckTrialStatus start a new trial from the current time.
        return regDate ?? fileDate;
    }
}
