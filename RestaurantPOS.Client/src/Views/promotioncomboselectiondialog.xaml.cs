/*
 * Lets the user fill a promotion combo. Each incoming group becomes a header plus one selection
 * slot for each unit of its quantity, and every slot offers the group's products sorted by name.
 * Confirm stays blocked until every slot holds a product. Afterwards the caller reads
 * SelectedProductIds, one id per filled slot in group order.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Views;

public partial class PromotionComboSelectionDialog : Window
{
    public sealed class ComboSelectionGroup
    {
        public string Header { get; init; } = string.Empty;
        public ObservableCollection<ComboSelectionSlot> Slots { get; } = new();
    }

    public sealed class ComboSelectionSlot : INotifyPropertyChanged
    {
        /// <summary>
        /// The setter compares by reference, so assigning a different Product object with the same
        /// Id still raises a change notice.
        /// </summary>
        private Product? _selectedProduct;

        /// <summary>
        /// All slots of one group share the same options list instance.
        /// </summary>
        public List<Product> Options { get; init; } = new();

        public Product? SelectedProduct
        {
            get => _selectedProduct;
            set
            {
                if (ReferenceEquals(_selectedProduct, value))
                    return;

                _selectedProduct = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedProduct)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public ObservableCollection<ComboSelectionGroup> Groups { get; } = new();

    public PromotionComboSelectionDialog(
        string promotionName,
        IEnumerable<(int Quantity, IEnumerable<Product> Products)> groups)
    {
        InitializeComponent();
        PromotionNameText.Text = promotionName;

        // groupIndex counts from 1 and is used only to number the headers.
        var groupIndex = 0;
        foreach (var group in groups)
        {
            groupIndex++;
            var options = group.Products
                .OrderBy(product => product.Name)
                .ToList();

            var groupVm = new ComboSelectionGroup
            {
                Header = $"Grupo {groupIndex} · elige {group.Quantity} producto(s)"
            };

            // A quantity of 0 or less adds no slots. Such a group then fails the check in
            // OnConfirmClick, so the combo cannot be confirmed.
            for (var i = 0; i < group.Quantity; i++)
            {
                groupVm.Slots.Add(new ComboSelectionSlot
                {
                    Options = options
                });
            }

            Groups.Add(groupVm);
        }

        DataContext = this;
    }

    /// <summary>
    /// Empty slots map to 0 and are dropped, as is any product whose Id is 0 or negative. A product
    /// chosen in two slots appears twice.
    /// </summary>
    public List<int> SelectedProductIds =>
        Groups
            .SelectMany(group => group.Slots)
            .Select(slot => slot.SelectedProduct?.Id ?? 0)
            .Where(id => id > 0)
            .ToList();

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // Fails when there are no groups, when a group has no slots, or when any slot is empty.
        // The message goes to ValidationText and the dialog stays open.
        if (Groups.Count == 0 || Groups.Any(group => group.Slots.Count == 0 || group.Slots.Any(slot => slot.SelectedProduct is null)))
        {
            ValidationText.Text = "Selecciona una opción en cada espacio para completar el combo.";
            return;
        }

        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to false ends the modal dialog as cancelled.
        DialogResult = false;
    }
}
