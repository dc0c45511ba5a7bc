/*
 * Manages restaurant promotions. It loads promotions and active products from the database
 * context, backs an edit form with observable Edit* properties, and writes the checked form values
 * back as a new or updated Promotion. NewPromotion or EditPromotion fills the form and shows the
 * editor. SaveAsync then validates the input, serializes the days and combo groups, saves, and
 * updates the Promotions list. LoadAsync must fill ProductList first, because product selection
 * and every combo group editor are built from it. All commands share one context, and promotions
 * are loaded untracked, so Update and Remove attach them again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using RestaurantPOS.Client.Features.Sales;

namespace RestaurantPOS.Client.ViewModels;

public partial class PromotionsViewModel : ObservableObject
{
    /// <summary>
    /// Every load, delete, toggle and save in this view model goes through this one context.
    /// </summary>
    private readonly RestaurantDbContext _context;

    [ObservableProperty]
    private BulkObservableCollection<Promotion> _promotions = new();

    [ObservableProperty]
    private Promotion? _selectedPromotion;

    [ObservableProperty]
    private bool _isEditorVisible;

    // Props for edit form
    [ObservableProperty] private string _editorTitle = "Nueva Promoción";
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private PromotionType _editType;
    [ObservableProperty] private decimal _editDiscountValue;
    [ObservableProperty] private bool _editIsActive = true;
    [ObservableProperty] private DateTime? _editValidFrom = DateTime.Today;
    [ObservableProperty] private DateTime? _editValidTo = DateTime.Today.AddMonths(1);
    [ObservableProperty] private bool _editIsAutomatic = true;
    /// <summary>
    /// The seven day flags map to the ValidDays string through LoadDays and SerializeSelectedDays.
    /// </summary>
    [ObservableProperty] private bool _editMonday = true;
    [ObservableProperty] private bool _editTuesday = true;
    [ObservableProperty] private bool _editWednesday = true;
    [ObservableProperty] private bool _editThursday = true;
    [ObservableProperty] private bool _editFriday = true;
    [ObservableProperty] private bool _editSaturday = true;
    [ObservableProperty] private bool _editSunday = true;
    /// <summary>
    /// Together with EditPayQty this defaults to "buy 2, pay 1" for quantity-based promotions.
    /// </summary>
    [ObservableProperty] private int _editBuyQty = 2;
    [ObservableProperty] private int _editPayQty = 1;

    /// <summary>
    /// Holds one row per active product. Non-combo promotions use its checkboxes directly, and
    /// combo groups draw their product lists from it.
    /// </summary>
    public BulkObservableCollection<SelectableProduct> ProductList { get; } = new();
    public BulkObservableCollection<PromotionComboGroupEditor> ComboGroups { get; } = new();
    public ObservableCollection<PromotionTypeDisplay> PromotionTypes { get; } = new()
    {
        new() { Type = PromotionType.FixedAmountDiscount, Name = "Monto Fijo" },
        new() { Type = PromotionType.Combo, Name = "Combo" },
        new() { Type = PromotionType.QuantityBased, Name = "Promoción por Cantidad (NxM)" }
    };

    public PromotionsViewModel(RestaurantDbContext context)
    {
        _context = context;
    }

    [RelayCommand]
    public void AddComboGroup()
    {
        // Each new group lists the Product objects from ProductList and starts with quantity 1.
        ComboGroups.Add(new PromotionComboGroupEditor(ProductList.Select(item => item.Product), 1));
    }

    [RelayCommand]
    public void RemoveComboGroup(PromotionComboGroupEditor? group)
    {
        if (group != null)
            ComboGroups.Remove(group);
    }

    public async Task LoadAsync()
    {
        // AsNoTracking leaves these promotions unattached, so later Update and Remove calls attach
        // them to the context.
        var prom = await _context.Promotions
            .AsNoTracking()
            .ToListAsync();
        Promotions.ReplaceRange(prom);

        var products = await _context.Products
            .AsNoTracking()
            .Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .Select(p => new Product
            {
                Id = p.Id,
                Name = p.Name,
                Price = p.Price
            })
            .ToListAsync();
        ProductList.ReplaceRange(products.Select(p => new SelectableProduct 
        { 
            Product = p, 
            IsSelected = false,
            ComboQuantity = 1
        }));
    }

    [RelayCommand]
    public void NewPromotion()
    {
        SelectedPromotion = null;
        EditName = "";
        EditType = PromotionType.QuantityBased;
        EditDiscountValue = 0;
        EditIsActive = true;
        EditValidFrom = DateTime.Today;
        EditValidTo = DateTime.Today.AddMonths(1);
        EditIsAutomatic = true;
        EditBuyQty = 2;
        EditPayQty = 1;
        SetAllDays(true);
        // Clears groups left over from an earlier edit before the form starts fresh.
        ComboGroups.Clear();

        if (EditType == PromotionType.Combo)
            AddComboGroup();
        
        // Selections from the previous edit would otherwise carry over into the new promotion.
        foreach (var item in ProductList)
        {
            item.IsSelected = false;
            item.ComboQuantity = 1;
        }

        EditorTitle = "Nueva Promoción";
        IsEditorVisible = true;
    }

    [RelayCommand]
    public void EditPromotion(Promotion? p)
    {
        if (p == null) return;
        SelectedPromotion = p;
        EditName = p.Name;
        // If the value changes to Combo, OnEditTypeChanged may add an empty group here, but
        // ComboGroups.Clear below discards it before the parsed groups are added.
        EditType = p.Type;
        EditDiscountValue = p.DiscountValue;
        EditIsActive = p.IsActive;
        EditValidFrom = p.ValidFrom;
        EditValidTo = p.ValidTo;
        EditIsAutomatic = p.IsAutomatic;
        EditBuyQty = p.BuyQuantity;
        EditPayQty = p.PayQuantity;
        // Null or blank ValidDays turns on all seven days.
        LoadDays(p.ValidDays);
        
        ComboGroups.Clear();
        
        foreach (var item in ProductList)
        {
            item.IsSelected = false;
            item.ComboQuantity = 1;
        }

        if (p.Type == PromotionType.Combo)
        {
            // Each parsed group carries a Quantity and the ProductIds that can fill it.
            var groups = PromotionRuleParser.ParseComboGroups(p);
            foreach (var group in groups)
            {
                var editor = new PromotionComboGroupEditor(ProductList.Select(item => item.Product), group.Quantity);
                // Only the products of this group are checked in its own editor.
                foreach (var item in editor.Products)
                    item.IsSelected = group.ProductIds.Contains(item.Product.Id);
                ComboGroups.Add(editor);
            }

            // ProductList also shows the union of all combo products, so both views agree.
            var selectedComboProductIds = groups.SelectMany(group => group.ProductIds).ToHashSet();
            foreach (var item in ProductList)
                item.IsSelected = selectedComboProductIds.Contains(item.Product.Id);
        }
        else if (!string.IsNullOrEmpty(p.ApplicableProductIds))
        {
            // Para otros tipos, simplemente seleccionar esos productos (sin cantidad)
            var ids = p.ApplicableProductIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
            foreach (var item in ProductList)
            {
                if (ids.Contains(item.Product.Id))
                {
                    item.IsSelected = true;
                }
            }
        }

        EditorTitle = "Editar Promoción";
        IsEditorVisible = true;
    }

    [RelayCommand]
    public async Task DeletePromotion(Promotion? p)
    {
        if (p == null) return;
        // Only a Yes answer deletes; any other answer leaves everything unchanged.
        if (System.Windows.MessageBox.Show($"¿Eliminar promoción '{p.Name}'?", "Confirmar", 
            System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
        {
            // The list entry is removed only after SaveChangesAsync completes.
            _context.Promotions.Remove(p);
            await _context.SaveChangesAsync();
            Promotions.Remove(p);
        }
    }

    [RelayCommand]
    public async Task ToggleActive(Promotion? p)
    {
        if (p == null) return;
        p.IsActive = !p.IsActive;
        // Update attaches the untracked instance and marks it modified, so all its columns are
        // written.
        _context.Promotions.Update(p);
        await _context.SaveChangesAsync();
        var i = Promotions.IndexOf(p);
        // Re-sets the same object at its index so the bound row refreshes.
        if (i >= 0) Promotions[i] = p;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // Every check below shows a message and returns, leaving the editor open and nothing
        // saved.
        if (string.IsNullOrWhiteSpace(EditName))
        {
            System.Windows.MessageBox.Show("El nombre es requerido.");
            return;
        }

        // Dates are compared only when both are set, and time parts are ignored. A null on either
        // side passes this check.
        if (EditValidFrom.HasValue && EditValidTo.HasValue && EditValidTo.Value.Date < EditValidFrom.Value.Date)
        {
            System.Windows.MessageBox.Show("La fecha final no puede ser anterior a la fecha inicial.");
            return;
        }

        List<PromotionComboGroup> comboGroups = new();

        if (EditType == PromotionType.Combo)
        {
            // Tracks product ids across all groups of this combo.
            var seenProducts = new HashSet<int>();
            foreach (var group in ComboGroups)
            {
                var productIds = group.Products
                    .Where(item => item.IsSelected)
                    .Select(item => item.Product.Id)
                    .Distinct()
                    .ToList();

                // Rejects the whole save if any group has no quantity or no chosen product.
                if (group.Quantity <= 0 || productIds.Count == 0)
                {
                    System.Windows.MessageBox.Show("Cada grupo del combo debe tener una cantidad mayor a cero y al menos un producto alternativo.");
                    return;
                }

                // HashSet.Add returns false for an id already seen in an earlier group; repeats
                // inside one group were removed by Distinct. Example: groups {4,5} and {5} fail
                // when the second group is checked.
                if (productIds.Any(id => !seenProducts.Add(id)))
                {
                    System.Windows.MessageBox.Show("Un producto no puede estar en más de un grupo del mismo combo.");
                    return;
                }

                comboGroups.Add(new PromotionComboGroup
                {
                    Quantity = group.Quantity,
                    ProductIds = productIds
                });
            }
        }

        var selectedItems = ProductList.Where(p => p.IsSelected).ToList();
        // For combos the product list is the union of the group selections, and ProductList
        // checkboxes are ignored. Other types use the ProductList checkboxes.
        var productsList = EditType == PromotionType.Combo
            ? comboGroups.SelectMany(group => group.ProductIds).Distinct().ToList()
            : selectedItems.Select(p => p.Product.Id).Distinct().ToList();

        if (productsList.Count == 0)
        {
            System.Windows.MessageBox.Show("Selecciona al menos un producto para la promoción.");
            return;
        }

        // Negative values are rejected for every type. The combo check below also requires the
        // value, its price, to be above zero.
        if (EditDiscountValue < 0)
        {
            System.Windows.MessageBox.Show("El importe de la promoción no puede ser negativo.");
            return;
        }

        if (EditType == PromotionType.Combo && EditDiscountValue <= 0)
        {
            System.Windows.MessageBox.Show("El precio del combo debe ser mayor a cero.");
            return;
        }

        // Buy 3, pay 2 passes; buy 2, pay 3 or any zero is rejected. BuyQty and PayQty are still
        // stored for other types.
        if (EditType == PromotionType.QuantityBased && (EditBuyQty <= 0 || EditPayQty <= 0 || EditPayQty > EditBuyQty))
        {
            System.Windows.MessageBox.Show("En una promoción por cantidad, comprar y pagar deben ser mayores a cero, y pagar no puede superar comprar.");
            return;
        }

        // Monday to Sunday order, matching SerializeSelectedDays.
        bool[] selectedDays = [EditMonday, EditTuesday, EditWednesday, EditThursday, EditFriday, EditSaturday, EditSunday];
        if (!selectedDays.Any(day => day))
        {
            System.Windows.MessageBox.Show("Selecciona al menos un día de aplicación.");
            return;
        }

        var validDays = SerializeSelectedDays();

        if (SelectedPromotion == null)
        {
            // Product quantities are serialized only for combos and set to null otherwise;
            // CreatedAt uses local time.
            var newPromo = new Promotion
            {
                Name = EditName,
                Type = EditType,
                DiscountValue = EditDiscountValue,
                IsActive = EditIsActive,
                ValidFrom = EditValidFrom,
                ValidTo = EditValidTo,
                ValidDays = validDays,
                IsAutomatic = EditIsAutomatic,
                BuyQuantity = EditBuyQty,
                PayQuantity = EditPayQty,
                ApplicableProductIds = string.Join(",", productsList),
                ApplicableProductQuantities = EditType == PromotionType.Combo
                    ? PromotionRuleParser.SerializeComboGroups(comboGroups)
                    : null,
                CreatedAt = DateTime.Now
            };
            _context.Promotions.Add(newPromo);
            await _context.SaveChangesAsync();
            // The list gets the new promotion only after the save completes.
            Promotions.Add(newPromo);
        }
        else
        {
            // These assignments change the object shown in the Promotions list directly, before
            // the save runs.
            SelectedPromotion.Name = EditName;
            SelectedPromotion.Type = EditType;
            SelectedPromotion.DiscountValue = EditDiscountValue;
            SelectedPromotion.IsActive = EditIsActive;
            SelectedPromotion.ValidFrom = EditValidFrom;
            SelectedPromotion.ValidTo = EditValidTo;
            SelectedPromotion.ValidDays = validDays;
            SelectedPromotion.IsAutomatic = EditIsAutomatic;
            SelectedPromotion.BuyQuantity = EditBuyQty;
            SelectedPromotion.PayQuantity = EditPayQty;
            SelectedPromotion.ApplicableProductIds = string.Join(",", productsList);
            SelectedPromotion.ApplicableProductQuantities = EditType == PromotionType.Combo
                ? PromotionRuleParser.SerializeComboGroups(comboGroups)
                : null;

            _context.Promotions.Update(SelectedPromotion);
            await _context.SaveChangesAsync();
            var i = Promotions.IndexOf(SelectedPromotion);
            if (i >= 0) Promotions[i] = SelectedPromotion;
        }

        // The editor closes only when every check has passed and the save has completed.
        IsEditorVisible = false;
    }

    [RelayCommand]
    public void CancelEdit()
    {
        // Edit fields are left as they are; the next NewPromotion or EditPromotion call resets
        // them.
        IsEditorVisible = false;
    }

    partial void OnEditTypeChanged(PromotionType value)
    {
        // Switching to Combo with no groups adds one, so the form always has a group to fill.
        if (value == PromotionType.Combo && ComboGroups.Count == 0)
            AddComboGroup();
    }

    private void LoadDays(string? days)
    {
        // Null or blank input means every day; otherwise all days start off and only the matched
        // ones are turned on.
        SetAllDays(string.IsNullOrWhiteSpace(days));

        if (string.IsNullOrWhiteSpace(days))
            return;

        // Tokens may be split by commas, semicolons, pipes or spaces and are compared in lower
        // case. English and Spanish names and abbreviations both match, and unknown tokens are
        // ignored. Example: "Mon, Wed|sáb" turns on Monday, Wednesday and Saturday.
        var normalizedDays = days
            .Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => value.ToLowerInvariant())
            .ToHashSet();

        EditMonday = normalizedDays.Overlaps(new[] { "mon", "monday", "lun", "lunes" });
        EditTuesday = normalizedDays.Overlaps(new[] { "tue", "tues", "tuesday", "mar", "martes" });
        EditWednesday = normalizedDays.Overlaps(new[] { "wed", "wednesday", "mié", "mie", "miércoles", "miercoles" });
        EditThursday = normalizedDays.Overlaps(new[] { "thu", "thur", "thurs", "thursday", "jue", "jueves" });
        EditFriday = normalizedDays.Overlaps(new[] { "fri", "friday", "vie", "viernes" });
        EditSaturday = normalizedDays.Overlaps(new[] { "sat", "saturday", "sáb", "sab", "sábado", "sabado" });
        EditSunday = normalizedDays.Overlaps(new[] { "sun", "sunday", "dom", "domingo" });
    }

    private void SetAllDays(bool value)
    {
        EditMonday = EditTuesday = EditWednesday = EditThursday = EditFriday = EditSaturday = EditSunday = value;
    }

    private string? SerializeSelectedDays()
    {
        // All seven days selected is stored as null, which LoadDays reads back as every day.
        if (EditMonday && EditTuesday && EditWednesday && EditThursday && EditFriday && EditSaturday && EditSunday)
            return null;

        var days = new List<string>();
        if (EditMonday) days.Add("Mon");
        if (EditTuesday) days.Add("Tue");
        if (EditWednesday) days.Add("Wed");
        if (EditThursday) days.Add("Thu");
        if (EditFriday) days.Add("Fri");
        if (EditSaturday) days.Add("Sat");
        if (EditSunday) days.Add("Sun");

        // Example: Monday and Friday selected gives "Mon,Fri", which LoadDays parses back into the
        // same flags.
        return string.Join(",", days);
    }
}
