/*
 * Plain request bodies shaped for JSON serialization with System.Text.Json, covering login,
 * opening a table, adding and editing order items, and paying an order.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RestaurantPOS.Client.KDS;

public class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class OpenTableRequest
{
    public int WaiterUserId { get; set; }
}

public class AddOrderItemRequest
{
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Serialized under the fixed key extraIds, whatever naming policy the serializer uses.
    /// </summary>
    [JsonPropertyName("extraIds")]
    public IEnumerable<int>? ExtraIds { get; set; }
    /// <summary>
    /// Getter-only and always null, so no caller can set an extras payload on this request.
    /// </summary>
    public Dictionary<string, JsonElement>? ExtraPayload => null;
    /// <summary>
    /// Defaults to true, so a request built without setting it still asks for preparation
    /// notification.
    /// </summary>
    public bool NotifyPreparation { get; set; } = true;
}

public class UpdateQuantityRequest
{
    public int Quantity { get; set; }
}

public class UpdateNotesRequest
{
    public string? Notes { get; set; }
}

public class UpdateExtrasRequest
{
    [JsonPropertyName("extraIds")]
    public IEnumerable<int>? ExtraIds { get; set; }
    public Dictionary<string, JsonElement>? ExtraPayload => null;
}

public class PayOrderRequest
{
    public string? Method { get; set; }
    public decimal CashAmount { get; set; }
    public decimal CardAmount { get; set; }
    public decimal TransferAmount { get; set; }
    public string? ReferenceFolio { get; set; }
    /// <summary>
    /// Defaults to true, while CashierUserId stays null unless set.
    /// </summary>
    public bool AllowCashDrawer { get; set; } = true;
    public int? CashierUserId { get; set; }
}
