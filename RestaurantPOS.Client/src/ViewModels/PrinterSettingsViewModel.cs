/*
 * Loads, edits and saves printer settings for the cash desk and for preparation areas through the
 * database context. The constructor lists installed printers after a placeholder entry and starts
 * an asynchronous load. That load reads PrinterConfig rows per zone, makes sure the built-in
 * Cocina and Barra areas exist and are active, fills them from those rows, and then publishes the
 * active areas to Areas on the UI thread. Save writes the cash-desk fields and both built-in areas
 * back to PrinterConfig, and copies each listed area's settings to its database row. Custom areas
 * are added after a duplicate-name check and removed by deactivation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public partial class PrinterSettingsViewModel : ObservableObject
{
    private readonly RestaurantDbContext _context;
    private readonly IPrinterService _printerService;

    /// <summary>
    /// The first entry is always the placeholder added by LoadPrinters, which TranslatePrinter
    /// stores as an empty string.
    /// </summary>
    public ObservableCollection<string> InstalledPrinters { get; } = new();
    public ObservableCollection<PreparationArea> Areas { get; } = new();
    public ObservableCollection<PrintCutMode> CutModes { get; } = new();

    [ObservableProperty] private string? _cajaPrinter;
    /// <summary>
    /// Paper width used when no cash-desk row exists or its stored width is not positive.
    /// </summary>
    [ObservableProperty] private int _cajaWidth = 58;
    [ObservableProperty] private PrintCutMode _cajaCutMode;

    [ObservableProperty] private bool _isAddingArea;
    [ObservableProperty] private string _newAreaName = string.Empty;

    public PrinterSettingsViewModel(RestaurantDbContext context, IPrinterService printerService)
    {
        _context = context;
        _printerService = printerService;

        foreach (PrintCutMode mode in Enum.GetValues(typeof(PrintCutMode))) CutModes.Add(mode);

        // The load is not awaited. SafeLoadConfigsAsync catches its errors, and Areas stays empty
        // until the load finishes.
        LoadPrinters();
        _ = SafeLoadConfigsAsync();
    }

    private void LoadPrinters()
    {
        InstalledPrinters.Clear();
        InstalledPrinters.Add("Ninguna impresora");
        foreach (var printer in _printerService.GetInstalledPrinters()) InstalledPrinters.Add(printer);
    }

    private async Task SafeLoadConfigsAsync()
    {
        try
        {
            await LoadConfigsAsync();
        }
        catch (Exception ex)
        {
            // The error is shown through the dispatcher so the message box runs on the UI thread.
            Application.Current.Dispatcher.Invoke(() => MessageBox.Show(
                "Error al cargar configuración de impresoras/áreas: " + ex.Message));
        }
    }

    private async Task LoadConfigsAsync()
    {
        var configs = await _context.PrinterConfigs.ToListAsync();
        var cajaCfg = configs.FirstOrDefault(c => c.Zone == PrintZone.Caja);
        var cocinaCfg = configs.FirstOrDefault(c => c.Zone == PrintZone.Cocina);
        var barraCfg = configs.FirstOrDefault(c => c.Zone == PrintZone.Barra);

        CajaPrinter = cajaCfg?.PrinterName;
        // A missing row or a width of 0 or less gives 58; a stored 80 stays 80.
        CajaWidth = (cajaCfg?.PaperWidth is > 0) ? cajaCfg.PaperWidth : 58;
        CajaCutMode = cajaCfg?.CutMode ?? PrintCutMode.CorteParcial;

        var allAreas = await _context.PreparationAreas.ToListAsync();
        var cocina = allAreas.FirstOrDefault(a => string.Equals(a.Name, "Cocina", StringComparison.OrdinalIgnoreCase));
        // Cocina is matched by name ignoring case and created if it is missing. It is then forced
        // to be built-in and active so the filter below never drops it.
        if (cocina == null)
        {
            cocina = new PreparationArea
            {
                Name = "Cocina"
            };
            _context.PreparationAreas.Add(cocina);
            allAreas.Add(cocina);
        }
        cocina.IsBuiltIn = true;
        cocina.IsActive = true;
        if (string.IsNullOrWhiteSpace(cocina.PrinterName) && cocinaCfg != null)
            cocina.PrinterName = cocinaCfg.PrinterName;
        if (cocina.PaperWidth <= 0)
            cocina.PaperWidth = (cocinaCfg?.PaperWidth is > 0) ? cocinaCfg.PaperWidth : 58;
        // A cut mode stored in the Cocina row overrides the area's own cut mode; without a row the
        // area keeps its value.
        cocina.CutMode = cocinaCfg?.CutMode ?? cocina.CutMode;

        // Same steps as for Cocina, using the Barra row.
        var barra = allAreas.FirstOrDefault(a => string.Equals(a.Name, "Barra", StringComparison.OrdinalIgnoreCase));
        if (barra == null)
        {
            barra = new PreparationArea
            {
                Name = "Barra"
            };
            _context.PreparationAreas.Add(barra);
            allAreas.Add(barra);
        }
        barra.IsBuiltIn = true;
        barra.IsActive = true;
        if (string.IsNullOrWhiteSpace(barra.PrinterName) && barraCfg != null)
            barra.PrinterName = barraCfg.PrinterName;
        if (barra.PaperWidth <= 0)
            barra.PaperWidth = (barraCfg?.PaperWidth is > 0) ? barraCfg.PaperWidth : 58;
        barra.CutMode = barraCfg?.CutMode ?? barra.CutMode;

        try
        {
            // A failed save is reported, but loading continues, so the areas still show with their
            // in-memory values.
            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            Application.Current.Dispatcher.Invoke(() => MessageBox.Show(
                "No se pudo asegurar Cocina/Barra en la base de datos: " + ex.Message +
                "\n\nSolución: ejecutar el script de seed de PreparationAreas o otorgar permisos (db_owner) al usuario con el que corre la app."));
        }

        // Built-in areas sort first, then by name, for example Barra, Cocina, then a custom area
        // such as Postres.
        var areas = allAreas
            .Where(a => a.IsActive)
            .OrderByDescending(a => a.IsBuiltIn)
            .ThenBy(a => a.Name)
            .ToList();

        // These adjustments come after the save above, so they reach the database only through a
        // later save such as Save.
        foreach (var a in areas)
        {
            // A built-in area that still has no printer takes its printer and width from its zone
            // row. Any other area with a width of 0 or less gets 58.
            if (a.IsBuiltIn && string.IsNullOrWhiteSpace(a.PrinterName))
            {
                if (string.Equals(a.Name, "Cocina", StringComparison.OrdinalIgnoreCase) && cocinaCfg != null)
                {
                    a.PrinterName = cocinaCfg.PrinterName;
                    a.PaperWidth = (cocinaCfg.PaperWidth > 0) ? cocinaCfg.PaperWidth : 58;
                }
                else if (string.Equals(a.Name, "Barra", StringComparison.OrdinalIgnoreCase) && barraCfg != null)
                {
                    a.PrinterName = barraCfg.PrinterName;
                    a.PaperWidth = (barraCfg.PaperWidth > 0) ? barraCfg.PaperWidth : 58;
                }
            }
            else if (a.PaperWidth <= 0)
            {
                a.PaperWidth = 58;
            }
        }

        // Areas is bound to the view, so it is refilled on the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Areas.Clear();
            foreach (var a in areas) Areas.Add(a);
        });
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // All PrinterConfig rows are loaded once. Upsert edits or adds to this list, and the
            // single SaveChangesAsync at the end commits everything together.
            var configs = await _context.PrinterConfigs.ToListAsync();
            // Caja
            Upsert(configs, PrintZone.Caja, TranslatePrinter(CajaPrinter), CajaWidth, CajaCutMode);

            // Builtins: mantener backward-compat guardando en PrinterConfig también
            var cocina = Areas.FirstOrDefault(a => a.IsBuiltIn && string.Equals(a.Name, "Cocina", StringComparison.OrdinalIgnoreCase));
            var barra = Areas.FirstOrDefault(a => a.IsBuiltIn && string.Equals(a.Name, "Barra", StringComparison.OrdinalIgnoreCase));
            // If a built-in area is not in Areas, its zone row is written with width 58 and
            // CorteParcial.
            Upsert(configs, PrintZone.Cocina, TranslatePrinter(cocina?.PrinterName), cocina?.PaperWidth ?? 58, cocina?.CutMode ?? PrintCutMode.CorteParcial);
            Upsert(configs, PrintZone.Barra, TranslatePrinter(barra?.PrinterName), barra?.PaperWidth ?? 58, barra?.CutMode ?? PrintCutMode.CorteParcial);

            foreach (var area in Areas)
            {
                // Each listed area is looked up by Id, and an area with no matching row is
                // skipped.
                var dbArea = await _context.PreparationAreas.FirstOrDefaultAsync(a => a.Id == area.Id);
                if (dbArea != null)
                {
                    dbArea.PrinterName = TranslatePrinter(area.PrinterName);
                    dbArea.PaperWidth = area.PaperWidth;
                    dbArea.CutMode = area.CutMode;
                }
            }

            await _context.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Errors are shown but not rethrown, so a failed save leaves the window open with its
            // edits.
            MessageBox.Show("Error al guardar configuración: " + ex.Message + "\n\nVerifica que el usuario tenga permisos sobre la base (db_owner) y que las columnas existan.");
        }
    }

    /// <summary>
    /// Updates the first row for the zone, or adds a new tracked row if there is none. Nothing is
    /// saved here.
    /// </summary>
    private void Upsert(List<PrinterConfig> configs, PrintZone zone, string? printer, int width, PrintCutMode cutMode)
    {
        var config = configs.FirstOrDefault(c => c.Zone == zone);
        if (config == null)
        {
            config = new PrinterConfig { Zone = zone, PrinterName = TranslatePrinter(printer), PaperWidth = width, CutMode = cutMode };
            _context.PrinterConfigs.Add(config);
        }
        else
        {
            config.PrinterName = TranslatePrinter(printer);
            config.PaperWidth = width;
            config.CutMode = cutMode;
        }
    }

    /// <summary>
    /// Blank input, or the placeholder in any letter case, becomes an empty string. For example
    /// "ninguna impresora" gives "", while "Printer1" is returned unchanged.
    /// </summary>
    private static string TranslatePrinter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return string.Equals(value, "Ninguna impresora", StringComparison.OrdinalIgnoreCase) ? "" : value;
    }

    [RelayCommand]
    private void StartAddArea()
    {
        IsAddingArea = true;
        NewAreaName = string.Empty;
    }

    [RelayCommand]
    private void CancelAddArea()
    {
        IsAddingArea = false;
        NewAreaName = string.Empty;
    }

    [RelayCommand]
    private async Task SaveNewArea()
    {
        try
        {
            // A blank name returns silently and leaves the add form open.
            if (string.IsNullOrWhiteSpace(NewAreaName)) return;

            var trimmed = NewAreaName.Trim();
            // The match uses the trimmed name, so "  Postres " is checked as "Postres".
            if (await _context.PreparationAreas.AnyAsync(a => a.Name == trimmed))
            {
                MessageBox.Show("Ya existe un área con ese nombre.");
                return;
            }

            var area = new PreparationArea
            {
                Name = trimmed,
                IsBuiltIn = false,
                IsActive = true,
                PaperWidth = 58,
                CutMode = PrintCutMode.CorteParcial,
                CreatedAt = DateTime.Now
            };

            _context.PreparationAreas.Add(area);
            try
            {
                await _context.SaveChangesAsync();
            }
            catch
            {
                // Detaching the unsaved area stops the context from trying to insert it again on
                // the next SaveChangesAsync.
                _context.Entry(area).State = EntityState.Detached;
                throw;
            }

            // This line runs only after a successful save, so Areas never gets an unsaved new
            // area.
            Areas.Add(area);
            IsAddingArea = false;
            NewAreaName = string.Empty;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al crear el área: " + ex.Message + "\n\nVerifica permisos (db_owner) y que la tabla PreparationAreas tenga defaults/columnas requeridas.");
        }
    }

    [RelayCommand]
    private async Task DeleteArea(PreparationArea area)
    {
        try
        {
            // Built-in areas cannot be removed.
            if (area.IsBuiltIn) return;
            if (MessageBox.Show($"¿Eliminar área '{area.Name}'?", "Confirmar", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            var dbArea = await _context.PreparationAreas.FindAsync(area.Id);
            if (dbArea != null)
            {
                // The area is deactivated rather than deleted, and LoadConfigsAsync leaves out
                // inactive areas.
                dbArea.IsActive = false;
                await _context.SaveChangesAsync();
            }

            // The area leaves the list even when no database row was found.
            Areas.Remove(area);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al eliminar el área: " + ex.Message);
        }
    }
}
