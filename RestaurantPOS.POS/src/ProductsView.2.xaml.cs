/*
 * Manages one restaurant's product catalogue in a grouped, filterable list beside an editor whose
 * size/price rows become the product's price variants. On load it takes the first restaurant, then
 * loads categories before products, because the product step builds the category filter and
 * resolves category names from `_categories`; it also caches a summary of each product's active
 * variants. `ApplyProductFilters` rebuilds the visible rows from `_allProducts`, `_categories` and
 * the summaries. Selecting a row fills the editor and sets `_selectedProduct`, which decides
 * whether saving creates or updates a product. Save, availability toggle, removal and the category
 * dialog all reload products and reset the editor afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;

namespace RestaurantPOS.POS.Views
{
    public partial class ProductsView : UserControl
    {
        /// <summary>
        /// Each service is resolved once in the constructor from the provider passed in and kept
        /// for the life of the view.
        /// </summary>
        private readonly IRestaurantService _restaurantService;
        private readonly IProductService _productService;
        private readonly IProductCategoryService _productCategoryService;
        private readonly IProductPriceVariantService _productPriceVariantService;

        /// <summary>
        /// Rows shown in the list; `ApplyProductFilters` clears and refills it on every filter
        /// change or reload.
        /// </summary>
        private readonly ObservableCollection<ProductDisplayItem> _products;
        /// <summary>
        /// Full unfiltered product list from the last `LoadProductsAsync`; every filter pass starts
        /// from it.
        /// </summary>
        private readonly List<Product> _allProducts;
        /// <summary>
        /// Keyed by product Id: the labels of the product's active variants, joined for display in
        /// the list.
        /// </summary>
        private readonly Dictionary<Guid, string> _productVariantSummaries;

        /// <summary>
        /// The first restaurant the service returns, or null, in which case save and delete stay
        /// disabled and every load step returns early.
        /// </summary>
        private Restaurant? _currentRestaurant;
        /// <summary>
        /// Null means the editor holds a new product, so saving creates one; otherwise saving
        /// mutates and updates this instance.
        /// </summary>
        private Product? _selectedProduct;
        /// <summary>
        /// All categories of the restaurant, inactive ones included, ordered by SortOrder then
        /// Name; the two combos are filled with active ones only.
        /// </summary>
        private readonly List<ProductCategory> _categories;
        /// <summary>
        /// Editable size/price rows bound to `PriceVariantsList`; `ClearEditor` leaves one blank
        /// "Standard" row in it.
        /// </summary>
        private readonly ObservableCollection<PriceVariantEditorItem> _priceVariants;

        public ProductsView(IServiceProvider serviceProvider)
        {
            _priceVariants = new ObservableCollection<PriceVariantEditorItem>();

            InitializeComponent();
            // Bindings format with en-US regardless of UI language, while layout flips to
            // right-to-left only when the current language is "ar".
            Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US");
            FlowDirection = RestaurantPOS.POS.Localization.LocalizationManager.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            PriceVariantsList.ItemsSource = _priceVariants;

            _restaurantService = serviceProvider.GetRequiredService<IRestaurantService>();
            _productService = serviceProvider.GetRequiredService<IProductService>();
            _productCategoryService = serviceProvider.GetRequiredService<IProductCategoryService>();
            _productPriceVariantService = serviceProvider.GetRequiredService<IProductPriceVariantService>();

            _products = new ObservableCollection<ProductDisplayItem>();
            _allProducts = new List<Product>();
            _productVariantSummaries = new Dictionary<Guid, string>();
            _categories = new List<ProductCategory>();
            // Grouping goes through the default collection view, so rows with equal Category text
            // share one group, placeholder rows included.
            var productsView = System.Windows.Data.CollectionViewSource.GetDefaultView(_products);
            productsView.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(ProductDisplayItem.Category)));
            ProductsList.ItemsSource = productsView;

            // Data loading waits for `Loaded`, since the load handler shows dialogs and fills
            // controls.
            Loaded += ProductsView_Loaded;

            ProductsList.SelectionChanged += ProductsList_SelectionChanged;
            NewProductButton.Click += NewProductButton_Click;
            ManageCategoriesButton.Click += ManageCategoriesButton_Click;
            SaveProductButton.Click += SaveProductButton_Click;
            DeleteProductButton.Click += DeleteProductButton_Click;
            SearchTextBox.TextChanged += SearchTextBox_TextChanged;
            AvailabilityFilterComboBox.SelectionChanged += AvailabilityFilterComboBox_SelectionChanged;
            CategoryFilterComboBox.SelectionChanged += CategoryFilterComboBox_SelectionChanged;
            // Checking and unchecking both route to the same handler, which only refreshes the VAT
            // controls.
            ApplyVatCheckBox.Checked += ApplyVatCheckBox_Changed;
            ApplyVatCheckBox.Unchecked += ApplyVatCheckBox_Changed;
        }

        /// <summary>
        /// `async void` event handler, so every failure is caught here and shown instead of
        /// escaping to the dispatcher.
        /// </summary>
        private async void ProductsView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var restaurants = await _restaurantService.GetAllAsync();
                // Only the first restaurant is ever edited here; any others returned are ignored.
                _currentRestaurant = restaurants.FirstOrDefault();

                if (_currentRestaurant == null)
                {
                    MessageBox.Show(
                        L("Products_NoRestaurant"),
                        L("Products_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    SaveProductButton.IsEnabled = false;
                    DeleteProductButton.IsEnabled = false;
                    return;
                }

                // Categories must load first: `LoadProductsAsync` fills the category filter from
                // `_categories`, and filtering resolves names through it.
                await LoadCategoriesAsync();
                await LoadProductsAsync();
                ClearEditor();
            }
            catch (Exception ex)
            {
                // The exception text is passed through `MenuText.T` before it is appended to the
                // localized error.
                MessageBox.Show(
                    L("Products_LoadError") + "\n\n" + MenuText.T(ex.Message),
                    L("Products_ErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces `_categories` with the restaurant's categories and points the editor combo at a
        /// fresh list of the active ones.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCategoriesAsync()
        {
            if (_currentRestaurant == null) return;

            var data = (await _productCategoryService.GetByRestaurantIdAsync(_currentRestaurant.Id))
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name)
                .ToList();

            _categories.Clear();
            _categories.AddRange(data);

            // A product whose category is inactive therefore has no matching entry in this combo.
            CategoryComboBox.ItemsSource = _categories.Where(c => c.IsActive).ToList();
        }

        /// <summary>
        /// Reloads products, rebuilds the variant summaries and the category filter, then reapplies
        /// filters.
        /// </summary>
        private async System.Threading.Tasks.Task LoadProductsAsync()
        {
            if (_currentRestaurant == null) return;

            // Available products sort first, then by the stored Category text, then by Name.
            var data = (await _productService.GetByRestaurantIdAsync(_currentRestaurant.Id))
                .OrderByDescending(p => p.IsAvailable)
                .ThenBy(p => p.Category)
                .ThenBy(p => p.Name)
                .ToList();

            _allProducts.Clear();
            _allProducts.AddRange(data);

            _productVariantSummaries.Clear();
            // One variant request per product, awaited in turn, so a catalogue of N products costs
            // N sequential calls.
            foreach (var product in data)
            {
                var variants = (await _productPriceVariantService.GetByProductIdAsync(product.Id))
                    .Where(v => v.IsActive)
                    .OrderBy(v => v.SortOrder)
                    .ToList();

                // Example: active variants "Small" then "Large" give "Small • Large"; a label of
                // exactly "Standard" is translated, and a product with no active variants shows
                // the translated "Standard".
                _productVariantSummaries[product.Id] = variants.Count > 0
                    ? string.Join(" • ", variants.Select(v => v.Label == "Standard" ? MenuText.T("Standard") : v.Label))
                    : MenuText.T("Standard");
            }

            // Rebuilding the filter resets it to "all categories" on every reload, dropping
            // whatever category the user had picked.
            CategoryFilterComboBox.Items.Clear();
            CategoryFilterComboBox.Items.Add(L("Products_AllCategories"));
            // Only active category names are offered; the entries are plain strings later compared
            // with `Product.Category`.
            foreach (var category in _categories
                .Where(c => c.IsActive)
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.Name))
            {
                CategoryFilterComboBox.Items.Add(category.Name);
            }

            // Index 0 is the "all categories" entry, which the filter treats as no category
            // restriction.
            CategoryFilterComboBox.SelectedIndex = 0;

            ApplyProductFilters();
        }

        private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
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
        /// Depth-first walk of the visual tree under `parent`, setting `IsExpanded` on every
        /// Expander named "CategoryExpander", nested ones included.
        /// </summary>
        private static void SetCategoryExpanders(DependencyObject parent, bool isExpanded)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is System.Windows.Controls.Expander expander &&
                    expander.Name == "CategoryExpander")
                {
                    expander.IsExpanded = isExpanded;
                }

                SetCategoryExpanders(child, isExpanded);
            }
        }

        /// <summary>
        /// Rebuilds `_products` from `_allProducts` by search text, category and availability, then
        /// appends placeholder rows for empty categories.
        /// </summary>
        private void ApplyProductFilters()
        {
            // Returns without change while either control is still null, since the filters below
            // read both.
            if (SearchTextBox is null || AvailabilityFilterComboBox is null)
                return;

            var searchText = SearchTextBox.Text.Trim();
            IEnumerable<Product> filtered = _allProducts;

            // Matches name, resolved category name or product number, all case-insensitive;
            // searching "12" matches product #12 and product #112.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                filtered = filtered.Where(p =>
                    p.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    GetCategoryName(p).Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                    (p.ProductNumber.HasValue && p.ProductNumber.Value.ToString(CultureInfo.InvariantCulture).Contains(searchText, StringComparison.OrdinalIgnoreCase)));
            }

            // Compares the stored Category text, not CategoryId, so products whose stored name
            // differs from the category's current name drop out here.
            if (CategoryFilterComboBox.SelectedIndex > 0 && CategoryFilterComboBox.SelectedItem is string selectedCategory)
            {
                filtered = filtered.Where(p => string.Equals(p.Category, selectedCategory, StringComparison.OrdinalIgnoreCase));
            }

            // Availability index 1 keeps available products, index 2 unavailable ones, and any
            // other index applies no filter.
            if (AvailabilityFilterComboBox.SelectedIndex == 1)
            {
                filtered = filtered.Where(p => p.IsAvailable);
            }
            else if (AvailabilityFilterComboBox.SelectedIndex == 2)
            {
                filtered = filtered.Where(p => !p.IsAvailable);
            }

            // Clearing the collection also drops the list's selection, which the selection handler
            // ignores as a null item.
            _products.Clear();
            foreach (var product in filtered)
            {
                // Example: product number 12 shows as "#12"; a product without a number shows an
                // empty string.
                _products.Add(new ProductDisplayItem
                {
                    Product = product,
                    Name = product.Name,
                    ProductNumberText = product.ProductNumber.HasValue ? $"#{product.ProductNumber.Value}" : string.Empty,
                    Category = GetCategoryName(product),
                    IsCategoryActive = IsProductCategoryActive(product),
                    VariantSummaryText = _productVariantSummaries.TryGetValue(product.Id, out var summary) ? summary : MenuText.T("Standard"),
                    AvailabilityText = product.IsAvailable ? L("Products_Available") : L("Products_Unavailable")
                });
            }

            // Placeholders are only added with no search text and availability index 0, so empty
            // categories stay visible as groups in the unfiltered view.
            if (string.IsNullOrWhiteSpace(searchText) && AvailabilityFilterComboBox.SelectedIndex == 0)
            {
                // A category counts as empty when no product in `_allProducts` references it by
                // CategoryId, or by name for products that have no CategoryId.
                foreach (var category in _categories.Where(c => !_allProducts.Any(p => (p.CategoryId == c.Id) || (!p.CategoryId.HasValue && string.Equals(p.Category, c.Name, StringComparison.OrdinalIgnoreCase)))))
                {
                    // Under a category filter only the placeholder of the selected category is
                    // kept.
                    if (CategoryFilterComboBox.SelectedIndex <= 0 || Equals(CategoryFilterComboBox.SelectedItem, category.Name))
                    {
                        _products.Add(new ProductDisplayItem
                        {
                            Category = category.Name,
                            IsCategoryActive = category.IsActive,
                            IsPlaceholder = true
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Loads the clicked product into the editor, then its price rows, and only after that
        /// enables the availability and remove buttons.
        /// </summary>
        private async void ProductsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-product selection, such as after the list is rebuilt, leaves the
            // editor as it is.
            if (ProductsList.SelectedItem is not ProductDisplayItem selectedItem)
                return;

            // Placeholder rows and products in inactive categories cannot be edited; selecting one
            // resets the editor to a new product.
            if (!selectedItem.IsCategoryActive || selectedItem.IsPlaceholder)
            {
                ClearEditor();
                return;
            }

            _selectedProduct = selectedItem.Product;

            ProductNameTextBox.Text = _selectedProduct.Name;
            ProductNumberTextBox.Text = _selectedProduct.ProductNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // SelectedValue is matched against the Id of the active categories only. A product
            // with no CategoryId is matched by its stored category name instead. A product whose
            // category is inactive leaves the combo empty.
            // Saving that product then writes an empty category name and a null CategoryId.
            CategoryComboBox.SelectedValue = _selectedProduct.CategoryId
                ?? _categories.FirstOrDefault(c => c.IsActive && string.Equals(c.Name, _selectedProduct.Category, StringComparison.OrdinalIgnoreCase))?.Id;
            // Prices are written with `CurrencyInfo.InputFormat` in the current culture, the same
            // format `TryParsePrice` reads back on save.
            PriceTextBox.Text = _selectedProduct.Price.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture);
            TakeAwayPriceTextBox.Text = _selectedProduct.TakeAwayPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture);
            IsAvailableCheckBox.IsChecked = _selectedProduct.IsAvailable;
            // Any positive TaxRate ticks VAT; a rate of exactly 7 selects index 0 and every other
            // rate, 0 included, selects index 1.
            ApplyVatCheckBox.IsChecked = _selectedProduct.TaxRate > 0;
            TaxRateComboBox.SelectedIndex = _selectedProduct.TaxRate == 7 ? 0 : 1;
            UpdateVatControls();
            // This is awaited after the fields are filled. A load whose product is no longer the
            // selected one leaves the editor untouched.
            // _selectedProduct is read inside for the fallback row, so it must be set before this
            // call.
            try
            {
                await LoadPriceVariantsAsync(_selectedProduct.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("Products_LoadError") + "\n\n" + MenuText.T(ex.Message),
                    L("Products_ErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Reached only when the variant load succeeded; a failed load returns early and leaves
            // these buttons unchanged.
            DeleteProductButton.IsEnabled = true;
            UpdateAvailabilityButton();
        }

        /// <summary>
        /// Fills the editor rows with every variant the service returns for the product, without
        /// the IsActive filter used for the list summaries.
        /// </summary>
        private async System.Threading.Tasks.Task LoadPriceVariantsAsync(Guid productId)
        {
            // The rows are emptied before the load too, so a failed load leaves none of the
            // previous product's rows in the editor.
            _priceVariants.Clear();

            var loadedVariants = await _productPriceVariantService.GetByProductIdAsync(productId);
            if (_selectedProduct?.Id != productId)
                return;

            _priceVariants.Clear();

            foreach (var variant in loadedVariants)
            {
                _priceVariants.Add(new PriceVariantEditorItem
                {
                    Id = variant.Id,
                    Label = variant.Label,
                    RestaurantPriceText = variant.RestaurantPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture),
                    TakeAwayPriceText = variant.TakeAwayPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture),
                    DeliveryPriceText = variant.DeliveryPrice > 0
                        ? variant.DeliveryPrice.ToString(CurrencyInfo.InputFormat, CultureInfo.CurrentCulture)
                        : string.Empty,
                    SortOrder = variant.SortOrder
                });
            }

            // With no stored variants the editor still shows one "Standard" row built from the
            // product's own prices.
            if (_priceVariants.Count == 0 && _selectedProduct != null)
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

        /// <summary>
        /// Both category buttons open the same dialog and differ only in the `deleteMode` flag
        /// passed on.
        /// </summary>
        private async void ManageCategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            await OpenCategoryManagementAsync(false);
        }

        private async void DeleteCategoriesButton_Click(object sender, RoutedEventArgs e)
        {
            await OpenCategoryManagementAsync(true);
        }

        /// <summary>
        /// Opens the category dialog modally in its own service scope, then reloads categories and
        /// products and resets the editor.
        /// </summary>
        private async System.Threading.Tasks.Task OpenCategoryManagementAsync(bool deleteMode)
        {
            if (_currentRestaurant == null)
                return;

            // The scope lives until this method returns, so services the dialog resolved are
            // disposed after the reload.
            using var categoryScope = App.CreateScope();
            var window = new CategoryManagementWindow(categoryScope.ServiceProvider, _currentRestaurant, deleteMode);
            window.Owner = Window.GetWindow(this);
            // `ShowDialog` blocks until the dialog closes; the reload below then picks up any
            // category changes it made.
            window.ShowDialog();

            await LoadCategoriesAsync();
            await LoadProductsAsync();
            ClearEditor();
        }

        private void NewProductButton_Click(object sender, RoutedEventArgs e)
        {
            ProductsList.SelectedItem = null;
            ClearEditor();
            ProductNameTextBox.Focus();
        }

        /// <summary>
        /// Validates the editor in order—number, name, rows—and stops at the first failure with a
        /// message, saving nothing.
        /// </summary>
        private async void SaveProductButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentRestaurant == null)
                return;

            var name = ProductNameTextBox.Text.Trim();
            // `NumberStyles.None` allows digits only, so "12" parses while "-3", "+3" and "1,000"
            // are rejected as invalid.
            if (!int.TryParse(ProductNumberTextBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var productNumber))
            {
                MessageBox.Show(
                    L("Products_InvalidProductNumber"),
                    L("Products_ErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                ProductNumberTextBox.Focus();
                return;
            }

            // Zero parses but is rejected here, so valid product numbers start at 1.
            if (productNumber <= 0)
            {
                MessageBox.Show(
                    L("Products_ProductNumberGreaterZero"),
                    L("Products_ErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                ProductNumberTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(
                    L("Products_NameRequired"),
                    L("Products_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                ProductNameTextBox.Focus();
                return;
            }

            // With nothing selected the product is saved with an empty category name and a null
            // CategoryId.
            var category = CategoryComboBox.SelectedItem as ProductCategory;
            var categoryName = category?.Name ?? string.Empty;

            var taxRate = GetSelectedTaxRate();

            // Normally unreachable through `ClearEditor`, but removing every row in the editor
            // leads here.
            if (_priceVariants.Count == 0)
            {
                MessageBox.Show(
                    MenuText.T("Add at least one size / price."),
                    L("Products_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var variants = new List<ProductPriceVariant>();
            // Labels are compared case-insensitively after trimming, so "Large" and " large" count
            // as duplicates.
            var usedLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The row's position becomes its SortOrder, so the saved order matches the editor
            // order.
            for (int index = 0; index < _priceVariants.Count; index++)
            {
                var item = _priceVariants[index];
                var label = item.Label.Trim();

                if (string.IsNullOrWhiteSpace(label))
                {
                    MessageBox.Show(
                        MenuText.T("Size / Unit is required."),
                        L("Products_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                if (label.Length > 100)
                {
                    MessageBox.Show(
                        MenuText.T("Size / Unit cannot exceed 100 characters."),
                        L("Products_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                if (!usedLabels.Add(label))
                {
                    MessageBox.Show(
                        MenuText.T("Duplicate size / unit: {0}", label),
                        L("Products_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // Each of the three prices must parse and be above zero; an empty delivery field
                // fails this check.
                if (!TryParsePrice(item.RestaurantPriceText, out var restaurantPrice) || restaurantPrice <= 0)
                {
                    MessageBox.Show(
                        MenuText.T("Invalid Restaurant price for: {0}", label),
                        L("Products_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                if (!TryParsePrice(item.TakeAwayPriceText, out var variantTakeAwayPrice) || variantTakeAwayPrice <= 0)
                {
                    MessageBox.Show(
                        MenuText.T("Invalid Take Away price for: {0}", label),
                        L("Products_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                if (!TryParsePrice(item.DeliveryPriceText, out var deliveryPrice) || deliveryPrice <= 0)
                {
                    MessageBox.Show(
                        MenuText.T("Invalid Delivery price for: {0}", label),
                        L("Products_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // At most two decimals: 3.505 rounds to 3.51, differs, and is rejected, while 3.50
                // passes unchanged.
                if (decimal.Round(restaurantPrice, 2, MidpointRounding.AwayFromZero) != restaurantPrice ||
                    decimal.Round(variantTakeAwayPrice, 2, MidpointRounding.AwayFromZero) != variantTakeAwayPrice ||
                    decimal.Round(deliveryPrice, 2, MidpointRounding.AwayFromZero) != deliveryPrice)
                {
                    MessageBox.Show(
                        MenuText.T("Prices can have maximum 2 decimal places: {0}", label),
                        L("Products_Title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // Rows loaded from the store keep their Id; rows added in the editor get a new
                // one.
                variants.Add(new ProductPriceVariant
                {
                    Id = item.Id ?? Guid.NewGuid(),
                    Label = label,
                    RestaurantPrice = restaurantPrice,
                    TakeAwayPrice = variantTakeAwayPrice,
                    DeliveryPrice = deliveryPrice,
                    SortOrder = index,
                    IsActive = true
                });
            }

            // The product's own prices are copied from the first row, so row order decides the
            // headline price.
            var price = variants[0].RestaurantPrice;
            var takeAwayPrice = variants[0].TakeAwayPrice;

            try
            {
                Guid productId;

                if (_selectedProduct == null)
                {
                    // The Id is read from this object after `CreateAsync` returns and is used to
                    // attach the variants.
                    var product = new Product
                    {
                        Name = name,
                        ProductNumber = productNumber,
                        Category = categoryName,
                        CategoryId = category?.Id,
                        Price = price,
                        TakeAwayPrice = takeAwayPrice,
                        DeliveryPrice = variants[0].DeliveryPrice,
                        IsAvailable = IsAvailableCheckBox.IsChecked == true,
                        TaxRate = taxRate,
                        RestaurantId = _currentRestaurant.Id
                    };

                    await _productService.CreateAsync(product);
                    productId = product.Id;
                }
                else
                {
                    // The instance shared with `_allProducts` is changed before `UpdateAsync`, so
                    // on failure it keeps the edited values until the next reload.
                    _selectedProduct.Name = name;
                    _selectedProduct.ProductNumber = productNumber;
                    _selectedProduct.Category = categoryName;
                    _selectedProduct.CategoryId = category?.Id;
                    _selectedProduct.Price = price;
                    _selectedProduct.TakeAwayPrice = takeAwayPrice;
                    _selectedProduct.DeliveryPrice = variants[0].DeliveryPrice;
                    _selectedProduct.TaxRate = taxRate;
                    _selectedProduct.IsAvailable = IsAvailableCheckBox.IsChecked == true;

                    await _productService.UpdateAsync(_selectedProduct);
                    productId = _selectedProduct.Id;
                }

                // ProductId is known only after the create or update, so the variants are linked
                // here.
                foreach (var variant in variants)
                {
                    variant.ProductId = productId;
                }

                // The whole editor list is passed at once, so rows removed in the editor are
                // absent from what is sent.
                await _productPriceVariantService.ReplaceAllAsync(productId, variants);

                // Reloading rebuilds the list and summaries; the editor is then reset to a new
                // product.
                await LoadProductsAsync();
                ClearEditor();
                ProductsList.SelectedItem = null;

                MessageBox.Show(
                    L("Products_Saved"),
                    L("Products_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("Products_SaveError") + "\n\n" + MenuText.T(ex.Message),
                    L("Products_ErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Toggles availability rather than deleting: an available product is deactivated and an
        /// unavailable one reactivated, after confirmation.
        /// </summary>
        private async void DeleteProductButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProduct == null)
            {
                MessageBox.Show(
                    L("Products_SelectFirst"),
                    L("Products_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // Computed once before the dialog, so the question, the service call and the success
            // message all agree.
            bool willActivate = !_selectedProduct.IsAvailable;
            var confirmTitle = willActivate ? L("Products_ReactivateTitle") : L("Products_DeactivateTitle");
            if (!ConfirmWindow.Show(Window.GetWindow(this),
                (willActivate ? L("Products_ReactivateQuestion") : L("Products_DeactivateQuestion")) + "\n\n" + _selectedProduct.Name,
                confirmTitle, false, false))
            {
                return;
            }

            try
            {
                // Reload and reset follow only a successful call; on failure the editor keeps the
                // product.
                await _productService.SetAvailabilityAsync(_selectedProduct.Id, willActivate);
                await LoadProductsAsync();
                ProductsList.SelectedItem = null;
                ClearEditor();

                MessageBox.Show(
                    willActivate ? L("Products_ReactivateSuccess") : L("Products_DeactivateSuccess"),
                    L("Products_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    L("Products_AvailabilityError") + "\n\n" + MenuText.T(ex.Message),
                    L("Products_ErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the selected product after a Yes/No prompt whose default is No.
        /// </summary>
        private async void RemoveProductButton_Click(object sender, RoutedEventArgs e)
        {
            // Captured before the await so a later selection change cannot alter which product is
            // deleted.
            var product = _selectedProduct;
            if (product == null)
                return;

            if (MessageBox.Show(Window.GetWindow(this), string.Format(L("Products_RemoveConfirm"), product.Name), L("Products_Remove"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // The whole view is disabled during the call and re-enabled in `finally`, even when it
            // fails.
            IsEnabled = false;
            try
            {
                await _productService.DeleteAsync(product.Id);
                await LoadProductsAsync();
                ProductsList.SelectedItem = null;
                ClearEditor();
            }
            catch(Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), MenuText.T(ex.Message), L("Products_ErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsEnabled = true; }
        }

        /// <summary>
        /// Sets the remove button and the availability button's label from `_selectedProduct`; both
        /// are disabled when none is selected.
        /// </summary>
        private void UpdateAvailabilityButton()
        {
            RemoveProductButton.IsEnabled = _selectedProduct != null;

            if (_selectedProduct == null)
            {
                DeleteProductButton.Content = L("Products_Deactivate");
                DeleteProductButton.IsEnabled = false;
                return;
            }

            DeleteProductButton.Content = _selectedProduct.IsAvailable
                ? L("Products_Deactivate")
                : L("Products_Reactivate");
            DeleteProductButton.IsEnabled = true;
        }

        /// <summary>
        /// Resets to a new product: no selection, empty fields, one blank "Standard" row,
        /// available, VAT on at index 1.
        /// </summary>
        private void ClearEditor()
        {
            _selectedProduct = null;

            ProductNameTextBox.Text = string.Empty;
            ProductNumberTextBox.Text = string.Empty;
            CategoryComboBox.SelectedIndex = -1;
            PriceTextBox.Text = string.Empty;
            TakeAwayPriceTextBox.Text = string.Empty;
            _priceVariants.Clear();
            _priceVariants.Add(new PriceVariantEditorItem { Label = "Standard", SortOrder = 0 });
            IsAvailableCheckBox.IsChecked = true;
            ApplyVatCheckBox.IsChecked = true;
            TaxRateComboBox.SelectedIndex = 1;
            // Runs after VAT is ticked so that, with VAT disabled for the currency, the box is
            // unticked again and hidden.
            UpdateVatControls();

            // `_selectedProduct` is null by now, so this disables the availability and remove
            // buttons.
            UpdateAvailabilityButton();
        }

        /// <summary>
        /// Example: VAT unticked gives 0; ticked with index 0 gives 7; ticked with any other index
        /// gives 19.
        /// </summary>
        private decimal GetSelectedTaxRate()
        {
            if (ApplyVatCheckBox.IsChecked != true)
                return 0;

            return TaxRateComboBox.SelectedIndex == 0 ? 7 : 19;
        }

        private void ApplyVatCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateVatControls();
        }

        /// <summary>
        /// Shows or hides the VAT controls from `CurrencyInfo.VatEnabled`; when disabled it unticks
        /// the box, so saves use a tax rate of 0.
        /// </summary>
        private void UpdateVatControls()
        {
            if (ApplyVatCheckBox is null || TaxRateComboBox is null)
                return;

            if (!CurrencyInfo.VatEnabled)
            {
                if (ApplyVatCheckBox.IsChecked == true)
                    ApplyVatCheckBox.IsChecked = false;

                ApplyVatCheckBox.Visibility = Visibility.Collapsed;
                TaxRateComboBox.Visibility = Visibility.Collapsed;

                if (TaxRateLabel != null)
                    TaxRateLabel.Visibility = Visibility.Collapsed;

                return;
            }

            ApplyVatCheckBox.Visibility = Visibility.Visible;
            TaxRateComboBox.Visibility = Visibility.Visible;

            if (TaxRateLabel != null)
                TaxRateLabel.Visibility = Visibility.Visible;

            // The rate combo is editable only while VAT is ticked.
            TaxRateComboBox.IsEnabled = ApplyVatCheckBox.IsChecked == true;
        }

        /// <summary>
        /// Accepts a price with an optional currency marker; empty or whitespace text fails,
        /// leaving `price` at zero.
        /// </summary>
        private bool TryParsePrice(string? text, out decimal price)
        {
            price = default;

            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Example: "€ 3,50" becomes "3,50" once the symbol is removed and the text is trimmed
            // again.
            var cleaned = text
                .Trim()
                .Replace("€", string.Empty)
                .Replace("EUR", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("SYP", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("IQD", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();

            // The current culture is tried first without thousands separators, then the invariant
            // culture with commas turned into dots, so "3,50" parses as 3.50 also under an en-US
            // culture. A current-culture parse that allows thousands separators comes last.
            return decimal.TryParse(cleaned, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out price) ||
                   decimal.TryParse(cleaned.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out price) ||
                   decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.CurrentCulture, out price);
        }

        /// <summary>
        /// A product whose category cannot be found counts as active, so uncategorized products
        /// stay editable.
        /// </summary>
        private bool IsProductCategoryActive(Product product)
        {
            var category = product.CategoryId.HasValue
                ? _categories.FirstOrDefault(c => c.Id == product.CategoryId.Value)
                : _categories.FirstOrDefault(c => string.Equals(c.Name, product.Category, StringComparison.OrdinalIgnoreCase));

            return category == null || category.IsActive;
        }

        /// <summary>
        /// A CategoryId that matches a loaded category supplies the current name; otherwise the
        /// stored text is used, or the translated "Uncategorized" when blank.
        /// </summary>
        private string GetCategoryName(Product product)
        {
            if (product.CategoryId.HasValue)
            {
                var category = _categories.FirstOrDefault(c => c.Id == product.CategoryId.Value);
                if (category != null)
                    return category.Name;
            }

            return string.IsNullOrWhiteSpace(product.Category) ? MenuText.T("Uncategorized") : product.Category;
        }

        /// <summary>
        /// Joins the amount text with the currency display and passes the result through
        /// `CurrencyInfo.Ltr`.
        /// </summary>
        private string FormatMoney(decimal amount)
            => CurrencyInfo.Ltr(CurrencyInfo.Text(amount) + " " + GetCurrencyDisplay());

        /// <summary>
        /// EUR maps to "€"; every other code, SYP and IQD included, shows as its uppercase code; no
        /// restaurant gives an empty string.
        /// </summary>
        private string GetCurrencyDisplay()
        {
            if (_currentRestaurant == null)
                return string.Empty;

            return _currentRestaurant.CurrencyCode.ToUpperInvariant() switch
            {
                "EUR" => "€",
                "SYP" => "SYP",
                "IQD" => "IQD",
                _ => _currentRestaurant.CurrencyCode.ToUpperInvariant()
            };
        }

        /// <summary>
        /// New rows start blank with a null Id; save assigns the Id and uses the row's position as
        /// SortOrder.
        /// </summary>
        private void AddPriceVariantButton_Click(object sender, RoutedEventArgs e)
        {
            _priceVariants.Add(new PriceVariantEditorItem());
        }

        /// <summary>
        /// The row is read from the button's Tag; a sender without a row in its Tag is ignored.
        /// </summary>
        private void RemovePriceVariantButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not PriceVariantEditorItem item)
                return;

            _priceVariants.Remove(item);
        }

        /// <summary>
        /// One editor row: prices stay as text and are parsed only on save; a null Id marks a row
        /// not yet stored.
        /// </summary>
        private sealed class PriceVariantEditorItem
        {
            public Guid? Id { get; set; }
            public int SortOrder { get; set; }
            public string Label { get; set; } = string.Empty;
            public string RestaurantPriceText { get; set; } = string.Empty;
            public string TakeAwayPriceText { get; set; } = string.Empty;
            public string DeliveryPriceText { get; set; } = string.Empty;
        }

        /// <summary>
        /// A list row: a real product, or a placeholder with only Category set and Product null, so
        /// callers check IsPlaceholder before using Product.
        /// </summary>
        private class ProductDisplayItem
        {
            public bool IsPlaceholder { get; set; }

            public Product? Product { get; set; }
            public bool IsCategoryActive { get; set; } = true;
            public string Name { get; set; } = string.Empty;
            public string ProductNumberText { get; set; } = string.Empty;
            public string Category { get; set; } = string.Empty;
            public string RestaurantPriceText { get; set; } = string.Empty;
            public string TakeAwayPriceText { get; set; } = string.Empty;
            public string DeliveryPriceText { get; set; } = string.Empty;
            public string VariantSummaryText { get; set; } = string.Empty;
            public string AvailabilityText { get; set; } = string.Empty;
        }

        /// <summary>
        /// Looks up a localized string in the application resources and falls back to the key
        /// itself when it is not found.
        /// </summary>
        private static string L(string key) => System.Windows.Application.Current.TryFindResource(key)?.ToString() ?? key;
    }
}
