/*
 * Order states (open, paid or cancelled), with explicit values numbered from 1.
 */
namespace RestaurantPOS.Domain;

public enum OrderStatus { Open = 1, Paid = 2, Cancelled = 3 }
