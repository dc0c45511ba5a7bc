using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>
/// Product-level calls take only a product id, while group calls are scoped by restaurant id.
/// </summary>
public interface IAddOnService
{
    Task<IReadOnlyList<AddOnGroup>> GetGroupsAsync(Guid restaurantId);
    Task<AddOnGroup> SaveGroupAsync(Guid restaurantId, AddOnGroup group);
    Task DeleteGroupAsync(Guid restaurantId, Guid groupId);
    Task<IReadOnlyList<AddOnGroup>> GetForProductAsync(Guid productId);
    Task<IReadOnlyList<Guid>> GetGroupIdsForProductAsync(Guid productId);
    Task SetProductGroupsAsync(Guid productId, IReadOnlyList<Guid> groupIds);

    /// Adds a group to every product in a category that doesn't have it yet.
    Task<int> AddGroupToCategoryAsync(Guid restaurantId, Guid categoryId, Guid groupId);
}
