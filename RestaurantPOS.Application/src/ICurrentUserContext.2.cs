/*
 * Exposes the signed-in user and whether anyone is authenticated at all.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface ICurrentUserContext
{
    User User { get; }
    bool IsAuthenticated { get; }
}
