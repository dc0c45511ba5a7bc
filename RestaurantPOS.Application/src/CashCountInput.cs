/*
 * Carries the drawer amounts and a free-text comment entered for a cash count.
 */
using RestaurantPOS.Domain;

namespace RestaurantPOS.Application;

public sealed record CashCountInput(
    decimal OpeningCash,
    decimal CashIn,
    decimal CashOut,
    decimal CountedCash,
    string Comment);
