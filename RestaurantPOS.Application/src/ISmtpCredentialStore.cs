/*
 * Saves, reads and deletes an SMTP password keyed by restaurant id. Reading returns a nullable
 * string, so a restaurant without a stored password must be handled.
 */
namespace RestaurantPOS.Application;

public interface ISmtpCredentialStore
{
    Task SavePasswordAsync(Guid restaurantId, string password, CancellationToken cancellationToken = default);

    Task<string?> GetPasswordAsync(Guid restaurantId, CancellationToken cancellationToken = default);

    Task DeletePasswordAsync(Guid restaurantId, CancellationToken cancellationToken = default);
}
