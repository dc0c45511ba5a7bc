/*
 * Builds a Payment entity from a sales payment request, copying its amounts, folio data and
 * terminal details.
 */
using RestaurantPOS.Core.Models;
using System;

namespace RestaurantPOS.Client.Features.Sales;

public static class SalesPaymentFactory
{
    /// <summary>
    /// Throws ArgumentException when neither Order nor OrderId is given. OrderId uses the explicit
    /// value first, then the order's Id, then 0. A non-positive terminal Id is stored as null while
    /// its code is still copied. A blank payment method becomes "Efectivo".
    /// </summary>
    public static Payment Create(SalesPaymentRequest request)
    {
        if (request.Order is null && !request.OrderId.HasValue)
        {
            throw new ArgumentException("El pago debe asociarse a una orden.", nameof(request));
        }

        return new Payment
        {
            Order = request.Order,
            OrderId = request.OrderId ?? request.Order?.Id ?? 0,
            OperationId = request.OperationId,
            CashierUserId = request.CashierUserId,
            TerminalId = request.Terminal.Id > 0 ? request.Terminal.Id : null,
            TerminalCodeSnapshot = request.Terminal.Code,
            LocalFolioNumber = request.LocalFolioNumber,
            LocalFolioText = request.LocalFolioText,
            PaymentMethod = string.IsNullOrWhiteSpace(request.PaymentMethod) ? "Efectivo" : request.PaymentMethod,
            Amount = request.Amount,
            CashAmount = request.CashAmount,
            CardAmount = request.CardAmount,
            TransferAmount = request.TransferAmount,
            ReferenceFolio = request.ReferenceFolio,
            Tip = request.Tip,
            CreatedAt = request.CreatedAt
        };
    }
}
