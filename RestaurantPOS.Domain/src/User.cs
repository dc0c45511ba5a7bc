/*
 * A sign-in account of a restaurant, with a role, optional permissions text, active and deleted
 * flags, and an optional link to a delivery driver.
 */
namespace RestaurantPOS.Domain;

public class User
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public UserRole Role { get; set; }
    public string? Permissions { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? DeliveryDriverId { get; set; }
}
