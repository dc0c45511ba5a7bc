/*
 * Table shapes: square, circle or triangle, with Square as the zero default.
 */
namespace RestaurantPOS.Domain;

public enum TableShape { Square = 0, Circle = 1, Triangle = 2 }
