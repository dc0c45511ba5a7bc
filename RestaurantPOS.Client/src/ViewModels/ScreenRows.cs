using CommunityToolkit.Mvvm.ComponentModel;

namespace RestaurantPOS.Client.ViewModels
{
    /// <summary>An open bar tab: what it holds, what was already paid on it, and who serves it.</summary>
    public sealed record BarAccountRow(
        int OrderId,
        string Label,
        string Responsible,
        DateTime OpenedAt,
        decimal Total,
        decimal Paid,
        int ItemCount);

    /// <summary>A saved recipe in the recipe list; Type is "Producto" or "Extra".</summary>
    public class RecipeListItem
    {
        public string Type { get; set; } = string.Empty;
        public int ReferenceId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int IngredientsCount { get; set; }
    }

    /// <summary>A product or extra a recipe can belong to; OriginalObject is the entity itself.</summary>
    public class RecipeReferenceItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public object? OriginalObject { get; set; }
    }

    /// <summary>A screen or cash action a cashier may be allowed; Key is what the user record stores.</summary>
    public partial class CashierSectionOption : ObservableObject
    {
        public string Key { get; set; } = string.Empty;
        public string Display { get; set; } = string.Empty;
        [ObservableProperty] private bool isSelected;
    }
}
