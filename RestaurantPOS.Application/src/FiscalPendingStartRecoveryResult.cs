/*
 * Pairs a fiscal transaction with whether it was resolved and a message.
 */
namespace RestaurantPOS.Application;

public sealed record FiscalPendingStartRecoveryResult(
    Domain.FiscalTransaction Transaction,
    bool IsResolved,
    string Message);
