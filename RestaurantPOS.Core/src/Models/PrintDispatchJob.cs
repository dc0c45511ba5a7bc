namespace RestaurantPOS.Core.Models;

/// <summary>
/// Una solicitud de impresión de un pedido. RequestKey es único, así que la misma solicitud
/// repetida no imprime dos veces; ResultJson guarda la respuesta para devolverla otra vez.
/// </summary>
public class PrintDispatchJob
{
    public Guid Id { get; set; }
    public string RequestKey { get; set; } = string.Empty;
    public int OrderId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? ResultJson { get; set; }
    public string? Error { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
