/*
 * Immutable records carry the inputs for a split-bill payment by amount, and the outcomes of that
 * payment and of a split-bill checkout.
 */
using System;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Callers that omit the last two arguments get inventory processing and ticket printing turned on.
/// </summary>
public sealed record SalesSplitAmountPaymentRequest(
    Order Order,
    Table? Table,
    Terminal? Terminal,
    int? CashierUserId,
    decimal Amount,
    string PaymentMethod,
    decimal CashAmount,
    decimal CashReceivedAmount,
    decimal CardAmount,
    decimal TransferAmount,
    string ReferenceFolio,
    bool AllowCashDrawer,
    int LocalFolioNumber,
    string LocalFolioText,
    string PrinterName,
    int PaperWidth,
    PrintCutMode CutMode,
    DateTime PaidAt,
    bool ProcessInventory = true,
    bool PrintTicket = true);

public sealed record SalesSplitAmountPaymentResult(
    bool Success,
    bool IsSettled,
    decimal RemainingAmount,
    string Message);

/// <summary>
/// OfflineMessage stays null unless a caller supplies it.
/// </summary>
public sealed record SalesSplitBillCheckoutResult(
    bool Success,
    bool WasOffline,
    bool HasRemainingItems,
    string Message,
    string? OfflineMessage = null);
