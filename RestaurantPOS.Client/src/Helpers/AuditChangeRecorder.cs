/*
 * Turns pending Entity Framework changes into per-field audit rows and stores them as one JSON row
 * in an AuditLog table. Capture reads added, modified and deleted entries from the change tracker,
 * and ToChanges builds one row for each relevant property. RecordAsync captures into the caller's
 * list, serializes the rows with a summary and file name, and inserts them behind a fixed prefix.
 * Parse reverses this by stripping the prefix and deserializing the rest.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using RestaurantPOS.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;

namespace RestaurantPOS.Client.Helpers
{
    public static class ImportAuditRecorder
    {
        private const string Prefix = "RALDATIX_IMPORT_AUDIT:";
        /// <summary>
        /// Appends to the given list in place, or to a new list when none is passed, so earlier
        /// rows are kept.
        /// </summary>
        public static List<AuditChangeRow> Capture(RestaurantDbContext db, List<AuditChangeRow>? changes = null)
        {
            changes ??= [];
            foreach (var entry in db.ChangeTracker.Entries().Where(entry => entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)) changes.AddRange(ToChanges(entry));
            return changes;
        }
        public static async Task RecordAsync(RestaurantDbContext db, string module, string fileName, List<AuditChangeRow> changes, int? userId, string userName, string summary, CancellationToken cancellationToken = default)
        {
            // Capture adds the tracker's current changes to the caller's rows; Distinct then drops
            // duplicates, which records compare by value.
            Capture(db, changes); changes = changes.Distinct().ToList();
            var payload = JsonSerializer.Serialize(new ImportAuditPayload(summary, Path.GetFileName(fileName), changes));
            // Interpolated values are sent as SQL parameters. The table is created on first use,
            // and EntityId stores the number of changes rather than a key.
            await db.Database.ExecuteSqlInterpolatedAsync($@"
IF OBJECT_ID('dbo.AuditLog','U') IS NULL
    CREATE TABLE dbo.AuditLog(Id bigint IDENTITY PRIMARY KEY,CreatedAt datetime2 NOT NULL DEFAULT GETDATE(),EntityName nvarchar(80) NOT NULL,Action nvarchar(40) NOT NULL,EntityId nvarchar(80) NOT NULL DEFAULT '',UserId int NULL,UserName nvarchar(120) NOT NULL DEFAULT '',Details nvarchar(max) NOT NULL DEFAULT '');
INSERT dbo.AuditLog(EntityName,Action,EntityId,UserId,UserName,Details,CreatedAt)
VALUES ({"Importación " + module},{"Importar"},{changes.Count.ToString()}, {userId}, {userName}, {Prefix + payload}, GETDATE())", cancellationToken);
        }
        public static ImportAuditPayload? Parse(string? details)
        {
            // Returns null for any text without the prefix and for malformed JSON, so ordinary
            // audit rows parse to null.
            if (details is null || !details.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            try { return JsonSerializer.Deserialize<ImportAuditPayload>(details[Prefix.Length..]); } catch (JsonException) { return null; }
        }
        private static IEnumerable<AuditChangeRow> ToChanges(EntityEntry entry)
        {
            var type = entry.Metadata.ClrType.Name;
            var state = entry.State;
            // Composite keys are joined with commas, and the original value is used when the
            // current one is null.
            var id = string.Join(",", entry.Properties.Where(property => property.Metadata.IsPrimaryKey()).Select(property => property.CurrentValue?.ToString() ?? property.OriginalValue?.ToString() ?? ""));
            var label = entry.Properties.FirstOrDefault(property => property.Metadata.Name is "Name" or "FullName")?.CurrentValue?.ToString()
                ?? entry.Properties.FirstOrDefault(property => property.Metadata.Name is "Name" or "FullName")?.OriginalValue?.ToString()
                ?? (id.Length is > 0 ? $"{type} #{id}" : type);
            foreach (var property in entry.Properties.Where(property => !property.Metadata.IsPrimaryKey() && !property.Metadata.IsShadowProperty()))
            {
                var before = state is EntityState.Added ? "—" : Display(property.OriginalValue);
                var after = state is EntityState.Deleted ? "—" : Display(property.CurrentValue);
                // Modified entries skip unchanged properties, while added and deleted entries emit
                // every non-key, non-shadow property.
                if (state is EntityState.Modified && Equals(property.OriginalValue, property.CurrentValue)) continue;
                yield return new AuditChangeRow(type, label, property.Metadata.Name, before, after, state is EntityState.Added ? "Creado" : state is EntityState.Deleted ? "Eliminado" : "Actualizado");
            }
        }
        /// <summary>
        /// Null shows as a dash, and decimals drop trailing zeros, so 12.5000m becomes "12.5".
        /// </summary>
        private static string Display(object? value) => value switch { null => "—", DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss"), decimal m => m.ToString("0.####"), bool b => b ? "Sí" : "No", Enum e => e.ToString(), _ => value.ToString() ?? "—" };
    }
    public sealed record AuditChangeRow(string RecordType, string RecordName, string Field, string Before, string After, string ChangeType);
    public sealed record ImportAuditPayload(string Summary, string FileName, IReadOnlyList<AuditChangeRow> Changes);
}
