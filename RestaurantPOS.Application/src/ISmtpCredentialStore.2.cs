namespace RestaurantPOS.Application;

/// <summary>
/// Stores the SMTP account password (which is never persisted to the restaurant record) in the operating
/// system's protected area — Windows Credential Manager on Windows, macOS Keychain on macOS, or the Linux
/// kernel keyring/libsecret — keyed by the restaurant id.
/// </summary>
public interface ISmtpCredentialStore
{
    /// <summary>
    /// Stored under the restaurant id; GetPasswordAsync reads it back with the same id.
    /// </summary>
    Task SavePasswordAsync(Guid restaurantId, string password, CancellationToken cancellationToken = default);

    /// <summary>Returns the stored password, or <c>null</c> if none has been saved for this restaurant.</summary>
    Task<string?> GetPasswordAsync(Guid restaurantId, CancellationToken cancellationToken = default);

    /// <summary>
    /// After this, GetPasswordAsync returns null for this restaurant until a password is saved
    /// again.
    /// </summary>
    Task DeletePasswordAsync(Guid restaurantId, CancellationToken cancellationToken = default);
}
