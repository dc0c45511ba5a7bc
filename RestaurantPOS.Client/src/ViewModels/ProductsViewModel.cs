/*
 * Backs the catalog screen that lists and edits categories, products, extras and extra groups,
 * reading and writing them through one shared RestaurantDbContext. The constructor builds the sort
 * menus and starts a single load chain (areas, categories, products, groups, extras), and
 * SaveProduct awaits that task before it writes. Every list is refilled from active rows only and
 * put in the order of its selected sort option. Deleting a category, product, extra or group sets
 * IsActive to false. Product compatibility works in stages: stored ids are loaded into
 * CompatibleExtraIds and CompatibleExtraGroupIds, mirrored onto the GroupedExtras and
 * UngroupedExtras checkbox rows, and then diffed against the stored link rows on save. Product
 * images are copied under an application-data folder and stored as paths relative to it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using RestaurantPOS.Client.Helpers;
using System.Text.RegularExpressions;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class ProductsViewModel : ObservableObject
    {
        public sealed partial class CategoryColorOption : ObservableObject
        {
            /// <summary>
            /// UpdateSelectedCategoryColor sets this flag so that a swatch shows as chosen only
            /// when its Hex matches the normalized current color. If the color is not one of the
            /// listed swatches, none is marked.
            /// </summary>
            [ObservableProperty]
            private bool _isSelected;

            public string Name { get; init; } = string.Empty;
            /// <summary>
            /// This default is the same value as NormalizeCategoryColor's fallback and the first
            /// swatch in CategoryColors.
            /// </summary>
            public string Hex { get; init; } = "#5C2D91";
        }

        /// <summary>
        /// These counters are computed each time they are read. The CollectionChanged handlers
        /// wired in the constructor raise PropertyChanged for them, so bound labels refresh when
        /// the lists change.
        /// </summary>
        public int TotalProductsCount => Products.Count;
        public int TotalCategoriesCount => Categories.Count;
        public int TotalExtrasCount => Extras.Count;
        public int TotalExtraGroupsCount => ExtraGroups.Count;
        /// <summary>
        /// Enumerable.Average throws on an empty sequence, so the count check makes an empty
        /// product list show 0 instead.
        /// </summary>
        public decimal ProductsAveragePrice => Products.Count == 0 ? 0 : Products.Average(p => p.Price);
        /// <summary>
        /// Ten fixed swatches. SelectCategoryColor copies the clicked option's Hex into
        /// SelectedCategoryColorHex and then re-marks them all.
        /// </summary>
        public ObservableCollection<CategoryColorOption> CategoryColors { get; } = new()
        {
            new() { Name = "Morado", Hex = "#5C2D91" },
            new() { Name = "Azul", Hex = "#2563EB" },
            new() { Name = "Turquesa", Hex = "#0891B2" },
            new() { Name = "Verde", Hex = "#16A34A" },
            new() { Name = "Lima", Hex = "#65A30D" },
            new() { Name = "Amarillo", Hex = "#D97706" },
            new() { Name = "Naranja", Hex = "#EA580C" },
            new() { Name = "Rojo", Hex = "#DC2626" },
            new() { Name = "Rosa", Hex = "#DB2777" },
            new() { Name = "Gris", Hex = "#475569" },
        };
        /// <summary>
        /// Categories holds every active category in the chosen sort order. ParentCategories is
        /// built from the same load but keeps only top-level categories (no ParentCategoryId),
        /// ordered by name and excluding SelectedCategory, so the sort option never affects the
        /// parent picker.
        /// </summary>
        public BulkObservableCollection<Category> Categories { get; } = new();
        public BulkObservableCollection<Category> ParentCategories { get; } = new();
        public BulkObservableCollection<Product> Products { get; } = new();
        public BulkObservableCollection<ExtraGroup> ExtraGroups { get; } = new();
        public BulkObservableCollection<Extra> Extras { get; } = new();
        /// <summary>
        /// These checkbox rows are rebuilt from Extras and ExtraGroups by
        /// RebuildExtraCompatibilityCollections. Their IsSelected flags are what
        /// SaveProductCompatibility reads and persists.
        /// </summary>
        public BulkObservableCollection<ExtraGroupCompatibilityRow> GroupedExtras { get; } = new();
        public BulkObservableCollection<ExtraCompatibilityOption> UngroupedExtras { get; } = new();
        /// <summary>
        /// Each option's Key is the string the matching Apply*Sorting switch looks for. The labels
        /// are display text only.
        /// </summary>
        public ObservableCollection<ProductSortOption> ProductSortOptions { get; } = new();
        public ObservableCollection<ProductSortOption> CategorySortOptions { get; } = new();
        public ObservableCollection<ProductSortOption> ExtraSortOptions { get; } = new();
        /// <summary>
        /// Replaced as a whole list by BuildProductAreasAsync rather than changed in place, so
        /// PropertyChanged is raised by hand after each rebuild.
        /// </summary>
        public List<ProductAreaChoice> ProductAreas { get; private set; } = new();
        /// <summary>
        /// Ids linked to the product being edited. LoadProductCompatibility fills them, the Toggle
        /// commands flip them, and SaveProductCompatibility rewrites them from the checkbox rows.
        /// </summary>
        public ObservableCollection<int> CompatibleExtraIds { get; } = new();
        public ObservableCollection<int> CompatibleExtraGroupIds { get; } = new();

        /// <summary>
        /// One context shared by every load and save in this view model. Lists are read with
        /// AsNoTracking, while edits refetch entities with FindAsync so the context tracks and
        /// saves them. Because EF Core forbids overlapping operations on one context, all calls
        /// here are awaited one after another.
        /// </summary>
        private readonly RestaurantDbContext _context;
        /// <summary>
        /// Used only to hand to ProductCatalogExcelService for template, export and import work.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IAuthenticationService _auth;
        /// <summary>
        /// Non-null while an existing category is being edited. SaveCategory uses it to choose
        /// between update and insert, and LoadCategories uses it to drop that category from the
        /// parent choices.
        /// </summary>
        [ObservablePropertyAttribute]
        private Category? _selectedCategory;
        [ObservablePropertyAttribute]
        private Product? _selectedProduct;
        [ObservablePropertyAttribute]
        private Extra? _selectedExtra;
        [ObservablePropertyAttribute]
        private ExtraGroup? _selectedExtraGroup;
        [ObservablePropertyAttribute]
        private string _categoryName = string.Empty;
        [ObservablePropertyAttribute]
        private Category? _selectedCategoryParent;
        /// <summary>
        /// A hex string such as "#2563EB". It is normalized before it is saved or compared with the
        /// swatches.
        /// </summary>
        [ObservablePropertyAttribute]
        private string _selectedCategoryColorHex = "#5C2D91";
        [ObservablePropertyAttribute]
        private string _productName = string.Empty;
        [ObservablePropertyAttribute]
        private decimal _productPrice;
        [ObservablePropertyAttribute]
        private Category? _productCategory;
        /// <summary>
        /// Holds either a built-in KitchenArea or a custom name. Saving stores BuiltIn, or the
        /// enum's default value when BuiltIn is null, together with CustomName.
        /// </summary>
        [ObservablePropertyAttribute]
        private ProductAreaChoice? _selectedProductAreaChoice;
        /// <summary>
        /// An absolute path, either picked in SelectImage or resolved by EditProduct.
        /// SaveProductImageToAppData turns it into the relative path that gets stored.
        /// </summary>
        [ObservablePropertyAttribute]
        private string? _productImagePath;
        [ObservablePropertyAttribute]
        private string _extraName = string.Empty;
        [ObservablePropertyAttribute]
        private decimal _extraPrice;
        [ObservablePropertyAttribute]
        private ExtraGroup? _extraGroup;
        [ObservablePropertyAttribute]
        private string _extraGroupName = string.Empty;
        [ObservablePropertyAttribute]
        private bool _extraGroupIsRequired;
        /// <summary>
        /// The min and max inputs are kept raw. SaveExtraGroup clamps them only when it saves.
        /// </summary>
        [ObservablePropertyAttribute]
        private int _extraGroupMinSelections;
        [ObservablePropertyAttribute]
        private int _extraGroupMaxSelections = 1;
        [ObservablePropertyAttribute]
        private int _extraGroupDisplayOrder;
        [ObservablePropertyAttribute]
        private bool _isEditingCategory;
        [ObservablePropertyAttribute]
        private bool _isEditingProduct;
        [ObservablePropertyAttribute]
        private bool _isEditingExtra;
        [ObservablePropertyAttribute]
        private bool _isEditingExtraGroup;
        /// <summary>
        /// Setting any of the three sort selections triggers its generated On…Changed hook at the
        /// end of the file, which re-sorts the loaded list in memory.
        /// </summary>
        [ObservablePropertyAttribute]
        private ProductSortOption? _selectedProductSort;
        [ObservablePropertyAttribute]
        private ProductSortOption? _selectedCategorySort;
        [ObservablePropertyAttribute]
        private ProductSortOption? _selectedExtraSort;
        /// <summary>
        /// Set after the first fully successful product load, so MigrateProductImagePathsAsync runs
        /// once per instance. A load that falls back to the projection leaves it false, so a later
        /// successful load still migrates.
        /// </summary>
        private bool _imagesMigrated;
        /// <summary>
        /// Re-entrancy guard: a second SaveProduct that arrives while one is awaiting returns at
        /// once instead of inserting the product twice.
        /// </summary>
        private bool _isSavingProduct;
        /// <summary>
        /// The constructor's LoadData chain. SaveProduct awaits it so its writes never overlap the
        /// initial queries on the shared context.
        /// </summary>
        private readonly Task _initialLoadTask;

        public ProductsViewModel(
            RestaurantDbContext context, 
            IServiceScopeFactory scopeFactory,
            IAuthenticationService auth)
        {
            _context = context;
            _scopeFactory = scopeFactory;
            _auth = auth;
            // The sort lists are built before any data is loaded. Each Selected*Sort assignment
            // fires its re-sort hook against still-empty lists, which returns early or builds
            // empty rows.
            BuildProductSortOptions();
            BuildCategorySortOptions();
            // Marks the default swatch as selected for the initial "#5C2D91" value.
            UpdateSelectedCategoryColor();
            BuildExtraSortOptions();
            // Only CompatibleExtraIds gets an automatic PropertyChanged here.
            // CompatibleExtraGroupIds is announced by hand wherever it changes.
            CompatibleExtraIds.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CompatibleExtraIds));
            Products.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(TotalProductsCount));
                OnPropertyChanged(nameof(ProductsAveragePrice));
            };
            Categories.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TotalCategoriesCount));
            Extras.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TotalExtrasCount));
            ExtraGroups.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TotalExtraGroupsCount));
            // Started from the constructor without awaiting. Exceptions not caught inside the
            // individual loads are rethrown wherever this task is awaited.
            _initialLoadTask = LoadData();
        }

        /// <summary>
        /// The first option, created_desc, is selected last, and it also matches
        /// ApplyProductSorting's fallback branch.
        /// </summary>
        private void BuildProductSortOptions()
        {
            ProductSortOptions.Clear();
            ProductSortOptions.Add(new ProductSortOption { Key = "created_desc", Label = "Agregados: recientes primero" });
            ProductSortOptions.Add(new ProductSortOption { Key = "created_asc", Label = "Agregados: antiguos primero" });
            ProductSortOptions.Add(new ProductSortOption { Key = "name_asc", Label = "Nombre A-Z" });
            ProductSortOptions.Add(new ProductSortOption { Key = "name_desc", Label = "Nombre Z-A" });
            ProductSortOptions.Add(new ProductSortOption { Key = "category_asc", Label = "Categoria A-Z" });
            ProductSortOptions.Add(new ProductSortOption { Key = "category_desc", Label = "Categoria Z-A" });
            ProductSortOptions.Add(new ProductSortOption { Key = "area_asc", Label = "Area A-Z" });
            ProductSortOptions.Add(new ProductSortOption { Key = "area_desc", Label = "Area Z-A" });
            SelectedProductSort = ProductSortOptions.FirstOrDefault();
        }

        /// <summary>
        /// created_desc is the default here as well, matching ApplyCategorySorting's fallback
        /// branch.
        /// </summary>
        private void BuildCategorySortOptions()
        {
            CategorySortOptions.Clear();
            CategorySortOptions.Add(new ProductSortOption { Key = "created_desc", Label = "Agregadas: recientes primero" });
            CategorySortOptions.Add(new ProductSortOption { Key = "created_asc", Label = "Agregadas: antiguas primero" });
            CategorySortOptions.Add(new ProductSortOption { Key = "name_asc", Label = "Nombre A-Z" });
            CategorySortOptions.Add(new ProductSortOption { Key = "name_desc", Label = "Nombre Z-A" });
            SelectedCategorySort = CategorySortOptions.FirstOrDefault();
        }

        /// <summary>
        /// group_asc is the default, matching the fallback branch of ApplyExtraSorting.
        /// </summary>
        private void BuildExtraSortOptions()
        {
            ExtraSortOptions.Clear();
            ExtraSortOptions.Add(new ProductSortOption { Key = "group_asc", Label = "Grupo A-Z" });
            ExtraSortOptions.Add(new ProductSortOption { Key = "group_desc", Label = "Grupo Z-A" });
            ExtraSortOptions.Add(new ProductSortOption { Key = "name_asc", Label = "Nombre A-Z" });
            ExtraSortOptions.Add(new ProductSortOption { Key = "name_desc", Label = "Nombre Z-A" });
            ExtraSortOptions.Add(new ProductSortOption { Key = "price_asc", Label = "Precio menor a mayor" });
            ExtraSortOptions.Add(new ProductSortOption { Key = "price_desc", Label = "Precio mayor a menor" });
            SelectedExtraSort = ExtraSortOptions.FirstOrDefault();
        }

        /// <summary>
        /// Builds one choice per KitchenArea enum value, labeled with its EnumDescriptionConverter
        /// description, then adds active non-built-in PreparationAreas ordered by name. A custom
        /// area whose name equals any earlier label, ignoring case, is skipped. This check also
        /// runs against custom areas already added, so repeated custom names collapse to one entry.
        /// </summary>
        private async Task BuildProductAreasAsync()
        {
            var areas = new List<ProductAreaChoice>();
            
            foreach (var area in Enum.GetValues(typeof(KitchenArea)).Cast<KitchenArea>())
            {
                areas.Add(new ProductAreaChoice
                {
                    BuiltIn = area,
                    CustomName = null,
                    Display = EnumDescriptionConverter.GetDescription(area)
                });
            }

            // Also load custom areas that may exist in the database
            try
            {
                // The query is wrapped on its own so that a database failure still publishes the
                // enum-only list.
                var customAreas = await _context.PreparationAreas
                    .AsNoTracking()
                    .Where(a => a.IsActive && !a.IsBuiltIn)
                    .OrderBy(a => a.Name)
                    .ToListAsync();

                foreach (var ca in customAreas)
                {
                    if (!areas.Any(x => string.Equals(x.Display, ca.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        areas.Add(new ProductAreaChoice
                        {
                            BuiltIn = null,
                            CustomName = ca.Name,
                            Display = ca.Name
                        });
                    }
                }
            }
            catch { }

            // Assigned only after the list is complete, so bindings never see a half-built list.
            ProductAreas = areas;
            OnPropertyChanged(nameof(ProductAreas));
        }

        /// <summary>
        /// The loads run one after another on the single context. Areas come first, and extras come
        /// last so that the final compatibility rebuild sees both groups and extras.
        /// </summary>
        private async Task LoadData()
        {
            await BuildProductAreasAsync();
            await LoadCategories();
            await LoadProducts();
            await LoadExtraGroups();
            await LoadExtras();
        }

        /// <summary>
        /// Cancelling the save dialog does nothing. The template itself is written by
        /// ProductCatalogExcelService, and any failure is shown in a message box.
        /// </summary>
        [RelayCommand]
        private async Task DescargarPlantillaProductos()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = "Plantilla_Catalogo_RALDATIX.xlsx",
                Title = "Guardar plantilla de catálogo"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                var service = new ProductCatalogExcelService(_context, _scopeFactory);
                await service.CreateTemplateAsync(dialog.FileName);
                MessageBox.Show("Plantilla de catálogo creada.", "Productos", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo crear la plantilla: {ex.Message}", "Productos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task ExportarProductosExcel()
        {
            // The suggested file name carries the current time as yyyyMMdd_HHmm, so each export
            // gets a distinct default name.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"Catalogo_RALDATIX_{DateTime.Now:yyyyMMdd_HHmm}.xlsx",
                Title = "Exportar catálogo de productos"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                var service = new ProductCatalogExcelService(_context, _scopeFactory);
                await service.ExportCatalogAsync(dialog.FileName);
                MessageBox.Show("Catálogo exportado correctamente.", "Productos", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo exportar el catálogo: {ex.Message}", "Productos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// The import runs in two phases. First a preview is built; if it is invalid nothing is
        /// written and the errors are listed. Otherwise the preview counts are shown for
        /// confirmation, and only on Yes does ImportAsync run and every list get reloaded.
        /// </summary>
        [RelayCommand]
        private async Task ImportarProductosExcel()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                Title = "Importar catálogo de productos"
            };
            if (dialog.ShowDialog() != true) return;

            try
            {
                var service = new ProductCatalogExcelService(_context, _scopeFactory);
                var preview = await service.BuildImportPreviewAsync(dialog.FileName);
                if (!preview.IsValid)
                {
                    // At most 12 errors are listed. For example, with 15 errors the message shows
                    // the first 12 plus "... y 3 error(es) más".
                    var errores = string.Join(Environment.NewLine, preview.Errors.Take(12));
                    var restantes = preview.Errors.Count > 12
                        ? $"{Environment.NewLine}... y {preview.Errors.Count - 12} error(es) más."
                        : string.Empty;
                    MessageBox.Show($"No se importó ningún dato. Corrige el archivo y vuelve a intentarlo:{Environment.NewLine}{Environment.NewLine}{errores}{restantes}",
                        "Errores de importación", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var confirm = MessageBox.Show(
                    $"Se crearán {preview.Creates} producto(s) y se actualizarán {preview.Updates} producto(s) usando su Id.{Environment.NewLine}" +
                    $"Se cargarán {preview.Images} imagen(es) de producto.{Environment.NewLine}" +
                    $"Se omitirán {preview.SkippedProducts.Count} producto(s) duplicado(s) y {preview.SkippedRecipes.Count} ingrediente(s) repetido(s).{Environment.NewLine}{Environment.NewLine}" +
                    "Las categorías, áreas y grupos faltantes se crearán automáticamente. ¿Deseas continuar?",
                    "Revisar importación", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes) return;

                // With no signed-in user the id passed is null, and the name falls back to
                // "Sistema" when the user or FullName is null.
                var user = _auth.GetCurrentUser();
                var result = await service.ImportAsync(
                    preview,
                    user?.Id,
                    user?.FullName ?? "Sistema",
                    dialog.FileName);
                // Everything is reloaded in LoadData's order, because the import can create
                // categories, areas, groups and extras as well as products.
                await BuildProductAreasAsync();
                await LoadCategories();
                await LoadProducts();
                await LoadExtraGroups();
                await LoadExtras();

                // Empty when nothing was skipped. Otherwise it lists up to 12 entries, skipped
                // products first and then skipped recipe lines.
                var omitidos = preview.SkippedProducts.Count + preview.SkippedRecipes.Count == 0
                    ? string.Empty
                    : $"{Environment.NewLine}{Environment.NewLine}Filas omitidas:" +
                      $"{Environment.NewLine}{string.Join(Environment.NewLine, preview.SkippedProducts.Concat(preview.SkippedRecipes).Take(12))}";

                MessageBox.Show(
                    $"Importación terminada.{Environment.NewLine}" +
                    $"Productos creados: {result.ProductsCreated}{Environment.NewLine}" +
                    $"Productos actualizados: {result.ProductsUpdated}{Environment.NewLine}" +
                    $"Imágenes vinculadas: {result.ImagesApplied}{Environment.NewLine}" +
                    $"Productos duplicados omitidos: {preview.SkippedProducts.Count}{Environment.NewLine}" +
                    $"Ingredientes repetidos omitidos: {preview.SkippedRecipes.Count}{Environment.NewLine}" +
                    $"Categorías nuevas: {result.CategoriesCreated}{Environment.NewLine}" +
                    $"Áreas nuevas: {result.AreasCreated}{Environment.NewLine}" +
                    $"Grupos nuevos: {result.GroupsCreated}{Environment.NewLine}" +
                    $"Extras nuevos: {result.ExtrasCreated}{Environment.NewLine}" +
                    $"Insumos creados: {result.InventoryCreated}{Environment.NewLine}" +
                    $"Insumos actualizados: {result.InventoryUpdated}{omitidos}",
                    "Productos", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // GetBaseException reaches the innermost exception, so a database error wrapped by
                // EF surfaces with its own message.
                MessageBox.Show($"No se pudo importar el catálogo: {ex.GetBaseException().Message}", "Productos", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task LoadCategories()
        {
            // ParentCategory is included so that parent names are available on the untracked
            // entities.
            var cats = await _context.Categories
                .AsNoTracking()
                .Include(c => c.ParentCategory)
                .Where(c => c.IsActive)
                .ToListAsync();
            Categories.ReplaceRange(ApplyCategorySorting(cats));
            ParentCategories.ReplaceRange(cats
                .Where(category => category.ParentCategoryId == null && category.Id != SelectedCategory?.Id)
                .OrderBy(category => category.Name));
        }

        /// <summary>
        /// Tries a full entity load first. If that throws, it falls back to a projection of listed
        /// columns only. Fields left out of the projection keep their defaults there: ImagePath is
        /// null and GlobalId gets a new Guid from its initializer, so those objects serve display
        /// only.
        /// </summary>
        private async Task LoadProducts()
        {
            try
            {
                // Try to load all fields including ImagePath
                var products = await _context.Products
                    .AsNoTracking()
                    .Include(p => p.Category)
                    .Where(p => p.IsActive)
                    .ToListAsync();

                if (!_imagesMigrated)
                {
                    // Runs before the list is published, so the UI already sees the migrated
                    // relative image paths on the same objects.
                    await MigrateProductImagePathsAsync(products);
                    _imagesMigrated = true;
                }

                Products.ReplaceRange(ApplyProductSorting(products));
            }
            catch (Exception)
            {
                try
                {
                    // Fallback: Select WITHOUT ImagePath to avoid crash if column missing
                    var products = await _context.Products
                        .AsNoTracking()
                        .Include(p => p.Category)
                        .Where(p => p.IsActive)
                        .Select(p => new Product
                        {
                            Id = p.Id,
                            Name = p.Name,
                            Price = p.Price,
                            CategoryId = p.CategoryId,
                            Category = p.Category,
                            KitchenArea = p.KitchenArea,
                            CustomAreaName = p.CustomAreaName,
                            IsActive = p.IsActive,
                            CreatedAt = p.CreatedAt
                        })
                        .ToListAsync();

                    // The fallback path skips image migration and leaves _imagesMigrated false.
                    Products.ReplaceRange(ApplyProductSorting(products));
                }
                catch (Exception ex2)
                {
                    MessageBox.Show("Error cargando productos: " + ex2.Message);
                }
            }
        }

        private async Task LoadExtraGroups()
        {
            try
            {
                // Groups are ordered by DisplayOrder and then Name. On error a message is shown
                // and the previous contents stay as they were.
                var groups = await _context.ExtraGroups
                    .AsNoTracking()
                    .Where(g => g.IsActive)
                    .OrderBy(g => g.DisplayOrder)
                    .ThenBy(g => g.Name)
                    .ToListAsync();

                ExtraGroups.ReplaceRange(groups);
                // The checkbox rows depend on both ExtraGroups and Extras, so they are rebuilt
                // after either list is reloaded.
                RebuildExtraCompatibilityCollections();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error cargando grupos de extras: " + ex.Message);
            }
        }

        private async Task LoadExtras()
        {
            try
            {
                // ExtraGroup is included because extra sorting and grouping read the group's name
                // and DisplayOrder.
                var extras = await _context.Extras
                    .AsNoTracking()
                    .Include(e => e.ExtraGroup)
                    .Where(e => e.IsActive)
                    .ToListAsync();

                Extras.ReplaceRange(ApplyExtraSorting(extras));
                RebuildExtraCompatibilityCollections();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error cargando extras: " + ex.Message);
            }
        }

        /// <summary>
        /// A null or unknown key falls to newest-first, with Id descending as the tiebreak when
        /// CreatedAt values are equal. The result is a lazy ordered sequence that callers enumerate
        /// themselves.
        /// </summary>
        private IEnumerable<Product> ApplyProductSorting(IEnumerable<Product> source)
        {
            return (SelectedProductSort?.Key ?? "created_desc") switch
            {
                "created_asc" => source.OrderBy(p => p.CreatedAt).ThenBy(p => p.Id),
                "name_asc" => source.OrderBy(p => p.Name),
                "name_desc" => source.OrderByDescending(p => p.Name),
                "category_asc" => source.OrderBy(p => p.Category?.Name ?? string.Empty).ThenBy(p => p.Name),
                "category_desc" => source.OrderByDescending(p => p.Category?.Name ?? string.Empty).ThenBy(p => p.Name),
                "area_asc" => source.OrderBy(GetProductAreaSortLabel).ThenBy(p => p.Name),
                "area_desc" => source.OrderByDescending(GetProductAreaSortLabel).ThenBy(p => p.Name),
                _ => source.OrderByDescending(p => p.CreatedAt).ThenByDescending(p => p.Id)
            };
        }

        private IEnumerable<Category> ApplyCategorySorting(IEnumerable<Category> source)
        {
            return (SelectedCategorySort?.Key ?? "created_desc") switch
            {
                "created_asc" => source.OrderBy(c => c.CreatedAt).ThenBy(c => c.Id),
                "name_asc" => source.OrderBy(c => c.Name).ThenBy(c => c.Id),
                "name_desc" => source.OrderByDescending(c => c.Name).ThenBy(c => c.Id),
                _ => source.OrderByDescending(c => c.CreatedAt).ThenByDescending(c => c.Id)
            };
        }

        /// <summary>
        /// The default order is group DisplayOrder, then group name, then extra name. Extras
        /// without a group use order 9999 and a placeholder group name, so they gather after any
        /// group with a lower DisplayOrder.
        /// </summary>
        private IEnumerable<Extra> ApplyExtraSorting(IEnumerable<Extra> source)
        {
            return (SelectedExtraSort?.Key ?? "group_asc") switch
            {
                "group_desc" => source.OrderByDescending(GetExtraGroupSortName).ThenBy(e => e.ExtraGroup?.DisplayOrder ?? 9999).ThenBy(e => e.Name),
                "name_asc" => source.OrderBy(e => e.Name).ThenBy(e => GetExtraGroupSortName(e)),
                "name_desc" => source.OrderByDescending(e => e.Name).ThenBy(e => GetExtraGroupSortName(e)),
                "price_asc" => source.OrderBy(e => e.Price).ThenBy(e => e.Name),
                "price_desc" => source.OrderByDescending(e => e.Price).ThenBy(e => e.Name),
                _ => source.OrderBy(e => e.ExtraGroup?.DisplayOrder ?? 9999).ThenBy(e => GetExtraGroupSortName(e)).ThenBy(e => e.Name)
            };
        }

        private static string GetProductAreaSortLabel(Product product)
        {
            return !string.IsNullOrWhiteSpace(product.CustomAreaName)
                ? product.CustomAreaName.Trim()
                : EnumDescriptionConverter.GetDescription(product.KitchenArea);
        }

        /// <summary>
        /// A fixed placeholder stands in for a missing group, so ungrouped extras compare as one
        /// block instead of as null.
        /// </summary>
        private static string GetExtraGroupSortName(Extra extra)
        {
            return extra.ExtraGroup?.Name ?? "ZZZ_SIN_GRUPO";
        }

        /// <summary>
        /// Re-sorts in memory without querying. The trailing ToList materializes the ordered copy
        /// before ReplaceRange, so the lazy OrderBy never reads Products while it is being
        /// replaced.
        /// </summary>
        private void SortLoadedProducts()
        {
            // A list with zero or one item has nothing to reorder.
            if (Products.Count <= 1)
            {
                return;
            }

            var sorted = ApplyProductSorting(Products.ToList()).ToList();
            Products.ReplaceRange(sorted);
        }

        private void SortLoadedCategories()
        {
            if (Categories.Count <= 1)
            {
                return;
            }

            var sorted = ApplyCategorySorting(Categories.ToList()).ToList();
            Categories.ReplaceRange(sorted);
        }

        private void SortLoadedExtras()
        {
            // The rows are rebuilt even when no reorder is needed, so with zero or one extra the
            // group rows still reflect ExtraGroups.
            if (Extras.Count <= 1)
            {
                RebuildExtraCompatibilityCollections();
                return;
            }

            var sorted = ApplyExtraSorting(Extras.ToList()).ToList();
            Extras.ReplaceRange(sorted);
            RebuildExtraCompatibilityCollections();
        }

        /// <summary>
        /// Recreates the checkbox rows from scratch. There is one row per group, in DisplayOrder
        /// then Name order, holding that group's extras by name, followed by ungrouped extras by
        /// name. Check states come from CompatibleExtraIds and CompatibleExtraGroupIds, not from
        /// the rows being replaced.
        /// </summary>
        private void RebuildExtraCompatibilityCollections()
        {
            var selectedExtraIds = CompatibleExtraIds.ToHashSet();
            var selectedGroupIds = CompatibleExtraGroupIds.ToHashSet();

            // Extras are grouped once into a dictionary keyed by ExtraGroupId, so each group row
            // finds its extras without rescanning the list.
            var extrasLookupByGroup = Extras
                .Where(e => e.ExtraGroupId.HasValue)
                .GroupBy(e => e.ExtraGroupId!.Value)
                .ToDictionary(g => g.Key, g => g.OrderBy(e => e.Name).ToList());

            var groupedRows = new List<ExtraGroupCompatibilityRow>();

            foreach (var group in ExtraGroups.OrderBy(g => g.DisplayOrder).ThenBy(g => g.Name))
            {
                var row = new ExtraGroupCompatibilityRow
                {
                    Group = group
                };

                if (extrasLookupByGroup.TryGetValue(group.Id, out var groupedExtras))
                {
                    foreach (var extra in groupedExtras)
                    {
                        row.Extras.Add(new ExtraCompatibilityOption
                        {
                            Extra = extra,
                            IsSelected = selectedExtraIds.Contains(extra.Id)
                        });
                    }
                }

                row.IsSelected = selectedGroupIds.Contains(group.Id);
                groupedRows.Add(row);
            }

            var ungrouped = new List<ExtraCompatibilityOption>();
            foreach (var extra in Extras.Where(e => !e.ExtraGroupId.HasValue).OrderBy(e => e.Name))
            {
                ungrouped.Add(new ExtraCompatibilityOption
                {
                    Extra = extra,
                    IsSelected = selectedExtraIds.Contains(extra.Id)
                });
            }

            // Both collections are replaced only after both lists are fully built.
            GroupedExtras.ReplaceRange(groupedRows);
            UngroupedExtras.ReplaceRange(ungrouped);
        }

        /// <summary>
        /// Pushes the current id sets onto the existing rows without rebuilding them. Each group
        /// row is matched by Group.Id and each option by its Id.
        /// </summary>
        private void ApplyCompatibilitySelectionToUi()
        {
            foreach (var groupRow in GroupedExtras)
            {
                groupRow.IsSelected = CompatibleExtraGroupIds.Contains(groupRow.Group.Id);
                foreach (var opt in groupRow.Extras)
                {
                    opt.IsSelected = CompatibleExtraIds.Contains(opt.Id);
                }
            }

            foreach (var opt in UngroupedExtras)
            {
                opt.IsSelected = CompatibleExtraIds.Contains(opt.Id);
            }
        }

        /// <summary>
        /// Returns a fixed folder under the user's roaming application-data folder, creating it the
        /// first time. Every stored relative image path is resolved against this folder.
        /// </summary>
        private static string GetAppBaseDir()
        {
            var baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RALDATIXRestaurant");
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }
            return baseDir;
        }

        private static string GetProductsImagesDir()
        {
            // New product images are copied into the Images\Products subfolder, which is created
            // on demand.
            var dir = Path.Combine(GetAppBaseDir(), "Images", "Products");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// Null becomes empty, forward slashes become the platform separator, and leading
        /// separators are stripped. On Windows, for example, "/Images/Products/a.png" becomes
        /// "Images\Products\a.png".
        /// </summary>
        private static string NormalizeRelativePath(string path)
        {
            return (path ?? string.Empty).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Returns the value to store. Blank input gives null. A relative path is returned
        /// normalized. An absolute path under the app-data base is made relative to it. An existing
        /// external file is copied under Images\Products and that relative path is returned. A
        /// missing absolute file comes back with only its slashes normalized.
        /// </summary>
        private string? SaveProductImageToAppData(string? sourceOrRelativePath)
        {
            if (string.IsNullOrWhiteSpace(sourceOrRelativePath))
            {
                return null;
            }

            var input = sourceOrRelativePath.Replace('/', Path.DirectorySeparatorChar);
            var appBase = GetAppBaseDir();

            // Already relative -> keep relative path normalized.
            if (!Path.IsPathRooted(input))
            {
                return NormalizeRelativePath(input);
            }

            // Already inside AppData -> persist as relative path.
            if (input.StartsWith(appBase, StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeRelativePath(Path.GetRelativePath(appBase, input));
            }

            // External file -> copy into app data and persist relative path.
            if (!File.Exists(input))
            {
                // If source is missing, keep original text to avoid destructive replace.
                return NormalizeRelativePath(sourceOrRelativePath);
            }

            var productsDir = GetProductsImagesDir();
            // The random GUID prefix keeps two uploads with the same file name from overwriting
            // each other. For example, "pizza.png" becomes "<guid>_pizza.png".
            var fileName = $"{Guid.NewGuid()}_{Path.GetFileName(input)}";
            var destPath = Path.Combine(productsDir, fileName);
            File.Copy(input, destPath, true);

            // The returned path is relative to GetAppBaseDir, which is what the database keeps.
            return Path.Combine("Images", "Products", fileName);
        }

        /// <summary>
        /// A rooted stored path is returned as it is. A relative one is tried under the app-data
        /// base and then under the executable's folder. If neither file exists, the stored text is
        /// returned unchanged.
        /// </summary>
        private string? ResolveProductImageToFullPath(string? storedPath)
        {
            if (string.IsNullOrWhiteSpace(storedPath))
            {
                return null;
            }

            var input = storedPath.Replace('/', Path.DirectorySeparatorChar);

            if (Path.IsPathRooted(input))
            {
                return input;
            }

            var appDataPath = Path.Combine(GetAppBaseDir(), input);
            if (File.Exists(appDataPath))
            {
                return appDataPath;
            }

            var exeBasedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, input);
            return File.Exists(exeBasedPath) ? exeBasedPath : storedPath;
        }

        /// <summary>
        /// Moves each product's image into the app-data store and writes back only the paths that
        /// changed. Cases are checked in order: absolute path, ingested; relative path already
        /// under app data, normalized; relative path found under the executable folder, copied to
        /// the same relative spot in app data; otherwise the file name is looked up in the
        /// executable's IMAGENES folder. A path matching none of these is left alone.
        /// </summary>
        private async Task MigrateProductImagePathsAsync(List<Product> products)
        {
            if (products.Count == 0)
            {
                return;
            }

            var appBase = GetAppBaseDir();
            var exeBase = AppDomain.CurrentDomain.BaseDirectory;
            var updates = new List<(int ProductId, string NewPath)>();

            foreach (var p in products)
            {
                if (string.IsNullOrWhiteSpace(p.ImagePath))
                {
                    continue;
                }

                var original = p.ImagePath;
                var normalized = original.Replace('/', Path.DirectorySeparatorChar);

                // Absolute path from another location -> ingest into local images store.
                if (Path.IsPathRooted(normalized))
                {
                    var ingested = SaveProductImageToAppData(normalized);
                    // The path is updated only when it differs ordinally from the stored text. A
                    // missing absolute file comes back as the same text, so no update is queued
                    // for it.
                    if (!string.IsNullOrWhiteSpace(ingested) && !string.Equals(ingested, original, StringComparison.Ordinal))
                    {
                        p.ImagePath = ingested;
                        updates.Add((p.Id, ingested));
                    }

                    continue;
                }

                var relative = NormalizeRelativePath(normalized);
                var appPath = Path.Combine(appBase, relative);
                if (File.Exists(appPath))
                {
                    // A path that differs only in slashes, such as "Images/Products/a.png" on
                    // Windows, is rewritten here in its normalized form.
                    if (!string.Equals(relative, original, StringComparison.Ordinal))
                    {
                        p.ImagePath = relative;
                        updates.Add((p.Id, relative));
                    }

                    continue;
                }

                var exeSourcePath = Path.Combine(exeBase, relative);
                if (File.Exists(exeSourcePath))
                {
                    var appDir = Path.GetDirectoryName(appPath);
                    if (!string.IsNullOrWhiteSpace(appDir) && !Directory.Exists(appDir))
                    {
                        Directory.CreateDirectory(appDir);
                    }

                    // The file keeps the same relative path, so only the separators in the stored
                    // value can change.
                    File.Copy(exeSourcePath, appPath, true);
                    if (!string.Equals(relative, original, StringComparison.Ordinal))
                    {
                        p.ImagePath = relative;
                        updates.Add((p.Id, relative));
                    }

                    continue;
                }

                // Legacy support: look up the file name in "<EXE>/IMAGENES/file.ext".
                var fileName = Path.GetFileName(relative);
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    continue;
                }

                var legacyExeImagePath = Path.Combine(exeBase, "IMAGENES", fileName);
                if (File.Exists(legacyExeImagePath))
                {
                    var ingested = SaveProductImageToAppData(legacyExeImagePath);
                    if (!string.IsNullOrWhiteSpace(ingested) && !string.Equals(ingested, original, StringComparison.Ordinal))
                    {
                        p.ImagePath = ingested;
                        updates.Add((p.Id, ingested));
                    }
                }
            }

            if (updates.Count == 0)
            {
                return;
            }

            try
            {
                // Each update attaches a stub holding just Id and the new ImagePath and marks only
                // that property modified. The UPDATE therefore touches the ImagePath column alone
                // and never the other defaulted fields.
                foreach (var update in updates)
                {
                    var tracked = new Product { Id = update.ProductId, ImagePath = update.NewPath };
                    _context.Products.Attach(tracked);
                    _context.Entry(tracked).Property(x => x.ImagePath).IsModified = true;
                }

                // All queued path updates go out in one save. Any failure is swallowed, and the
                // in-memory products keep their new paths either way.
                await _context.SaveChangesAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Inserts or updates a category after two checks. First, a category that already has
        /// children in the loaded Categories list cannot be given a parent. Second, no other active
        /// category under the same parent may share the trimmed name. After saving it reloads the
        /// list and resets the form.
        /// </summary>
        [RelayCommand]
        private async Task SaveCategory()
        {
            if (string.IsNullOrWhiteSpace(CategoryName)) return;

            try
            {
                var parentId = SelectedCategoryParent?.Id;
                if (SelectedCategory != null && Categories.Any(category => category.ParentCategoryId == SelectedCategory.Id) && parentId.HasValue)
                {
                    MessageBox.Show(
                        "Una categoría principal que ya tiene subcategorías no puede convertirse en subcategoría.",
                        "Categorías",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // When parentId is null the comparison matches top-level categories, so top-level
                // names are checked only against other top-level ones. Case sensitivity follows
                // the database collation.
                var duplicate = await _context.Categories.AnyAsync(category =>
                    category.IsActive
                    && category.ParentCategoryId == parentId
                    && category.Name == CategoryName.Trim()
                    && (SelectedCategory == null || category.Id != SelectedCategory.Id));
                if (duplicate)
                {
                    MessageBox.Show(
                        "Ya existe una categoría con ese nombre dentro de la categoría principal seleccionada.",
                        "Categorías",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (SelectedCategory == null)
                {
                    var cat = new Category
                    {
                        Name = CategoryName.Trim(),
                        ColorHex = NormalizeCategoryColor(SelectedCategoryColorHex),
                        ParentCategoryId = SelectedCategoryParent?.Id,
                    };
                    _context.Categories.Add(cat);
                    await _context.SaveChangesAsync();
                    // The new entity is added at once, but LoadCategories below replaces it with a
                    // fresh, sorted load anyway.
                    Categories.Add(cat);
                }
                else
                {
                    // Fetched with FindAsync so the context tracks it, which lets the property
                    // changes below be saved.
                    var cat = await _context.Categories.FindAsync(SelectedCategory.Id)
                        ?? throw new InvalidOperationException("La categoría ya no existe.");
                    cat.Name = CategoryName.Trim();
                    cat.ColorHex = NormalizeCategoryColor(SelectedCategoryColorHex);
                    // A category picked as its own parent is stored with no parent instead.
                    cat.ParentCategoryId = SelectedCategoryParent?.Id == cat.Id ? null : SelectedCategoryParent?.Id;
                    await _context.SaveChangesAsync();
                }

                await LoadCategories();
                CategoryName = string.Empty;
                SelectedCategoryParent = null;
                SelectedCategoryColorHex = "#5C2D91";
                UpdateSelectedCategoryColor();
                SelectedCategory = null;
                IsEditingCategory = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error guardando categoría: " + ex.Message);
            }
        }

        /// <summary>
        /// The parent is looked up among the loaded Categories. That is the same load
        /// ParentCategories draws from, so the picker receives a matching instance, or null if the
        /// parent is not loaded.
        /// </summary>
        [RelayCommand]
        private void EditCategory(Category cat)
        {
            SelectedCategory = cat;
            CategoryName = cat.Name;
            SelectedCategoryParent = cat.ParentCategoryId.HasValue
                ? Categories.FirstOrDefault(category => category.Id == cat.ParentCategoryId.Value)
                : null;
            // A stored color that is not "#" plus six hex digits shows as the default swatch.
            SelectedCategoryColorHex = NormalizeCategoryColor(cat.ColorHex);
            UpdateSelectedCategoryColor();
            IsEditingCategory = true;
        }

        [RelayCommand]
        private void SelectCategoryColor(CategoryColorOption? color)
        {
            if (color == null) return;
            SelectedCategoryColorHex = color.Hex;
            UpdateSelectedCategoryColor();
        }

        private void UpdateSelectedCategoryColor()
        {
            var normalized = NormalizeCategoryColor(SelectedCategoryColorHex);
            foreach (var option in CategoryColors)
            {
                option.IsSelected = option.Hex.Equals(normalized, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Accepts only "#" followed by six hex digits, keeping their case as given. Anything else
        /// becomes "#5C2D91", for example "#FFF", "red" or null.
        /// </summary>
        private static string NormalizeCategoryColor(string? color)
        {
            return !string.IsNullOrWhiteSpace(color) && Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")
                ? color
                : "#5C2D91";
        }

        /// <summary>
        /// Soft-deletes the category and its active direct children in a single save. Products that
        /// reference them are not changed here.
        /// </summary>
        [RelayCommand]
        private async Task DeleteCategory(Category cat)
        {
            if (MessageBox.Show($"¿Eliminar categoría {cat.Name}?", "Confirmar", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                var dbCat = await _context.Categories.FindAsync(cat.Id);
                if (dbCat != null)
                {
                    dbCat.IsActive = false;
                    var children = await _context.Categories
                        .Where(category => category.ParentCategoryId == dbCat.Id && category.IsActive)
                        .ToListAsync();
                    foreach (var child in children)
                    {
                        child.IsActive = false;
                    }
                    await _context.SaveChangesAsync();
                }
                // The list is reloaded even when the row was no longer in the database, so a stale
                // entry disappears.
                await LoadCategories();
            }
        }

        [RelayCommand]
        private void CancelEditCategory()
        {
            SelectedCategory = null;
            CategoryName = string.Empty;
            SelectedCategoryParent = null;
            SelectedCategoryColorHex = "#5C2D91";
            UpdateSelectedCategoryColor();
            IsEditingCategory = false;
        }

        /// <summary>
        /// Only the picked absolute path is kept here. The file is copied into the store when the
        /// product is saved.
        /// </summary>
        [RelayCommand]
        private void SelectImage()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Imagenes|*.jpg;*.jpeg;*.png;*.bmp",
                Title = "Seleccionar Imagen del Producto"
            };
            if (dialog.ShowDialog() == true)
            {
                ProductImagePath = dialog.FileName;
            }
        }

        /// <summary>
        /// Checks the re-entrancy guard, validates the required fields, waits for the initial load,
        /// converts the image path, then inserts or updates the product, saves compatibility links
        /// and clears the form. The validation failure path resets the guard itself because it runs
        /// before the try. Every later exit, including the not-found return, goes through finally.
        /// </summary>
        [RelayCommand]
        private async Task SaveProduct()
        {
            if (_isSavingProduct)
            {
                return;
            }

            _isSavingProduct = true;
            if (string.IsNullOrWhiteSpace(ProductName) || ProductCategory == null || SelectedProductAreaChoice == null)
            {
                MessageBox.Show("Nombre, Categoría y Área son obligatorios.");
                _isSavingProduct = false;
                return;
            }

            try
            {
                // Rethrows anything the initial load chain threw, and the catch below reports it.
                await _initialLoadTask;

                // Handle Image
                string? finalImagePath = null;
                if (!string.IsNullOrEmpty(ProductImagePath))
                {
                    // The file is copied here, before the database write.
                    finalImagePath = SaveProductImageToAppData(ProductImagePath);
                }

                if (SelectedProduct == null)
                {
                    var newProd = new Product
                    {
                        Name = ProductName,
                        Price = ProductPrice,
                        CategoryId = ProductCategory.Id,
                        KitchenArea = SelectedProductAreaChoice.BuiltIn.GetValueOrDefault(),
                        CustomAreaName = SelectedProductAreaChoice.CustomName,
                        ImagePath = finalImagePath,
                        IsActive = true
                    };
                    
                    Product createdProduct;
                    try 
                    { 
                        _context.Products.Add(newProd);
                        await _context.SaveChangesAsync();
                        // The saved entity is appended and the whole list re-sorted, with no
                        // reload from the database.
                        var appended = ApplyProductSorting(Products.Append(newProd)).ToList();
                        Products.ReplaceRange(appended);
                        createdProduct = newProd;
                    }
                    catch (Exception ex) when (ex.InnerException?.Message.Contains("ImagePath") == true || ex.Message.Contains("ImagePath"))
                    {
                        // Fallback: The column ImagePath definitely doesn't exist.
                        // We must detach the old entity and create a new one without the image property.
                        _context.Entry(newProd).State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                        
                        var safeProd = new Product 
                        { 
                            Name = ProductName, 
                            Price = ProductPrice, 
                            CategoryId = ProductCategory.Id, 
                            KitchenArea = SelectedProductAreaChoice.BuiltIn.GetValueOrDefault(),
                            CustomAreaName = SelectedProductAreaChoice.CustomName,
                            IsActive = true 
                        };
                        
                        _context.Products.Add(safeProd);
                        await _context.SaveChangesAsync();
                        var appended = ApplyProductSorting(Products.Append(safeProd)).ToList();
                        Products.ReplaceRange(appended);
                        createdProduct = safeProd;
                        
                        // Warn user that image failed but product was created
                        MessageBox.Show("Producto guardado, pero la imagen no se pudo vincular (Error de base de datos: Columna ImagePath no encontrada).");
                    }

                    // Passing isNewProduct true skips all link work when nothing is ticked.
                    await SaveProductCompatibility(createdProduct.Id, isNewProduct: true);
                }
                else
                {
                    // The product is re-fetched so the update goes to a tracked entity. If it is
                    // gone, the form stays filled.
                    var dbProd = await _context.Products.FindAsync(SelectedProduct.Id);
                    if (dbProd == null)
                    {
                        MessageBox.Show("Producto no encontrado.");
                        return;
                    }

                    dbProd.Name = ProductName;
                    dbProd.Price = ProductPrice;
                    dbProd.CategoryId = ProductCategory.Id;
                    dbProd.KitchenArea = SelectedProductAreaChoice.BuiltIn.GetValueOrDefault();
                    dbProd.CustomAreaName = SelectedProductAreaChoice.CustomName;
                    
                    // A null path leaves the stored image untouched, so clearing the picker does
                    // not remove an existing image.
                    if (finalImagePath != null)
                    {
                        dbProd.ImagePath = finalImagePath;
                    }
                    
                    try 
                    {
                        await _context.SaveChangesAsync();
                    }
                    catch (Exception ex) when (ex.InnerException?.Message.Contains("ImagePath") == true || ex.Message.Contains("ImagePath"))
                    {
                        // Fallback: Retry without image path
                        // Reload fresh entity to avoid tracking issues with the one that failed
                        await _context.Entry(dbProd).ReloadAsync();
                        
                        dbProd.Name = ProductName;
                        dbProd.Price = ProductPrice;
                        dbProd.CategoryId = ProductCategory.Id;
                        dbProd.KitchenArea = SelectedProductAreaChoice.BuiltIn.GetValueOrDefault();
                        dbProd.CustomAreaName = SelectedProductAreaChoice.CustomName;
                        
                        await _context.SaveChangesAsync();
                        MessageBox.Show("Producto actualizado, pero la imagen no se pudo guardar (Columna no existe en DB).");
                    }

                    // Update observable object
                    SelectedProduct.Name = dbProd.Name;
                    SelectedProduct.Price = dbProd.Price;
                    SelectedProduct.CategoryId = dbProd.CategoryId;
                    SelectedProduct.Category = ProductCategory;
                    SelectedProduct.KitchenArea = dbProd.KitchenArea;
                    SelectedProduct.CustomAreaName = dbProd.CustomAreaName;
                    SelectedProduct.ImagePath = dbProd.ImagePath;
                    SortLoadedProducts();

                    // For an existing product an empty selection removes all of its stored links.
                    await SaveProductCompatibility(dbProd.Id);
                }

                ClearProductForm();
            }
            catch (Exception ex)
            {
                // The inner message is appended because EF often wraps the database error one
                // level down.
                var inner = ex.InnerException != null ? "\nInner: " + ex.InnerException.Message : "";
                MessageBox.Show("Error guardando producto: " + ex.Message + inner);
            }
            finally
            {
                _isSavingProduct = false;
            }
        }

        /// <summary>
        /// Fills the product form from the chosen product. The category is matched by Id among the
        /// loaded Categories. The area is matched by exact CustomName, or otherwise by built-in
        /// enum value. With no match the field stays null and saving then asks for it. The image is
        /// resolved to a full path for preview, and the product's compatibility links are loaded
        /// last.
        /// </summary>
        [RelayCommand]
        private async Task EditProduct(Product prod)
        {
            SelectedProduct = prod;
            ProductName = prod.Name;
            ProductPrice = prod.Price;
            ProductCategory = Categories.FirstOrDefault(c => c.Id == prod.CategoryId);
            
            if (!string.IsNullOrEmpty(prod.CustomAreaName))
                SelectedProductAreaChoice = ProductAreas.FirstOrDefault(p => p.CustomName == prod.CustomAreaName);
            else
                SelectedProductAreaChoice = ProductAreas.FirstOrDefault(p => p.BuiltIn.HasValue && p.BuiltIn.Value == prod.KitchenArea);
            
            if (!string.IsNullOrEmpty(prod.ImagePath))
            {
                ProductImagePath = ResolveProductImageToFullPath(prod.ImagePath);
            }
            else
            {
                ProductImagePath = null;
            }
            
            IsEditingProduct = true;

            await LoadProductCompatibility(prod.Id);
        }

        [RelayCommand]
        private async Task DeleteProduct(Product prod)
        {
            // Soft-deletes the product, then removes the passed object from Products whether or
            // not a database row was found.
            if (MessageBox.Show($"¿Eliminar producto {prod.Name}?", "Confirmar", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                var dbProd = await _context.Products.FindAsync(prod.Id);
                if (dbProd != null)
                {
                    dbProd.IsActive = false;
                    await _context.SaveChangesAsync();
                }
                Products.Remove(prod);
                SortLoadedProducts();
            }
        }

        [RelayCommand]
        private void CancelEditProduct()
        {
            ClearProductForm();
        }

        /// <summary>
        /// Resets the product form. It also empties both compatibility id sets and unticks every
        /// checkbox row through ApplyCompatibilitySelectionToUi.
        /// </summary>
        private void ClearProductForm()
        {
            SelectedProduct = null;
            ProductName = string.Empty;
            ProductPrice = 0;
            ProductCategory = null;
            SelectedProductAreaChoice = null;
            ProductImagePath = null;
            IsEditingProduct = false;
            CompatibleExtraIds.Clear();
            CompatibleExtraGroupIds.Clear();
            OnPropertyChanged(nameof(CompatibleExtraIds));
            OnPropertyChanged(nameof(CompatibleExtraGroupIds));
            ApplyCompatibilitySelectionToUi();
        }

        /// <summary>
        /// Clamps the selection limits before saving: min is at least 0 and max at least 1, a
        /// required group forces min to at least 1, and max is raised to min when it is lower.
        /// Required with min 0 and max 0 gives min 1 and max 1; min 3 with max 2 gives max 3.
        /// </summary>
        [RelayCommand]
        private async Task SaveExtraGroup()
        {
            if (string.IsNullOrWhiteSpace(ExtraGroupName)) return;

            try
            {
                var min = Math.Max(0, ExtraGroupMinSelections);
                var max = Math.Max(1, ExtraGroupMaxSelections);

                if (ExtraGroupIsRequired && min == 0)
                {
                    min = 1;
                }

                if (max < min)
                {
                    max = min;
                }

                if (SelectedExtraGroup == null)
                {
                    var group = new ExtraGroup
                    {
                        Name = ExtraGroupName.Trim(),
                        IsRequired = ExtraGroupIsRequired,
                        MinSelections = min,
                        MaxSelections = max,
                        DisplayOrder = ExtraGroupDisplayOrder,
                        IsActive = true
                    };
                    _context.ExtraGroups.Add(group);
                    await _context.SaveChangesAsync();
                }
                else
                {
                    // If the group is gone, nothing is saved, but the lists are still reloaded and
                    // the form cleared.
                    var group = await _context.ExtraGroups.FindAsync(SelectedExtraGroup.Id);
                    if (group != null)
                    {
                        group.Name = ExtraGroupName.Trim();
                        group.IsRequired = ExtraGroupIsRequired;
                        group.MinSelections = min;
                        group.MaxSelections = max;
                        group.DisplayOrder = ExtraGroupDisplayOrder;
                        await _context.SaveChangesAsync();
                    }
                }

                await LoadExtraGroups();
                // Extras are reloaded as well because their ExtraGroup name and order drive extra
                // sorting and the checkbox rows.
                await LoadExtras();
                ClearExtraGroupForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error guardando grupo de extras: " + ex.Message);
            }
        }

        [RelayCommand]
        private void EditExtraGroup(ExtraGroup group)
        {
            SelectedExtraGroup = group;
            ExtraGroupName = group.Name;
            ExtraGroupIsRequired = group.IsRequired;
            ExtraGroupMinSelections = group.MinSelections;
            ExtraGroupMaxSelections = group.MaxSelections;
            ExtraGroupDisplayOrder = group.DisplayOrder;
            IsEditingExtraGroup = true;
        }

        /// <summary>
        /// After confirmation, marks the group inactive, removes the group from every extra that
        /// had it, inactive extras included, and deletes its product links. All of this goes out in
        /// one save.
        /// </summary>
        [RelayCommand]
        private async Task DeleteExtraGroup(ExtraGroup group)
        {
            if (MessageBox.Show($"¿Eliminar grupo {group.Name}? Los extras quedarán sin grupo.", "Confirmar", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                var dbGroup = await _context.ExtraGroups.FindAsync(group.Id);
                if (dbGroup != null)
                {
                    dbGroup.IsActive = false;

                    var extrasInGroup = await _context.Extras.Where(e => e.ExtraGroupId == group.Id).ToListAsync();
                    foreach (var extra in extrasInGroup)
                    {
                        extra.ExtraGroupId = null;
                    }

                    var productGroupLinks = await _context.ProductExtraGroups.Where(x => x.ExtraGroupId == group.Id).ToListAsync();
                    if (productGroupLinks.Count > 0)
                    {
                        _context.ProductExtraGroups.RemoveRange(productGroupLinks);
                    }

                    await _context.SaveChangesAsync();
                }

                await LoadExtraGroups();
                await LoadExtras();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error eliminando grupo: " + ex.Message);
            }
        }

        [RelayCommand]
        private void CancelEditExtraGroup()
        {
            ClearExtraGroupForm();
        }

        private void ClearExtraGroupForm()
        {
            SelectedExtraGroup = null;
            ExtraGroupName = string.Empty;
            ExtraGroupIsRequired = false;
            ExtraGroupMinSelections = 0;
            ExtraGroupMaxSelections = 1;
            ExtraGroupDisplayOrder = 0;
            IsEditingExtraGroup = false;
        }

        [RelayCommand]
        private async Task SaveExtra()
        {
            // The extra name is stored as typed, without the Trim applied to category and group
            // names.
            if (string.IsNullOrWhiteSpace(ExtraName)) return;

            try
            {
                if (SelectedExtra == null)
                {
                    var extra = new Extra
                    {
                        Name = ExtraName,
                        Price = ExtraPrice,
                        ExtraGroupId = ExtraGroup?.Id,
                        IsActive = true
                    };
                    _context.Extras.Add(extra);
                    await _context.SaveChangesAsync();
                }
                else
                {
                    var extra = await _context.Extras.FindAsync(SelectedExtra.Id);
                    if (extra != null)
                    {
                        extra.Name = ExtraName;
                        extra.Price = ExtraPrice;
                        extra.ExtraGroupId = ExtraGroup?.Id;
                        await _context.SaveChangesAsync();
                    }
                }
                await LoadExtras();
                ClearExtraForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error guardando extra: " + ex.Message);
            }
        }

        [RelayCommand]
        private void EditExtra(Extra ex)
        {
            SelectedExtra = ex;
            ExtraName = ex.Name;
            ExtraPrice = ex.Price;
            // Resolves to null when the extra has no group, or when its group is not among the
            // loaded active groups.
            ExtraGroup = ExtraGroups.FirstOrDefault(g => g.Id == ex.ExtraGroupId);
            IsEditingExtra = true;
        }

        [RelayCommand]
        private async Task DeleteExtra(Extra ex)
        {
            if (MessageBox.Show($"¿Eliminar extra {ex.Name}?", "Confirmar", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Soft delete: only IsActive changes, and the row is dropped from the loaded list.
                var dbEx = await _context.Extras.FindAsync(ex.Id);
                if (dbEx != null)
                {
                    dbEx.IsActive = false;
                    await _context.SaveChangesAsync();
                }
                Extras.Remove(ex);
            }
        }

        [RelayCommand]
        private void CancelEditExtra()
        {
            ClearExtraForm();
        }

        private void ClearExtraForm()
        {
            SelectedExtra = null;
            ExtraName = string.Empty;
            ExtraPrice = 0;
            ExtraGroup = null;
            IsEditingExtra = false;
        }

        /// <summary>
        /// Clears both id sets before querying, so a failed query leaves an empty selection. The
        /// ids are added one at a time, and the rows are then re-ticked through
        /// ApplyCompatibilitySelectionToUi.
        /// </summary>
        private async Task LoadProductCompatibility(int productId)
        {
            CompatibleExtraIds.Clear();
            CompatibleExtraGroupIds.Clear();
            try
            {
                var ids = await _context.ProductExtras
                    .Where(pe => pe.ProductId == productId)
                    .Select(pe => pe.ExtraId)
                    .ToListAsync();

                foreach (var id in ids)
                {
                    CompatibleExtraIds.Add(id);
                }

                var groupIds = await _context.ProductExtraGroups
                    .Where(pe => pe.ProductId == productId)
                    .Select(pe => pe.ExtraGroupId)
                    .ToListAsync();

                foreach (var id in groupIds)
                {
                    CompatibleExtraGroupIds.Add(id);
                }
            }
            catch
            {
                // Silently fall back to empty selection.
            }

            OnPropertyChanged(nameof(CompatibleExtraIds));
            OnPropertyChanged(nameof(CompatibleExtraGroupIds));
            ApplyCompatibilitySelectionToUi();
        }

        /// <summary>
        /// Ids of zero or below are ignored. Otherwise the id's membership in CompatibleExtraIds is
        /// flipped. The method runs synchronously, and the rows' IsSelected flags, which
        /// SaveProductCompatibility reads, are not touched here.
        /// </summary>
        [RelayCommand]
        private Task ToggleCompatibleExtra(int extraId)
        {
            if (extraId <= 0) return Task.CompletedTask;

            try
            {
                if (CompatibleExtraIds.Contains(extraId))
                {
                    CompatibleExtraIds.Remove(extraId);
                }
                else
                {
                    CompatibleExtraIds.Add(extraId);
                }
                OnPropertyChanged(nameof(CompatibleExtraIds));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error actualizando compatibilidad: " + ex.Message);
            }

            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task ToggleCompatibleExtraGroup(int groupId)
        {
            // Same flip as ToggleCompatibleExtra, applied to CompatibleExtraGroupIds.
            if (groupId <= 0) return Task.CompletedTask;

            try
            {
                if (CompatibleExtraGroupIds.Contains(groupId))
                {
                    CompatibleExtraGroupIds.Remove(groupId);
                }
                else
                {
                    CompatibleExtraGroupIds.Add(groupId);
                }

                OnPropertyChanged(nameof(CompatibleExtraGroupIds));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error actualizando grupos compatibles: " + ex.Message);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes the final selection from the rows' IsSelected flags, writes it back into the id
        /// sets, then diffs it against the stored ProductExtras and ProductExtraGroups. Unselected
        /// links are removed and newly selected ids are added. With stored {1,2} and selected
        /// {2,3}, link 1 is removed and link 3 is added. SaveChangesAsync runs only when some list
        /// is non-empty.
        /// </summary>
        private async Task SaveProductCompatibility(int productId, bool isNewProduct = false)
        {
            var selectedIds = GroupedExtras
                .SelectMany(g => g.Extras)
                .Concat(UngroupedExtras)
                .Where(x => x.IsSelected)
                .Select(x => x.Id)
                .Distinct()
                .ToHashSet();

            var selectedGroupIds = GroupedExtras
                .Where(g => g.IsSelected)
                .Select(g => g.Group.Id)
                .Distinct()
                .ToHashSet();

            // Avoid creating empty compatibility rows for brand-new products.
            if (isNewProduct && selectedIds.Count == 0 && selectedGroupIds.Count == 0)
            {
                return;
            }

            // Keep bound collections aligned with the final selection state used on save.
            CompatibleExtraIds.Clear();
            foreach (var id in selectedIds)
            {
                CompatibleExtraIds.Add(id);
            }

            CompatibleExtraGroupIds.Clear();
            foreach (var id in selectedGroupIds)
            {
                CompatibleExtraGroupIds.Add(id);
            }

            // These link rows are loaded tracked, so RemoveRange can delete them by entity.
            var existingLinks = await _context.ProductExtras
                .Where(pe => pe.ProductId == productId)
                .ToListAsync();

            var existingGroupLinks = await _context.ProductExtraGroups
                .Where(pe => pe.ProductId == productId)
                .ToListAsync();

            var existingIds = existingLinks.Select(pe => pe.ExtraId).ToHashSet();
            var toRemove = existingLinks.Where(pe => !selectedIds.Contains(pe.ExtraId)).ToList();
            var toAdd = selectedIds
                .Where(id => !existingIds.Contains(id))
                .Select(id => new ProductExtra { ProductId = productId, ExtraId = id })
                .ToList();

            if (toRemove.Count > 0)
            {
                _context.ProductExtras.RemoveRange(toRemove);
            }

            if (toAdd.Count > 0)
            {
                await _context.ProductExtras.AddRangeAsync(toAdd);
            }

            var existingGroupIds = existingGroupLinks.Select(pe => pe.ExtraGroupId).ToHashSet();
            var groupsToRemove = existingGroupLinks.Where(pe => !selectedGroupIds.Contains(pe.ExtraGroupId)).ToList();
            var groupsToAdd = selectedGroupIds
                .Where(id => !existingGroupIds.Contains(id))
                .Select(id => new ProductExtraGroup { ProductId = productId, ExtraGroupId = id })
                .ToList();

            if (groupsToRemove.Count > 0)
            {
                _context.ProductExtraGroups.RemoveRange(groupsToRemove);
            }

            if (groupsToAdd.Count > 0)
            {
                await _context.ProductExtraGroups.AddRangeAsync(groupsToAdd);
            }

            if (toRemove.Count > 0 || toAdd.Count > 0 || groupsToRemove.Count > 0 || groupsToAdd.Count > 0)
            {
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The toolkit's generated property setter calls this after the sort selection changes, and
        /// it re-sorts the loaded items without a query.
        /// </summary>
        partial void OnSelectedProductSortChanged(ProductSortOption? value)
        {
            SortLoadedProducts();
        }

        partial void OnSelectedCategorySortChanged(ProductSortOption? value)
        {
            SortLoadedCategories();
        }

        /// <summary>
        /// Re-sorting extras also rebuilds the compatibility rows through SortLoadedExtras.
        /// </summary>
        partial void OnSelectedExtraSortChanged(ProductSortOption? value)
        {
            SortLoadedExtras();
        }
    }
}
