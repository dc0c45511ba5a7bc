/*
 * Wraps products in observable rows with a selection flag and a per-product quantity, and gathers
 * those rows with a group quantity into a combo group editor.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class SelectableProduct : ObservableObject
    {
        [ObservableProperty]
        private bool _isSelected;

        public Product Product { get; set; } = null!;

        [ObservableProperty]
        private int _comboQuantity = 1;
    }

    public partial class PromotionComboGroupEditor : ObservableObject
    {
        [ObservableProperty]
        private int _quantity = 1;

        public BulkObservableCollection<SelectableProduct> Products { get; } = new();

        public PromotionComboGroupEditor(
            IEnumerable<Product> products,
            int quantity = 1)
        {
            // Quantities below one, such as 0 or -3, are raised to 1.
            Quantity = Math.Max(1, quantity);
            // Each product gets a new unselected row with combo quantity 1, ordered by product
            // name.
            Products.ReplaceRange(products
                .OrderBy(product => product.Name)
                .Select(product => new SelectableProduct { Product = product }));
        }

    }
}
