/*
 * Ties this PC to one row of the Terminals table and keeps the local side of that link in
 * terminal.json. TerminalSettings holds the register code, name, mode and a random local
 * identifier that persists once saved. GetSettings loads or creates it, and
 * EnsurePreferredTerminalCode forces code CAJA1 or CAJA2 with the matching mode when the station
 * is a server or client. GetCurrentTerminal finds or claims a database row by local identifier,
 * machine id or code, creating one while the license allows more active terminals. It copies the
 * local values onto that row and caches it until the settings are saved again.
 */
using System.IO;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Core.Security;
using RestaurantPOS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace RestaurantPOS.Client.Helpers;

public sealed class TerminalSettings
{
    public string Code { get; set; } = "CAJA1";
    public string Name { get; set; } = "Caja 1";
    public TerminalMode Mode { get; set; }
    /// <summary>
    /// A new GUID in 32-hex-digit form, assigned on construction; JSON that contains the property
    /// replaces it, so a saved identifier survives reloads.
    /// </summary>
    public string LocalIdentifier { get; set; } = Guid.NewGuid().ToString("N");
}

public sealed class TerminalContext
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _settingsPath;
    private readonly LicenseManager _licenseManager;
    private readonly StationSettingsService _stationSettingsService;
    /// <summary>
    /// SaveSettings resets _cachedTerminal, so any settings change makes the next
    /// GetCurrentTerminal look the row up again.
    /// </summary>
    private TerminalSettings? _cachedSettings;
    private Terminal? _cachedTerminal;

    public TerminalContext(StationSettingsService stationSettingsService)
    {
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        Directory.CreateDirectory(dataDir);
        _settingsPath = Path.Combine(dataDir, "terminal.json");
        _licenseManager = new LicenseManager();
        _stationSettingsService = stationSettingsService;
    }

    /// <summary>
    /// Every call, even one served from cache, re-applies EnsurePreferredTerminalCode, so a station
    /// mode change takes effect without a restart. A missing, unreadable or code-less file is
    /// replaced by saved defaults, which gives this PC a new local identifier.
    /// </summary>
    public TerminalSettings GetSettings()
    {
        if (_cachedSettings != null)
        {
            EnsurePreferredTerminalCode(_cachedSettings);
            return _cachedSettings;
        }

        if (File.Exists(_settingsPath))
        {
            try
            {
                var json = File.ReadAllText(_settingsPath);
                var loaded = JsonSerializer.Deserialize<TerminalSettings>(json);
                if (loaded != null && !string.IsNullOrWhiteSpace(loaded.Code))
                {
                    _cachedSettings = loaded;
                    EnsurePreferredTerminalCode(_cachedSettings);
                    return _cachedSettings;
                }
            }
            catch
            {
            }
        }

        var defaults = new TerminalSettings();
        SaveSettings(defaults);
        return defaults;
    }

    /// <summary>
    /// Reads through StationSettingsService's cache, so it reflects the last loaded or saved
    /// station mode.
    /// </summary>
    public bool IsStandaloneStation => _stationSettingsService.GetSettings().Mode == StationMode.Standalone;

    /// <summary>
    /// Normalizes before writing: the code is upper-cased and defaults to CAJA1, a blank name is
    /// derived from the code (CAJA3 becomes "Caja 3"), and a blank identifier gets a new GUID.
    /// Mutates and caches the given instance.
    /// </summary>
    public void SaveSettings(TerminalSettings settings)
    {
        settings.Code = string.IsNullOrWhiteSpace(settings.Code) ? "CAJA1" : settings.Code.Trim().ToUpperInvariant();
        settings.Name = string.IsNullOrWhiteSpace(settings.Name) ? settings.Code.Replace("CAJA", "Caja ") : settings.Name.Trim();
        settings.LocalIdentifier = string.IsNullOrWhiteSpace(settings.LocalIdentifier) ? Guid.NewGuid().ToString("N") : settings.LocalIdentifier.Trim();

        var json = JsonSerializer.Serialize(settings, JsonOptions);
        File.WriteAllText(_settingsPath, json);
        _cachedSettings = settings;
        _cachedTerminal = null;
    }

    public Terminal GetCurrentTerminal(RestaurantDbContext context)
    {
        if (_cachedTerminal != null)
            return _cachedTerminal;

        var settings = GetSettings();
        EnsurePreferredTerminalCode(settings);
        var license = _licenseManager.GetCurrentLicense();
        // A missing license, or a limit below 1, still allows one active terminal.
        var maxTerminals = Math.Max(1, license?.MaxTerminals ?? 1);
        var machineId = HardwareIdGenerator.GetMachineId();
        var localId = settings.LocalIdentifier;
        var now = DateTime.Now;

        Terminal? terminal = null;

        // Lookup order: first the row holding this PC's local identifier, then an active row with
        // this machine id.
        if (!string.IsNullOrWhiteSpace(localId))
        {
            terminal = context.Terminals.FirstOrDefault(t => t.LocalIdentifier == localId);
        }

        if (terminal == null)
        {
            terminal = context.Terminals.FirstOrDefault(t => t.IsActive && t.MachineId == machineId);
        }

        // For a found row, local settings overwrite its name, mode, identifier and machine id, and
        // the row is reactivated and stamped; only the code can be refused.
        if (terminal != null)
        {
            // Sincronizar código si se editó en settings y no colisiona
            if (!string.Equals(terminal.Code, settings.Code, StringComparison.OrdinalIgnoreCase))
            {
                // If another row already uses the code, the database wins and the local settings
                // take that row's code and name, unless the station mode forces the code.
                if (!context.Terminals.Any(t => t.Id != terminal.Id && t.Code == settings.Code))
                {
                    terminal.Code = settings.Code;
                }
                else if (_stationSettingsService.GetSettings().Mode is not (StationMode.Server or StationMode.Client))
                {
                    settings.Code = terminal.Code;
                    settings.Name = terminal.Name;
                    SaveSettings(settings);
                }
            }

            if (!string.Equals(terminal.Name, settings.Name, StringComparison.Ordinal))
                terminal.Name = settings.Name;

            if (terminal.Mode != settings.Mode)
                terminal.Mode = settings.Mode;

            if (!string.Equals(terminal.LocalIdentifier, localId, StringComparison.Ordinal))
                terminal.LocalIdentifier = localId;

            if (!string.Equals(terminal.MachineId, machineId, StringComparison.Ordinal))
                terminal.MachineId = machineId;

            if (!terminal.IsActive)
                terminal.IsActive = true;

            terminal.LastSeenAt = now;
            // One SaveChanges commits every edit above, including LastSeenAt, which changes on
            // each uncached call.
            context.SaveChanges();
        }
        else
        {
            // Fallback for safety against double-assigning to corrupted/empty-guid entries:
            var staticTerminal = context.Terminals.FirstOrDefault(t => t.Code == settings.Code);
            // A row with this code is claimed only if it lacks a local identifier or a machine id,
            // so a row already bound to another PC is not taken here.
            if (staticTerminal != null && (string.IsNullOrWhiteSpace(staticTerminal.LocalIdentifier) || string.IsNullOrWhiteSpace(staticTerminal.MachineId)))
            {
                staticTerminal.LocalIdentifier = localId;
                staticTerminal.MachineId = machineId;
                staticTerminal.Name = settings.Name;
                staticTerminal.Mode = settings.Mode;
                staticTerminal.IsActive = true;
                staticTerminal.LastSeenAt = now;
                context.SaveChanges();
                terminal = staticTerminal;
            }
        }

        // With still no row, create one while active rows are below the license limit; otherwise
        // reuse an existing row.
        if (terminal == null)
        {
            var activeCount = context.Terminals.Count(t => t.IsActive);
            if (activeCount < maxTerminals)
            {
                // A code already taken is swapped for the first free CAJAn, and the settings are
                // saved so the file matches the new row. SaveSettings also clears _cachedTerminal,
                // which is set again at the end.
                if (context.Terminals.Any(t => t.Code == settings.Code))
                {
                    var availableCode = FindNextAvailableCode(context.Terminals.Select(t => t.Code).ToList(), maxTerminals);
                    settings.Code = availableCode;
                    settings.Name = availableCode.Replace("CAJA", "Caja ", StringComparison.OrdinalIgnoreCase);
                    SaveSettings(settings);
                }

                terminal = new Terminal
                {
                    Code = settings.Code,
                    Name = settings.Name,
                    Mode = settings.Mode,
                    MachineId = machineId,
                    LocalIdentifier = localId,
                    CreatedAt = now,
                    LastSeenAt = now,
                    IsActive = true
                };
                context.Terminals.Add(terminal);
                context.SaveChanges();
            }
            else
            {
                // Comportamiento Kiosk: Si excedemos la licencia, reclamamos el "lugar" de la terminal inactiva o antigua localmente
                var candidate = context.Terminals
                    .OrderBy(t => t.IsActive ? 1 : 0)
                    .ThenBy(t => t.LastSeenAt ?? DateTime.MinValue)
                    .ThenBy(t => t.Id)
                    .FirstOrDefault();

                // Candidates are ordered inactive first, then by oldest LastSeenAt with never-seen
                // rows earliest, then by lowest Id. An inactive row seen last month therefore
                // beats an active one seen an hour ago.
                if (candidate != null)
                {
                    // Same collision rule as for a found row: keep the local code unless another
                    // row holds it, in which case the settings adopt the candidate's code and
                    // name.
                    if (!context.Terminals.Any(t => t.Id != candidate.Id && t.Code == settings.Code))
                    {
                        candidate.Code = settings.Code;
                    }
                    else
                    {
                        settings.Code = candidate.Code;
                        settings.Name = candidate.Name;
                        SaveSettings(settings);
                    }
                    candidate.Name = settings.Name;
                    candidate.Mode = settings.Mode;
                    candidate.MachineId = machineId;
                    candidate.LocalIdentifier = localId;
                    candidate.IsActive = true;
                    candidate.LastSeenAt = now;
                    context.SaveChanges();
                    terminal = candidate;
                }
                else
                {
                    // Fallback de error, no deberia teclearse porque activeCount < maxTerminals siempre
                    terminal = new Terminal
                    {
                        Code = settings.Code,
                        Name = settings.Name,
                        Mode = settings.Mode,
                        MachineId = machineId,
                        LocalIdentifier = localId,
                        CreatedAt = now,
                        LastSeenAt = now,
                        IsActive = true
                    };
                }
            }
        }

        // Later calls return this object from cache, even with a different DbContext, until
        // SaveSettings clears it.
        _cachedTerminal = terminal;
        return terminal;
    }

    /// <summary>
    /// Only Server and Client station modes have a preferred code, CAJA1 and CAJA2; other modes
    /// leave the settings alone. If the code already matches, ignoring case and surrounding spaces,
    /// only the terminal mode is corrected. Otherwise code, name and mode are all replaced. Either
    /// change is saved, which clears the cached terminal.
    /// </summary>
    private void EnsurePreferredTerminalCode(TerminalSettings settings)
    {
        var stationMode = _stationSettingsService.GetSettings().Mode;

        var preferredCode = stationMode switch
        {
            StationMode.Server => "CAJA1",
            StationMode.Client => "CAJA2",
            _ => null
        };

        if (string.IsNullOrWhiteSpace(preferredCode))
            return;

        var preferredMode = stationMode switch
        {
            StationMode.Server => TerminalMode.Server,
            StationMode.Client => TerminalMode.Client,
            _ => settings.Mode
        };

        if (string.Equals(settings.Code?.Trim(), preferredCode, StringComparison.OrdinalIgnoreCase))
        {
            if (settings.Mode != preferredMode)
            {
                settings.Mode = preferredMode;
                SaveSettings(settings);
            }
            return;
        }

        settings.Code = preferredCode;
        settings.Name = preferredCode.Replace("CAJA", "Caja ", StringComparison.OrdinalIgnoreCase);
        settings.Mode = preferredMode;
        SaveSettings(settings);
    }

    /// <summary>
    /// Normalizes the used codes and returns the first of CAJA1 to CAJAn that is not among them, n
    /// being the license limit; used CAJA1 and caja3 with limit 3 gives CAJA2. When every slot is
    /// taken it returns CAJAn itself.
    /// </summary>
    private static string FindNextAvailableCode(List<string> usedCodes, int maxTerminals)
    {
        var usedSet = new HashSet<string>(
            usedCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim().ToUpperInvariant()),
            StringComparer.OrdinalIgnoreCase);

        for (var i = 1; i <= Math.Max(1, maxTerminals); i++)
        {
            var candidate = $"CAJA{i}";
            if (!usedSet.Contains(candidate))
                return candidate;
        }

        return $"CAJA{Math.Max(1, maxTerminals)}";
    }

    /// <summary>
    /// Goes through GetSettings, so the first use may create or rewrite terminal.json.
    /// </summary>
    public string GetDisplayName() => GetSettings().Name;
}
