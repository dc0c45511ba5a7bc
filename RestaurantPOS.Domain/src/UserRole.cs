/*
 * User roles; Admin is 0, so it is this type's default value.
 */
namespace RestaurantPOS.Domain;

public enum UserRole { Admin = 0, Manager = 1, Cashier = 2, Driver = 3 }
