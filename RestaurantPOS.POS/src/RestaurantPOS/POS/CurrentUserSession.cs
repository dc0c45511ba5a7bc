using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS;

/// <summary>
/// The user signed in at this till, null when nobody is. The services read it as
/// ICurrentUserContext (and through it IAuthorizationService).
/// </summary>
public sealed class CurrentUserSession : ICurrentUserContext
{
    public static User? User { get; set; }

    User? ICurrentUserContext.User => User;

    public bool IsAuthenticated => User is not null;

    /// <summary>
    /// Signs the user in at the installation's restaurant; false (and nobody signed in) for an
    /// unknown user or a wrong password.
    /// </summary>
    public static async Task<bool> SignInAsync(IServiceProvider services, string username, string password)
    {
        var restaurant = (await services.GetRequiredService<IRestaurantService>().GetAllAsync()).FirstOrDefault();
        User = restaurant is null
            ? null
            : await services.GetRequiredService<IUserService>().AuthenticateAsync(restaurant.Id, username, password);
        return User is not null;
    }
}
