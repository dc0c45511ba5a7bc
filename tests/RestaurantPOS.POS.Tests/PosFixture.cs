using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using Xunit;

// Money rounding, the active currency and the licence folder are process-wide, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestaurantPOS.POS.Tests;

/// <summary>The signed-in user the services see in the tests.</summary>
public sealed class SignedInUser(User? user) : ICurrentUserContext
{
    public User? User { get; set; } = user;
    public bool IsAuthenticated => User is not null;
}
