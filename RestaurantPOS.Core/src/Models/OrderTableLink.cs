using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models;

// OrderTableLink es la relacion N:M entre pedidos y mesas:
// un pedido puede abarcar varias mesas, y una mesa puede llevar varios
// pedidos asociados.
public sealed class OrderTableLink
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public int TableId { get; set; }

    /// <summary>
    /// Links are switched off with IsActive instead of being deleted, so the history of a
    /// multi-table order is kept.
    /// </summary>
    public bool IsActive { get; set; } = true;

    // Indica la mesa principal del pedido.
    public bool IsPrimary { get; set; }
    public DateTime LinkedAt { get; set; } = DateTime.Now;
    public int? LinkedByUserId { get; set; }

    // Se conserva el nombre de la mesa: si despues se renombra o se retira,
    // el historial sigue mostrando a que mesa se enlazo en su tiempo.
    [MaxLength(120)]
    public string TableNameSnapshot { get; set; } = string.Empty;

    public Order Order { get; set; } = null!;
    public Table Table { get; set; } = null!;
}
