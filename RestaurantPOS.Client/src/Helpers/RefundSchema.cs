/*
 * Creates the refund tables on a SQL Server database with one raw SQL batch run through EF Core.
 * Each step checks the catalog first (OBJECT_ID, COL_LENGTH, sys.indexes), so running the batch
 * again on an already updated database changes nothing. The batch creates Refunds with foreign
 * keys to orders, payments, cash registers and users. It adds TransferAmount to older Refunds
 * tables and replaces a unique OrderId index with a non-unique one, so one order can hold several
 * refunds. Last, it creates RefundItems.
 */
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.Helpers;

/// <summary>
/// Compatibilidad operativa: garantiza la tabla de devoluciones en bases migradas.
/// </summary>
public static class RefundSchema
{
    /// <summary>
    /// The order of the steps matters: Refunds must exist before the column and index checks touch
    /// it, and before RefundItems, whose foreign key points at it. Deleting a refund also deletes
    /// its items. The other foreign keys declare no cascade, so an order, payment, register or user
    /// that a refund references can't be deleted while that refund exists. Await the returned task
    /// before reading or writing refunds.
    /// </summary>
    public static Task EnsureAsync(RestaurantDbContext db) =>
        db.Database.ExecuteSqlRawAsync(
        """
            IF OBJECT_ID('dbo.Refunds','U') IS NULL
            BEGIN
                CREATE TABLE dbo.Refunds (
                    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    OrderId int NOT NULL,
                    PaymentId int NOT NULL,
                    CashRegisterId int NOT NULL,
                    TerminalId int NULL,
                    TerminalCodeSnapshot nvarchar(20) NOT NULL DEFAULT(''),
                    Kind int NOT NULL,
                    Amount decimal(10,2) NOT NULL,
                    CashAmount decimal(10,2) NOT NULL,
                    CardAmount decimal(10,2) NOT NULL,
                    TransferAmount decimal(10,2) NULL,
                    CostAmount decimal(10,2) NOT NULL DEFAULT(0),
                    Reason nvarchar(500) NOT NULL,
                    AuthorizedByUserId int NOT NULL,
                    CreatedAt datetime2 NOT NULL DEFAULT(GETDATE()),
                    CONSTRAINT FK_Refunds_Orders_OrderId FOREIGN KEY(OrderId) REFERENCES dbo.Orders(Id),
                    CONSTRAINT FK_Refunds_Payments_PaymentId FOREIGN KEY(PaymentId) REFERENCES dbo.Payments(Id),
                    CONSTRAINT FK_Refunds_CashRegisters_CashRegisterId FOREIGN KEY(CashRegisterId) REFERENCES dbo.CashRegisters(Id),
                    CONSTRAINT FK_Refunds_Users_AuthorizedByUserId FOREIGN KEY(AuthorizedByUserId) REFERENCES dbo.Users(Id)
                );
                CREATE INDEX IX_Refunds_OrderId ON dbo.Refunds(OrderId);
                CREATE INDEX IX_Refunds_CreatedAt ON dbo.Refunds(CreatedAt);
                CREATE INDEX IX_Refunds_CashRegisterId ON dbo.Refunds(CashRegisterId);
            END;

            IF COL_LENGTH('dbo.Refunds', 'TransferAmount') IS NULL
            BEGIN
                -- NULL marca la atribución histórica desconocida; no se reclasifica
                -- el antiguo saldo no efectivo como tarjeta ni como transferencia.
                ALTER TABLE dbo.Refunds ADD TransferAmount decimal(10,2) NULL;
            END;

            IF EXISTS(SELECT 1 FROM sys.indexes WHERE object_id=OBJECT_ID('dbo.Refunds') AND name='IX_Refunds_OrderId' AND is_unique=1)
            BEGIN DROP INDEX IX_Refunds_OrderId ON dbo.Refunds; CREATE INDEX IX_Refunds_OrderId ON dbo.Refunds(OrderId); END;

            IF OBJECT_ID('dbo.RefundItems','U') IS NULL
            BEGIN
                CREATE TABLE dbo.RefundItems (
                    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
                    RefundId int NOT NULL,
                    OrderItemId int NOT NULL,
                    ProductId int NOT NULL,
                    ProductName nvarchar(100) NOT NULL,
                    Quantity int NOT NULL,
                    Amount decimal(10,2) NOT NULL,
                    CONSTRAINT FK_RefundItems_Refunds_RefundId FOREIGN KEY(RefundId) REFERENCES dbo.Refunds(Id) ON DELETE CASCADE
                );
                CREATE INDEX IX_RefundItems_RefundId ON dbo.RefundItems(RefundId);
            END;
            """);
}
