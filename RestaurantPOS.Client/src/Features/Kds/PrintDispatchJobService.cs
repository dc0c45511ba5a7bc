/*
 * Stores and reads print dispatch jobs identified by a request key. GetOrCreateAsync returns the
 * stored job for a key or inserts a new Pending one. If the insert fails, it re-reads the key, so
 * a job inserted concurrently under the same key comes back as existing. UpdateAsync works in its
 * own scope, so background work can call it after the caller's context is gone. GetStatusAsync
 * reports a job and turns a Pending or Processing job that is stale into Uncertain.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Kds;

public static class PrintDispatchJobService
{
    public static async Task<(PrintDispatchJob Job, bool Inserted)> GetOrCreateAsync(
        RestaurantDbContext database,
        string requestKey,
        int orderId,
        string kind)
    {
        // AsNoTracking means the job returned for an existing key is not tracked by this context.
        var existing = await database.PrintDispatchJobs
            .AsNoTracking()
            .FirstOrDefaultAsync(value => value.RequestKey == requestKey);
        if (existing != null)
        {
            return (existing, false);
        }

        var job = new PrintDispatchJob
        {
            RequestKey = requestKey,
            OrderId = orderId,
            Kind = kind,
            Status = "Pending",
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        database.PrintDispatchJobs.Add(job);
        try
        {
            await database.SaveChangesAsync();
            return (job, true);
        }
        catch (DbUpdateException)
        {
            // Detaching the failed entity stops later SaveChanges calls on this context from
            // trying to insert it again.
            database.Entry(job).State = EntityState.Detached;
            var created = await database.PrintDispatchJobs
                .AsNoTracking()
                .FirstOrDefaultAsync(value => value.RequestKey == requestKey);
            // If no row has this key, the failure had some other cause and is rethrown.
            if (created != null)
            {
                return (created, false);
            }

            throw;
        }
    }

    public static async Task UpdateAsync(
        IServiceScopeFactory scopeFactory,
        Guid jobId,
        string status,
        string? resultJson = null,
        string? error = null)
    {
        using var scope = scopeFactory.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
        var job = await database.PrintDispatchJobs
            .FirstOrDefaultAsync(value => value.Id == jobId);
        // An unknown job id is ignored without an error.
        if (job == null) return;

        job.Status = status;
        // Both fields are overwritten on every call, so leaving an argument out clears any earlier
        // value.
        job.ResultJson = resultJson;
        job.Error = error;
        job.UpdatedAt = DateTime.UtcNow;
        await database.SaveChangesAsync();
    }

    public static async Task<KdsPrintJobStatusResponseDto?> GetStatusAsync(
        RestaurantDbContext database,
        string requestKey,
        int staleAfterMinutes)
    {
        var job = await database.PrintDispatchJobs
            .FirstOrDefaultAsync(value => value.RequestKey == requestKey);
        if (job == null) return null;

        // The window is clamped to 1–60 minutes, so 0 becomes 1 and 120 becomes 60. With a value
        // of 5, a job last updated at 10:00 becomes Uncertain when it is read after 10:05.
        if ((job.Status == "Pending" || job.Status == "Processing") &&
            job.UpdatedAt.AddMinutes(Math.Clamp(staleAfterMinutes, 1, 60)) < DateTime.UtcNow)
        {
            job.Status = "Uncertain";
            job.Error = "El trabajo quedó sin confirmación. Revisa la impresora antes de volver a solicitarlo.";
            job.UpdatedAt = DateTime.UtcNow;
            await database.SaveChangesAsync();
        }

        // Stays null when ResultJson is empty or cannot be parsed.
        JsonElement? result = null;
        if (!string.IsNullOrWhiteSpace(job.ResultJson))
        {
            try { result = JsonSerializer.Deserialize<JsonElement>(job.ResultJson); }
            catch { /* La respuesta estructurada de salida no debe impedir consultar el estado. */ }
        }

        return new KdsPrintJobStatusResponseDto
        {
            JobId = job.Id,
            RequestKey = job.RequestKey,
            OrderId = job.OrderId,
            Kind = job.Kind,
            Status = job.Status,
            Result = result,
            Error = job.Error,
            UpdatedAt = job.UpdatedAt
        };
    }
}
