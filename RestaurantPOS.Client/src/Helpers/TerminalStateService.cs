/*
 * Hands out consecutive sale folio numbers per register code and keeps the counters in
 * terminal_state.json under the user's ApplicationData folder. Each call loads the file,
 * increments that code's counter and writes it back inside one lock, so concurrent calls on the
 * same instance never get the same number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RestaurantPOS.Client.Helpers;

public sealed class TerminalStateService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _path;
    private readonly object _gate = new();

    public TerminalStateService()
    {
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RALDATIXRestaurant");
        Directory.CreateDirectory(dataDir);
        _path = Path.Combine(dataDir, "terminal_state.json");
    }

    /// <summary>
    /// Blank codes share the counter CAJA; other codes are trimmed and upper-cased, so " caja2 "
    /// with a stored 41 returns (42, "CAJA2-000042"). Because of checked, an exhausted counter
    /// throws OverflowException before anything is saved.
    /// </summary>
    public (int Correlativo, string Folio) NextSaleFolio(string terminalCode)
    {
        terminalCode = string.IsNullOrWhiteSpace(terminalCode) ? "CAJA" : terminalCode.Trim().ToUpperInvariant();

        lock (_gate)
        {
            var state = LoadUnsafe();
            if (!state.LastFolioByTerminal.TryGetValue(terminalCode, out var last))
                last = 0;

            var next = checked(last + 1);
            state.LastFolioByTerminal[terminalCode] = next;
            SaveUnsafe(state);
            return (next, $"{terminalCode}-{next:000000}");
        }
    }

    private TerminalState LoadUnsafe()
    {
        if (!File.Exists(_path))
            return new TerminalState();

        // An unreadable file is passed to the caller rather than restarting every register's
        // count at 1, which could repeat earlier folios.
        var json = File.ReadAllText(_path);
        return JsonSerializer.Deserialize<TerminalState>(json) ?? new TerminalState();
    }

    private void SaveUnsafe(TerminalState state)
    {
        // Writes a temporary file and then moves it over the real one, so an interrupted write
        // damages only the temporary file, not terminal_state.json.
        var tmp = _path + ".tmp";
        var json = JsonSerializer.Serialize(state, JsonOptions);
        File.WriteAllText(tmp, json);
        File.Move(tmp, _path, overwrite: true);
    }

    private sealed class TerminalState
    {
        public Dictionary<string, int> LastFolioByTerminal { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
