using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>A row in the shared Team list — everyone who works here, with or without
/// a sign-in. Built from two sources (users + delivery drivers) by the service; the
/// UI doesn't know or care which store it came from.</summary>
public sealed record StaffMember(
    Guid Id,
    string Name,
    UserRole Role,
    /// <summary>The work, e.g. "Chef", "Waiter", "Delivery" — present on both sources
    /// so a driver reads as staff rather than as an afterthought.</summary>
    string? JobTitle = null,
    /// <summary>False for drivers: they work but never sign in.</summary>
    bool HasLogin = true,
    string? Phone = null);
