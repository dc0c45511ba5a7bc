/*
 * Immutable positional records that carry rows for reservations, suppliers, purchase orders and
 * order lines, compared by value; each line links to its order through PurchaseOrderId.
 */
using System;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// TableId is nullable, so a reservation can exist without a table.
/// </summary>
public sealed record ReservationRow(
    int Id,
    DateTime ReservedFor,
    string CustomerName,
    string Phone,
    int Guests,
    int? TableId,
    string TableName,
    string Status,
    string Notes);

public sealed record SupplierRow(
    int Id,
    string Name,
    string ContactName,
    string Phone,
    string Email,
    bool IsActive);

/// <summary>
/// ReceivedAt may be null, while OrderedAt always holds a value.
/// </summary>
public sealed record PurchaseOrderRow(
    int Id,
    int SupplierId,
    string SupplierName,
    string Status,
    DateTime OrderedAt,
    DateTime? ReceivedAt,
    decimal Total,
    string Notes);

/// <summary>
/// ReceivedQuantity is stored apart from Quantity, so the two can differ.
/// </summary>
public sealed record PurchaseOrderItemRow(
    int Id,
    int PurchaseOrderId,
    int InventoryItemId,
    string InventoryName,
    string Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal ReceivedQuantity);
