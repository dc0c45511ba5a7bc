/*
 * A WPF view model for editing the ingredient lists (RecipeDetail rows) attached to a product or
 * an extra, plus Excel template, export and import. LoadData fills the ingredient and unit caches,
 * the reference list and the grouped recipe list. RefreshRecipePage then filters and pages that
 * list in memory. A list selection goes through OnSelectedListItemChanged,
 * HandleListSelectionAsync, ConfirmDiscardOrSaveAsync and LoadRecipeIntoEditorAsync. Private flags
 * stop programmatic property changes from marking the editor dirty or starting a reload. Saving
 * replaces every stored detail row for the type and reference pair inside a transaction and marks
 * a product as Recipe.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Win32;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class RecipesViewModel : ObservableObject
{
    /// <summary>
    /// Shared context for every query and save here. SaveRecipeCoreAsync and SaveProductConfig
    /// clear its change tracker, which detaches any entities tracked by earlier reads.
    /// </summary>
    private readonly RestaurantDbContext _context;
    private readonly IAuthenticationService _auth;
    /// <summary>
    /// Re-entry guard for LoadData, so overlapping calls don't clear and refill the same
    /// collections at once.
    /// </summary>
    private bool _isLoadingData;
    /// <summary>
    /// Set by DuplicateRecipe. While true, changing the type or reference keeps the copied
    /// ingredients instead of clearing them or loading the target's stored rows. Loading a recipe
    /// or a successful save resets it.
    /// </summary>
    private bool _isDraftCopyMode;
    /// <summary>
    /// True while code assigns editor fields itself. MarkEditorChanged and the collection handler
    /// then leave HasUnsavedChanges alone, and the type and reference callbacks skip their reloads.
    /// </summary>
    private bool _suppressEditorTracking;
    /// <summary>
    /// One-shot flag used up by OnSelectedListItemChanged, so a selection set in code doesn't start
    /// the prompt-and-load path.
    /// </summary>
    private bool _ignoreNextListSelection;
    /// <summary>
    /// True while RefreshRecipePage rebuilds PagedRecipes. The selection changes caused by clearing
    /// and refilling the page are then ignored instead of treated as user picks.
    /// </summary>
    private bool _refreshingRecipePage;
    /// <summary>
    /// Guards HandleListSelectionAsync against re-entry while it awaits the save prompt or the
    /// load, because it sets SelectedListItem itself.
    /// </summary>
    private bool _selectionChangeInProgress;
    /// <summary>
    /// The recipe currently loaded in the editor. It is kept apart from SelectedListItem, which is
    /// null when that recipe is not on the visible page. It is matched with SameRecipe (type and
    /// reference id), not by instance.
    /// </summary>
    private RecipeListItem? _activeRecipeItem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotEditing))]
    private bool _isEditing;

    [ObservableProperty] private RecipeListItem? _selectedListItem;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _selectedTypeFilter = "Todos";
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 20;
    [ObservableProperty] private bool _isNewRecipe;
    [ObservableProperty] private bool _hasUnsavedChanges;
    [ObservableProperty] private bool _isSaving;
    public int FilteredRecipeCount { get; private set; }
    public bool HasFilteredRecipes => FilteredRecipeCount > 0;
    /// <summary>
    /// Example: page 3, size 20, 45 filtered recipes gives start (2 × 20) + 1 = 41 and end min(60,
    /// 45) = 45, so it shows 41–45 of 45.
    /// </summary>
    public string PageSummary => FilteredRecipeCount == 0
        ? "No hay recetas para mostrar"
        : $"Mostrando {((CurrentPage - 1) * PageSize) + 1}–{Math.Min(CurrentPage * PageSize, FilteredRecipeCount)} de {FilteredRecipeCount} recetas";
    public bool CanGoPrevious => CurrentPage > 1;
    /// <summary>
    /// Example: page 2, size 20, 40 recipes gives 40 &lt; 40, which is false, so there is no next
    /// page.
    /// </summary>
    public bool CanGoNext => CurrentPage * PageSize < FilteredRecipeCount;
    /// <summary>
    /// "Receta" shows when nothing is loaded, for example after a delete or a cancelled new recipe.
    /// </summary>
    public string EditorTitle => IsNewRecipe ? "Nueva receta" : _activeRecipeItem == null ? "Receta" : "Editando receta";
    public bool HasActiveEditor => IsNewRecipe || _activeRecipeItem != null;

    // Type and References
    [ObservableProperty] private string _selectedRecipeType = "Producto";
    [ObservableProperty] private RecipeReferenceItem? _selectedReference;

    // Ingredients
    [ObservableProperty] private InventoryItem? _selectedIngredientToAdd;
    [ObservableProperty] private Unit? _selectedIngredientUnit;
    [ObservableProperty] private decimal _quantityToAdd;
    [ObservableProperty] private decimal _totalCost;

    // Product configuration
    [ObservableProperty] private InventoryType _currentInventoryType;
    [ObservableProperty] private int? _currentStockInventoryItemId;

    // Visual Visibility Cascades
    public bool IsNotEditing => !IsEditing;
    /// <summary>
    /// Inventory configuration only applies to products, and only once a product is chosen.
    /// </summary>
    public bool IsProductConfigVisible => SelectedRecipeType == "Producto" && SelectedReference != null;
    public bool IsDirectConfigVisible => IsProductConfigVisible && CurrentInventoryType == InventoryType.Direct;
    /// <summary>
    /// Shown for an extra with a reference, for a product whose inventory type is Recipe, and for a
    /// duplicated draft that holds copied rows before any target is picked.
    /// </summary>
    public bool IsRecipeConfigVisible => 
        (SelectedReference != null && (SelectedRecipeType == "Extra" || (SelectedRecipeType == "Producto" && CurrentInventoryType == InventoryType.Recipe))) ||
        (_isDraftCopyMode && CurrentIngredients.Count > 0);

    /// <summary>
    /// Every enum value, for the inventory type picker.
    /// </summary>
    public IEnumerable<InventoryType> InventoryTypes => Enum.GetValues(typeof(InventoryType)).Cast<InventoryType>();


    /// <summary>
    /// Display names. Stored RecipeDetail.Type values are these lowercased ("producto", "extra"),
    /// and every query and save converts them that way.
    /// </summary>
    public ObservableCollection<string> RecipeTypes { get; } = new() { "Producto", "Extra" };
    public ObservableCollection<RecipeReferenceItem> AvailableReferences { get; } = new();
    public ObservableCollection<InventoryItem> AllIngredients { get; } = new();
    public ObservableCollection<RecipeDetail> CurrentIngredients { get; } = new();
    /// <summary>
    /// Full list from LoadExistingRecipesAsync. PagedRecipes holds the slice for the current page
    /// after filtering.
    /// </summary>
    public ObservableCollection<RecipeListItem> ExistingRecipes { get; } = new();
    public ObservableCollection<RecipeListItem> PagedRecipes { get; } = new();
    /// <summary>
    /// Only units whose Type matches the chosen ingredient's unit, filled by
    /// OnSelectedIngredientToAddChanged.
    /// </summary>
    public ObservableCollection<Unit> AvailableIngredientUnits { get; } = new();
    public ObservableCollection<string> RecipeTypeFilters { get; } = new() { "Todos", "Producto", "Extra" };
    /// <summary>
    /// Allowed page sizes. OnPageSizeChanged changes any other value to 20.
    /// </summary>
    public ObservableCollection<int> PageSizes { get; } = new() { 10, 20, 50, 100 };
    /// <summary>
    /// Unit cache filled by LoadData. Until LoadData finishes, ingredient selection finds no units.
    /// </summary>
    private List<Unit> _allUnits = new();

    public RecipesViewModel(RestaurantDbContext context, IAuthenticationService auth)
    {
        _context = context;
        _auth = auth;
        // Every add, remove or clear of ingredients updates the total cost, the dirty flag and the
        // visibility bindings.
        CurrentIngredients.CollectionChanged += OnIngredientsCollectionChanged;
    }

    /// <summary>
    /// Clear() counts as one change. Loads run under _suppressEditorTracking, so they don't mark
    /// the editor dirty.
    /// </summary>
    private void OnIngredientsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        UpdateTotalCost();

        if (!_suppressEditorTracking)
        {
            HasUnsavedChanges = true;
        }

        RefreshVisibility();
    }

    /// <summary>
    /// Single dirty-marking point for the property callbacks, so it respects the suppression flag.
    /// </summary>
    private void MarkEditorChanged()
    {
        if (!_suppressEditorTracking)
        {
            HasUnsavedChanges = true;
        }
    }

    /// <summary>
    /// Returns true when the caller may go on: there are no changes, the user chose No (discard),
    /// or the user chose Yes and the save worked. Cancel returns false so the caller keeps the
    /// current state.
    /// </summary>
    private async Task<bool> ConfirmDiscardOrSaveAsync()
    {
        if (!HasUnsavedChanges)
            return true;

        var result = MessageBox.Show(
            "Hay cambios sin guardar. ¿Deseas guardar antes de continuar?",
            "Cambios pendientes",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Cancel)
            return false;

        if (result == MessageBoxResult.No)
            return true;

        // The save can fail or refuse, for example with no reference or no ingredients; navigation
        // then stops and the edits stay.
        return await SaveRecipeCoreAsync();
    }

    /// <summary>
    /// Checking equality first matters: the generated setter raises no change for an equal value,
    /// so the flag would stay set and swallow the next real user selection.
    /// </summary>
    private void SetListSelectionWithoutReload(RecipeListItem? item)
    {
        if (SelectedListItem == item)
            return;

        _ignoreNextListSelection = true;
        SelectedListItem = item;
    }

    /// <summary>
    /// A synchronous partial callback. It refreshes the title bindings, then ignores programmatic
    /// selections and page rebuilds, and otherwise starts the async handler without awaiting it.
    /// </summary>
    partial void OnSelectedListItemChanged(RecipeListItem? value)
    {
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(HasActiveEditor));

        if (_ignoreNextListSelection)
        {
            _ignoreNextListSelection = false;
            return;
        }

        if (_refreshingRecipePage)
            return;

        _ = HandleListSelectionAsync(value);
    }

    /// <summary>
    /// Prompts about unsaved work before switching recipes. On cancel it restores the list
    /// highlight to the recipe still in the editor.
    /// </summary>
    private async Task HandleListSelectionAsync(RecipeListItem? item)
    {
        if (_selectionChangeInProgress)
            return;

        _selectionChangeInProgress = true;
        var previous = _activeRecipeItem;
        try
        {
            if (!await ConfirmDiscardOrSaveAsync())
            {
                SetListSelectionWithoutReload(previous);
                return;
            }

            _activeRecipeItem = item;
            // Prefers the instance actually in PagedRecipes, so the list control highlights an
            // item it contains. Otherwise it falls back to the passed item.
            SetListSelectionWithoutReload(item == null ? null : PagedRecipes.FirstOrDefault(r => SameRecipe(r, item)) ?? item);
            OnPropertyChanged(nameof(EditorTitle));
            OnPropertyChanged(nameof(HasActiveEditor));
            await LoadRecipeIntoEditorAsync(item);
        }
        finally
        {
            _selectionChangeInProgress = false;
        }
    }

    /// <summary>
    /// Resets every editor field under suppression, so the type and reference callbacks return
    /// early instead of clearing or querying. For a non-null item it loads that type's references,
    /// the product's inventory settings read fresh from the database, and the stored detail rows. A
    /// null item leaves an empty editor with IsEditing false.
    /// </summary>
    private async Task LoadRecipeIntoEditorAsync(RecipeListItem? item)
    {
        _suppressEditorTracking = true;
        try
        {
            IsNewRecipe = false;
            IsEditing = item != null;
            _isDraftCopyMode = false;
            CurrentIngredients.Clear();
            SelectedReference = null;
            // Must come before LoadReferencesAsync, which reads SelectedRecipeType to pick
            // products or extras.
            SelectedRecipeType = item?.Type ?? "Producto";
            CurrentInventoryType = InventoryType.None;
            CurrentStockInventoryItemId = null;
            QuantityToAdd = 0;
            SelectedIngredientToAdd = null;
            SelectedIngredientUnit = null;

            if (item != null)
            {
                await LoadReferencesAsync();
                var selectedReference = AvailableReferences.FirstOrDefault(r => r.Id == item.ReferenceId);
                SelectedReference = selectedReference;

                // The reference list may have been loaded earlier, so the inventory settings are
                // read again untracked and copied onto the cached Product.
                if (selectedReference?.OriginalObject is Product product)
                {
                    var storedProduct = await _context.Products
                        .AsNoTracking()
                        .FirstOrDefaultAsync(p => p.Id == product.Id);

                    if (storedProduct != null)
                    {
                        product.InventoryType = storedProduct.InventoryType;
                        product.StockInventoryItemId = storedProduct.StockInventoryItemId;
                        CurrentInventoryType = storedProduct.InventoryType;
                        CurrentStockInventoryItemId = storedProduct.StockInventoryItemId;
                    }
                }

                if (selectedReference != null)
                {
                    // item.Type holds the display form ("Producto"), lowercased here to match the
                    // stored value.
                    var typeFilter = item.Type.ToLowerInvariant();
                    // These rows are tracked and carry their inventory item and unit, so the
                    // editor can show them and sum cost.
                    var ingredients = await _context.RecipeDetails
                        .Include(d => d.InventoryItem)
                        .ThenInclude(i => i.Unit)
                        .Where(d => d.Type == typeFilter && d.ReferenceId == item.ReferenceId)
                        .ToListAsync();

                    foreach (var ing in ingredients)
                        CurrentIngredients.Add(ing);
                }
            }

            // Loading always ends in a clean state, whatever the callbacks did while it ran.
            HasUnsavedChanges = false;
            RefreshVisibility();
        }
        finally
        {
            _suppressEditorTracking = false;
        }
    }

    /// <summary>
    /// Setting CurrentPage triggers OnCurrentPageChanged and a refresh. Setting the value it
    /// already has does nothing.
    /// </summary>
    [RelayCommand]
    private void FirstPage() => CurrentPage = 1;

    [RelayCommand]
    private void PreviousPage()
    {
        if (CanGoPrevious)
            CurrentPage--;
    }

    [RelayCommand]
    private void NextPage()
    {
        if (CanGoNext)
            CurrentPage++;
    }

    [RelayCommand]
    private void LastPage() => CurrentPage = Math.Max(1, (int)Math.Ceiling(FilteredRecipeCount / (double)PageSize));

    /// <summary>
    /// A new search or filter always returns to page 1.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RefreshRecipePage(resetPage: true);
    partial void OnSelectedTypeFilterChanged(string value) => RefreshRecipePage(resetPage: true);
    /// <summary>
    /// RefreshRecipePage may itself change CurrentPage (reset or clamp). That runs a nested refresh
    /// here before the outer call finishes its own pass, and both produce the same page.
    /// </summary>
    partial void OnCurrentPageChanged(int value) => RefreshRecipePage();

    /// <summary>
    /// A value outside PageSizes, such as 25, is replaced by 20. That assignment runs this callback
    /// again with a valid value, which does the refresh.
    /// </summary>
    partial void OnPageSizeChanged(int value)
    {
        if (!PageSizes.Contains(value))
        {
            PageSize = 20;
            return;
        }

        RefreshRecipePage(resetPage: true);
    }

    partial void OnIsNewRecipeChanged(bool value)
    {
        OnPropertyChanged(nameof(EditorTitle));
        OnPropertyChanged(nameof(HasActiveEditor));
    }

    /// <summary>
    /// Filters ExistingRecipes by type and by a trimmed search text matched, case-insensitively in
    /// the current culture, against name or type. It clamps the page and rebuilds PagedRecipes.
    /// Example: 45 matches at size 20 gives maxPage 3, so page 5 becomes 3.
    /// </summary>
    private void RefreshRecipePage(bool resetPage = false)
    {
        var filtered = ExistingRecipes.Where(item =>
            (SelectedTypeFilter == "Todos" || item.Type == SelectedTypeFilter) &&
            (string.IsNullOrWhiteSpace(SearchText) ||
             item.Name.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
             item.Type.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase)))
            .ToList();

        FilteredRecipeCount = filtered.Count;
        OnPropertyChanged(nameof(FilteredRecipeCount));
        OnPropertyChanged(nameof(HasFilteredRecipes));

        var maxPage = Math.Max(1,
            (int)Math.Ceiling(FilteredRecipeCount / (double)PageSize));
        if (resetPage)
            CurrentPage = 1;
        else if (CurrentPage > maxPage)
            CurrentPage = maxPage;

        // Clearing and refilling the bound collection can change SelectedListItem. The flag keeps
        // those changes from prompting or loading.
        _refreshingRecipePage = true;
        try
        {
            PagedRecipes.Clear();
            foreach (var item in filtered.Skip((CurrentPage - 1) * PageSize).Take(PageSize))
                PagedRecipes.Add(item);

            // The active recipe is reselected only if it is on this page. Otherwise the selection
            // becomes null but _activeRecipeItem and the editor stay as they are.
            var selected = _activeRecipeItem == null
                ? null
                : PagedRecipes.FirstOrDefault(item => SameRecipe(item, _activeRecipeItem));

            if (SelectedListItem != selected)
                SelectedListItem = selected;
        }
        finally
        {
            _refreshingRecipePage = false;
        }

        // Notified last because they depend on the final CurrentPage and FilteredRecipeCount.
        OnPropertyChanged(nameof(PageSummary));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
    }

    [RelayCommand]
    private async Task DownloadRecipesTemplateAsync()
    {
        // The workbook is built by InventoryRecipesExcelService. Failures show the innermost
        // exception message.
        var dialog = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = "Plantilla_Inventario_y_Recetas.xlsx", Title = "Guardar plantilla de inventario y recetas" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            await new InventoryRecipesExcelService(_context).CreateCombinedTemplateAsync(dialog.FileName);
            MessageBox.Show("Plantilla de inventario y recetas creada con ambas hojas.", "Inventario y recetas", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception) { MessageBox.Show($"No se pudo crear la plantilla: {exception.GetBaseException().Message}", "Recetas", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task ExportRecipesExcelAsync()
    {
        // The default file name carries the local date and time to the minute.
        var dialog = new SaveFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", FileName = $"Inventario_y_Recetas_{DateTime.Now:yyyyMMdd_HHmm}.xlsx", Title = "Exportar inventario y recetas" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            await new InventoryRecipesExcelService(_context).ExportCombinedAsync(dialog.FileName);
            MessageBox.Show("Inventario y recetas exportados en un solo libro.", "Inventario y recetas", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception) { MessageBox.Show($"No se pudo exportar: {exception.GetBaseException().Message}", "Recetas", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    [RelayCommand]
    private async Task ImportRecipesExcelAsync()
    {
        // Validates the whole workbook with a preview before any change. Invalid input shows at
        // most 15 errors and imports nothing.
        var dialog = new OpenFileDialog { Filter = "Excel Workbook (*.xlsx)|*.xlsx", Title = "Importar inventario y recetas" };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var service = new InventoryRecipesExcelService(_context);
            var preview = await service.PreviewInventoryAsync(dialog.FileName);
            if (!preview.IsValid)
            {
                MessageBox.Show("No se importó ningún dato:" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, preview.Errors.Take(15)), "Errores de importación", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(
                "Se procesarán las hojas Inventario y Recetas del libro. El contenido de cada receta incluida sustituirá sus ingredientes; las referencias sin filas quedarán intactas. Todo Stock con valor reemplazará la existencia y registrará un ajuste; Stock vacío se conservará. Si una hoja tiene errores, no se aplicará ningún cambio. ¿Continuar?",
                "Revisar importación", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // The import is attributed to the logged-in user's id and name, or "Sistema" with no
            // id when nobody is logged in.
            var user = _auth.GetCurrentUser();
            var result = await service.ImportCombinedAsync(dialog.FileName, user?.Id, user?.FullName ?? "Sistema");
            // Reloads references and the recipe list so imported data shows. The skipped count
            // adds the inventory and recipe duplicates together.
            await LoadReferencesAsync();
            await LoadExistingRecipesAsync();
            MessageBox.Show(
                $"Importación terminada.{Environment.NewLine}Insumos creados: {result.Inventory.Created}{Environment.NewLine}Insumos actualizados: {result.Inventory.Updated}{Environment.NewLine}Existencias ajustadas: {result.Inventory.StockAdjusted}{Environment.NewLine}Recetas procesadas: {result.RecipesProcessed}{Environment.NewLine}Filas duplicadas omitidas: {result.InventorySkipped.Count + result.RecipeSkipped.Count}",
                "Inventario y recetas", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception) { MessageBox.Show($"No se pudo importar: {exception.GetBaseException().Message}", "Recetas", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Entry point for the view, async void so it can be called without awaiting. It loads
    /// non-archived ingredients by name with their units, then all units, references and the recipe
    /// list. Any exception is swallowed and the lists stay as they were.
    /// </summary>
    public async void LoadData()
    {
        if (_isLoadingData)
            return;

        _isLoadingData = true;

        try
        {
            var ings = await _context.InventoryItems
                .Include(i => i.Unit)
                .AsNoTracking()
                .Where(i => !i.IsArchived)
                .OrderBy(i => i.Name)
                .ToListAsync();

            var units = await _context.Units
                .AsNoTracking()
                .ToListAsync();

            // Collection changes are marshalled to the UI thread because bound
            // ObservableCollections must change there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                AllIngredients.Clear();
                foreach (var i in ings) AllIngredients.Add(i);
                _allUnits = units;
            });

            await LoadReferencesAsync();
            await LoadExistingRecipesAsync();
        }
        catch (Exception)
        {
            // Fail silently in the UI layer to prevent abrupt termination
        }
        finally
        {
            _isLoadingData = false;
        }
    }

    /// <summary>
    /// Groups detail rows by stored type and reference id and counts each group. Product groups are
    /// kept only when the product is active and its inventory type is Recipe; extra groups have no
    /// such filter. Each group then gets one name lookup, "Desconocido" when no row is found,
    /// before the page is rebuilt.
    /// </summary>
    private async Task LoadExistingRecipesAsync()
    {
        try
        {
            var groupedRecipes = await _context.RecipeDetails
                .Where(rd => (rd.Type == "extra" || (rd.Type == "producto" &&
                                  _context.Products.Any(p => p.Id == rd.ReferenceId
                                      && p.IsActive
                                      && p.InventoryType == InventoryType.Recipe))))
                .GroupBy(rd => new { rd.Type, rd.ReferenceId })
                .Select(g => new { g.Key.Type, g.Key.ReferenceId, Count = g.Count() })
                .ToListAsync();

            // The list is cleared only after the grouping query succeeds, so a failed query leaves
            // the old list on screen.
            Application.Current.Dispatcher.Invoke(() => ExistingRecipes.Clear());

            foreach (var group in groupedRecipes)
            {
                var name = "Desconocido";
                if (group.Type == "producto")
                {
                    var prod = await _context.Products
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == group.ReferenceId);
                    if (prod != null)
                        name = prod.Name;
                }
                else if (group.Type == "extra")
                {
                    var ext = await _context.Extras
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == group.ReferenceId);
                    if (ext != null)
                        name = ext.Name;
                }

                Application.Current.Dispatcher.Invoke(() => ExistingRecipes.Add(new RecipeListItem
                {
                    Type = group.Type == "producto" ? "Producto" : "Extra",
                    ReferenceId = group.ReferenceId,
                    Name = name,
                    IngredientsCount = group.Count
                }));
            }

            RefreshRecipePage();
            // List items are recreated on each reload, so the active item is swapped for its new
            // instance. It becomes null when the recipe no longer qualifies, for example after a
            // delete or a product leaving Recipe.
            if (_activeRecipeItem != null)
            {
                var matching = ExistingRecipes.FirstOrDefault(item => SameRecipe(item, _activeRecipeItem));
                _activeRecipeItem = matching;
                SetListSelectionWithoutReload(matching);
            }
        }
        catch (Exception)
        {
            // Fail silently
        }
    }

    /// <summary>
    /// Identity by display type and reference id, which survives the item instances being rebuilt.
    /// </summary>
    private static bool SameRecipe(RecipeListItem left, RecipeListItem right)
        => left.Type == right.Type && left.ReferenceId == right.ReferenceId;

    private void RefreshVisibility()
    {
        OnPropertyChanged(nameof(IsProductConfigVisible));
        OnPropertyChanged(nameof(IsDirectConfigVisible));
        OnPropertyChanged(nameof(IsRecipeConfigVisible));
    }

    /// <summary>
    /// Loads active products or extras by name, for the type read at the start. If
    /// SelectedRecipeType changed while the query ran, the results are dropped so a slower older
    /// load can't replace the newer list.
    /// </summary>
    private async Task LoadReferencesAsync()
    {
        var type = SelectedRecipeType;
        var items = type == "Producto"
            ? (await _context.Products
                .AsNoTracking()
                .Where(product => product.IsActive)
                .OrderBy(product => product.Name)
                .ToListAsync())
                .Select(product => new RecipeReferenceItem { Id = product.Id, Name = product.Name, OriginalObject = product })
                .ToList()
            : (await _context.Extras
                .AsNoTracking()
                .Where(extra => extra.IsActive)
                .OrderBy(extra => extra.Name)
                .ToListAsync())
                .Select(extra => new RecipeReferenceItem { Id = extra.Id, Name = extra.Name, OriginalObject = extra })
                .ToList();

        if (type != SelectedRecipeType)
            return;

        AvailableReferences.Clear();
        foreach (var item in items)
            AvailableReferences.Add(item);
    }

    /// <summary>
    /// async void partial callback. Under suppression it only refreshes visibility, because the
    /// caller loads references itself. Otherwise a user type change clears the reference and
    /// ingredients, unless a duplicated draft is being edited, then reloads references.
    /// </summary>
    async partial void OnSelectedRecipeTypeChanged(string value)
    {
        MarkEditorChanged();
        if (_suppressEditorTracking)
        {
            RefreshVisibility();
            return;
        }

        if (!_isDraftCopyMode)
        {
            CurrentIngredients.Clear();
            SelectedReference = null;
        }

        await LoadReferencesAsync();
        RefreshVisibility();
    }

    /// <summary>
    /// A user pick of a reference replaces the editor rows with that reference's stored details.
    /// For products it first refreshes the inventory settings from the database. A duplicated draft
    /// keeps its copied rows. Clearing the reference empties the rows outside draft mode.
    /// </summary>
    async partial void OnSelectedReferenceChanged(RecipeReferenceItem? value)
    {
        MarkEditorChanged();
        if (_suppressEditorTracking)
        {
            RefreshVisibility();
            return;
        }

        if (value == null)
        {
            if (!_isDraftCopyMode)
            {
                CurrentIngredients.Clear();
                UpdateTotalCost();
            }

            RefreshVisibility();
            return;
        }

        if (SelectedRecipeType == "Producto" && value.OriginalObject is Product prod)
        {
            var storedProduct = await _context.Products
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == prod.Id);

            if (storedProduct != null)
            {
                prod.InventoryType = storedProduct.InventoryType;
                prod.StockInventoryItemId = storedProduct.StockInventoryItemId;
                CurrentInventoryType = storedProduct.InventoryType;
                CurrentStockInventoryItemId = storedProduct.StockInventoryItemId;
                // Raised again so bindings that read through the wrapped Product pick up the
                // refreshed values.
                OnPropertyChanged(nameof(SelectedReference));
            }
        }

        RefreshVisibility();

        // In draft mode the copied rows become the recipe for the chosen target. Saving will
        // replace whatever that target had stored.
        if (_isDraftCopyMode)
        {
            UpdateTotalCost();
            return;
        }

        CurrentIngredients.Clear();
        var typeFilter = SelectedRecipeType.ToLower();

        var ingredients = await _context.RecipeDetails
            .Include(d => d.InventoryItem)
            .ThenInclude(i => i.Unit)
            .Where(d => d.Type == typeFilter && d.ReferenceId == value.Id)
            .ToListAsync();

        foreach (var ing in ingredients)
        {
            CurrentIngredients.Add(ing);
        }

        UpdateTotalCost();
    }

    /// <summary>
    /// Lists units of the same Type as the ingredient's unit. It defaults to the base unit, then
    /// the ingredient's own unit, then the first match. value.Unit must be loaded, as LoadData does
    /// with Include.
    /// </summary>
    partial void OnSelectedIngredientToAddChanged(InventoryItem? value)
    {
        MarkEditorChanged();
        if (value == null)
        {
            AvailableIngredientUnits.Clear();
            SelectedIngredientUnit = null;
            return;
        }

        var matches = _allUnits
            .Where(u => u.Type == value.Unit.Type)
            .ToList();

        AvailableIngredientUnits.Clear();
        foreach (var unit in matches)
            AvailableIngredientUnits.Add(unit);

        SelectedIngredientUnit = matches.FirstOrDefault(u => u.IsBaseUnit)
                                 ?? matches.FirstOrDefault(u => u.Id == value.UnitId)
                                 ?? matches.FirstOrDefault();
    }

    partial void OnSelectedIngredientUnitChanged(Unit? value)
    {
        MarkEditorChanged();
    }

    partial void OnQuantityToAddChanged(decimal value)
    {
        MarkEditorChanged();
    }

    /// <summary>
    /// Written through to the cached Product so a later reselect shows it, but stored only by
    /// SaveProductConfig.
    /// </summary>
    partial void OnCurrentInventoryTypeChanged(InventoryType value)
    {
        MarkEditorChanged();
        if (SelectedReference?.OriginalObject is Product product)
            product.InventoryType = value;

        RefreshVisibility();
    }

    partial void OnCurrentStockInventoryItemIdChanged(int? value)
    {
        MarkEditorChanged();
        if (SelectedReference?.OriginalObject is Product product)
            product.StockInventoryItemId = value;
    }

    /// <summary>
    /// Sum of each row's Cost. Zero for an empty list.
    /// </summary>
    private void UpdateTotalCost()
    {
        TotalCost = CurrentIngredients.Sum(i => i.Cost);
    }

    /// <summary>
    /// Checks, then stores a product's inventory type. Recipe needs detail rows already saved in
    /// the database, not only rows in the editor. Direct needs a non-archived stock item.
    /// Non-Direct types clear the stock item, and non-Recipe types delete the product's detail
    /// rows.
    /// </summary>
    [RelayCommand]
    public async Task SaveProductConfig()
    {
        if (SelectedRecipeType != "Producto" || SelectedReference?.OriginalObject is not Product prod)
            return;

        try
        {
            var storedProduct = await _context.Products.FindAsync(prod.Id);
            if (storedProduct == null)
                return;

            if (CurrentInventoryType == InventoryType.Recipe)
            {
                var hasCurrentIngredients = await _context.RecipeDetails.AnyAsync(detail =>
                    detail.Type == "producto" && detail.ReferenceId == prod.Id);
                if (!hasCurrentIngredients)
                {
                    MessageBox.Show("Agrega y guarda al menos un insumo antes de configurar el producto como receta.", "Recetas", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (CurrentInventoryType == InventoryType.Direct
                && (!CurrentStockInventoryItemId.HasValue
                    || !await _context.InventoryItems.AnyAsync(item =>
                        item.Id == CurrentStockInventoryItemId.Value && !item.IsArchived)))
            {
                MessageBox.Show("Selecciona un insumo activo para el descuento directo.", "Inventario", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The retrying execution strategy needs the whole transaction inside the delegate so
            // it can run it again as a unit. Clearing the tracker first lets every attempt start
            // from fresh entities.
            await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                _context.ChangeTracker.Clear();
                await using var transaction = await _context.Database.BeginTransactionAsync();

                var freshProduct = await _context.Products.FindAsync(prod.Id);
                if (freshProduct == null)
                    throw new InvalidOperationException("El producto ya no existe.");

                freshProduct.InventoryType = CurrentInventoryType;
                freshProduct.StockInventoryItemId = CurrentInventoryType == InventoryType.Direct
                    ? CurrentStockInventoryItemId
                    : null;

                // Leaving Recipe deletes the product's detail rows, so after the reload it drops
                // out of the recipe list.
                if (CurrentInventoryType != InventoryType.Recipe)
                {
                    var orphanedIngredients = await _context.RecipeDetails
                        .Where(detail => detail.Type == "producto" && detail.ReferenceId == prod.Id)
                        .ToListAsync();
                    _context.RecipeDetails.RemoveRange(orphanedIngredients);
                }

                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            });

            // Read back untracked to keep the cached Product in line with what was committed.
            storedProduct = await _context.Products
                .AsNoTracking()
                .FirstAsync(value => value.Id == prod.Id);
            prod.InventoryType = storedProduct.InventoryType;
            prod.StockInventoryItemId = storedProduct.StockInventoryItemId;

            await LoadExistingRecipesAsync();
            MessageBox.Show("Configuración guardada.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error: " + ex.Message);
        }
    }

    [RelayCommand]
    public void AddIngredient()
    {
        if (SelectedReference == null || SelectedIngredientToAdd == null || QuantityToAdd <= 0)
            return;

        // With no unit chosen, the item's own unit is used and the conversion is 1.
        var selectedUnit = SelectedIngredientUnit ?? SelectedIngredientToAdd.Unit;
        var inventoryUnit = SelectedIngredientToAdd.Unit;
        decimal conversion = 1m;
        if (selectedUnit.ConversionFactor <= 0 || inventoryUnit.ConversionFactor <= 0 || selectedUnit.Type != inventoryUnit.Type)
        {
            MessageBox.Show("No se puede convertir entre esas unidades.", "Unidades", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        conversion = selectedUnit.ConversionFactor / inventoryUnit.ConversionFactor;
        // Rounded to 3 decimals, away from zero. A result such as 0.0004 rounds to 0 and is
        // rejected below.
        var quantityInInventoryUnit = Math.Round(QuantityToAdd * conversion, 3, MidpointRounding.AwayFromZero);
        if (quantityInInventoryUnit <= 0)
        {
            MessageBox.Show("La cantidad es demasiado pequeña para la precisión de inventario.", "Recetas", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Prevent duplicates
        if (CurrentIngredients.Any(i => i.InventoryItemId == SelectedIngredientToAdd.Id))
        {
            MessageBox.Show("El insumo ya está en la receta.");
            return;
        }

        var typeFilter = SelectedRecipeType.ToLower();

        // This row is not saved until SaveRecipeCoreAsync. Its InventoryItem is set so the editor
        // can show it and its cost.
        var newIngredient = new RecipeDetail
        {
            Type = typeFilter,
            ReferenceId = SelectedReference.Id,
            InventoryItemId = SelectedIngredientToAdd.Id,
            Quantity = quantityInInventoryUnit,
            InventoryItem = SelectedIngredientToAdd
        };

        CurrentIngredients.Add(newIngredient);

        // Clear field entries
        QuantityToAdd = 0;
        // Clearing the ingredient also empties the unit choices through its change callback.
        SelectedIngredientToAdd = null;
        SelectedIngredientUnit = null;

        UpdateTotalCost();
        RefreshVisibility();
    }

    [RelayCommand]
    public void RemoveIngredient(RecipeDetail? ingredient)
    {
        if (ingredient == null)
            return;

        CurrentIngredients.Remove(ingredient);
        UpdateTotalCost();
        RefreshVisibility();
    }

    [RelayCommand]
    public async Task AddNewRecipe()
    {
        if (!await ConfirmDiscardOrSaveAsync())
            return;

        _activeRecipeItem = null;
        SetListSelectionWithoutReload(null);
        _isDraftCopyMode = false;
        _suppressEditorTracking = true;
        IsNewRecipe = true;
        IsEditing = true;
        SelectedRecipeType = "Producto";
        SelectedReference = null;
        CurrentIngredients.Clear();
        CurrentInventoryType = InventoryType.None;
        CurrentStockInventoryItemId = null;
        QuantityToAdd = 0;
        HasUnsavedChanges = false;
        _suppressEditorTracking = false;

        await LoadReferencesAsync();
        UpdateTotalCost();
        RefreshVisibility();
    }

    [RelayCommand]
    public void EditRecipe(RecipeListItem? item)
    {
        if (item == null)
            return;

        SelectedListItem = item;
    }

    [RelayCommand]
    public void CancelEdit()
    {
        // Fire-and-forget wrapper so the command stays synchronous.
        _ = CancelEditAsync();
    }

    /// <summary>
    /// Drops edits without a prompt by reloading from the database. A new recipe returns to an
    /// empty editor; an existing one reloads the selected list item.
    /// </summary>
    private async Task CancelEditAsync()
    {
        _activeRecipeItem = IsNewRecipe ? null : SelectedListItem;
        if (IsNewRecipe)
        {
            SetListSelectionWithoutReload(null);
            await LoadRecipeIntoEditorAsync(null);
        }
        else
        {
            await LoadRecipeIntoEditorAsync(SelectedListItem);
        }
    }

    [RelayCommand]
    public async Task DeleteRecipe(RecipeListItem? item)
    {
        if (item == null)
            return;

        if (MessageBox.Show($"¿Eliminar la receta de {item.Name}?", "Confirmar", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            try
            {
                var typeFilter = item.Type.ToLower();
                // Delete details
                var details = await _context.RecipeDetails
                    .Where(rd => rd.Type == typeFilter && rd.ReferenceId == item.ReferenceId)
                    .ToListAsync();

                _context.RecipeDetails.RemoveRange(details);

                // Update Product InventoryType if product
                if (typeFilter == "producto")
                {
                    var product = await _context.Products.FindAsync(item.ReferenceId);
                    if (product != null && product.InventoryType == InventoryType.Recipe)
                    {
                        product.InventoryType = InventoryType.None;
                        product.StockInventoryItemId = null;
                    }
                }

                await _context.SaveChangesAsync();

                if (_activeRecipeItem != null && SameRecipe(item, _activeRecipeItem))
                {
                    _activeRecipeItem = null;
                    SetListSelectionWithoutReload(null);
                    await LoadRecipeIntoEditorAsync(null);
                }

                await LoadExistingRecipesAsync();
                MessageBox.Show("Receta eliminada.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al eliminar: " + ex.Message);
            }
        }
    }

    [RelayCommand]
    public async Task DuplicateRecipe(RecipeListItem? item)
    {
        if (item == null)
            return;

        if (!await ConfirmDiscardOrSaveAsync())
            return;

        try
        {
            var typeFilter = item.Type.ToLower();
            var sourceIngredients = await _context.RecipeDetails
                .AsNoTracking()
                .Include(rd => rd.InventoryItem)
                .ThenInclude(ii => ii!.Unit)
                .Where(rd => rd.Type == typeFilter && rd.ReferenceId == item.ReferenceId)
                .ToListAsync();

            if (sourceIngredients.Count == 0)
            {
                MessageBox.Show("La receta no tiene insumos para duplicar.");
                return;
            }

            _isDraftCopyMode = true;
            _activeRecipeItem = null;
            SetListSelectionWithoutReload(null);
            IsNewRecipe = true;
            IsEditing = true;
            // Suppression covers only the type and reference assignments, so they neither clear
            // rows nor reload. The later Clear and Adds mark the editor dirty as usual.
            _suppressEditorTracking = true;
            SelectedRecipeType = item.Type;
            SelectedReference = null;
            _suppressEditorTracking = false;
            CurrentIngredients.Clear();

            // Copies carry no type or reference; the save fills both from the chosen reference.
            foreach (var source in sourceIngredients)
            {
                CurrentIngredients.Add(new RecipeDetail
                {
                    InventoryItemId = source.InventoryItemId,
                    Quantity = source.Quantity,
                    InventoryItem = source.InventoryItem
                });
            }

            QuantityToAdd = 0;
            SelectedIngredientToAdd = null;
            SelectedIngredientUnit = null;

            await LoadReferencesAsync();
            UpdateTotalCost();
            HasUnsavedChanges = true;
            RefreshVisibility();

            MessageBox.Show("Insumos copiados. Selecciona el Elemento destino y guarda la receta.");
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al duplicar receta: " + ex.Message);
        }
    }

    [RelayCommand]
    public async Task SaveRecipe()
    {
        await SaveRecipeCoreAsync();
    }

    /// <summary>
    /// Needs a reference and at least one row. It then replaces the stored rows for the pair in a
    /// transaction and, for products, sets Recipe with no stock item. It then reloads the list and
    /// editor from the database. Returns false after a validation message or a caught error.
    /// </summary>
    private async Task<bool> SaveRecipeCoreAsync()
    {
        if (SelectedReference == null) return false;
        if (CurrentIngredients.Count == 0)
        {
            MessageBox.Show("No se puede guardar una receta sin insumos. Usa Eliminar para quitarla.");
            return false;
        }

        IsSaving = true;
        try
        {
            var typeFilter = SelectedRecipeType.ToLower();
            var recipeReferenceId = SelectedReference.Id;
            // A snapshot taken before the delegate: new key-less instances with type and reference
            // from the editor, so every retry inserts the same data without touching the editor's
            // rows.
            var ingredientsToSave = CurrentIngredients.Select(item => new RecipeDetail
            {
                Type = typeFilter,
                ReferenceId = recipeReferenceId,
                InventoryItemId = item.InventoryItemId,
                Quantity = item.Quantity
            }).ToList();

            await _context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                _context.ChangeTracker.Clear();
                await using var transaction = await _context.Database.BeginTransactionAsync();

                var existingIngredients = await _context.RecipeDetails
                    .Where(rd => rd.Type == typeFilter && rd.ReferenceId == recipeReferenceId)
                    .ToListAsync();

                _context.RecipeDetails.RemoveRange(existingIngredients);
                // New entities for each attempt, so a retry never re-adds instances attached
                // during a failed one.
                _context.RecipeDetails.AddRange(ingredientsToSave.Select(item => new RecipeDetail
                {
                    Type = item.Type,
                    ReferenceId = item.ReferenceId,
                    InventoryItemId = item.InventoryItemId,
                    Quantity = item.Quantity
                }));

                // A product gets Recipe so LoadExistingRecipesAsync lists it.
                if (typeFilter == "producto")
                {
                    var storedProduct = await _context.Products.FindAsync(recipeReferenceId);
                    if (storedProduct != null)
                    {
                        storedProduct.InventoryType = InventoryType.Recipe;
                        storedProduct.StockInventoryItemId = null;
                    }
                }

                await _context.SaveChangesAsync();
                await transaction.CommitAsync();
            });

            MessageBox.Show("Receta guardada exitosamente.");
            _isDraftCopyMode = false;

            IsNewRecipe = false;
            IsEditing = true;
            HasUnsavedChanges = false;
            // A temporary key item for the saved pair, replaced below by its reloaded list
            // instance.
            _activeRecipeItem = new RecipeListItem
            {
                Type = SelectedRecipeType,
                ReferenceId = SelectedReference.Id
            };
            await LoadExistingRecipesAsync();

            var tracked = ExistingRecipes.FirstOrDefault(item => SameRecipe(item, _activeRecipeItem));
            // If the saved recipe is not in the reloaded list, the editor keeps its current
            // content.
            if (tracked != null)
            {
                _activeRecipeItem = tracked;
                SetListSelectionWithoutReload(tracked);
                RefreshRecipePage();
                await LoadRecipeIntoEditorAsync(tracked);
            }

            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al guardar receta: " + ex.Message);
            return false;
        }
        finally
        {
            // Cleared even when the save fails, so the saving indicator never stays on.
            IsSaving = false;
        }
    }
}
