namespace RestaurantPOS.Application;

/// <summary>An add-on chosen for a cart line, with its extra price.</summary>
public sealed record AddOnSelection(string Text, decimal ExtraPrice);
