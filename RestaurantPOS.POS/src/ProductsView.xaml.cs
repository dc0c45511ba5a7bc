/*
 * A WPF view for maintaining the menu products of the first restaurant the restaurant service
 * returns. On load it fills the category list, then the products with a short text of sizes for
 * each one, then the add-on groups, and finally resets the editor. Products are kept in full in
 * _allProducts, and each change of search, category or availability rebuilds the grouped _products
 * list from them. Selecting a row copies that product into the editor and sets _selectedProduct,
 * which decides whether saving creates a product (null) or updates one. A save writes the product,
 * replaces its price variants, stores its ticked add-on groups and reloads the list.
 */
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace RestaurantPOS.POS.Views;

public partial class ProductsView : UserControl
{
    /// <summary>
    /// Add-on groups of the current restaurant, replaced in full by LoadAddOnGroupsAsync.
    /// ShowAddOnLinks builds one checkbox per entry.
    /// </summary>
    private readonly IAddOnService _addOnService;
    private readonly IPriceChangeService _priceChangeService;
    private List<AddOnGroup> _addOnGroups = new();
    /// <summary>
    /// Maps each add-on group id to the checkbox ShowAddOnLinks created for it. It is cleared and
    /// refilled on every rebuild, and TickedAddOnGroups reads the tick state from it.
    /// </summary>
    private readonly Dictionary<Guid, CheckBox> _addOnBoxes = new();
    private readonly IRestaurantService _restaurantService;
    private readonly IProductService _productService;
    private readonly IProductCategoryService _productCategoryService;
    private readonly IProductPriceVariantService _productPriceVariantService;
    /// <summary>
    /// Rows bound to ProductsList through a grouped collection view. It holds the filtered products
    /// plus placeholder rows for empty categories, and ApplyProductFilters rebuilds it each time.
    /// </summary>
    private readonly ObservableCollection<ProductDisplayItem> _products = new();
    /// <summary>
    /// Every loaded product of the restaurant, in load order (available first, then by category,
    /// then by name). Filtering never removes anything from this list.
    /// </summary>
    private readonly List<Product> _allProducts = new();
    /// <summary>
    /// Product id mapped to a " • "-joined list of its active size labels, built during
    /// LoadProductsAsync and shown in each row.
    /// </summary>
    private readonly Dictionary<Guid, string> _productVariantSummaries = new();
    /// <summary>
    /// All categories of the restaurant, inactive ones included, sorted by SortOrder then Name.
    /// Only the active ones reach the editor's category combo and the filter combo.
    /// </summary>
    private readonly List<ProductCategory> _categories = new();
    private Restaurant? _currentRestaurant;
    private readonly IMenuDetailsService _menuDetailsService;
    /// <summary>
    /// Product shown in the editor. Null means the editor holds a new, unsaved product, so a save
    /// creates one instead of updating.
    /// </summary>
    private Product? _selectedProduct;
    /// <summary>
    /// Size/price rows bound to PriceVariantsList. ClearEditor leaves one empty "Standard" row, and
    /// saving needs at least one row.
    /// </summary>
    private readonly ObservableCollection<PriceVariantEditorItem> _priceVariants = new();

    /// <summary>
    /// One editable size row. Prices are kept as typed text and are only parsed and checked when
    /// the product is saved.
    /// </summary>
    private sealed class PriceVariantEditorItem
    {
        /// <summary>
        /// Null for rows added in the editor. A new Guid is assigned when the row is saved.
        /// </summary>
        public Guid? Id { get; set; }
        public string Label { get; set; } = string.Empty;
        public string RestaurantPriceText { get; set; } = string.Empty;
        public string TakeAwayPriceText { get; set; } = string.Empty;
        public string DeliveryPriceText { get; set; } = string.Empty;
        public int SortOrder { get; set; }
    }

    /// <summary>
    /// One row of the product list. Category is the grouping key of the list view.
    /// </summary>
    private class ProductDisplayItem
    {
        /// <summary>
        /// Left at its null! default on placeholder rows. Code must check IsPlaceholder before
        /// reading it.
        /// </summary>
        public Product Product { get; set; } = null!;
        public string Name { get; set; } = string.Empty;
        public string ProductNumberText { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        /// <summary>
        /// False rows cannot be edited: selecting one clears the editor instead of loading the
        /// product.
        /// </summary>
        public bool IsCategoryActive { get; set; } = true;
        public string RestaurantPriceText { get; set; } = string.Empty;
        public string TakeAwayPriceText { get; set; } = string.Empty;
        public string DeliveryPriceText { get; set; } = string.Empty;
        public string VariantSummaryText { get; set; } = string.Empty;
        public string AvailabilityText { get; set; } = string.Empty;
        /// <summary>
        /// True for a row that stands only for a category with no products, so the category still
        /// shows up as a group.
        /// </summary>
        public bool IsPlaceholder { get; set; }
    }

    /// <summary>
    /// Does nothing without a restaurant. It does not rebuild the checkboxes, so callers follow it
    /// with ShowAddOnLinks or ShowProductAddOnsAsync.
    /// </summary>
    private async Task LoadAddOnGroupsAsync()
    {
        if (_currentRestaurant is null) return;
        var groups = await _addOnService.GetGroupsAsync(_currentRestaurant.Id);
        _addOnGroups = groups.ToList();
    }

    /// <summary>
    /// Ticks the groups stored for the product. If the lookup throws, every box is shown unticked
    /// instead of reporting the error.
    /// </summary>
    private async Task ShowProductAddOnsAsync(Guid productId)
    {
        try
        {
            var ticked = await _addOnService.GetGroupIdsForProductAsync(productId);
            ShowAddOnLinks(ticked);
        }
        catch (Exception)
        {
            ShowAddOnLinks(Array.Empty<Guid>());
        }
    }

    /// <summary>
    /// Rebuilds the add-on panel from _addOnGroups, ticking the ids in ticked. Ids that match no
    /// loaded group are ignored.
    /// </summary>
    private void ShowAddOnLinks(IReadOnlyCollection<Guid> ticked)
    {
        // Both the panel and the lookup map are cleared together, so _addOnBoxes only ever holds
        // the boxes currently on screen.
        AddOnLinksPanel.Children.Clear();
        _addOnBoxes.Clear();
        AddOnLinksPanel.Children.Add(new TextBlock
        {
            Text = CustomerCardText.T("Add-ons asked for when sold", "Zusatzartikel beim Verkauf", "الإضافات عند البيع"),
            FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = CustomerCardText.Brush("#2A241F"),
            Margin = new Thickness(0, 4, 0, 6)
        });
        // With no groups the panel shows only the hint text and _addOnBoxes stays empty.
        // TickedAddOnGroups then returns an empty list, and saving clears the product's links.
        if (_addOnGroups.Count == 0)
        {
            AddOnLinksPanel.Children.Add(new TextBlock
            {
                Text = CustomerCardText.T(
                    "No add-on groups yet. Create them with the “Add-ons” button above the list (e.g. crust, extras, sauces).",
                    "Noch keine Zusatzgruppen. Mit der Schaltfläche „Zusatzartikel“ über der Liste anlegen (z. B. Boden, Extras, Soßen).",
                    "لا توجد مجموعات إضافات بعد. أنشئها من زر «الإضافات» فوق القائمة (مثلاً: العجينة، إضافات، صلصات)."),
                FontSize = 13,
                Foreground = CustomerCardText.Brush("#6E645A"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        var u = 0;
        foreach (var g in _addOnGroups)
        {
            var line = new TextBlock { TextWrapping = TextWrapping.Wrap };
            line.Inlines.Add(new Run(g.Name) { FontWeight = FontWeights.SemiBold });
            // Shows the group rule and at most the first four option names. For example, options
            // A, B, C, D, E show as "A, B, C, D …", while exactly four show without the ellipsis.
            line.Inlines.Add(new Run($"  {GroupRule(g)} · "
                + string.Join(", ", g.Options.Take(4).Select(o => o.Name))
                + (g.Options.Count > 4 ? " …" : string.Empty))
                { Foreground = CustomerCardText.Brush("#6E645A"), FontSize = 13 });
            var box = new CheckBox
            {
                Content = line,
                IsChecked = ticked.Contains(g.Id),
                FontSize = 14.5,
                Margin = new Thickness(0, 3, 0, 3)
            };
            // Automation ids run AddOnLink0, AddOnLink1, … in the order of _addOnGroups, so they
            // change whenever groups are added or reordered.
            AutomationProperties.SetAutomationId(box, "AddOnLink" + u++);
            _addOnBoxes[g.Id] = box;
            AddOnLinksPanel.Children.Add(box);
        }
    }

    /// <summary>
    /// Builds the short selection rule shown beside a group name. Optional groups show only the
    /// maximum: MaxSelect 1 gives "optional, at most 1" and 3 gives "optional, up to 3". Mandatory
    /// groups with MaxSelect 1 show "required, choose 1", and otherwise the range, e.g. Min 1 / Max
    /// 2 gives "required, 1–2". The texts are passed in English, German and Arabic.
    /// </summary>
    internal static string GroupRule(AddOnGroup group)
    {
        if (!group.IsMandatory)
        {
            return group.MaxSelect == 1
                ? CustomerCardText.T("optional, at most 1", "optional, höchstens 1", "اختياري، واحد كحد أقصى")
                : CustomerCardText.T($"optional, up to {group.MaxSelect}", $"optional, bis zu {group.MaxSelect}", $"اختياري، حتى {group.MaxSelect}");
        }
        return group.MaxSelect == 1
            ? CustomerCardText.T("required, choose 1", "Pflicht, 1 auswählen", "إلزامي، اختر واحداً")
            : CustomerCardText.T($"required, {group.MinSelect}–{group.MaxSelect}", $"Pflicht, {group.MinSelect}–{group.MaxSelect}", $"إلزامي، {group.MinSelect}–{group.MaxSelect}");
    }

    /// <summary>
    /// Returns the ids of checked boxes in group order. A group with no box (e.g. added after the
    /// last rebuild) counts as unticked.
    /// </summary>
    private List<Guid> TickedAddOnGroups()
    {
        return _addOnGroups.Where(g => _addOnBoxes.TryGetValue(g.Id, out var box) && box.IsChecked == true)
            .Select(g => g.Id).ToList();
    }

    /// <summary>
    /// Opens the group editor as a modal dialog, then reloads the groups and rebuilds the
    /// checkboxes, because groups may have been added, renamed or deleted.
    /// </summary>
    private async void AddOnGroupsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;
        // Keep whatever is ticked for the open product while groups are edited.
        var ticked = TickedAddOnGroups();
        // The ticks were read before the dialog because the rebuild after it discards the existing
        // checkboxes.
        var window = new AddOnGroupsWindow(_addOnService, _currentRestaurant.Id, _categories)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        try
        {
            await LoadAddOnGroupsAsync();
            // For a selected product the stored links are loaded again, so ticks made since
            // selecting it are replaced. Without a product the captured ticks are put back on the
            // groups that still exist.
            if (_selectedProduct is not null)
                await ShowProductAddOnsAsync(_selectedProduct.Id);
            else
                ShowAddOnLinks(ticked);
        }
        catch (Exception ex)
        {
            MessageBox.Show(MenuText.T(ex.Message), L("Products_ErrorTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the bulk price change dialog. The editor is cleared and the list reloaded only when
    /// the dialog reports a change, so no prices from before the change stay in the editor.
    /// </summary>
    private async void PriceChangeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;
        var window = new PriceChangeWindow(_priceChangeService, _currentRestaurant.Id, _categories)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        if (window.Changed)
        {
            ClearEditor();
            await LoadProductsAsync();
        }
    }

    /// <summary>
    /// Takes its services from the given provider and wires all handlers. Nothing is loaded here,
    /// because data loading waits for the Loaded event.
    /// </summary>
    public ProductsView(IServiceProvider serviceProvider)
    {
        InitializeComponent();
        // Fixes the WPF language of this control to en-US, which sets the culture its bindings
        // format with, independent of the UI language chosen below.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
        // Right-to-left layout is used only when the current language is "ar".
        FlowDirection = Localization.LocalizationManager.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        PriceVariantsList.ItemsSource = _priceVariants;
        _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
        _productService = serviceProvider.GetRequiredService<IProductService>();
        _productCategoryService = serviceProvider.GetRequiredService<IProductCategoryService>();
        _productPriceVariantService = serviceProvider.GetRequiredService<IProductPriceVariantService>();
        _addOnService = serviceProvider.GetRequiredService<IAddOnService>();
        _priceChangeService = serviceProvider.GetRequiredService<IPriceChangeService>();
        _menuDetailsService = serviceProvider.GetRequiredService<IMenuDetailsService>();

        // Grouping the default view of _products by Category makes each distinct category name its
        // own group, placeholder rows included.
        var productView = CollectionViewSource.GetDefaultView(_products);
        productView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ProductDisplayItem.Category)));
        ProductsList.ItemsSource = productView;

        Loaded += ProductsView_Loaded;
        ProductsList.SelectionChanged += ProductsList_SelectionChanged;
        NewProductButton.Click += NewProductButton_Click;
        ManageCategoriesButton.Click += ManageCategoriesButton_Click;
        SaveProductButton.Click += SaveProductButton_Click;
        DeleteProductButton.Click += DeleteProductButton_Click;
        SearchTextBox.TextChanged += SearchTextBox_TextChanged;
        AvailabilityFilterComboBox.SelectionChanged += AvailabilityFilterComboBox_SelectionChanged;
        CategoryFilterComboBox.SelectionChanged += CategoryFilterComboBox_SelectionChanged;
        // Checkbox toggling does not raise SelectionChanged on the combo, so wire it here.
        ApplyVatCheckBox.Checked += ApplyVatCheckBox_Changed;
        ApplyVatCheckBox.Unchecked += ApplyVatCheckBox_Changed;
    }

    /// <summary>
    /// Runs on each Loaded event. Without any restaurant it warns and disables save and delete, and
    /// leaves all lists empty.
    /// </summary>
    private async void ProductsView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var restaurants = await _restaurantService.GetAllAsync();
            // Only the first restaurant is used. Every later load and save is scoped to its id.
            _currentRestaurant = restaurants.FirstOrDefault();

            if (_currentRestaurant is null)
            {
                MessageBox.Show(L("Products_NoRestaurant"), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                SaveProductButton.IsEnabled = false;
                DeleteProductButton.IsEnabled = false;
                return;
            }

            // The order matters. Products need _categories for their names and for the filter
            // combo, and ClearEditor builds the add-on checkboxes from _addOnGroups, so both must
            // be loaded first.
            await LoadCategoriesAsync();
            await LoadProductsAsync();
            await LoadAddOnGroupsAsync();
            ClearEditor();
        }
        catch (Exception ex)
        {
            MessageBox.Show(L("Products_LoadError") + "\n\n" + MenuText.T(ex.Message), L("Products_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Keeps every category in _categories but offers only active ones in the editor combo. A
    /// product can therefore sit in an inactive category that cannot be chosen for new saves.
    /// </summary>
    private async Task LoadCategoriesAsync()
    {
        if (_currentRestaurant is null)
            return;

        var loaded = (await _productCategoryService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.Name)
            .ToList();

        _categories.Clear();
        _categories.AddRange(loaded);

        CategoryComboBox.ItemsSource = _categories
            .Where(c => c.IsActive)
            .ToList();
    }

    /// <summary>
    /// Reloads all products, rebuilds the size summaries and the category filter, and reapplies the
    /// filters. It makes one variant request per product, in sequence.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        if (_currentRestaurant is null)
            return;

        var loadedProducts = (await _productService.GetByRestaurantIdAsync(_currentRestaurant.Id))
            .OrderByDescending(p => p.IsAvailable)
            .ThenBy(p => p.Category)
            .ThenBy(p => p.Name)
            .ToList();

        _allProducts.Clear();
        _allProducts.AddRange(loadedProducts);

        _productVariantSummaries.Clear();
        foreach (var product in loadedProducts)
        {
            var loadedVariants = (await _productPriceVariantService.GetByProductIdAsync(product.Id))
                .Where(v => v.IsActive)
                .OrderBy(v => v.SortOrder)
                .ToList();

            // Only active variants count, in SortOrder. For example, "Small" and "Large" give
            // "Small • Large", and a product with no active variant shows "Standard". The label
            // "Standard" is passed through MenuText.T like the fallback.
            _productVariantSummaries[product.Id] = loadedVariants.Count > 0
                ? string.Join(" • ", loadedVariants.Select(v =>
                    v.Label == "Standard" ? MenuText.T("Standard") : v.Label))
                : MenuText.T("Standard");
        }

        // The filter list is rebuilt from active categories, and resetting it to index 0 ("all
        // categories") means every reload drops a category filter the user had chosen.
        CategoryFilterComboBox.Items.Clear();
        CategoryFilterComboBox.Items.Add(L("Products_AllCategories"));
        foreach (var cat in _categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
            CategoryFilterComboBox.Items.Add(cat.Name);
        CategoryFilterComboBox.SelectedIndex = 0;

        // Rebuilds the rows even when the combo changes above already did, so the list always
        // matches the new data.
        ApplyProductFilters();
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyProductFilters();
    }

    private void AvailabilityFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyProductFilters();
    }

    private void CategoryFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyProductFilters();
    }

    /// <summary>
    /// Walks the whole visual tree below parent depth-first and opens or closes every Expander
    /// named "CategoryExpander". It keeps descending into the children of a matched expander, so
    /// nested ones are set as well.
    /// </summary>
    private static void SetCategoryExpanders(DependencyObject parent, bool isExpanded)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is Expander exp && exp.Name == "CategoryExpander")
            {
                exp.IsExpanded = isExpanded;
            }
            SetCategoryExpanders(child, isExpanded);
        }
    }

    /// <summary>
    /// Builds the visible rows from _allProducts. Search, category and availability filters are
    /// applied one after another and all must match.
    /// </summary>
    private void ApplyProductFilters()
    {
        // Returns without change while either control is still unset.
        if (SearchTextBox is null || AvailabilityFilterComboBox is null)
            return;

        var searchText = SearchTextBox.Text.Trim();

        IEnumerable<Product> filteredProducts = _allProducts;

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Search is a case-insensitive substring match on the name, the shown category name or
            // the product number. For example, "12" finds #12, #120 and "Menu 12".
            filteredProducts = filteredProducts.Where(p =>
                p.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                GetCategoryName(p).Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                (p.ProductNumber.HasValue && p.ProductNumber.Value.ToString(CultureInfo.InvariantCulture).Contains(searchText, StringComparison.OrdinalIgnoreCase)));
        }

        // Index 0 is the "all categories" entry. Any other selection is compared by name, ignoring
        // case, against the product's stored Category text, not against GetCategoryName.
        if (CategoryFilterComboBox.SelectedIndex > 0 &&
            CategoryFilterComboBox.SelectedItem is string selectedCategory)
        {
            filteredProducts = filteredProducts.Where(p =>
                string.Equals(p.Category, selectedCategory, StringComparison.OrdinalIgnoreCase));
        }

        // Index 1 keeps available products and index 2 keeps unavailable ones. Any other index
        // keeps both.
        if (AvailabilityFilterComboBox.SelectedIndex == 1)
        {
            filteredProducts = filteredProducts.Where(p => p.IsAvailable);
        }
        else if (AvailabilityFilterComboBox.SelectedIndex == 2)
        {
            filteredProducts = filteredProducts.Where(p => !p.IsAvailable);
        }

        _products.Clear();
        foreach (var product in filteredProducts)
        {
            _products.Add(new ProductDisplayItem
            {
                Product = product,
                Name = product.Name,
                ProductNumberText = product.ProductNumber.HasValue ? $"#{product.ProductNumber}" : string.Empty,
                Category = GetCategoryName(product),
                IsCategoryActive = IsProductCategoryActive(product),
                VariantSummaryText = _productVariantSummaries.TryGetValue(product.Id, out var summary)
                    ? summary
                    : MenuText.T("Standard"),
                AvailabilityText = product.IsAvailable ? L("Products_Available") : L("Products_Unavailable")
            });
        }

        // Show categories that have no products yet so they appear in the list below the
        // last product (instead of leaving the whole left panel empty).
        if (string.IsNullOrWhiteSpace(searchText) && AvailabilityFilterComboBox.SelectedIndex == 0)
        {
            // A category counts as empty when no product points to it, by id, or by name for
            // products that have no CategoryId. This check uses _allProducts, so a category
            // emptied only by the filters gets no placeholder.
            foreach (var cat in _categories.Where(c =>
                !_allProducts.Any(p =>
                    (p.CategoryId.HasValue && p.CategoryId.Value == c.Id) ||
                    (!p.CategoryId.HasValue && string.Equals(p.Category, c.Name, StringComparison.OrdinalIgnoreCase)))))
            {
                // With a category filter set, only the placeholder of that category is kept.
                // Inactive categories are not in the filter combo, so their placeholders only
                // appear under "all categories".
                if (CategoryFilterComboBox.SelectedIndex > 0 &&
                    !Equals(CategoryFilterComboBox.SelectedItem, cat.Name))
                    continue;

                _products.Add(new ProductDisplayItem
                {
                    Category = cat.Name,
                    IsCategoryActive = cat.IsActive,
                    IsPlaceholder = true
                });
            }
        }


    }

    /// <summary>
    /// Copies the selected product into the editor, then loads its sizes and add-on links. Null
    /// selections and non-product items are ignored.
    /// </summary>
    private async void ProductsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProductsList.SelectedItem is not ProductDisplayItem displayItem) return;
        // Placeholder rows and products in inactive categories cannot be edited. Selecting one
        // clears the editor and _selectedProduct.
        if (!displayItem.IsCategoryActive || displayItem.IsPlaceholder)
        {
            ClearEditor();
            return;
        }

        _selectedProduct = displayItem.Product;

        ProductNameTextBox.Text = _selectedProduct.Name;
        ProductNumberTextBox.Text = _selectedProduct.ProductNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        BarcodeTextBox.Text = _selectedProduct.Barcode ?? string.Empty;

        // The combo is matched by Id against active categories only. A product without a
        // CategoryId is matched by its stored category name instead.
        CategoryComboBox.SelectedValue = _selectedProduct.CategoryId
            ?? _categories.FirstOrDefault(c => c.IsActive && string.Equals(c.Name, _selectedProduct.Category, StringComparison.OrdinalIgnoreCase))?.Id;

        // Prices are written with the current culture, the same culture TryParsePrice tries first
        // when reading them back.
        PriceTextBox.Text = _selectedProduct.Price.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture);
        TakeAwayPriceTextBox.Text = _selectedProduct.TakeAwayPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture);

        IsAvailableCheckBox.IsChecked = _selectedProduct.IsAvailable;
        // A rate above zero counts as VAT applied. Index 0 stands for 7% and index 1 for 19% (see
        // GetSelectedTaxRate), so any other rate, 0 included, shows as 19%.
        ApplyVatCheckBox.IsChecked = _selectedProduct.TaxRate > 0m;
        TaxRateComboBox.SelectedIndex = _selectedProduct.TaxRate == 7m ? 0 : 1;
        UpdateVatControls();

        try
        {
            // If the sizes fail to load, the method stops before the add-on links and button
            // states are updated.
            await LoadPriceVariantsAsync(_selectedProduct.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(L("Products_LoadError") + "\n\n" + MenuText.T(ex.Message), L("Products_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        await ShowProductAddOnsAsync(_selectedProduct.Id);
        DeleteProductButton.IsEnabled = true;
        UpdateAvailabilityButton();
    }

    /// <summary>
    /// Fills the size editor with every variant the service returns, inactive ones included, unlike
    /// the list summary. With none, one "Standard" row is built from the product's own prices.
    /// </summary>
    private async Task LoadPriceVariantsAsync(Guid productId)
    {
        // Clearing before the await stops the rows of the previously selected product from showing
        // while this load runs.
        _priceVariants.Clear();
        var loaded = await _productPriceVariantService.GetByProductIdAsync(productId);
        // A load whose product is no longer the selected one leaves the editor untouched.
        if (_selectedProduct?.Id != productId)
            return;

        // Cleared again because another load may have filled the list while this one was waiting.
        _priceVariants.Clear();
        foreach (var variant in loaded)
        {
            _priceVariants.Add(new PriceVariantEditorItem
            {
                Id = variant.Id,
                Label = variant.Label,
                RestaurantPriceText = variant.RestaurantPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture),
                TakeAwayPriceText = variant.TakeAwayPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture),
                DeliveryPriceText = variant.DeliveryPrice > 0m ? variant.DeliveryPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture) : string.Empty,
                SortOrder = variant.SortOrder
            });
        }
        if (_priceVariants.Count == 0 && _selectedProduct is not null)
        {
            _priceVariants.Add(new PriceVariantEditorItem
            {
                Label = "Standard",
                RestaurantPriceText = _selectedProduct.Price.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture),
                TakeAwayPriceText = _selectedProduct.TakeAwayPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture),
                DeliveryPriceText = string.Empty,
                SortOrder = 0
            });
        }
    }

    private async void ManageCategoriesButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenCategoryManagementAsync(false);
    }

    private async void DeleteCategoriesButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenCategoryManagementAsync(true);
    }

    /// <summary>
    /// Opens category management in a fresh service scope that is disposed when this method ends.
    /// Afterwards categories and products are always reloaded and the editor cleared, whatever the
    /// dialog did.
    /// </summary>
    private async Task OpenCategoryManagementAsync(bool deleteMode)
    {
        if (_currentRestaurant is null) return;
        using var categoryScope = App.CreateScope();
        {
            var window = new CategoryManagementWindow(categoryScope.ServiceProvider, _currentRestaurant, deleteMode) { Owner = Window.GetWindow(this) };
            window.ShowDialog();
            await LoadCategoriesAsync();
            await LoadProductsAsync();
            ClearEditor();
        }
    }

    /// <summary>
    /// Clearing the selection first makes the list handler ignore the change (no item), and
    /// ClearEditor then puts the editor into new-product mode.
    /// </summary>
    private void NewProductButton_Click(object sender, RoutedEventArgs e)
    {
        ProductsList.SelectedItem = null;
        ClearEditor();
        ProductNameTextBox.Focus();
    }

    /// <summary>
    /// Checks every field, then creates or updates the product and writes its sizes and add-on
    /// links. Any failed check shows a message and stops before anything is written.
    /// </summary>
    private async void SaveProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;

        var name = ProductNameTextBox.Text.Trim();

        // NumberStyles.None accepts only plain digits, so "12" passes while " -3", "1,000" or "+5"
        // fail. Zero passes here and is rejected by the check that follows.
        if (!int.TryParse(ProductNumberTextBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var productNumber))
        {
            MessageBox.Show(L("Products_InvalidProductNumber"), L("Products_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            ProductNumberTextBox.Focus();
            return;
        }

        if (productNumber <= 0)
        {
            MessageBox.Show(L("Products_ProductNumberGreaterZero"), L("Products_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            ProductNumberTextBox.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(L("Products_NameRequired"), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            ProductNameTextBox.Focus();
            return;
        }

        // With no category chosen the product is saved with an empty category name and a null
        // CategoryId.
        var selectedCategory = CategoryComboBox.SelectedItem as ProductCategory;
        var category = selectedCategory?.Name ?? string.Empty;

        var selectedTaxRate = GetSelectedTaxRate();

        if (_priceVariants.Count == 0)
        {
            MessageBox.Show(MenuText.T("Add at least one size / price."), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var variants = new List<ProductPriceVariant>();
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each row must have a label of 1–100 characters that is unique ignoring case ("Large" and
        // "large" clash). Its restaurant, take-away and delivery prices must all parse, be above
        // zero and have no more than two decimals, so an empty delivery price blocks the save.
        for (var i = 0; i < _priceVariants.Count; i++)
        {
            var item = _priceVariants[i];
            var labelText = item.Label.Trim();
            if (string.IsNullOrWhiteSpace(labelText))
            {
                MessageBox.Show(MenuText.T("Size / Unit is required."), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (labelText.Length > 100)
            {
                MessageBox.Show(MenuText.T("Size / Unit cannot exceed 100 characters."), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!labels.Add(labelText))
            {
                MessageBox.Show(MenuText.T("Duplicate size / unit: {0}", labelText), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!TryParsePrice(item.RestaurantPriceText, out var restaurantPrice) || restaurantPrice <= 0m)
            {
                MessageBox.Show(MenuText.T("Invalid Restaurant price for: {0}", labelText), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!TryParsePrice(item.TakeAwayPriceText, out var takeAwayPrice) || takeAwayPrice <= 0m)
            {
                MessageBox.Show(MenuText.T("Invalid Take Away price for: {0}", labelText), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (!TryParsePrice(item.DeliveryPriceText, out var deliveryPrice) || deliveryPrice <= 0m)
            {
                MessageBox.Show(MenuText.T("Invalid Delivery price for: {0}", labelText), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A price passes only if rounding to two places leaves it unchanged. For example, 4.50
            // passes, while 4.505 rounds to 4.51 and is rejected.
            if (decimal.Round(restaurantPrice, 2, MidpointRounding.AwayFromZero) != restaurantPrice ||
                decimal.Round(takeAwayPrice, 2, MidpointRounding.AwayFromZero) != takeAwayPrice ||
                decimal.Round(deliveryPrice, 2, MidpointRounding.AwayFromZero) != deliveryPrice)
            {
                MessageBox.Show(MenuText.T("Prices can have maximum 2 decimal places: {0}", labelText), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            variants.Add(new ProductPriceVariant
            {
                Id = item.Id ?? Guid.NewGuid(),
                Label = labelText,
                RestaurantPrice = restaurantPrice,
                TakeAwayPrice = takeAwayPrice,
                DeliveryPrice = deliveryPrice,
                SortOrder = i,
                IsActive = true
            });
        }
        // The product's own restaurant, take-away and delivery prices are copied from the first
        // size row.
        var price = variants[0].RestaurantPrice;
        var takeAwayPriceValue = variants[0].TakeAwayPrice;

        try
        {
            Guid productId;
            if (_selectedProduct is null)
            {
                var product = new Product
                {
                    Name = name,
                    ProductNumber = productNumber,
                    Barcode = BarcodeOrNull(),
                    Category = category,
                    CategoryId = selectedCategory?.Id,
                    Price = price,
                    TakeAwayPrice = takeAwayPriceValue,
                    DeliveryPrice = variants[0].DeliveryPrice,
                    IsAvailable = IsAvailableCheckBox.IsChecked == true,
                    TaxRate = selectedTaxRate,
                    RestaurantId = _currentRestaurant.Id
                };

                await _productService.CreateAsync(product);
                // product.Id is read after CreateAsync, so the variants and add-on links below are
                // written against the id the product has once created.
                productId = product.Id;
            }
            else
            {
                _selectedProduct.Name = name;
                _selectedProduct.ProductNumber = productNumber;
                _selectedProduct.Barcode = BarcodeOrNull();
                _selectedProduct.Category = category;
                _selectedProduct.CategoryId = selectedCategory?.Id;
                _selectedProduct.Price = price;
                _selectedProduct.TakeAwayPrice = takeAwayPriceValue;
                _selectedProduct.DeliveryPrice = variants[0].DeliveryPrice;
                _selectedProduct.TaxRate = selectedTaxRate;
                _selectedProduct.IsAvailable = IsAvailableCheckBox.IsChecked == true;

                await _productService.UpdateAsync(_selectedProduct);
                productId = _selectedProduct.Id;
            }

            foreach (var v in variants)
                v.ProductId = productId;
            // The product's variant set is replaced with exactly these rows in one call.
            await _productPriceVariantService.ReplaceAllAsync(productId, variants);

            await _addOnService.SetProductGroupsAsync(productId, TickedAddOnGroups());

            // After a successful save the list is reloaded and the editor reset to a blank new
            // product.
            await LoadProductsAsync();
            ClearEditor();
            ProductsList.SelectedItem = null;

            MessageBox.Show(L("Products_Saved"), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(L("Products_SaveError") + "\n\n" + MenuText.T(ex.Message), L("Products_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Despite its name this toggles availability. An available product is deactivated and an
    /// unavailable one reactivated, after a confirmation that shows its name.
    /// </summary>
    private async void DeleteProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProduct is null)
        {
            MessageBox.Show(L("Products_SelectFirst"), L("Products_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var willActivate = !_selectedProduct.IsAvailable;
        var confirmMessage = willActivate
            ? L("Products_ReactivateQuestion")
            : L("Products_DeactivateQuestion");

        var confirmTitle = willActivate
            ? L("Products_ReactivateTitle")
            : L("Products_DeactivateTitle");

        if (!ConfirmWindow.Show(Window.GetWindow(this), confirmMessage + "\n\n" + _selectedProduct.Name, confirmTitle))
            return;

        try
        {
            await _productService.SetAvailabilityAsync(_selectedProduct.Id, willActivate);
            await LoadProductsAsync();
            ProductsList.SelectedItem = null;
            ClearEditor();

            MessageBox.Show(willActivate
                ? L("Products_ReactivateSuccess")
                : L("Products_DeactivateSuccess"),
                L("Products_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(L("Products_AvailabilityError") + "\n\n" + MenuText.T(ex.Message), L("Products_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Deletes the selected product after a Yes/No prompt that defaults to No. The whole view is
    /// disabled while the delete and reload run and re-enabled in finally, even on failure.
    /// </summary>
    private async void RemoveProductButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProduct is not { } product) return;
        if (MessageBox.Show(Window.GetWindow(this), string.Format(L("Products_RemoveConfirm"), product.Name),
            L("Products_Remove"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        IsEnabled = false;
        try
        {
            await _productService.DeleteAsync(product.Id);
            await LoadProductsAsync();
            ProductsList.SelectedItem = null;
            ClearEditor();
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), MenuText.T(ex.Message), L("Products_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Opens the picture/allergen editor for the selected product. Only when it reports a save are
    /// the summary line rebuilt and the list reloaded, and the editor stays on the same product.
    /// </summary>
    private async void ProductDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedProduct is null) return;
        var w = new ProductDetailsWindow(_menuDetailsService, _selectedProduct) { Owner = Window.GetWindow(this) };
        w.ShowDialog();
        if (w.Saved)
        {
            ProductDetailsSummary.Text = DetailsSummary(_selectedProduct);
            await LoadProductsAsync();
        }
    }

    private async void StarterMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;
        var title = L("Products_AddStarterMenu");
        // Setting the environment variable RESTAURANTPOS_TEST_CONFIRM to "yes" skips the
        // confirmation dialog.
        if (Environment.GetEnvironmentVariable("RESTAURANTPOS_TEST_CONFIRM") != "yes" &&
            !ConfirmWindow.Show(Window.GetWindow(this), L("Products_AddStarterMenuConfirm"), title)) return;
        try
        {
            using var scope = App.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<RestaurantPOS.Infrastructure.AppDbContext>();
            // Works through a database context from a new scope and returns how many items were
            // added and how many were translated. Categories and products are then reloaded so
            // both show up.
            var (added, translated) = RestaurantPOS.Infrastructure.StarterMenu.AddOrTranslate(db, _currentRestaurant);
            await LoadCategoriesAsync();
            await LoadProductsAsync();
            // Shows one line for each count above zero, or the "nothing" text when both are zero.
            MessageBox.Show(added == 0 && translated == 0
                ? L("Products_StarterMenuNothing")
                : string.Join("\n",
                    new[]
                    {
                        added > 0 ? string.Format(L("Products_StarterMenuAdded"), added) : null,
                        translated > 0 ? string.Format(L("Products_StarterMenuTranslated"), translated) : null
                    }.Where(x => x is not null)), title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show(ReportUi.Error(ex), title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Loads the menu display settings, opens them in a dialog and saves the result only when the
    /// dialog returns true with a result set.
    /// </summary>
    private async void MenuDisplayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentRestaurant is null) return;
        try
        {
            var display = await _menuDetailsService.GetDisplayAsync(_currentRestaurant.Id);
            var w = new MenuDisplayWindow(display) { Owner = Window.GetWindow(this) };
            if (w.ShowDialog() == true && w.Result is { } r)
                await _menuDetailsService.SaveDisplayAsync(_currentRestaurant.Id, r);
        }
        catch (Exception ex) { MessageBox.Show(ReportUi.Error(ex), L("Products_MenuDisplay"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Builds the one-line details summary: picture, allergens, additives, one entry per label, and
    /// whether ingredients exist, joined with " · ". For example, a product with an image and two
    /// allergens gives "Picture · Allergens: x, y". A null product gives "" and a product with none
    /// of these gives the "No picture…" text.
    /// </summary>
    private static string DetailsSummary(Product? product)
    {
        if (product is null) return "";
        var parts = new List<string>();
        if (product.HasImage) parts.Add(ReportUi.T("Picture", "Bild", "صورة"));
        var allergens = MenuLabels.Parse(product.Allergens, MenuLabels.Allergens);
        if (allergens.Count > 0) parts.Add(ReportUi.T("Allergens", "Allergene", "حساسية") + ": " + string.Join(", ", allergens));
        var additives = MenuLabels.Parse(product.Additives, MenuLabels.Additives);
        if (additives.Count > 0) parts.Add(ReportUi.T("Additives", "Zusatzstoffe", "مواد مضافة") + ": " + string.Join(", ", additives));
        foreach (var code in MenuLabels.Parse(product.Labels, MenuLabels.Labels))
        {
            // Each code returned by Parse is looked up in MenuLabels.Labels to get its English,
            // German and Arabic names.
            var entry = MenuLabels.Labels.First(l => l.Code == code);
            parts.Add(ReportUi.T(entry.En, entry.De, entry.Ar));
        }
        if (!string.IsNullOrWhiteSpace(product.Ingredients)) parts.Add(ReportUi.T("Ingredients", "Zutaten", "مكونات"));
        return parts.Count == 0 ? ReportUi.T("No picture or allergen details yet.", "Noch kein Bild und keine Allergenangaben.", "لا توجد صورة أو معلومات حساسية بعد.") : string.Join(" · ", parts);
    }

    /// <summary>
    /// Sets the remove, details and availability buttons and the details summary from
    /// _selectedProduct, so it must run after _selectedProduct changes.
    /// </summary>
    private void UpdateAvailabilityButton()
    {
        RemoveProductButton.IsEnabled = _selectedProduct != null;
        ProductDetailsButton.IsEnabled = _selectedProduct != null;
        ProductDetailsSummary.Text = DetailsSummary(_selectedProduct);
        if (_selectedProduct == null)
        {
            DeleteProductButton.Content = L("Products_Deactivate");
            DeleteProductButton.IsEnabled = false;
            return;
        }

        // The button text follows the current state: available products offer deactivation,
        // unavailable ones reactivation.
        DeleteProductButton.Content = _selectedProduct.IsAvailable
            ? L("Products_Deactivate")
            : L("Products_Reactivate");

        DeleteProductButton.IsEnabled = true;
    }

    /// <summary>
    /// Puts the editor into new-product mode: no selection, empty fields, one blank "Standard"
    /// size, no add-ons ticked, available, VAT on at 19%.
    /// </summary>
    private void ClearEditor()
    {
        _selectedProduct = null;

        ProductNameTextBox.Text = string.Empty;
        ProductNumberTextBox.Text = string.Empty;
        BarcodeTextBox.Text = string.Empty;
        CategoryComboBox.SelectedIndex = -1;
        PriceTextBox.Text = string.Empty;
        TakeAwayPriceTextBox.Text = string.Empty;
        _priceVariants.Clear();
        _priceVariants.Add(new PriceVariantEditorItem { Label = "Standard", SortOrder = 0 });
        // Rebuilding with no ids unticks every add-on group for the new product.
        ShowAddOnLinks(Array.Empty<Guid>());
        IsAvailableCheckBox.IsChecked = true;
        ApplyVatCheckBox.IsChecked = true;
        TaxRateComboBox.SelectedIndex = 1; // Default: 19%
        UpdateVatControls();

        UpdateAvailabilityButton();
    }

    /// <summary>
    /// Returns 0 when VAT is not applied, otherwise 7 for index 0 and 19 for any other index.
    /// </summary>
    private decimal GetSelectedTaxRate()
    {
        if (ApplyVatCheckBox.IsChecked != true) return 0m;
        return TaxRateComboBox.SelectedIndex == 0 ? 7m : 19m;
    }

    private void ApplyVatCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateVatControls();
    }

    /// <summary>
    /// Shows or hides the VAT controls and enables the rate combo only while VAT is ticked.
    /// </summary>
    private void UpdateVatControls()
    {
        if (ApplyVatCheckBox is null || TaxRateComboBox is null) return;

        // When no VAT rates are set up the VAT controls are hidden
        // entirely instead of being editable-but-pointless.
        if (!RestaurantPOS.Application.CurrencyInfo.VatEnabled)
        {
            // Unticking raises Unchecked, which calls this method once more. That second call
            // finds the box unticked and only hides the controls again. With VAT off, every save
            // stores a tax rate of 0.
            if (ApplyVatCheckBox.IsChecked == true)
                ApplyVatCheckBox.IsChecked = false;
            ApplyVatCheckBox.Visibility = Visibility.Collapsed;
            TaxRateComboBox.Visibility = Visibility.Collapsed;
            TaxRateLabel.Visibility = Visibility.Collapsed;
            return;
        }

        ApplyVatCheckBox.Visibility = Visibility.Visible;
        TaxRateComboBox.Visibility = Visibility.Visible;
        TaxRateLabel.Visibility = Visibility.Visible;
        TaxRateComboBox.IsEnabled = ApplyVatCheckBox.IsChecked == true;
    }

    /// <summary>
    /// Reads a typed price, tolerating currency marks and either decimal separator. Empty or
    /// whitespace text returns false with price 0.
    /// </summary>
    private bool TryParsePrice(string text, out decimal price)
    {
        price = 0m;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Removes "€" and the codes EUR, SYP and IQD in any case, so "€ 4,50" and "4.50 eur" are
        // left as plain numbers.
        var cleaned = text.Trim()
            .Replace("€", string.Empty)
            .Replace("EUR", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("SYP", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("IQD", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();

        // The current culture is tried first, without thousands separators. When that parse fails,
        // commas are turned into dots and the text parsed with the invariant culture; a current
        // culture parse that allows thousands separators comes last.
        return decimal.TryParse(cleaned, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out price)
            || decimal.TryParse(cleaned.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out price)
            || decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.CurrentCulture, out price);
    }

    /// <summary>
    /// Finds the product's category by id or, without one, by name ignoring case. A product whose
    /// category cannot be found counts as active, so it stays editable.
    /// </summary>
    private bool IsProductCategoryActive(Product product)
    {
        var category = product.CategoryId.HasValue
            ? _categories.FirstOrDefault(c => c.Id == product.CategoryId.Value)
            : _categories.FirstOrDefault(c => string.Equals(c.Name, product.Category, StringComparison.OrdinalIgnoreCase));

        return category?.IsActive ?? true;
    }

    /// <summary>
    /// Name used for grouping, search and display. The category found by id comes first, then the
    /// stored name, then the translated "Uncategorized". A product whose id points to a missing
    /// category therefore falls back to its stored name.
    /// </summary>
    private string GetCategoryName(Product product)
    {
        if (product.CategoryId.HasValue)
        {
            var cat = _categories.FirstOrDefault(c => c.Id == product.CategoryId.Value);
            if (cat != null) return cat.Name;
        }
        if (!string.IsNullOrWhiteSpace(product.Category))
            return product.Category;
        return MenuText.T("Uncategorized");
    }

    /// <summary>
    /// Joins the CurrencyInfo text of the amount with the restaurant's currency sign, separated by
    /// a space, and passes the result through CurrencyInfo.Ltr.
    /// </summary>
    private string FormatMoney(decimal amount)
    {
        return CurrencyInfo.Ltr(CurrencyInfo.Text(amount) + " " + GetCurrencyDisplay());
    }

    /// <summary>
    /// EUR is shown as "€". Every other code is shown upper-cased, and with no restaurant the sign
    /// is empty.
    /// </summary>
    private string GetCurrencyDisplay()
    {
        if (_currentRestaurant is null)
            return string.Empty;

        return _currentRestaurant.CurrencyCode.ToUpperInvariant() switch
        {
            "EUR" => "€",
            "SYP" => "SYP",
            "IQD" => "IQD",
            _ => _currentRestaurant.CurrencyCode.ToUpperInvariant()
        };
    }

    private void AddPriceVariantButton_Click(object sender, RoutedEventArgs e)
    {
        _priceVariants.Add(new PriceVariantEditorItem());
    }

    /// <summary>
    /// Removes the row stored in the clicked button's Tag. A button without such a Tag does
    /// nothing.
    /// </summary>
    private void RemovePriceVariantButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is PriceVariantEditorItem item)
            _priceVariants.Remove(item);
    }

    /// <summary>
    /// Looks up a text resource by key, returning the key itself when no resource is found, so a
    /// missing entry shows its key.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;

    /// <summary>
    /// Removes every space, so "40 0123 4" is stored as "4001234", and turns an empty result into
    /// null so the product has no barcode.
    /// </summary>
    private string? BarcodeOrNull()
    {
        var text = BarcodeTextBox.Text.Replace(" ", string.Empty).Trim();
        return text.Length == 0 ? null : text;
    }
}
