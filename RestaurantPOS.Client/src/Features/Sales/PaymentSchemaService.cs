/*
 * Adds missing columns to Payments, CashRegisters and Orders before payments are written.
 * EnsureAsync combines a static ready flag with a one-slot semaphore, so concurrent callers run
 * the SQL one at a time, and after a success every later call in the process returns immediately.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Features.Sales;

/// <summary>
/// Applies the minimal identity/fiscal schema needed before a payment write.
/// Kept idempotent so pilots can recover from a partially migrated database.
/// </summary>
public static class PaymentSchemaService
{
    /// <summary>
    /// Static with a single permit, so it is shared by every context instance.
    /// </summary>
    private static readonly SemaphoreSlim SchemaGate = new(1, 1);
    private static bool _isReady;

    public static async Task EnsureAsync(RestaurantDbContext context)
    {
        // Fast path that skips the semaphore once a run has succeeded.
        if (_isReady) return;
        await SchemaGate.WaitAsync();
        try
        {
            // Checked again after the wait because another caller may have finished the update
            // meanwhile.
            if (_isReady) return;
            // Each ALTER is guarded by COL_LENGTH, so rerunning skips existing columns; the NOT
            // NULL columns get named defaults that fill existing rows with '', 0 or 1.
            await context.Database.ExecuteSqlRawAsync(@"
                IF COL_LENGTH('Payments', 'CashierUserId') IS NULL
                ALTER TABLE Payments ADD CashierUserId int NULL;
                IF COL_LENGTH('Payments', 'TerminalId') IS NULL
                ALTER TABLE Payments ADD TerminalId int NULL;
                IF COL_LENGTH('Payments', 'TerminalCodeSnapshot') IS NULL
                ALTER TABLE Payments ADD TerminalCodeSnapshot nvarchar(20) NOT NULL CONSTRAINT DF_Payments_TerminalCodeSnapshot_Runtime DEFAULT('');
                IF COL_LENGTH('Payments', 'OperationId') IS NULL
                ALTER TABLE Payments ADD OperationId uniqueidentifier NULL;
                IF COL_LENGTH('Payments', 'LocalFolioNumber') IS NULL
                ALTER TABLE Payments ADD LocalFolioNumber int NULL;
                IF COL_LENGTH('Payments', 'LocalFolioText') IS NULL
                ALTER TABLE Payments ADD LocalFolioText nvarchar(30) NULL;
                IF COL_LENGTH('Payments', 'CashRegisterId') IS NULL
                ALTER TABLE Payments ADD CashRegisterId int NULL;
                IF COL_LENGTH('Payments', 'TransferAmount') IS NULL
                ALTER TABLE Payments ADD TransferAmount decimal(10,2) NOT NULL CONSTRAINT DF_Payments_TransferAmount_Runtime DEFAULT(0);
                IF COL_LENGTH('Payments', 'ReferenceFolio') IS NULL
                ALTER TABLE Payments ADD ReferenceFolio nvarchar(80) NULL;
                IF COL_LENGTH('CashRegisters', 'TerminalId') IS NULL
                ALTER TABLE CashRegisters ADD TerminalId int NULL;
                IF COL_LENGTH('CashRegisters', 'TerminalCodeSnapshot') IS NULL
                ALTER TABLE CashRegisters ADD TerminalCodeSnapshot nvarchar(20) NOT NULL CONSTRAINT DF_CashRegisters_TerminalCodeSnapshot_Runtime DEFAULT('');
                IF COL_LENGTH('CashRegisters', 'SessionNumber') IS NULL
                ALTER TABLE CashRegisters ADD SessionNumber int NOT NULL CONSTRAINT DF_CashRegisters_SessionNumber_Runtime DEFAULT(1);
                IF COL_LENGTH('Orders', 'OperationId') IS NULL
                ALTER TABLE Orders ADD OperationId uniqueidentifier NULL;
            ");
            // Set only after the whole batch succeeds; an exception leaves it false, so the next
            // call tries again.
            _isReady = true;
        }
        catch
        {
            // Best effort; a failed update is retried on the next call.
        }
        finally
        {
            // Released in finally so a failed batch does not leave later callers waiting forever.
            SchemaGate.Release();
        }
    }
}
