using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

/// <summary>Hinnamuudatuse sisend.</summary>
public sealed record PriceChangeRequest(
    IReadOnlyCollection<Guid> CategoryIds,
    PriceTargets Targets,
    PriceChangeMode Mode,
    decimal Value,
    decimal RoundTo);

/// <summary>Muuda hinda üks rida esikuvaates.</summary>
public sealed record PriceChangeRow(
    Guid ProductId,
    Guid? VariantId,
    string ProductName,
    string? VariantLabel,
    string CategoryName,
    PriceTargets Target,
    decimal OldPrice,
    decimal NewPrice);
