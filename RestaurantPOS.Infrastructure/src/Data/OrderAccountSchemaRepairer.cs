/*
 * Brings an existing SQL Server order schema up to the shape the order-account code expects, by
 * running an ordered list of T-SQL statements through an EF Core context. GetSqlSteps returns the
 * statements as plain strings, and Ensure sends them one by one, in that order, over the given
 * context's connection. Each statement first checks the catalog (OBJECT_ID, COL_LENGTH,
 * COLUMNPROPERTY, sys.indexes, sys.foreign_keys) and filters the rows it touches, so a rerun skips
 * work already done. Nothing is kept between calls; the database itself records progress.
 */
using Microsoft.EntityFrameworkCore;

namespace RestaurantPOS.Infrastructure.Data;

/// <summary>
/// Repairs older databases in a restart-safe manual migration. It intentionally provides
/// defaults for NOT NULL columns because many POS databases were created through
/// EnsureCreated and therefore have no EF migration history.
/// </summary>
public static class OrderAccountSchemaRepairer
{
    /// <summary>
    /// Order matters. MergedIntoOrderId and the ServiceMode and IsExternalSale columns are added
    /// before the statements that read or set them. Active links are reduced to one per table, and
    /// duplicate (OrderId, TableId) rows are deleted, keeping the active, primary, newest one. Both
    /// steps run before the two unique indexes on OrderTableLinks are created, which would
    /// otherwise fail on existing duplicates. A new array is built on each call.
    /// </summary>
    public static IReadOnlyList<string> GetSqlSteps()
    {
        // The link backfill picks at most one order per table: not merged, status not 3, 4 or 5,
        // newest CreatedAt and then highest Id, and only if that table has no active link yet.
        // Example: table 2 has open orders 7 (10:00) and 9 (11:00), so only order 9 gets a
        // primary, active link. Links whose order is missing, merged or in status 3, 4 or 5 are
        // then deactivated. Any table left with several active links keeps the one ranked first:
        // open order, newer order, IsPrimary, higher link Id. The filtered unique index on TableId
        // WHERE IsActive=1 needs this. The last update is wrapped in EXEC so it is compiled only
        // after its column checks pass.
        return new[]
        {
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','TableId') IS NOT NULL AND COLUMNPROPERTY(OBJECT_ID('dbo.Orders'),'TableId','AllowsNull')=0 ALTER TABLE dbo.Orders ALTER COLUMN TableId int NULL;",
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','ServiceMode') IS NULL ALTER TABLE dbo.Orders ADD ServiceMode int NOT NULL CONSTRAINT DF_Orders_ServiceMode_Repair DEFAULT(0);",
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','AccountLabel') IS NULL ALTER TABLE dbo.Orders ADD AccountLabel nvarchar(120) NOT NULL CONSTRAINT DF_Orders_AccountLabel_Repair DEFAULT('');",
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','MergedIntoOrderId') IS NULL ALTER TABLE dbo.Orders ADD MergedIntoOrderId int NULL;",
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','RowVersion') IS NULL ALTER TABLE dbo.Orders ADD RowVersion rowversion;",
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','IsExternalSale') IS NULL ALTER TABLE dbo.Orders ADD IsExternalSale bit NOT NULL CONSTRAINT DF_Orders_IsExternalSale_Repair DEFAULT(0);",
            "IF OBJECT_ID('dbo.OrderItems','U') IS NOT NULL AND COL_LENGTH('dbo.OrderItems','OriginTableId') IS NULL ALTER TABLE dbo.OrderItems ADD OriginTableId int NULL;",
            @"IF OBJECT_ID('dbo.OrderTableLinks','U') IS NULL
          CREATE TABLE dbo.OrderTableLinks(
              Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_OrderTableLinks PRIMARY KEY,
              OrderId int NOT NULL, TableId int NOT NULL,
              IsPrimary bit NOT NULL CONSTRAINT DF_OrderTableLinks_IsPrimary DEFAULT(0),
              IsActive bit NOT NULL CONSTRAINT DF_OrderTableLinks_IsActive DEFAULT(1),
              LinkedByUserId int NULL,
              LinkedAt datetime2 NOT NULL CONSTRAINT DF_OrderTableLinks_LinkedAt DEFAULT(GETDATE()),
              TableNameSnapshot nvarchar(120) NOT NULL CONSTRAINT DF_OrderTableLinks_TableName DEFAULT(''),
              CONSTRAINT FK_OrderTableLinks_Orders FOREIGN KEY(OrderId) REFERENCES dbo.Orders(Id) ON DELETE CASCADE,
              CONSTRAINT FK_OrderTableLinks_Tables FOREIGN KEY(TableId) REFERENCES dbo.Tables(Id));",
            @"IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NULL
          CREATE TABLE dbo.OrderAccountEvents(
              Id bigint IDENTITY(1,1) NOT NULL CONSTRAINT PK_OrderAccountEvents PRIMARY KEY,
              OrderId int NOT NULL, RelatedOrderId int NULL, UserId int NULL,
              CreatedAt datetime2 NOT NULL CONSTRAINT DF_OrderAccountEvents_CreatedAt DEFAULT(GETDATE()),
              EventType nvarchar(30) NOT NULL,
              FromLabel nvarchar(120) NOT NULL CONSTRAINT DF_OrderAccountEvents_FromLabel DEFAULT(''),
              ToLabel nvarchar(120) NOT NULL CONSTRAINT DF_OrderAccountEvents_ToLabel DEFAULT(''),
              Details nvarchar(500) NOT NULL CONSTRAINT DF_OrderAccountEvents_Details DEFAULT(''));",
            "IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND COL_LENGTH('dbo.OrderTableLinks','IsPrimary') IS NULL ALTER TABLE dbo.OrderTableLinks ADD IsPrimary bit NOT NULL CONSTRAINT DF_Repair_OrderTableLinks_IsPrimary DEFAULT(0);",
            "IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND COL_LENGTH('dbo.OrderTableLinks','IsActive') IS NULL ALTER TABLE dbo.OrderTableLinks ADD IsActive bit NOT NULL CONSTRAINT DF_Repair_OrderTableLinks_IsActive DEFAULT(1);",
            "IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND COL_LENGTH('dbo.OrderTableLinks','LinkedByUserId') IS NULL ALTER TABLE dbo.OrderTableLinks ADD LinkedByUserId int NULL;",
            "IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND COL_LENGTH('dbo.OrderTableLinks','LinkedAt') IS NULL ALTER TABLE dbo.OrderTableLinks ADD LinkedAt datetime2 NOT NULL CONSTRAINT DF_Repair_OrderTableLinks_LinkedAt DEFAULT(GETDATE());",
            "IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND COL_LENGTH('dbo.OrderTableLinks','TableNameSnapshot') IS NULL ALTER TABLE dbo.OrderTableLinks ADD TableNameSnapshot nvarchar(120) NOT NULL CONSTRAINT DF_Repair_OrderTableLinks_TableName DEFAULT('');",
            "IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NOT NULL AND COL_LENGTH('dbo.OrderAccountEvents','RelatedOrderId') IS NULL ALTER TABLE dbo.OrderAccountEvents ADD RelatedOrderId int NULL;",
            "IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NOT NULL AND COL_LENGTH('dbo.OrderAccountEvents','UserId') IS NULL ALTER TABLE dbo.OrderAccountEvents ADD UserId int NULL;",
            "IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NOT NULL AND COL_LENGTH('dbo.OrderAccountEvents','CreatedAt') IS NULL ALTER TABLE dbo.OrderAccountEvents ADD CreatedAt datetime2 NOT NULL CONSTRAINT DF_Repair_OrderAccountEvents_CreatedAt DEFAULT(GETDATE());",
            "IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NOT NULL AND COL_LENGTH('dbo.OrderAccountEvents','EventType') IS NULL ALTER TABLE dbo.OrderAccountEvents ADD EventType nvarchar(30) NOT NULL CONSTRAINT DF_Repair_OrderAccountEvents_EventType DEFAULT('');",
            "IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NOT NULL AND COL_LENGTH('dbo.OrderAccountEvents','FromLabel') IS NULL ALTER TABLE dbo.OrderAccountEvents ADD FromLabel nvarchar(120) NOT NULL CONSTRAINT DF_Repair_OrderAccountEvents_FromLabel DEFAULT('');",
            "IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NOT NULL AND COL_LENGTH('dbo.OrderAccountEvents','ToLabel') IS NULL ALTER TABLE dbo.OrderAccountEvents ADD ToLabel nvarchar(120) NOT NULL CONSTRAINT DF_Repair_OrderAccountEvents_ToLabel DEFAULT('');",
            "IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NOT NULL AND COL_LENGTH('dbo.OrderAccountEvents','Details') IS NULL ALTER TABLE dbo.OrderAccountEvents ADD Details nvarchar(500) NOT NULL CONSTRAINT DF_Repair_OrderAccountEvents_Details DEFAULT('');",
            @"IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND OBJECT_ID('dbo.Orders','U') IS NOT NULL AND OBJECT_ID('dbo.Tables','U') IS NOT NULL
          INSERT INTO dbo.OrderTableLinks(OrderId,TableId,IsPrimary,IsActive,LinkedAt,TableNameSnapshot)
          SELECT o.Id,o.TableId,1,1,GETDATE(),t.Name
          FROM dbo.Orders o INNER JOIN dbo.Tables t ON t.Id=o.TableId
          WHERE o.TableId IS NOT NULL AND o.MergedIntoOrderId IS NULL AND o.Status NOT IN (3,4,5)
            AND o.Id=(SELECT TOP (1) candidate.Id FROM dbo.Orders candidate
                      WHERE candidate.TableId=o.TableId AND candidate.MergedIntoOrderId IS NULL AND candidate.Status NOT IN (3,4,5)
                      ORDER BY candidate.CreatedAt DESC, candidate.Id DESC)
            AND NOT EXISTS(SELECT 1 FROM dbo.OrderTableLinks l WHERE l.OrderId=o.Id AND l.TableId=o.TableId)
            AND NOT EXISTS(SELECT 1 FROM dbo.OrderTableLinks l WHERE l.TableId=o.TableId AND l.IsActive=1);",
            @"IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND OBJECT_ID('dbo.Orders','U') IS NOT NULL
          UPDATE link SET IsActive=0
          FROM dbo.OrderTableLinks link
          LEFT JOIN dbo.Orders orderRow ON orderRow.Id=link.OrderId
          WHERE link.IsActive=1 AND (orderRow.Id IS NULL OR orderRow.MergedIntoOrderId IS NOT NULL OR orderRow.Status IN (3,4,5));",
            @"IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND OBJECT_ID('dbo.Orders','U') IS NOT NULL
          BEGIN
              ;WITH RankedLinks AS
              (
                  SELECT link.Id, ROW_NUMBER() OVER
                      (PARTITION BY link.TableId ORDER BY
                          CASE WHEN orderRow.Id IS NOT NULL AND orderRow.MergedIntoOrderId IS NULL AND orderRow.Status NOT IN (3,4,5) THEN 0 ELSE 1 END,
                          orderRow.CreatedAt DESC, orderRow.Id DESC, link.IsPrimary DESC, link.Id DESC) AS RowNumber
                  FROM dbo.OrderTableLinks link
                  LEFT JOIN dbo.Orders orderRow ON orderRow.Id=link.OrderId
                  WHERE link.IsActive=1
              )
              UPDATE link SET IsActive=0
              FROM dbo.OrderTableLinks link INNER JOIN RankedLinks ranked ON ranked.Id=link.Id
              WHERE ranked.RowNumber>1;
          END;",
            @"IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL
          BEGIN
              ;WITH DuplicateOrderLinks AS
              (
                  SELECT Id, ROW_NUMBER() OVER
                      (PARTITION BY OrderId,TableId ORDER BY IsActive DESC, IsPrimary DESC, LinkedAt DESC, Id DESC) AS RowNumber
                  FROM dbo.OrderTableLinks
              )
              DELETE link
              FROM dbo.OrderTableLinks link INNER JOIN DuplicateOrderLinks ranked ON ranked.Id=link.Id
              WHERE ranked.RowNumber>1;
          END;",
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_Orders_MergedIntoOrderId' AND object_id=OBJECT_ID('dbo.Orders')) CREATE INDEX IX_Orders_MergedIntoOrderId ON dbo.Orders(MergedIntoOrderId);",
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name='FK_Orders_MergedIntoOrder') ALTER TABLE dbo.Orders ADD CONSTRAINT FK_Orders_MergedIntoOrder FOREIGN KEY(MergedIntoOrderId) REFERENCES dbo.Orders(Id);",
            "IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_OrderTableLinks_OrderId_TableId' AND object_id=OBJECT_ID('dbo.OrderTableLinks')) CREATE UNIQUE INDEX IX_OrderTableLinks_OrderId_TableId ON dbo.OrderTableLinks(OrderId,TableId);",
            "IF OBJECT_ID('dbo.OrderTableLinks','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_OrderTableLinks_TableId' AND object_id=OBJECT_ID('dbo.OrderTableLinks')) CREATE UNIQUE INDEX IX_OrderTableLinks_TableId ON dbo.OrderTableLinks(TableId) WHERE IsActive=1;",
            "IF OBJECT_ID('dbo.OrderAccountEvents','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name='IX_OrderAccountEvents_OrderId_CreatedAt' AND object_id=OBJECT_ID('dbo.OrderAccountEvents')) CREATE INDEX IX_OrderAccountEvents_OrderId_CreatedAt ON dbo.OrderAccountEvents(OrderId,CreatedAt);",
            @"IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND OBJECT_ID('dbo.Tables','U') IS NOT NULL
          UPDATE o SET ServiceMode=2 FROM dbo.Orders o INNER JOIN dbo.Tables t ON t.Id=o.TableId
          WHERE o.ServiceMode=0 AND t.Name IN ('TAKEAWAY_INTERNAL','PARA LLEVAR');",
            "IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','IsExternalSale') IS NOT NULL AND COL_LENGTH('dbo.Orders','ServiceMode') IS NOT NULL EXEC(N'UPDATE dbo.Orders SET ServiceMode=3 WHERE IsExternalSale=1 AND ServiceMode=0;');"
        };
    }

    /// <summary>
    /// Runs every step against whatever database the context is connected to. Any DbContext works,
    /// because the statements name dbo tables directly and do not use the context's model. No
    /// transaction is opened here, so unless the caller has started one on the context, steps
    /// finished before a failure stay applied. Calling Ensure again carries on from there, because
    /// those steps find their guards already met.
    /// </summary>
    public static void Ensure(DbContext context)
    {
        // A null context fails with ArgumentNullException before any SQL is sent.
        ArgumentNullException.ThrowIfNull(context);

        // Each string goes out as its own command, so a later statement can refer to a column or
        // table created by an earlier one. An exception from any step ends the loop, and later
        // steps are not attempted.
        foreach (var sql in GetSqlSteps())
        {
            // The affected-row count returned by ExecuteSqlRaw is discarded. The statements take
            // no parameters and carry no caller-supplied values.
            context.Database.ExecuteSqlRaw(sql);
        }
    }
}
