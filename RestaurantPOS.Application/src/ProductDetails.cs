/*
 * Carries a product's optional menu text, allergen codes, additive codes and label codes.
 */
namespace RestaurantPOS.Application;

public sealed record ProductDetails(string? Description, string? Ingredients, string? Allergens, string? Additives, string? Labels);
