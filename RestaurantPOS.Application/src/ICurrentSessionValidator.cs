using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface ICurrentSessionValidator
{
    /// <summary>The signed-in user read again, or null once the account is inactive or elsewhere.</summary>
    Task<User?> RefreshAsync(Guid userId, Guid restaurantId);
}
