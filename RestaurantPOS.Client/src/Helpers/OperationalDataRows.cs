/*
 * Declares immutable positional records that carry inventory, external-order, audit and
 * table-operation rows; only the audit row adds logic, deriving its display text and import
 * payload from its Details string.
 */
using System;

namespace RestaurantPOS.Client.Helpers;

public sealed record InventoryOptionRow(
    int Id,
    string Name,
    string Unit,
    int UnitId,
    string UnitType,
    decimal ConversionFactor,
    decimal CurrentStock,
    decimal CostPerUnit);

public sealed record ExternalOrderRow(
    int Id,
    string Channel,
    string ExternalReference,
    string CustomerName,
    string Phone,
    decimal Total,
    string Status,
    DateTime CreatedAt,
    string Notes);

public sealed record AuditRow(
    long Id,
    DateTime CreatedAt,
    string EntityName,
    string Action,
    string EntityId,
    string UserName,
    string Details)
{
    /// <summary>
    /// Falls back to the raw Details text when parsing yields null or the payload's Summary is
    /// null.
    /// </summary>
    public string DisplayDetails => ImportAuditRecorder.Parse(Details)?.Summary ?? Details;
    /// <summary>
    /// Parses Details again on every read; nothing is cached.
    /// </summary>
    public ImportAuditPayload? ImportPayload => ImportAuditRecorder.Parse(Details);
}

public sealed record TableOperationRow(
    int OrderId,
    int GuestCount,
    string ServiceStage,
    string Channel,
    string CustomerName,
    string ExternalReference);
