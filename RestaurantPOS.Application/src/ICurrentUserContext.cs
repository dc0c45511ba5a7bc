/*
 * Exposes the current user, possibly null, and an authentication flag.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public interface ICurrentUserContext
{
    User? User { get; }
    bool IsAuthenticated { get; }
}
