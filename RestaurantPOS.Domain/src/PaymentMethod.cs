/*
 * The two payment methods, cash and card, with explicit values 1 and 2.
 */
namespace RestaurantPOS.Domain;

public enum PaymentMethod { Cash = 1, Card = 2 }
