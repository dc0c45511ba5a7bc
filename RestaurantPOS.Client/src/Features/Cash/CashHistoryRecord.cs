namespace RestaurantPOS.Client.Features.Cash;

/// <summary>Registro de una caja cerrada para la vista de historial.</summary>
public sealed record CashHistoryRecord(
    int Id,
    DateTime OpenedAt,
    DateTime ClosedAt,
    string TerminalCode,
    string OpeningUser,
    string ClosingUser,
    decimal OpeningBalance,
    decimal TotalSold,
    decimal TotalCash,
    decimal TotalCard,
    decimal TotalTransfer,
    decimal TotalExpected,
    decimal ClosingBalance,
    decimal Difference,
    string Observations);
