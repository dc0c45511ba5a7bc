namespace RestaurantPOS.Core.Models;

/// <summary>
/// Receta de un producto; sus insumos son las filas de RecipeIngredient.
/// </summary>
public class Recipe
{
    public int Id { get; set; }

    public int ProductId { get; set; }
    public virtual Product Product { get; set; } = null!;
}
