/*
 * Lists one restaurant's product categories and lets the user create, edit, activate or deactivate
 * and delete them through IProductCategoryService. Every service call is wrapped in RunAsync,
 * which uses the _busy flag to refuse overlapping operations, disables the editor panel while work
 * runs and turns exceptions into a warning box. After each successful change the list is reloaded
 * from the service and the editor is reset, so rows show stored state rather than local edits.
 * Selecting a row fills the editor and puts Save into update mode, and ClearEditor puts it back
 * into add mode.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;
using System.Windows;
using System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

public partial class CategoryManagementWindow : Window
{
    private readonly IProductCategoryService _categoryService;
    private readonly Restaurant _restaurant;
    private readonly ObservableCollection<CategoryDisplayItem> _categories = new();
    /// <summary>
    /// Null means Save creates a new category. Otherwise Save updates the category with this Id.
    /// </summary>
    private ProductCategory? _selectedCategory;
    private bool _busy;

    public CategoryManagementWindow(IServiceProvider serviceProvider, Restaurant restaurant, bool deleteMode = false)
    {
        InitializeComponent();
        // Delete mode only hides the editor and retitles the window. The list and its row buttons
        // still work.
        if (deleteMode)
        {
            Title = L("Categories_DeleteCategories");
            CategoryTitle.Text = Title;
            CategoryDescription.Text = L("Categories_DeleteModeHelp");
            CategoryEditor.Visibility = Visibility.Collapsed;
        }
        _restaurant = restaurant;
        _categoryService = serviceProvider.GetRequiredService<IProductCategoryService>();
        CategoriesList.ItemsSource = _categories;
        FlowDirection = LocalizationManager.CurrentLanguage == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Loading waits for Loaded and goes through RunAsync, so a failed load shows a message box
        // instead of escaping the async lambda.
        Loaded += async (_, _) => await RunAsync(LoadCategoriesAsync);
    }

    /// <summary>
    /// Falls back to the key itself when no string resource exists, so a missing "Categories_Add"
    /// shows literally as that text.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;
    private static string LF(string key, params object[] args) => string.Format(L(key), args);

    private async Task RunAsync(Func<Task> operation)
    {
        // A second operation requested while one is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        EditorPanel.IsEnabled = false;
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            var message = MenuText.T(ex.Message);
            MessageBox.Show(this, message, L("Categories_Title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs after errors too, so the editor is never left disabled.
            _busy = false;
            EditorPanel.IsEnabled = true;
        }
    }

    private async Task LoadCategoriesAsync()
    {
        var categories = await _categoryService.GetByRestaurantIdAsync(_restaurant.Id);
        _categories.Clear();
        // Orders by SortOrder, then by Name. For example, (0 "Salads"), (1 "Drinks"), (1
        // "Burgers") becomes Salads, Burgers, Drinks.
        foreach (var category in categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
            _categories.Add(new CategoryDisplayItem(category));
        // Every reload also resets the editor, so the selection is lost after a save, toggle or
        // delete.
        ClearEditor();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Checked before validation so clicks during a running operation don't raise validation
        // boxes.
        if (_busy) return;
        var name = CategoryNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show(this, L("Categories_NameRequired"), L("Categories_Title"));
            return;
        }
        // Sort order must parse as an int: blank or "1.5" is rejected, while "-3" is accepted.
        if (!int.TryParse(SortOrderTextBox.Text.Trim(), out var sortOrder))
        {
            MessageBox.Show(this, L("Categories_InvalidSortOrder"), L("Categories_Title"));
            return;
        }

        // Takes the selection at click time. The lambda uses this copy because the reload inside
        // it calls ClearEditor, which nulls the field.
        var selectedCategory = _selectedCategory;
        await RunAsync(async () =>
        {
            // Reuses the selected Id for updates and keeps its IsActive flag, while new categories
            // start active.
            var category = new ProductCategory
            {
                Id = selectedCategory?.Id ?? Guid.NewGuid(),
                Name = name,
                SortOrder = sortOrder,
                IsActive = selectedCategory?.IsActive ?? true,
                RestaurantId = _restaurant.Id,
                ExcludeFromKitchen = ExcludeKitchenCheckBox.IsChecked == true,
            };

            if (selectedCategory == null)
                await _categoryService.CreateAsync(category);
            else
                await _categoryService.UpdateAsync(category);

            await LoadCategoriesAsync();
        });
    }

    private async void ToggleActiveButton_Click(object sender, RoutedEventArgs e)
    {
        // The row button's DataContext carries the display item. Any other sender is ignored.
        if (sender is not Button { DataContext: CategoryDisplayItem item }) return;

        await RunAsync(async () =>
        {
            // Fetches a fresh copy instead of flipping the cached instance. If the category no
            // longer exists, the list is simply reloaded.
            var category = await _categoryService.GetByIdAsync(item.Category.Id);
            if (category == null)
            {
                await LoadCategoriesAsync();
                return;
            }

            category.IsActive = !category.IsActive;
            await _categoryService.UpdateAsync(category);
            await LoadCategoriesAsync();
        });
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // The busy check comes before the confirmation so no dialog appears while an operation
        // runs.
        if (_busy || sender is not Button { DataContext: CategoryDisplayItem item }) return;
        var confirm = MessageBox.Show(
            this,
            LF("Categories_DeleteWithProductsConfirm", item.Name),
            L("Categories_Title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        // No is the default result, and any answer other than Yes cancels the delete.
        if (confirm != MessageBoxResult.Yes) return;

        await RunAsync(async () =>
        {
            await _categoryService.DeleteAsync(item.Category.Id);
            await LoadCategoriesAsync();
        });
    }

    private void CategoriesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // ClearEditor sets SelectedItem to null, which also raises this event. That case returns
        // here without touching the editor.
        if (CategoriesList.SelectedItem is not CategoryDisplayItem item) return;

        _selectedCategory = item.Category;
        CategoryNameTextBox.Text = item.Name;
        ExcludeKitchenCheckBox.IsChecked = item.Category.ExcludeFromKitchen;
        SortOrderTextBox.Text = item.Category.SortOrder.ToString();
        // The button label switches to update wording while a category is selected.
        SaveButton.Content = L("Categories_SaveChanges");
    }

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        ClearEditor();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void ClearEditor()
    {
        _selectedCategory = null;
        CategoriesList.SelectedItem = null;
        CategoryNameTextBox.Text = string.Empty;
        // New categories default to sort order 0.
        SortOrderTextBox.Text = "0";
        ExcludeKitchenCheckBox.IsChecked = false;
        SaveButton.Content = L("Categories_Add");
    }

    /// <summary>
    /// Wraps a category for list binding. The text properties are localized each time they are
    /// read.
    /// </summary>
    private sealed class CategoryDisplayItem
    {
        public CategoryDisplayItem(ProductCategory category) => Category = category;
        public ProductCategory Category { get; }
        public string Name => Category.Name;
        public bool IsActive => Category.IsActive;
        public string SortOrderText => LF("Categories_SortOrderValue", Category.SortOrder);
        public string StatusText => L(IsActive ? "Categories_Active" : "Categories_Inactive");
        public string ToggleText => L(IsActive ? "Categories_Deactivate" : "Categories_Activate");
    }
}
