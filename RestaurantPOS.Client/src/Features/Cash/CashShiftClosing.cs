/*
 * Immutable records: one carries the totals, counted cash, difference and payment ids for closing
 * a cash shift, the other pairs a register id with a closing time.
 */
using System;
using System.Collections.Generic;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Cash;

public sealed record CashShiftCloseResult(
    int CashRegisterId,
    DateTime ClosedAt);

public sealed record CashShiftCloseRequest(
    int CashRegisterId,
    Terminal Terminal,
    int ClosedByUserId,
    decimal CountedCash,
    decimal TotalCash,
    decimal TotalCard,
    decimal TotalTransfer,
    decimal TotalSold,
    decimal ExpectedCash,
    decimal Difference,
    string? Observations,
    IReadOnlyCollection<int> PaymentIds);
