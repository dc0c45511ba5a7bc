using System.Net.Http;
using System.IO;
using RestaurantPOS.Infrastructure;

namespace RestaurantPOS.POS;

internal static class FiskalyTestMode
{
    // Hold an OS-enforced session lock so relaunching the explicitly-selected
    // TEST build can never share a mutable workspace.
    private static FileStream? workspaceLock;
    public static bool Enabled
        => Environment.GetCommandLineArgs().Contains(
            "--fiskaly-test", StringComparer.Ordinal);
    public static FiskalyTestReceiptClient? Client { get; private set; }
    private static HttpClient? http;
    /// <summary>Opens the TEST workspace, creates the signing client and
    /// returns the TEST database path.
    /// </summary>
    public static string Initialize()
    {
        // The workspace is never opened unless the process was started with --fiskaly-test.
        if (!Enabled)
            throw new InvalidOperationException("TEST profile is not enabled.");
        Directory.CreateDirectory(FiskalyTestWorkspace.DirectoryPath);
        // FileShare.None makes a second instance fail here while this stream stays open.
        workspaceLock = new FileStream(
            Path.Combine(FiskalyTestWorkspace.DirectoryPath, "session.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        // A missing variable becomes an empty string, so the client is still created.
        var key = Environment.GetEnvironmentVariable(
            "RESTAURANTPOS_TEST_UI_KEY") ?? "";
        var secret = Environment.GetEnvironmentVariable(
            "RESTAURANTPOS_TEST_UI_SECRET") ?? "";
        // Child processes inherit the environment — don't leave the secret
        // there for them to read.
        Environment.SetEnvironmentVariable("RESTAURANTPOS_TEST_UI_KEY", null);
        Environment.SetEnvironmentVariable("RESTAURANTPOS_TEST_UI_SECRET", null);
        // One shared client; generous timeout for the occasional slow
        // sandbox response.
        http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
        })
        {
            // This is longer than the 20-second limit the auto signer puts on each signature, so
            // that limit ends its calls first.
            Timeout = TimeSpan.FromSeconds(45),
        };
        Client = new FiskalyTestReceiptClient(http, key, secret);
        return FiskalyTestWorkspace.DatabasePath;
    }
}
