using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models;

public class User
{
    public int Id { get; set; }

    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Value written by PasswordHashing.Hash; a plain value from an older installation is
    /// replaced with a hash on the next successful login.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;

    public string FullName { get; set; } = string.Empty;

    public UserRole Role { get; set; } = UserRole.Cashier;
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Secciones del menú que puede abrir un cajero; vacío o null da la lista por defecto.
    /// </summary>
    [MaxLength(1000)]
    public string? CashierAllowedSections { get; set; }
}
