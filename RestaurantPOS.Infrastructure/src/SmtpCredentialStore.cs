using Meziantou.Framework.Win32;
using RestaurantPOS.Application;

namespace RestaurantPOS.Infrastructure;

/// <summary>
/// Keeps each restaurant's SMTP password out of the restaurant row: in the Windows Credential
/// Manager, or where there is none, in a file under the user's local data folder that only the
/// user may read.
/// </summary>
public sealed class SmtpCredentialStore : ISmtpCredentialStore
{
    /// <summary>
    /// Both the target and the file name use the id in "N" format, giving one password entry per
    /// restaurant.
    /// </summary>
    private static string Target(Guid restaurantId) => $"RestaurantPOS/SMTP/{restaurantId:N}";

    private static string FilePath(Guid restaurantId) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RestaurantPOS", "smtp", restaurantId.ToString("N"));

    public async Task SavePasswordAsync(Guid restaurantId, string password, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(password);
        if (OperatingSystem.IsWindows())
        {
            // LocalMachine persistence keeps the credential for this user across logon sessions.
            CredentialManager.WriteCredential(Target(restaurantId), restaurantId.ToString("N"), password, CredentialPersistence.LocalMachine);
            return;
        }

        var path = FilePath(restaurantId);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Deleting first lets CreateNew make a new file, because UnixCreateMode applies only when
        // a file is created; File.Delete does nothing if the file is missing.
        File.Delete(path);
        await using var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        await using var writer = new StreamWriter(stream);
        await writer.WriteAsync(password.AsMemory(), cancellationToken);
    }

    public async Task<string?> GetPasswordAsync(Guid restaurantId, CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsWindows())
            return CredentialManager.ReadCredential(Target(restaurantId))?.Password;

        var path = FilePath(restaurantId);
        return File.Exists(path) ? await File.ReadAllTextAsync(path, cancellationToken) : null;
    }

    public Task DeletePasswordAsync(Guid restaurantId, CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsWindows())
        {
            // Deletion runs only when a credential exists, so deleting an absent password is a
            // no-op.
            if (CredentialManager.ReadCredential(Target(restaurantId)) is not null)
                CredentialManager.DeleteCredential(Target(restaurantId));
        }
        else
        {
            File.Delete(FilePath(restaurantId));
        }

        return Task.CompletedTask;
    }
}
