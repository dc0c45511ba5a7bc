/*
 * Holds one order's fields for a list row and derives the payment, contact and driver text shown
 * from them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public class PedidoRow : ObservableObject
{
    public int OrderId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string DeliveryAddress { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string DeliveryDriver { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime? PromisedAt { get; set; }
    public int? CustomerId { get; set; }
    public OrderStatus PaymentStatus { get; set; }
    public DateTime CreatedAt { get; set; }
    public decimal Total { get; set; }
    public int ItemCount { get; set; }
    public int PendingSendCount { get; set; }
    /// <summary>
    /// Closed orders count as paid along with Paid, so both show "Cobrado" in the two text
    /// properties below.
    /// </summary>
    public bool IsPaid
        => PaymentStatus == OrderStatus.Paid || PaymentStatus == OrderStatus.Closed;
    /// <summary>
    /// Charging is offered only for unpaid orders that are not Cancelled, yet a cancelled order
    /// still shows "Pendiente".
    /// </summary>
    public bool CanCharge => !IsPaid && PaymentStatus != OrderStatus.Cancelled;
    public string ChargeButtonText => IsPaid ? "Cobrado" : "Cobrar";
    public string PaymentDisplay => IsPaid ? "Cobrado" : "Pendiente";
    public string Summary => CustomerName;
    /// <summary>
    /// A blank or whitespace phone shows the address alone; phone "555" with address "Main 1" gives
    /// "555 | Main 1".
    /// </summary>
    public string ContactDisplay => string.IsNullOrWhiteSpace(Phone)
        ? DeliveryAddress
        : $"{Phone} | {DeliveryAddress}";
    /// <summary>
    /// Falls back to "Sin repartidor" when the driver name is empty or whitespace.
    /// </summary>
    public string DeliveryDisplay => string.IsNullOrWhiteSpace(DeliveryDriver)
        ? "Sin repartidor"
        : DeliveryDriver;
}
