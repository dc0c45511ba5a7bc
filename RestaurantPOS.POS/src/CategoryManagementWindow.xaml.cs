/*
 * Shows one restaurant's product categories and lets the user add, edit, activate or deactivate,
 * and delete them through IProductCategoryService. Each service call runs inside RunAsync.
 * RunAsync sets the _busy flag and disables EditorPanel, so a second click does nothing until the
 * first call ends, and it shows any exception in a warning box. After every change the list is
 * reloaded from the service and the editor is cleared, so the form never holds a stale row. In
 * delete mode the editor is hidden and the title and help text change.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.POS.Localization;
using Wpf = System.Windows;
using WpfControls = System.Windows.Controls;

namespace RestaurantPOS.POS.Views;

public partial class CategoryManagementWindow : Wpf.Window
{
    private readonly IProductCategoryService _categoryService;
    private readonly Restaurant _restaurant;
    /// <summary>
    /// Bound as the list's ItemsSource, so clearing or adding here updates the visible list
    /// directly.
    /// </summary>
    private readonly ObservableCollection<CategoryDisplayItem> _categories = [];
    /// <summary>
    /// Null means the editor is in add mode. Row selection sets it, and ClearEditor resets it.
    /// </summary>
    private ProductCategory? _selectedCategory;
    /// <summary>
    /// True while a RunAsync operation is in flight. Click handlers and RunAsync both check it.
    /// </summary>
    private bool _busy;

    public CategoryManagementWindow(IServiceProvider serviceProvider, Restaurant restaurant, bool deleteMode = false)
    {
        InitializeComponent();
        if (deleteMode)
        {
            Title = L("Categories_DeleteCategories");
            CategoryTitle.Text = Title;
            CategoryDescription.Text = L("Categories_DeleteModeHelp");
            CategoryEditor.Visibility = Wpf.Visibility.Collapsed;
        }
        _restaurant = restaurant;
        _categoryService = serviceProvider.GetRequiredService<IProductCategoryService>();
        CategoriesList.ItemsSource = _categories;
        FlowDirection = LocalizationManager.CurrentLanguage == "ar"
            ? Wpf.FlowDirection.RightToLeft
            : Wpf.FlowDirection.LeftToRight;
        // Categories are loaded on Loaded, not in the constructor, so the async call and its error
        // box run once the window exists.
        Loaded += async (_, _) => await RunAsync(LoadCategoriesAsync);
    }

    private static string L(string key)
    {
        // Falls back to the key itself when the resource is missing or is not a string, so a
        // missing translation shows the key instead of throwing.
        return Wpf.Application.Current.TryFindResource(key) as string ?? key;
    }

    private static string LF(string key, params object[] args)
    {
        return string.Format(L(key), args);
    }

    private async Task RunAsync(Func<Task> operation)
    {
        // A call made while another operation runs is dropped, not queued.
        if (_busy)
            return;

        _busy = true;
        EditorPanel.IsEnabled = false;
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            // The exception message is passed through MenuText.T before it is shown.
            var message = MenuText.T(ex.Message);
            Wpf.MessageBox.Show(this, message, L("Categories_Title"), Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success and on failure, so the editor is never left disabled after an error.
            _busy = false;
            EditorPanel.IsEnabled = true;
        }
    }

    private async Task LoadCategoriesAsync()
    {
        var categories = await _categoryService.GetByRestaurantIdAsync(_restaurant.Id);
        _categories.Clear();
        // Sorted by SortOrder, then by Name. For example, (1, "Drinks") and (1, "Beer") list
        // "Beer" first, and both follow any SortOrder 0.
        foreach (var category in categories.OrderBy(c => c.SortOrder).ThenBy(c => c.Name))
            _categories.Add(new CategoryDisplayItem(category));

        // The reload replaces every row object, so any earlier selection would refer to an old
        // instance; clearing keeps the editor in step.
        ClearEditor();
    }

    private async void SaveButton_Click(object sender, Wpf.RoutedEventArgs e)
    {
        // Checked before validation, so no validation boxes pop up while an operation is running.
        if (_busy)
            return;

        var name = CategoryNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            Wpf.MessageBox.Show(this, L("Categories_NameRequired"), L("Categories_Title"));
            return;
        }

        // The sort order must be a whole number. Empty text, "1.5" or "abc" is rejected before any
        // service call.
        if (!int.TryParse(SortOrderTextBox.Text.Trim(), out var sortOrder))
        {
            Wpf.MessageBox.Show(this, L("Categories_InvalidSortOrder"), L("Categories_Title"));
            return;
        }

        // The selection is captured now because the reload inside the operation clears
        // _selectedCategory.
        var selected = _selectedCategory;
        await RunAsync(async () =>
        {
            // An edit keeps the selected Id and IsActive. A new category gets a fresh Guid and
            // starts active.
            var category = new ProductCategory
            {
                Id = selected?.Id ?? Guid.NewGuid(),
                Name = name,
                SortOrder = sortOrder,
                IsActive = selected?.IsActive ?? true,
                RestaurantId = _restaurant.Id,
                ExcludeFromKitchen = ExcludeKitchenCheckBox.IsChecked == true
            };

            if (selected is null)
                await _categoryService.CreateAsync(category);
            else
                await _categoryService.UpdateAsync(category);

            await LoadCategoriesAsync();
        });
    }

    private async void ToggleActiveButton_Click(object sender, Wpf.RoutedEventArgs e)
    {
        // Each row's button carries its row item as DataContext. Any other sender is ignored.
        if (sender is not WpfControls.Button { DataContext: CategoryDisplayItem item })
            return;

        await RunAsync(async () =>
        {
            // The category is fetched fresh, so the toggle flips the stored state rather than the
            // row's copy. If it no longer exists, the list is simply reloaded.
            var category = await _categoryService.GetByIdAsync(item.Category.Id);
            if (category is null)
            {
                await LoadCategoriesAsync();
                return;
            }

            category.IsActive = !category.IsActive;
            await _categoryService.UpdateAsync(category);
            await LoadCategoriesAsync();
        });
    }

    private async void DeleteButton_Click(object sender, Wpf.RoutedEventArgs e)
    {
        if (_busy)
            return;

        if (sender is not WpfControls.Button { DataContext: CategoryDisplayItem item })
            return;

        // The dialog defaults to No, and only an explicit Yes continues to the delete.
        if (Wpf.MessageBox.Show(this,
                LF("Categories_DeleteWithProductsConfirm", item.Name),
                L("Categories_Title"),
                Wpf.MessageBoxButton.YesNo,
                Wpf.MessageBoxImage.Question,
                Wpf.MessageBoxResult.No) != Wpf.MessageBoxResult.Yes)
        {
            return;
        }

        await RunAsync(async () =>
        {
            await _categoryService.DeleteAsync(item.Category.Id);
            await LoadCategoriesAsync();
        });
    }

    private void CategoriesList_SelectionChanged(object sender, WpfControls.SelectionChangedEventArgs e)
    {
        // Returns when the selection is cleared, including by ClearEditor, which resets the form
        // itself.
        if (CategoriesList.SelectedItem is not CategoryDisplayItem item)
            return;

        _selectedCategory = item.Category;
        CategoryNameTextBox.Text = item.Name;
        ExcludeKitchenCheckBox.IsChecked = item.Category.ExcludeFromKitchen;
        SortOrderTextBox.Text = item.Category.SortOrder.ToString();
        SaveButton.Content = L("Categories_SaveChanges");
    }

    private void NewButton_Click(object sender, Wpf.RoutedEventArgs e)
    {
        ClearEditor();
    }

    private void CloseButton_Click(object sender, Wpf.RoutedEventArgs e)
    {
        Close();
    }

    private void ClearEditor()
    {
        _selectedCategory = null;
        CategoriesList.SelectedItem = null;
        CategoryNameTextBox.Text = string.Empty;
        // "0" is a default that passes the integer check in SaveButton_Click.
        SortOrderTextBox.Text = "0";
        ExcludeKitchenCheckBox.IsChecked = false;
        SaveButton.Content = L("Categories_Add");
    }

    /// <summary>
    /// Wraps a category for binding. Every text property is computed from Category and the current
    /// resources on each read, not stored.
    /// </summary>
    private sealed class CategoryDisplayItem
    {
        public CategoryDisplayItem(ProductCategory category)
        {
            Category = category;
        }

        public ProductCategory Category { get; }
        public string Name => Category.Name;
        public bool IsActive => Category.IsActive;
        public string SortOrderText => LF("Categories_SortOrderValue", Category.SortOrder);
        public string StatusText => L(IsActive ? "Categories_Active" : "Categories_Inactive");
        public string ToggleText => L(IsActive ? "Categories_Deactivate" : "Categories_Activate");
    }
}
