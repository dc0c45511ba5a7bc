/*
 * Bundles, as one immutable record, what checkout needs for one person's share of a split bill:
 * order, table, chosen items, terminal, cashier, amounts, discount, payment split, folio and
 * ticket printing settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Services;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Infrastructure.Services;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Callers may leave out the last four parameters; the three flags then default to true and the
/// preparation callback to null.
/// </summary>
public sealed record SalesSplitBillCheckoutRequest(
    Order CurrentOrder,
    Table? CurrentTable,
    SplitBillPerson Person,
    IReadOnlyList<SplitBillItem> SelectedItems,
    Terminal Terminal,
    int? CashierUserId,
    decimal TotalAmount,
    decimal SubtotalAmount,
    OrderDiscountType DiscountType,
    decimal DiscountValue,
    decimal DiscountAmount,
    string PaymentMethod,
    decimal CashAmount,
    decimal CashReceivedAmount,
    decimal CardAmount,
    decimal TransferAmount,
    string? ReferenceFolio,
    bool AllowCashDrawer,
    int LocalFolioNumber,
    string LocalFolioText,
    string? TicketTitle,
    string? PrinterName,
    int PaperWidth,
    PrintCutMode CutMode,
    DateTime PaidAt,
    bool IsTakeaway,
    bool IsExternalOrder,
    bool ProcessInventory = true,
    bool PrintTicket = true,
    bool UseOfflineFallback = true,
    Func<IEnumerable<OrderItem>, Task>? NotifyPreparationCompletedAsync = null);
