using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using MelsaRix.Licensing;

namespace RestaurantPOS.Infrastructure.Licensing;

public enum UpdateCheckResult
{
    UpToDate,
    Available,
    Unreachable
}

/// <summary>
/// Checks whether a newer installer is available, downloads it, and sets it up. The update
/// server has no program on it — it is just files to read.
/// Every download is checked against the signed list before it is handed out.
/// </summary>
public static class UpdateService
{
    public const string Product = "restaurant";

    private const string DefaultBaseUrl = "https://vendor.example/updates/restaurant/";

    /// <summary>
    /// No client-wide timeout, because installer downloads can be long. CheckAsync uses its own
    /// 15-second token, and DownloadAsync limits each single read to 60 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>This program's own version, without a build number of its own.</summary>
    public static Version CurrentVersion
    {
        get
        {
            var assembly = Assembly.GetEntryAssembly() ?? typeof(UpdateService).Assembly;
            var version = assembly.GetName().Version ?? new Version(1, 0);
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }
    }

    public static string CurrentVersionText => CurrentVersion.ToString(3);

    /// <summary>The verified found update — set by the background check.</summary>
    public static UpdateInfo? Available { get; private set; }

    private static string? TestUrl =>
        Environment.GetEnvironmentVariable("RESTAURANTPOS_UPDATE_URL") is { Length: > 0 } value ? value : null;

    /// <summary>Tests query the update but must never really install it, or they would close down.</summary>
    private static bool NoInstall => Environment.GetEnvironmentVariable("RESTAURANTPOS_NO_UPDATE_INSTALL") == "1";

    private static string BaseUrl => (TestUrl ?? DefaultBaseUrl).TrimEnd('/') + "/";

    private static byte[] PublicKey => LicenseService.VendorPublicKey;

    /// <summary>Only someone with a valid, up to date licence may get updates.</summary>
    public static bool IsAllowed() => LicenseService.GetStatus().CanWrite;

    /// <summary>Reads and verifies a list of updates. Nothing else about a file counts as proof.</summary>
    public static UpdateInfo? Parse(string text, byte[]? publicKey = null)
    {
        var info = UpdateManifest.Read(text, publicKey ?? PublicKey);
        // The file part must be a plain file name sitting right next to the list file, and
        // an embedded package is not an installer download at all.
        return info is null || info.Product != Product || !Version.TryParse(info.Version, out _) ||
               info.FileName != Path.GetFileName(info.FileName) ||
               !info.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || info.Package is not null
            ? null
            : info;
    }

    /// <summary>
    /// An unparsable version never counts as newer. Because CurrentVersion always has three parts,
    /// a list version of "2.3" is lower than 2.3.0 and does not count as newer.
    /// </summary>
    public static bool IsNewer(UpdateInfo info) =>
        Version.TryParse(info.Version, out var v) && v > CurrentVersion;

    /// <summary>Asks the update server whether something newer is available.</summary>
    public static async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // The ticks value bypasses caches between this computer and the update server.
            var text = await Http.GetStringAsync($"{BaseUrl}latest.txt?t={DateTime.UtcNow.Ticks}",
                timeout.Token);
            var info = Parse(text);
            // A list that fails the signature or the Parse rules is reported as Unreachable, the
            // same as having no connection.
            if (info is null) return UpdateCheckResult.Unreachable;
            if (!IsNewer(info)) return UpdateCheckResult.UpToDate;
            // Only set when the update is newer. A later check that finds nothing does not clear
            // it.
            Available = info;
            return UpdateCheckResult.Available;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            return UpdateCheckResult.Unreachable;
        }
    }

    /// <summary>Downloads an update and checks that the bytes are the ones the list promises.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress, CancellationToken cancel)
    {
        // The download gets its own folder under the temp path.
        var folder = Path.Combine(Path.GetTempPath(), "Meldevik1821Update");
        // Every update uses the same folder. File.Create overwrites a leftover file of the same
        // name.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, info.FileName);

        // The address carries the checksum — new address per update, so a cached old copy cannot
        // be used by mistake.
        using var response = await Http.GetAsync(
            $"{BaseUrl}{info.FileName}?h={info.Sha256[..12].ToLowerInvariant()}",
            HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();

        await using (var source = await response.Content.ReadAsStreamAsync(cancel))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            var lastPercent = -1;
            while (true)
            {
                // Nothing arriving for a minute is treated as a stopped download.
                using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                stall.CancelAfter(TimeSpan.FromSeconds(60));
                int read;
                try
                {
                    read = await source.ReadAsync(buffer, stall.Token);
                }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    throw new IOException("The download stopped.");
                }
                if (read == 0) break;
                await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                done += read;
                // Stops as soon as more bytes arrive than the list promises, so an oversized reply
                // is never written out in full.
                if (done > info.Size) throw new InvalidDataException();
                // Example: 40 MB of 160 MB reports 25. A size of 0 always reports 0. A value is
                // reported only when the percentage changes, so at most 101 reports are made.
                var percent = info.Size > 0 ? (int)Math.Min(100, done * 100 / info.Size) : 0;
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress.Report(percent);
                }
            }
        }

        // The file is reopened after the write stream has closed, so the hash covers what actually
        // reached the disk.
        await using var file = File.OpenRead(path);
        var digest = Convert.ToHexString(await SHA256.HashDataAsync(file, cancel));
        // The length check also catches a download that ended early. The path is returned only
        // when both the length and the hash match.
        if (file.Length != info.Size || !digest.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();
        return path;
    }

    /// <summary>Starts the setup and closes this program. The setup reopens it afterwards.</summary>
    public static bool Install(string installerPath)
    {
        // In tests this returns false before anything is started.
        if (NoInstall) return false;
        // The switches ask the setup to run without dialogs, close the running program and start
        // it again. This method itself does not exit.
        Process.Start(new ProcessStartInfo(installerPath,
            "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH")
        { UseShellExecute = true });
        return true;
    }
}
