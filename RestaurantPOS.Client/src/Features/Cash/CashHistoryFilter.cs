/*
 * Carries optional criteria for cash history lookups, each of which may be null.
 */
namespace RestaurantPOS.Client.Features.Cash;

public sealed record CashHistoryFilter(
    int? TerminalId,
    string? TerminalCode,
    DateTime? From,
    DateTime? To,
    int? OpeningUserId);
