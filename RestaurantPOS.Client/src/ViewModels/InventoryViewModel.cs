/*
 * Loads inventory items and measurement units from the EF Core context into observable
 * collections, and filters the items through a default collection view by archive state, search
 * text and stock filter. The filtered result is cut into pages of 20 in PagedInventoryItems, while
 * the summary metrics count the whole loaded collection. Commands create, edit, restore, archive
 * or delete items, recording Adjustment transactions when stock changes, and each successful write
 * ends with LoadDataAsync, which reloads everything and rebuilds the visible page through
 * NotifySummaryChanged. Excel template, export and import go through InventoryRecipesExcelService,
 * and an import is applied only after a valid preview and a confirmation. Selecting an item copies
 * its values into string edit fields, which UpdateItem parses back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public partial class InventoryViewModel : ObservableObject
{
    /// <summary>
    /// One context is shared by every command and by each Excel service built here, so anything it
    /// tracks stays tracked between commands; this is why AddItem detaches its entries when a save
    /// fails.
    /// </summary>
    private readonly RestaurantDbContext _context;
    private readonly IAuthenticationService _auth;
    /// <summary>
    /// Reentrancy flag: a LoadDataAsync call made while another load is running returns at once
    /// without reloading.
    /// </summary>
    private bool _isLoadingData;

    private const int InventoryPageSize = 20;
    /// <summary>
    /// Count of the filtered view, cached by RefreshInventoryPage; the page count, summary text and
    /// paging flags read it, so they only change after the next refresh.
    /// </summary>
    private int _filteredInventoryCount;

    public ICollectionView InventoryItemsView { get; }
    /// <summary>
    /// With 45 filtered items this gives ceil(45 / 20) = 3 pages; with 0 items it still gives 1, so
    /// the clamp in RefreshInventoryPage always has a valid upper bound.
    /// </summary>
    public int TotalInventoryPages => Math.Max(1, (int)Math.Ceiling(_filteredInventoryCount / (double)InventoryPageSize));
    public int FilteredInventoryCount => _filteredInventoryCount;

    /// <summary>
    /// On page 3 of 45 items the range is 41–45, because Min(3 * 20, 45) caps the upper end at the
    /// filtered count.
    /// </summary>
    public string InventoryPageSummary =>
        _filteredInventoryCount == 0
            ? "No hay insumos para mostrar"
            : $"Mostrando {(CurrentInventoryPage - 1) * InventoryPageSize + 1}–{Math.Min(CurrentInventoryPage * InventoryPageSize, _filteredInventoryCount)} de {_filteredInventoryCount} insumos";

    public bool CanGoPreviousInventoryPage => CurrentInventoryPage > 1;
    public bool CanGoNextInventoryPage => CurrentInventoryPage < TotalInventoryPages;
    /// <summary>
    /// These metrics read InventoryItems, not the filtered view, so search, filter and paging never
    /// change them and archived items are always excluded; an item with MinimumStock 0 never counts
    /// as low stock.
    /// </summary>
    public int TotalItems => InventoryItems.Count(i => !i.IsArchived);
    public int LowStockItems => InventoryItems.Count(i => !i.IsArchived && i.MinimumStock > 0 && i.CurrentStock <= i.MinimumStock);
    public int OutOfStockItems => InventoryItems.Count(i => !i.IsArchived && i.CurrentStock <= 0);
    public decimal InventoryValue => InventoryItems.Where(i => !i.IsArchived).Sum(i => i.CurrentStock * i.CostPerUnit);
    public bool HasSelectedItem => SelectedItem is not null;
    /// <summary>
    /// InventoryItems holds every loaded item, archived ones included, and PagedInventoryItems
    /// holds only the current page slice of the filtered view.
    /// </summary>
    public BulkObservableCollection<InventoryItem> InventoryItems { get; } = new();
    public BulkObservableCollection<InventoryItem> PagedInventoryItems { get; } = new();
    public BulkObservableCollection<Unit> Units { get; } = new();

    /// <summary>
    /// These strings must match the literals compared in IsVisibleItem; any other value falls to
    /// the default branch and shows all non-archived items.
    /// </summary>
    public IReadOnlyList<string> StockFilterOptions { get; } = new[]
    {
        "Todos",
        "Stock bajo",
        "Sin existencia",
        "Archivados"
    };

    [ObservableProperty] private InventoryItem? _selectedItem;
    [ObservableProperty] private Unit? _selectedUnit;
    [ObservableProperty] private string _editItemName = string.Empty;
    [ObservableProperty] private string _editItemCost = string.Empty;
    [ObservableProperty] private string _editItemStock = string.Empty;
    [ObservableProperty] private string _editItemMinimumStock = string.Empty;
    [ObservableProperty] private string _newItemName = string.Empty;
    [ObservableProperty] private decimal _newItemCost;
    [ObservableProperty] private decimal _newItemStock;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _stockFilter = "Todos";
    /// <summary>
    /// Only the paging commands and RefreshInventoryPage change this property, and
    /// RefreshInventoryPage raises its change notification by hand.
    /// </summary>
    public int CurrentInventoryPage { get; private set; } = 1;

    public InventoryViewModel(
        RestaurantDbContext context,
        IAuthenticationService auth)
    {
        _context = context;
        _auth = auth;

        // RefreshInventoryPage refreshes this view and copies its filtered order, so the filter
        // set here decides which items can appear on any page.
        InventoryItemsView = CollectionViewSource.GetDefaultView(InventoryItems);
        InventoryItemsView.Filter = IsVisibleItem;
    }

    [RelayCommand]
    private async Task DownloadInventoryTemplateAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = "Plantilla_Inventario_y_Recetas.xlsx",
            Title = "Guardar plantilla de inventario y recetas"
        };
        // ShowDialog returns a nullable bool, and only true counts as confirmed; cancelling or
        // closing the dialog returns without a message.
        if (dialog.ShowDialog() != true) return;

        try
        {
            await new RestaurantPOS.Client.Helpers.InventoryRecipesExcelService(_context).CreateCombinedTemplateAsync(dialog.FileName);
            MessageBox.Show("Plantilla de inventario y recetas creada con ambas hojas.", "Inventario y recetas", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo crear la plantilla: {ex.GetBaseException().Message}", "Inventario", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ExportInventoryExcelAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            FileName = $"Inventario_y_Recetas_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
            Title = "Exportar inventario y recetas"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            await new RestaurantPOS.Client.Helpers.InventoryRecipesExcelService(_context).ExportCombinedAsync(dialog.FileName);
            MessageBox.Show("Inventario y recetas exportados en un solo libro.", "Inventario y recetas", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo exportar: {ex.GetBaseException().Message}", "Inventario", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task ImportInventoryExcelAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Excel Workbook (*.xlsx)|*.xlsx",
            Title = "Importar inventario y recetas"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            var service = new RestaurantPOS.Client.Helpers.InventoryRecipesExcelService(_context);
            // The preview reads and checks the file without writing; an invalid preview shows at
            // most 15 errors and stops before anything is applied.
            var preview = await service.PreviewInventoryAsync(dialog.FileName);
            if (!preview.IsValid)
            {
                MessageBox.Show(
                    "No se importó ningún dato:" + Environment.NewLine + Environment.NewLine +
                    string.Join(Environment.NewLine, preview.Errors.Take(15)),
                    "Errores de importación",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Rows with no matched id will be created and matched rows will be updated; these
            // counts are used only in the confirmation text.
            var creations = preview.Rows.Count(row => row.MatchedId is null);
            var updates = preview.Rows.Count(row => row.MatchedId is not null);
            var confirmation = MessageBox.Show(
                $"Se crearán {creations} insumo(s), se actualizarán {updates} y se procesarán las recetas incluidas" +
                " en la otra hoja. Todo Stock con valor reemplazará la existencia y registrará un ajuste; Stock vacío se conservará. Si" +
                " una hoja tiene errores, no se aplicará ningún cambio. ¿Continuar?",
                "Revisar importación",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirmation != MessageBoxResult.Yes) return;

            var user = _auth.GetCurrentUser();
            // With no current user, a null id and the name "Sistema" are passed to the import.
            var result = await service.ImportCombinedAsync(
                dialog.FileName,
                user?.Id,
                user?.FullName ?? "Sistema");
            // The reload runs before the summary message so the grid already shows the imported
            // data when the message appears.
            await LoadDataAsync();
            MessageBox.Show(
                $"Importación terminada.{Environment.NewLine}" +
                $"Insumos creados: {result.Inventory.Created}{Environment.NewLine}" +
                $"Insumos actualizados: {result.Inventory.Updated}{Environment.NewLine}" +
                $"Existencias ajustadas: {result.Inventory.StockAdjusted}{Environment.NewLine}" +
                $"Recetas procesadas: {result.RecipesProcessed}{Environment.NewLine}" +
                $"Filas duplicadas omitidas: {result.InventorySkipped.Count + result.RecipeSkipped.Count}",
                "Inventario y recetas",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo importar: {ex.GetBaseException().Message}", "Inventario", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void PreviousInventoryPage()
    {
        // The same condition as the bound flag is checked here, so a call made on the first page
        // does nothing.
        if (!CanGoPreviousInventoryPage) return;
        CurrentInventoryPage--;
        RefreshInventoryPage();
    }

    [RelayCommand]
    private void NextInventoryPage()
    {
        if (!CanGoNextInventoryPage) return;
        CurrentInventoryPage++;
        RefreshInventoryPage();
    }

    /// <summary>
    /// Re-evaluates the filter, picks the page, replaces the visible slice and raises the paging
    /// notifications. resetPage is applied first, a found selectedId then overrides it with the
    /// selected item's page, and the clamp runs last.
    /// </summary>
    private void RefreshInventoryPage(int? selectedId = null, bool resetPage = false)
    {
        InventoryItemsView.Refresh();

        // Las propiedades públicas se recorrerán varias veces durante el refresco.
        // Se copia la vista filtrada para mantener un criterio único de paginación.
        var filteredItems = InventoryItemsView.Cast<InventoryItem>().ToList();
        _filteredInventoryCount = filteredItems.Count;

        if (resetPage)
        {
            CurrentInventoryPage = 1;
        }

        if (selectedId.HasValue)
        {
            var selectedIndex = filteredItems.FindIndex(item => item.Id == selectedId.Value);
            if (selectedIndex >= 0)
            {
                // A selected item at filtered index 45 gives 45 / 20 = 2 in integer division, so
                // page 3 becomes current.
                CurrentInventoryPage = (selectedIndex / InventoryPageSize) + 1;
            }
            else
            {
                // The selected item no longer passes the filter, so the selection is cleared, and
                // OnSelectedItemChanged empties the edit fields.
                SelectedItem = null;
            }
        }

        // Keeps the page in range when the filter shrinks the list: on page 3, a filter leaving 15
        // items gives one page, so page 1 is shown.
        CurrentInventoryPage = Math.Clamp(CurrentInventoryPage, 1, TotalInventoryPages);

        // Reemplaza la página visible en lugar de ocultar elementos de la colección
        // completa; las métricas del inventario siguen contando todos los insumos.
        var pageItems = filteredItems
            .Skip((CurrentInventoryPage - 1) * InventoryPageSize)
            .Take(InventoryPageSize)
            .ToList();
        PagedInventoryItems.ReplaceRange(pageItems);

        // The selection is dropped when it is not on the visible page, for example after a search
        // moves the list back to page 1.
        if (SelectedItem is not null && pageItems.All(item => item.Id != SelectedItem.Id))
        {
            // No permite que una acción oculta siga activándose desde la interfaz.
            SelectedItem = null;
        }

        // These properties are computed and not generated observables, so their notifications are
        // raised here after all paging state is final.
        OnPropertyChanged(nameof(CurrentInventoryPage));
        OnPropertyChanged(nameof(TotalInventoryPages));
        OnPropertyChanged(nameof(FilteredInventoryCount));
        OnPropertyChanged(nameof(InventoryPageSummary));
        OnPropertyChanged(nameof(CanGoPreviousInventoryPage));
        OnPropertyChanged(nameof(CanGoNextInventoryPage));
    }

    private bool IsVisibleItem(object item)
    {
        // Objects that are not inventory items are always hidden.
        if (item is not InventoryItem inventoryItem) return false;

        // "Archivados" shows only archived items, and every other filter shows only non-archived
        // ones; this check runs before search and stock.
        bool matchesArchive = string.Equals(StockFilter, "Archivados", StringComparison.Ordinal)
            ? inventoryItem.IsArchived
            : !inventoryItem.IsArchived;
        if (!matchesArchive) return false;

        // Blank search text matches everything; otherwise the trimmed text is matched
        // case-insensitively, in the current culture, against the name or LegacyUnit.
        bool matchesSearch = string.IsNullOrWhiteSpace(SearchText) ||
            inventoryItem.Name.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase) ||
            inventoryItem.LegacyUnit.Contains(SearchText.Trim(), StringComparison.CurrentCultureIgnoreCase);

        // The "Archivados" arm returns true because archive state was already checked above.
        bool matchesStock = StockFilter switch
        {
            "Stock bajo" => inventoryItem.MinimumStock > 0 && inventoryItem.CurrentStock <= inventoryItem.MinimumStock,
            "Sin existencia" => inventoryItem.CurrentStock <= 0,
            "Archivados" => true,
            _ => true
        };
        return matchesSearch && matchesStock;
    }

    /// <summary>
    /// Called after InventoryItems is replaced: raises the metric notifications and rebuilds the
    /// page, keeping the selected item on its own page when it is still visible.
    /// </summary>
    private void NotifySummaryChanged()
    {
        OnPropertyChanged(nameof(TotalItems));
        OnPropertyChanged(nameof(LowStockItems));
        OnPropertyChanged(nameof(OutOfStockItems));
        OnPropertyChanged(nameof(InventoryValue));
        RefreshInventoryPage(SelectedItem?.Id);
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        // Overlapping calls, for example a command reload during a running load, return here
        // instead of replacing the collections twice.
        if (_isLoadingData) return;
        _isLoadingData = true;
        try
        {
            // Seeding runs before the reads so that on an empty database the units loaded below
            // already include the defaults.
            await EnsureDefaultUnitsAsync();
            // Items are loaded without tracking, so the grid holds detached copies; UpdateItem and
            // DeleteItem fetch the tracked entity by id before changing it.
            var items = await _context.InventoryItems.AsNoTracking()
                .Include(i => i.Unit)
                .ToListAsync();
            var units = await _context.Units.AsNoTracking().ToListAsync();

            // The collections feed bindings, so replacing them and changing the selection happens
            // on the UI dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Mantiene la ficha abierta cuando solo se actualiza el mismo insumo.
                var selectedId = SelectedItem?.Id;
                InventoryItems.ReplaceRange(items);
                Units.ReplaceRange(units);
                // The selection is re-pointed at the fresh instance with the same id, or cleared
                // if the item is gone; setting it refills the edit fields with reloaded values.
                SelectedItem = selectedId.HasValue ? InventoryItems.FirstOrDefault(item => item.Id == selectedId.Value) : null;
                // Each reload resets the unit picker to the first loaded unit.
                if (Units.Any()) SelectedUnit = Units.First();
                NotifySummaryChanged();
            });
        }
        catch (Exception)
        {
            // Si falla la carga se conservan los datos mostrados sin avisar al usuario.
        }
        finally
        {
            _isLoadingData = false;
        }
    }

    /// <summary>
    /// Inserts five default units only when the table is empty; factors are relative to the base
    /// unit of the same type, so 1 kg = 1000 g and 1 L = 1000 ml.
    /// </summary>
    private async Task EnsureDefaultUnitsAsync()
    {
        var hasUnits = await _context.Units.AsNoTracking().AnyAsync();
        if (hasUnits) return;

        _context.Units.AddRange(
            new Unit { Name = "Gramo", Abbreviation = "g", Type = "Peso", IsBaseUnit = true, ConversionFactor = 1 },
            new Unit { Name = "Kilogramo", Abbreviation = "kg", Type = "Peso", IsBaseUnit = false, ConversionFactor = 1000 },
            new Unit { Name = "Mililitro", Abbreviation = "ml", Type = "Volumen", IsBaseUnit = true, ConversionFactor = 1 },
            new Unit { Name = "Litro", Abbreviation = "L", Type = "Volumen", IsBaseUnit = false, ConversionFactor = 1000 },
            new Unit { Name = "Pieza", Abbreviation = "pza", Type = "Unidad", IsBaseUnit = true, ConversionFactor = 1 });
        await _context.SaveChangesAsync();
    }

    [RelayCommand]
    public async Task AddItem()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(NewItemName)) { MessageBox.Show("Ingrese un nombre"); return; }
            if (SelectedUnit is null) { MessageBox.Show("Seleccione una unidad"); return; }

            // Stock and cost are stored in the base unit of the chosen unit's type. With kg
            // selected and g as base, the multiplier is 1000 / 1 = 1000, so 2 kg becomes 2000 g
            // and a cost of 150 per kg becomes 0.15 per g. If no base unit of that type exists,
            // the selected unit serves as base, and a base factor of 0 is treated as 1.
            var baseUnit = Units.FirstOrDefault(u => u.Type == SelectedUnit.Type && u.IsBaseUnit) ?? SelectedUnit;
            var baseFactor = baseUnit.ConversionFactor == 0 ? 1 : baseUnit.ConversionFactor;
            var stockMultiplier = SelectedUnit.ConversionFactor / baseFactor;
            var normalizedStock = NewItemStock * stockMultiplier;
            // A multiplier of zero or less stores a cost of 0 instead of dividing.
            var normalizedCost = stockMultiplier > 0 ? decimal.Round(NewItemCost / stockMultiplier, 8, MidpointRounding.AwayFromZero) : 0;

            var newItem = new InventoryItem
            {
                Name = NewItemName,
                UnitId = baseUnit.Id,
                LegacyUnit = baseUnit.Abbreviation,
                CostPerUnit = normalizedCost,
                CurrentStock = normalizedStock,
                LastUpdated = DateTime.Now
            };

            _context.InventoryItems.Add(newItem);

            // An opening Adjustment is recorded only for positive stock, and its note keeps the
            // quantity and unit as entered.
            if (normalizedStock > 0)
            {
                var movement = new InventoryTransaction
                {
                    InventoryItem = newItem,
                    Type = TransactionType.Adjustment,
                    Quantity = normalizedStock,
                    Note = $"Inventario Inicial ({NewItemStock} {SelectedUnit.Abbreviation})",
                    Date = DateTime.Now
                };
                _context.InventoryTransactions.Add(movement);
            }

            try
            {
                await _context.SaveChangesAsync();
            }
            catch
            {
                // The unsaved item and its opening movement are dropped from tracking so a later save does not resend them.
                foreach (var entry in _context.ChangeTracker.Entries()
                    .Where(e => e.Entity == newItem || (e.Entity is InventoryTransaction t && t.InventoryItem == newItem)).ToList())
                {
                    entry.State = EntityState.Detached;
                }
                throw;
            }
            // The input fields are cleared only after a successful save, so a failed save leaves
            // the entry for correction.
            NewItemName = "";
            NewItemCost = 0;
            NewItemStock = 0;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // The message shows the exception and at most one level of inner exception.
            var inner = ex.InnerException != null ? "\nInner: " + ex.InnerException.Message : "";
            MessageBox.Show("Error al guardar: " + ex.Message + inner, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    public async Task UpdateItem()
    {
        // The selection is captured before any await, because a reload during the save replaces
        // SelectedItem.
        var selected = SelectedItem;
        if (selected is null) return;

        string normalizedName = EditItemName.Trim();
        if (string.IsNullOrWhiteSpace(normalizedName))
        {
            MessageBox.Show("El nombre del insumo es obligatorio.", "Inventario", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Numbers are parsed in the current culture, matching how the edit fields were formatted;
        // cost and minimum stock must be zero or more, while stock has no lower bound here.
        if (!TryParseEditNumber(EditItemCost, out decimal cost) ||
            !TryParseEditNumber(EditItemStock, out decimal stock) ||
            !TryParseEditNumber(EditItemMinimumStock, out decimal minimumStock) ||
            cost < 0 || minimumStock < 0)
        {
            MessageBox.Show("Revisa los valores numéricos. El costo y el stock mínimo deben ser números iguales o mayores que cero.", "Inventario", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // El panel edita una copia sin seguimiento de la colección cargada. Guardamos
            // la entidad rastreada para que el ajuste y el resto del flujo
            // de inventario no creen seguimientos duplicados del mismo insumo.
            var item = await _context.InventoryItems.FindAsync(selected.Id);
            if (item is null) return;

            // The adjustment is taken from the tracked stock before it is overwritten: stored 12
            // and entered 10 record a movement of -2, and an unchanged stock records none.
            decimal adjustment = stock - item.CurrentStock;
            item.Name = normalizedName;
            item.CurrentStock = stock;
            item.MinimumStock = minimumStock;
            // The cost is taken as already per base unit, with no unit conversion, and is rounded
            // to 8 decimals the same way as in AddItem.
            item.CostPerUnit = decimal.Round(cost, 8, MidpointRounding.AwayFromZero);
            item.LastUpdated = DateTime.Now;

            if (adjustment != 0)
            {
                _context.InventoryTransactions.Add(new InventoryTransaction
                {
                    InventoryItemId = item.Id,
                    Type = TransactionType.Adjustment,
                    Quantity = adjustment,
                    Note = "Ajuste manual de inventario",
                    Date = DateTime.Now
                });
            }

            await _context.SaveChangesAsync();
            await LoadDataAsync();
            MessageBox.Show("Cambios del insumo guardados.", "Inventario", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error al actualizar: {ex.GetBaseException().Message}", "Inventario", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        // Discards unsaved edits by reformatting the selected item's stored values into the edit
        // fields.
        if (SelectedItem is null) return;
        EditItemName = SelectedItem.Name;
        EditItemCost = SelectedItem.CostPerUnit.ToString(CultureInfo.CurrentCulture);
        EditItemStock = SelectedItem.CurrentStock.ToString(CultureInfo.CurrentCulture);
        EditItemMinimumStock = SelectedItem.MinimumStock.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// NumberStyles.Number accepts a sign, thousands separators and the culture's decimal
    /// separator, but not currency symbols or exponents.
    /// </summary>
    private static bool TryParseEditNumber(string value, out decimal parsed)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed);

    [RelayCommand]
    public async Task DeleteItem(InventoryItem? item)
    {
        // Archived items are restored; active items are archived when anything still references
        // them, and removed permanently only when nothing does.
        if (item is null) return;
        try
        {
            var trackedItem = await _context.InventoryItems.FindAsync(item.Id);
            if (trackedItem is null) return;

            if (trackedItem.IsArchived)
            {
                trackedItem.IsArchived = false;
                await _context.SaveChangesAsync();
                MessageBox.Show("El insumo se restauró al inventario.");
            }
            else
            {
                // Comprueba si el insumo está en uso en recetas, ingredientes o como stock de producto
                bool used = await _context.RecipeDetails.AnyAsync(rd => rd.InventoryItemId == item.Id)
                            || await _context.RecipeIngredients.AnyAsync(ri => ri.InventoryItemId == item.Id)
                            || await _context.ExtraIngredients.AnyAsync(ei => ei.InventoryItemId == item.Id)
                            || await _context.InventoryTransactions.AnyAsync(t => t.InventoryItemId == item.Id)
                            || await _context.Products.AnyAsync(product => product.StockInventoryItemId == item.Id);

                if (used)
                {
                    // No se puede borrar permanentemente sin romper productos.
                    // Se archiva para mantener la integridad del historial y recetas.
                    trackedItem.IsArchived = true;
                    await _context.SaveChangesAsync();
                    MessageBox.Show("El insumo se archivó del inventario. Sus recetas, movimientos e historial se conservaron. Puedes verlo o restaurarlo con el filtro Archivados.");
                }
                else
                {
                    _context.InventoryItems.Remove(trackedItem);
                    await _context.SaveChangesAsync();
                    MessageBox.Show("El insumo se eliminó.");
                }
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo eliminar o archivar el insumo: {ex.GetBaseException().Message}", "Inventario", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// A null selection clears the name and sets the numeric fields to zero in the current
    /// culture's format.
    /// </summary>
    partial void OnSelectedItemChanged(InventoryItem? value)
    {
        OnPropertyChanged(nameof(HasSelectedItem));
        EditItemName = value?.Name ?? string.Empty;
        EditItemCost = (value?.CostPerUnit ?? 0).ToString(CultureInfo.CurrentCulture);
        EditItemStock = (value?.CurrentStock ?? 0).ToString(CultureInfo.CurrentCulture);
        EditItemMinimumStock = (value?.MinimumStock ?? 0).ToString(CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Search and filter changes return to page 1 without passing a selection id, so a selected
    /// item not on that page is deselected.
    /// </summary>
    partial void OnSearchTextChanged(string value) => RefreshInventoryPage(resetPage: true);
    partial void OnStockFilterChanged(string value) => RefreshInventoryPage(resetPage: true);
}
