/*
 * Actions an audit entry on a payment can name: method change, void or tip adjustment.
 */
namespace RestaurantPOS.Domain;

public enum PaymentAuditAction { PaymentMethodChanged = 1, Voided = 2, TipAdjusted = 3 }
