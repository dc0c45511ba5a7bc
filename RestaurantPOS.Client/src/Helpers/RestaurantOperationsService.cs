/*
 * Persists the restaurant's back-office records (reservations, suppliers, purchase orders and
 * their stock receipt, external orders, per-order service details, audit entries and operating
 * metrics) in SQL Server through raw ADO.NET commands. Every public method first awaits
 * EnsureSchemaAsync, which creates or upgrades tables, backfills cost snapshots and installs
 * triggers once per connection string per process. The triggers keep OrderItemCostSnapshots in
 * step with order items, extras and orders, and write audit rows for product, order, cash drawer
 * and payment changes. Each data call opens its own SqlConnection from the context's connection
 * string rather than using the context's tracked connection.
 */
using System.Collections.Concurrent;
using Microsoft.Data.SqlClient; using Microsoft.EntityFrameworkCore; using RestaurantPOS.Infrastructure.Data;
namespace RestaurantPOS.Client.Helpers;
/// <summary>
/// The two static fields are shared by every instance: SchemaLock serialises schema setup, and
/// InitializedConnections records, case-insensitively, which connection strings have already been
/// set up, so setup runs once per database per process.
/// </summary>
public sealed class RestaurantOperationsService:IRestaurantOperationsService
{private readonly RestaurantDbContext _db;private static readonly SemaphoreSlim SchemaLock=new(1,1);private static readonly ConcurrentDictionary<string,byte> InitializedConnections=new(StringComparer.OrdinalIgnoreCase);
/// <summary>
/// Runs as one batch, and each statement is guarded by an existence or scale check, so running it
/// again on a prepared database changes nothing. The tables are created in foreign-key order,
/// Suppliers before PurchaseOrders and PurchaseOrders before PurchaseOrderItems. Reservations,
/// PurchaseOrderItems and OrderOperationalDetails reference existing Tables, InventoryItems and
/// Orders tables. The closing CTE gives every order item that has no snapshot yet one costed at
/// current prices, with SoldAt taken from its order's CreatedAt. NOT EXISTS keeps the insert from
/// adding a second row for any item.
/// </summary>
private const string SchemaSql = """
IF OBJECT_ID('dbo.AuditLog','U') IS NULL CREATE TABLE dbo.AuditLog(Id bigint IDENTITY PRIMARY KEY,CreatedAt datetime2 NOT NULL DEFAULT GETDATE(),EntityName nvarchar(80) NOT NULL,Action nvarchar(40) NOT NULL,EntityId nvarchar(80) NOT NULL DEFAULT '',UserId int NULL,UserName nvarchar(120) NOT NULL DEFAULT '',Details nvarchar(max) NOT NULL DEFAULT '');
IF NOT EXISTS(SELECT 1 FROM sys.indexes WHERE name='IX_AuditLog_CreatedAt') CREATE INDEX IX_AuditLog_CreatedAt ON dbo.AuditLog(CreatedAt DESC);
IF OBJECT_ID('dbo.Reservations','U') IS NULL CREATE TABLE dbo.Reservations(Id int IDENTITY PRIMARY KEY,ReservedFor datetime2 NOT NULL,CustomerName nvarchar(120) NOT NULL,Phone nvarchar(40) NOT NULL DEFAULT '',Guests int NOT NULL,TableId int NULL,Status nvarchar(30) NOT NULL,Notes nvarchar(500) NOT NULL DEFAULT '',CreatedByUserId int NULL,CreatedAt datetime2 NOT NULL DEFAULT GETDATE(),CONSTRAINT FK_Reservations_Table FOREIGN KEY(TableId) REFERENCES dbo.Tables(Id));
IF OBJECT_ID('dbo.Suppliers','U') IS NULL CREATE TABLE dbo.Suppliers(Id int IDENTITY PRIMARY KEY,Name nvarchar(150) NOT NULL,ContactName nvarchar(120) NOT NULL DEFAULT '',Phone nvarchar(40) NOT NULL DEFAULT '',Email nvarchar(150) NOT NULL DEFAULT '',IsActive bit NOT NULL DEFAULT 1,CreatedAt datetime2 NOT NULL DEFAULT GETDATE());
IF OBJECT_ID('dbo.PurchaseOrders','U') IS NULL CREATE TABLE dbo.PurchaseOrders(Id int IDENTITY PRIMARY KEY,SupplierId int NOT NULL,Status nvarchar(30) NOT NULL,OrderedAt datetime2 NOT NULL,ReceivedAt datetime2 NULL,Total decimal(12,2) NOT NULL DEFAULT 0,Notes nvarchar(500) NOT NULL DEFAULT '',CreatedByUserId int NULL,ReceivedByUserId int NULL,CONSTRAINT FK_PurchaseOrders_Supplier FOREIGN KEY(SupplierId) REFERENCES dbo.Suppliers(Id));
IF OBJECT_ID('dbo.PurchaseOrderItems','U') IS NULL CREATE TABLE dbo.PurchaseOrderItems(Id int IDENTITY PRIMARY KEY,PurchaseOrderId int NOT NULL,InventoryItemId int NOT NULL,PurchaseUnitId int NULL,Quantity decimal(12,3) NOT NULL,UnitCost decimal(16,8) NOT NULL,ReceivedQuantity decimal(12,3) NOT NULL DEFAULT 0,CONSTRAINT FK_POItems_PO FOREIGN KEY(PurchaseOrderId) REFERENCES dbo.PurchaseOrders(Id),CONSTRAINT FK_POItems_Inventory FOREIGN KEY(InventoryItemId) REFERENCES dbo.InventoryItems(Id));
IF EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.PurchaseOrderItems') AND name='UnitCost' AND scale<8) ALTER TABLE dbo.PurchaseOrderItems ALTER COLUMN UnitCost decimal(16,8) NOT NULL;
IF OBJECT_ID('dbo.ExternalOrders','U') IS NULL CREATE TABLE dbo.ExternalOrders(Id int IDENTITY PRIMARY KEY,Channel nvarchar(50) NOT NULL,ExternalReference nvarchar(100) NOT NULL DEFAULT '',CustomerName nvarchar(120) NOT NULL DEFAULT '',Phone nvarchar(40) NOT NULL DEFAULT '',Total decimal(12,2) NOT NULL,Status nvarchar(30) NOT NULL,CreatedAt datetime2 NOT NULL,UpdatedAt datetime2 NULL,Notes nvarchar(500) NOT NULL DEFAULT '',CreatedByUserId int NULL);
IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NULL CREATE TABLE dbo.OrderOperationalDetails(OrderId int NOT NULL PRIMARY KEY,GuestCount int NOT NULL DEFAULT 1,ServiceStage nvarchar(30) NOT NULL DEFAULT 'Ordenando',Channel nvarchar(30) NOT NULL DEFAULT 'Salón',CustomerName nvarchar(120) NOT NULL DEFAULT '',ExternalReference nvarchar(100) NOT NULL DEFAULT '',UpdatedAt datetime2 NOT NULL DEFAULT GETDATE(),CONSTRAINT FK_OrderOperationalDetails_Order FOREIGN KEY(OrderId) REFERENCES dbo.Orders(Id));
IF OBJECT_ID('dbo.OrderItemCostSnapshots','U') IS NULL CREATE TABLE dbo.OrderItemCostSnapshots(OrderItemId int NOT NULL PRIMARY KEY,OrderId int NOT NULL,ProductId int NOT NULL,Quantity int NOT NULL,UnitCost decimal(16,8) NOT NULL,CostAmount decimal(16,8) NOT NULL,SoldAt datetime2 NOT NULL DEFAULT GETDATE());
IF EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.OrderItemCostSnapshots') AND name='UnitCost' AND scale<8) ALTER TABLE dbo.OrderItemCostSnapshots ALTER COLUMN UnitCost decimal(16,8) NOT NULL;
IF EXISTS(SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.OrderItemCostSnapshots') AND name='CostAmount' AND scale<8) ALTER TABLE dbo.OrderItemCostSnapshots ALTER COLUMN CostAmount decimal(16,8) NOT NULL;
;WITH SnapshotSource AS (
    SELECT oi.Id,oi.OrderId,oi.ProductId,oi.Quantity,o.CreatedAt,
        CAST(COALESCE(
            (SELECT SUM(rd.Quantity*ii.CostPerUnit) FROM dbo.RecipeDetails rd INNER JOIN dbo.InventoryItems ii ON ii.Id=rd.InventoryItemId WHERE rd.Type='producto' AND rd.ReferenceId=oi.ProductId),
            (SELECT ii.CostPerUnit FROM dbo.Products p INNER JOIN dbo.InventoryItems ii ON ii.Id=p.StockInventoryItemId WHERE p.Id=oi.ProductId),0)
            + CASE WHEN oi.Quantity>0 THEN COALESCE((SELECT SUM(oie.Quantity*rd.Quantity*ii.CostPerUnit)
                FROM dbo.OrderItemExtras oie INNER JOIN dbo.RecipeDetails rd ON rd.Type='extra' AND rd.ReferenceId=oie.ExtraId
                INNER JOIN dbo.InventoryItems ii ON ii.Id=rd.InventoryItemId WHERE oie.OrderItemId=oi.Id),0)/oi.Quantity ELSE 0 END AS decimal(16,8)) AS UnitCost
    FROM dbo.OrderItems oi INNER JOIN dbo.Orders o ON o.Id=oi.OrderId
)
INSERT dbo.OrderItemCostSnapshots(OrderItemId,OrderId,ProductId,Quantity,UnitCost,CostAmount,SoldAt)
SELECT source.Id,source.OrderId,source.ProductId,source.Quantity,source.UnitCost,CAST(source.UnitCost*source.Quantity AS decimal(16,8)),source.CreatedAt
FROM SnapshotSource source WHERE NOT EXISTS(SELECT 1 FROM dbo.OrderItemCostSnapshots s WHERE s.OrderItemId=source.Id);
""";
/// <summary>
/// The context is used only for its connection string; all reads and writes open separate
/// connections.
/// </summary>
public RestaurantOperationsService(RestaurantDbContext db)=>_db=db;
/// <summary>
/// Double-checked setup. The unlocked check lets calls after the first return without waiting, and
/// the check inside the lock stops a second caller that was queued on the semaphore from running
/// the scripts again. The connection is marked done only after every step has succeeded, so if any
/// command throws, the next call repeats the whole setup.
/// </summary>
public async Task EnsureSchemaAsync()
{
 // A null connection string maps to an empty key, which is enough for dictionary lookups.
 string connection=_db.Database.GetConnectionString()??string.Empty;
 if(InitializedConnections.ContainsKey(connection)) return;
 await SchemaLock.WaitAsync();
 try
 {
  // Repeated under the lock because another caller may have finished setup while this one waited.
  if(InitializedConnections.ContainsKey(connection)) return;
  // Creates the tables, widens the cost columns and backfills snapshots before the column and
  // trigger steps below, which depend on those tables.
  await _db.Database.ExecuteSqlRawAsync(SchemaSql);
  // Adds the purchase-unit column to PurchaseOrderItems tables that lack it. The COL_LENGTH guard
  // makes the step a no-op once the column exists.
  await ExecuteSchemaCommandAsync(
   """
   IF OBJECT_ID('dbo.PurchaseOrderItems','U') IS NOT NULL AND COL_LENGTH('dbo.PurchaseOrderItems','PurchaseUnitId') IS NULL
                ALTER TABLE dbo.PurchaseOrderItems ADD PurchaseUnitId int NULL;
   """);
  // Gives each purchase item that has no purchase unit its inventory item's base unit.
  // ReceivePurchaseOrderAsync inner-joins Units on PurchaseUnitId, so rows left null would add no
  // stock when received.
  await ExecuteSchemaCommandAsync(
   """
   IF OBJECT_ID('dbo.PurchaseOrderItems','U') IS NOT NULL
                EXEC(N'UPDATE p SET PurchaseUnitId=i.UnitId FROM dbo.PurchaseOrderItems p INNER JOIN dbo.InventoryItems i ON i.Id=p.InventoryItemId WHERE p.PurchaseUnitId IS NULL');
   """);
  // TriggerNames and TriggerSql are parallel arrays matched by index. The loop runs to
  // TriggerSql.Length, so TriggerNames needs at least that many entries.
  for(int index=0;index<TriggerSql.Length;index++)
  {
   // Dropping first lets CREATE TRIGGER succeed on every run and makes the current definition
   // replace any older one. Each statement is sent separately because SQL Server requires CREATE
   // TRIGGER to be the first statement of its batch.
   await ExecuteSchemaCommandAsync($"IF OBJECT_ID('dbo.{TriggerNames[index]}','TR') IS NOT NULL DROP TRIGGER dbo.{TriggerNames[index]};");
   await ExecuteSchemaCommandAsync(TriggerSql[index]);
  }
  // Reached only when every step above has succeeded.
  InitializedConnections.TryAdd(connection,0);
 }
 finally{SchemaLock.Release();}
}
/// <summary>
/// Lists reservations from 24 hours before now onward, earliest first. The LEFT JOIN keeps
/// reservations with no table, and those get an empty table name. A null TableId becomes a null
/// int.
/// </summary>
public async Task<List<ReservationRow>> GetReservationsAsync(){await EnsureSchemaAsync();return await QueryAsync<ReservationRow>("SELECT r.Id,r.ReservedFor,r.CustomerName,r.Phone,r.Guests,r.TableId,COALESCE(t.Name,''),r.Status,r.Notes FROM dbo.Reservations r LEFT JOIN dbo.Tables t ON t.Id=r.TableId WHERE r.ReservedFor>=DATEADD(day,-1,GETDATE()) ORDER BY r.ReservedFor",r=>new(r.GetInt32(0),r.GetDateTime(1),r.GetString(2),r.GetString(3),r.GetInt32(4),r.IsDBNull(5)?null:r.GetInt32(5),r.GetString(6),r.GetString(7),r.GetString(8)));}
/// <summary>
/// Validation runs before any write. With a null id the batch inserts a row with status
/// 'Confirmada' and returns the new identity through OUTPUT. Otherwise it updates that row, leaving
/// Status, CreatedByUserId and CreatedAt unchanged, and selects back the given id. Trimming throws
/// on null phone or notes before the database is reached. The audit action follows id: Create or
/// Update.
/// </summary>
public async Task<int> SaveReservationAsync(int? id,DateTime reservedFor,string customerName,string phone,int guests,int? tableId,string notes,int userId,string userName)
{await EnsureSchemaAsync();if(string.IsNullOrWhiteSpace(customerName))throw new InvalidOperationException("El nombre del cliente es obligatorio.");if(guests<=0)throw new InvalidOperationException("El número de comensales debe ser mayor a cero.");int value=await ScalarAsync<int>("IF @id IS NULL BEGIN INSERT dbo.Reservations(ReservedFor,CustomerName,Phone,Guests,TableId,Status,Notes,CreatedByUserId) OUTPUT INSERTED.Id VALUES(@date,@customer,@phone,@guests,@table,'Confirmada',@notes,@userId) END ELSE BEGIN UPDATE dbo.Reservations SET ReservedFor=@date,CustomerName=@customer,Phone=@phone,Guests=@guests,TableId=@table,Notes=@notes WHERE Id=@id; SELECT @id END",("@id",id),("@date",reservedFor),("@customer",customerName.Trim()),("@phone",phone.Trim()),("@guests",guests),("@table",tableId),("@notes",notes.Trim()),("@userId",userId));await AuditAsync("Reservation",id.HasValue?"Update":"Create",value.ToString(),userId,userName,$"{customerName}; {guests} personas; {reservedFor:g}");return value;}
/// <summary>
/// Returns every supplier, active or not, ordered by name. IsActive is read as a boolean from the
/// bit column.
/// </summary>
public async Task<List<SupplierRow>> GetSuppliersAsync(){await EnsureSchemaAsync();return await QueryAsync<SupplierRow>("SELECT Id,Name,ContactName,Phone,Email,IsActive FROM dbo.Suppliers ORDER BY Name",r=>new(r.GetInt32(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetBoolean(5)));}
/// <summary>
/// Inserts a supplier with the default IsActive of 1 and returns the new identity. The audit row
/// records the trimmed name.
/// </summary>
public async Task<int> SaveSupplierAsync(string name,string contact,string phone,string email,int userId,string userName){await EnsureSchemaAsync();if(string.IsNullOrWhiteSpace(name))throw new InvalidOperationException("El proveedor necesita un nombre.");int id=await ScalarAsync<int>("INSERT dbo.Suppliers(Name,ContactName,Phone,Email) OUTPUT INSERTED.Id VALUES(@name,@contact,@phone,@email)",("@name",name.Trim()),("@contact",contact.Trim()),("@phone",phone.Trim()),("@email",email.Trim()));await AuditAsync("Supplier","Create",id.ToString(),userId,userName,name.Trim());return id;}
/// <summary>
/// Returns the 500 most recently ordered purchase orders. The inner join leaves out any order whose
/// supplier row is missing, and a null ReceivedAt is read as null.
/// </summary>
public async Task<List<PurchaseOrderRow>> GetPurchaseOrdersAsync(){await EnsureSchemaAsync();return await QueryAsync<PurchaseOrderRow>("SELECT TOP 500 p.Id,p.SupplierId,s.Name,p.Status,p.OrderedAt,p.ReceivedAt,p.Total,p.Notes FROM dbo.PurchaseOrders p INNER JOIN dbo.Suppliers s ON s.Id=p.SupplierId ORDER BY p.OrderedAt DESC",r=>new(r.GetInt32(0),r.GetInt32(1),r.GetString(2),r.GetString(3),r.GetDateTime(4),r.IsDBNull(5)?null:r.GetDateTime(5),r.GetDecimal(6),r.GetString(7)));}
/// <summary>
/// The unit abbreviation prefers the item's purchase unit and falls back to the inventory item's
/// base unit, then to an empty string. The purchase unit is LEFT JOINed, so rows whose
/// PurchaseUnitId is still null are kept. Rows are sorted by inventory item name.
/// </summary>
public async Task<List<PurchaseOrderItemRow>> GetPurchaseOrderItemsAsync(int purchaseOrderId){await EnsureSchemaAsync();return await QueryAsync<PurchaseOrderItemRow>("""
            SELECT p.Id,p.PurchaseOrderId,p.InventoryItemId,i.Name,COALESCE(pu.Abbreviation,baseUnit.Abbreviation,''),p.Quantity,p.UnitCost,p.ReceivedQuantity
            FROM dbo.PurchaseOrderItems p INNER JOIN dbo.InventoryItems i ON i.Id=p.InventoryItemId
            INNER JOIN dbo.Units baseUnit ON baseUnit.Id=i.UnitId LEFT JOIN dbo.Units pu ON pu.Id=p.PurchaseUnitId
            WHERE p.PurchaseOrderId=@id ORDER BY i.Name
            """,r=>new(r.GetInt32(0),r.GetInt32(1),r.GetInt32(2),r.GetString(3),r.GetString(4),r.GetDecimal(5),r.GetDecimal(6),r.GetDecimal(7)),("@id",purchaseOrderId));}
/// <summary>
/// Lists inventory items that are not archived, for choosing purchase lines. The unit is LEFT
/// JOINed, so an item with no matching unit row gets an empty abbreviation and type and a
/// conversion factor of 1.
/// </summary>
public async Task<List<InventoryOptionRow>> GetInventoryOptionsAsync(){await EnsureSchemaAsync();return await QueryAsync<InventoryOptionRow>("SELECT i.Id,i.Name,COALESCE(u.Abbreviation,''),i.UnitId,COALESCE(u.Type,''),COALESCE(u.ConversionFactor,1),i.CurrentStock,i.CostPerUnit FROM dbo.InventoryItems i LEFT JOIN dbo.Units u ON u.Id=i.UnitId WHERE i.IsArchived=0 ORDER BY i.Name",r=>new(r.GetInt32(0),r.GetString(1),r.GetString(2),r.GetInt32(3),r.GetString(4),r.GetDecimal(5),r.GetDecimal(6),r.GetDecimal(7)));}
/// <summary>
/// Creates the order with status 'Solicitada' and the current server time. The supplied total is
/// only a starting value: AddPurchaseOrderItemAsync overwrites it with the sum of the lines.
/// </summary>
public async Task<int> CreatePurchaseOrderAsync(int supplierId,decimal total,string notes,int userId,string userName){await EnsureSchemaAsync();if(supplierId<=0)throw new InvalidOperationException("Selecciona un proveedor.");if(total<0)throw new InvalidOperationException("El total no puede ser negativo.");int id=await ScalarAsync<int>("INSERT dbo.PurchaseOrders(SupplierId,Status,OrderedAt,Total,Notes,CreatedByUserId) OUTPUT INSERTED.Id VALUES(@supplier,'Solicitada',GETDATE(),@total,@notes,@user)",("@supplier",supplierId),("@total",total),("@notes",notes.Trim()),("@user",userId));await AuditAsync("PurchaseOrder","Create",id.ToString(),userId,userName,$"Proveedor {supplierId}; total {total:C}");return id;}
/// <summary>
/// The cost is rounded to 8 places to match the decimal(16,8) column, with midpoints going away
/// from zero: 1.234567895 becomes 1.23456790. The insert and the total update share one batch. The
/// order total is recomputed from every line: 3 × 2.5 plus 1 × 4 gives 11.5.
/// </summary>
public async Task AddPurchaseOrderItemAsync(int purchaseOrderId,int inventoryItemId,int purchaseUnitId,decimal quantity,decimal unitCost,int userId,string userName){await EnsureSchemaAsync();if(quantity<=0||unitCost<0)throw new InvalidOperationException("Cantidad y costo no son válidos.");unitCost=Math.Round(unitCost,8,MidpointRounding.AwayFromZero);await ExecuteAsync("INSERT dbo.PurchaseOrderItems(PurchaseOrderId,InventoryItemId,PurchaseUnitId,Quantity,UnitCost) VALUES(@po,@item,@unit,@qty,@cost); UPDATE dbo.PurchaseOrders SET Total=(SELECT COALESCE(SUM(Quantity*UnitCost),0) FROM dbo.PurchaseOrderItems WHERE PurchaseOrderId=@po) WHERE Id=@po",("@po",purchaseOrderId),("@item",inventoryItemId),("@unit",purchaseUnitId),("@qty",quantity),("@cost",unitCost));await AuditAsync("PurchaseOrder","AddItem",purchaseOrderId.ToString(),userId,userName,$"Insumo {inventoryItemId}; {quantity} x {unitCost:C}");}
/// <summary>
/// The whole receipt runs in one transaction, and XACT_ABORT rolls everything back if any statement
/// fails. An order already marked 'Recibida' is rolled back and left untouched, so a second call
/// adds no more stock. Purchase quantities are converted to base units as Quantity × purchase
/// factor ÷ base factor. The new cost is the weighted average: with 10 units in stock at 4 and 2
/// cases of factor 5 at 30 each, 10 units are added at 60, giving (40 + 60) ÷ 20 = 5. One inventory
/// transaction of type 3 is written per item, received quantities are set to the ordered quantities
/// and the order is stamped.
/// </summary>
public async Task ReceivePurchaseOrderAsync(int purchaseOrderId,int userId,string userName){await EnsureSchemaAsync();await ExecuteAsync(
                "SET XACT_ABORT ON; BEGIN TRAN;\n" +
                "                IF EXISTS(SELECT 1 FROM dbo.PurchaseOrders WHERE Id=@id AND Status='Recibida') BEGIN ROLLBACK; RETURN; END;\n" +
                "                ;WITH PurchaseTotals AS (\n" +
                "                    SELECT p.InventoryItemId,\n" +
                "                        SUM(p.Quantity * pu.ConversionFactor / baseUnit.ConversionFactor) AS AddedStock,\n" +
                "                        SUM(p.Quantity * p.UnitCost) AS PurchaseAmount\n" +
                "                    FROM dbo.PurchaseOrderItems p\n" +
                "                    INNER JOIN dbo.InventoryItems item ON item.Id=p.InventoryItemId\n" +
                "                    INNER JOIN dbo.Units baseUnit ON baseUnit.Id=item.UnitId\n" +
                "                    INNER JOIN dbo.Units pu ON pu.Id=p.PurchaseUnitId\n" +
                "                    WHERE p.PurchaseOrderId=@id\n" +
                "                    GROUP BY p.InventoryItemId\n" +
                "                )\n" +
                "                UPDATE i SET CostPerUnit=CASE WHEN i.CurrentStock+t.AddedStock=0 THEN 0\n" +
                "                        ELSE ((i.CurrentStock*i.CostPerUnit)+t.PurchaseAmount)/(i.CurrentStock+t.AddedStock) END,\n" +
                "                    CurrentStock=i.CurrentStock+t.AddedStock,LastUpdated=GETDATE()\n" +
                "                FROM dbo.InventoryItems i INNER JOIN PurchaseTotals t ON t.InventoryItemId=i.Id;\n" +
                "                INSERT dbo.InventoryTransactions(Type,InventoryItemId,Quantity,ReferenceId,Date,Note)\n" +
                "                SELECT 3,p.InventoryItemId,SUM(p.Quantity * pu.ConversionFactor / baseUnit.ConversionFactor),@id,GETDATE(),'Compra #' + CAST(@id AS nvarchar(20))\n" +
                "                FROM dbo.PurchaseOrderItems p INNER JOIN dbo.InventoryItems item ON item.Id=p.InventoryItemId\n" +
                "                INNER JOIN dbo.Units baseUnit ON baseUnit.Id=item.UnitId INNER JOIN dbo.Units pu ON pu.Id=p.PurchaseUnitId\n" +
                "                WHERE p.PurchaseOrderId=@id GROUP BY p.InventoryItemId;\n" +
                "                UPDATE dbo.PurchaseOrderItems SET ReceivedQuantity=Quantity WHERE PurchaseOrderId=@id;\n" +
                "                UPDATE dbo.PurchaseOrders SET Status='Recibida',ReceivedAt=GETDATE(),ReceivedByUserId=@user WHERE Id=@id;\n" +
                "                COMMIT;",
                ("@id",purchaseOrderId),("@user",userId));await AuditAsync("PurchaseOrder","Receive",purchaseOrderId.ToString(),userId,userName,"Orden marcada como recibida");}
/// <summary>
/// Returns the 500 most recent external orders, newest first.
/// </summary>
public async Task<List<ExternalOrderRow>> GetExternalOrdersAsync(){await EnsureSchemaAsync();return await QueryAsync<ExternalOrderRow>("SELECT TOP 500 Id,Channel,ExternalReference,CustomerName,Phone,Total,Status,CreatedAt,Notes FROM dbo.ExternalOrders ORDER BY CreatedAt DESC",r=>new(r.GetInt32(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetDecimal(5),r.GetString(6),r.GetDateTime(7),r.GetString(8)));}
/// <summary>
/// Requires a channel and a non-negative total. The new order starts with status 'Recibido' and the
/// server's current time, and its identity is returned and written to the audit log.
/// </summary>
public async Task<int> CreateExternalOrderAsync(string channel,string reference,string customer,string phone,decimal total,string notes,int userId,string userName){await EnsureSchemaAsync();if(string.IsNullOrWhiteSpace(channel))throw new InvalidOperationException("Selecciona un canal.");if(total<0)throw new InvalidOperationException("El total no puede ser negativo.");int id=await ScalarAsync<int>("INSERT dbo.ExternalOrders(Channel,ExternalReference,CustomerName,Phone,Total,Status,CreatedAt,Notes,CreatedByUserId) OUTPUT INSERTED.Id VALUES(@channel,@reference,@customer,@phone,@total,'Recibido',GETDATE(),@notes,@user)",("@channel",channel.Trim()),("@reference",reference.Trim()),("@customer",customer.Trim()),("@phone",phone.Trim()),("@total",total),("@notes",notes.Trim()),("@user",userId));await AuditAsync("ExternalOrder","Create",id.ToString(),userId,userName,$"{channel}; {reference}; {total:C}");return id;}
/// <summary>
/// The status text is stored exactly as given, and UpdatedAt is set to the server's time. Both are
/// also recorded in the audit log.
/// </summary>
public async Task UpdateExternalOrderStatusAsync(int id,string status,int userId,string userName){await EnsureSchemaAsync();await ExecuteAsync("UPDATE dbo.ExternalOrders SET Status=@status,UpdatedAt=GETDATE() WHERE Id=@id",("@id",id),("@status",status));await AuditAsync("ExternalOrder","Status",id.ToString(),userId,userName,status);}
/// <summary>
/// Both bounds are inclusive, and the result is capped at the 1000 newest entries. Id is a bigint
/// column, so it is read with GetInt64.
/// </summary>
public async Task<List<AuditRow>> GetAuditAsync(DateTime from,DateTime to){await EnsureSchemaAsync();return await QueryAsync<AuditRow>("SELECT TOP 1000 Id,CreatedAt,EntityName,Action,EntityId,COALESCE(UserName,''),Details FROM dbo.AuditLog WHERE CreatedAt>=@from AND CreatedAt<=@to ORDER BY CreatedAt DESC",r=>new(r.GetInt64(0),r.GetDateTime(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6)),("@from",from),("@to",to));}
/// <summary>
/// OrderId is the primary key, so there is at most one row. When an order has no details yet,
/// FirstOrDefault returns null.
/// </summary>
public async Task<TableOperationRow?> GetTableOperationAsync(int orderId){await EnsureSchemaAsync();return(await QueryAsync("SELECT OrderId,GuestCount,ServiceStage,Channel,CustomerName,ExternalReference FROM dbo.OrderOperationalDetails WHERE OrderId=@id",r=>new TableOperationRow(r.GetInt32(0),r.GetInt32(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5)),("@id",orderId))).FirstOrDefault();}
/// <summary>
/// The MERGE updates the order's row if one exists and inserts it otherwise. The guest count is
/// raised to at least 1, so 0 or a negative value is stored as 1, while the audit text records the
/// value as passed. Stage and channel are stored without trimming.
/// </summary>
public async Task SaveTableOperationAsync(int orderId,int guests,string stage,string channel,string customer,string reference,int userId,string userName){await EnsureSchemaAsync();await ExecuteAsync("MERGE dbo.OrderOperationalDetails AS t USING (SELECT @orderId OrderId) AS s ON t.OrderId=s.OrderId WHEN MATCHED THEN UPDATE SET GuestCount=@guests,ServiceStage=@stage,Channel=@channel,CustomerName=@customer,ExternalReference=@reference,UpdatedAt=GETDATE() WHEN NOT MATCHED THEN INSERT(OrderId,GuestCount,ServiceStage,Channel,CustomerName,ExternalReference) VALUES(@orderId,@guests,@stage,@channel,@customer,@reference);",("@orderId",orderId),("@guests",Math.Max(1,guests)),("@stage",stage),("@channel",channel),("@customer",customer.Trim()),("@reference",reference.Trim()));await AuditAsync("Order","OperationalUpdate",orderId.ToString(),userId,userName,$"{guests} comensales; {stage}; {channel}");}
/// <summary>
/// Computes all nine figures in one round trip for an inclusive date range.
/// </summary>
public async Task<OperationalMetricRow> GetOperationalMetricsAsync(DateTime from, DateTime to)
{
    await EnsureSchemaAsync();
    // Every column is wrapped in COALESCE, so an empty period yields zeros rather than nulls.
    // Durations are cast to float before averaging, so closings of 10 and 15 minutes average 12.5
    // instead of 12. The second duration average inner-joins Tables and excludes tables named like
    // 'LLEVAR' or equal to 'TAKEAWAY_INTERNAL'. Net cost is snapshot cost minus refunded cost. Net
    // profit is payments − refunds − cost + refunded cost: 1000 − 100 − 400 + 30 = 530.
    var rows=await QueryAsync("""
        SELECT
            COALESCE((SELECT SUM(Amount) FROM dbo.Refunds WHERE CreatedAt BETWEEN @from AND @to),0),
            COALESCE((SELECT COUNT(*) FROM dbo.Refunds WHERE CreatedAt BETWEEN @from AND @to),0),
            COALESCE((SELECT AVG(CAST(DATEDIFF(minute,CreatedAt,ClosedAt) AS float)) FROM dbo.Orders WHERE ClosedAt BETWEEN @from AND @to),0),
            COALESCE((SELECT AVG(CAST(DATEDIFF(minute,o.CreatedAt,o.ClosedAt) AS float)) FROM dbo.Orders o INNER JOIN dbo.Tables t ON t.Id=o.TableId WHERE o.ClosedAt BETWEEN @from AND @to AND t.Name NOT LIKE '%LLEVAR%' AND t.Name<>'TAKEAWAY_INTERNAL'),0),
            COALESCE((SELECT SUM(d.GuestCount) FROM dbo.OrderOperationalDetails d INNER JOIN dbo.Orders o ON o.Id=d.OrderId WHERE o.CreatedAt BETWEEN @from AND @to),0),
            COALESCE((SELECT AVG(p.Amount) FROM dbo.Payments p WHERE p.CreatedAt BETWEEN @from AND @to),0),
            COALESCE((SELECT SUM(CostAmount) FROM dbo.OrderItemCostSnapshots WHERE SoldAt BETWEEN @from AND @to),0)-COALESCE((SELECT SUM(CostAmount) FROM dbo.Refunds WHERE CreatedAt BETWEEN @from AND @to),0),
            COALESCE((SELECT SUM(p.Amount) FROM dbo.Payments p WHERE p.CreatedAt BETWEEN @from AND @to),0)-COALESCE((SELECT SUM(Amount) FROM dbo.Refunds WHERE CreatedAt BETWEEN @from AND @to),0)-COALESCE((SELECT SUM(CostAmount) FROM dbo.OrderItemCostSnapshots WHERE SoldAt BETWEEN @from AND @to),0)+COALESCE((SELECT SUM(CostAmount) FROM dbo.Refunds WHERE CreatedAt BETWEEN @from AND @to),0),
            COALESCE((SELECT COUNT(*) FROM dbo.ExternalOrders WHERE CreatedAt BETWEEN @from AND @to),0)
        """,r=>new OperationalMetricRow(r.GetDecimal(0),r.GetInt32(1),r.GetDouble(2),r.GetDouble(3),r.GetInt32(4),r.GetDecimal(5),r.GetDecimal(6),r.GetDecimal(7),r.GetInt32(8)),("@from",from),("@to",to));
    // A SELECT with no FROM clause always returns exactly one row, so index 0 exists.
    return rows[0];
}
/// <summary>
/// After the first setup the schema check costs one dictionary lookup. Null details are stored as
/// an empty string, and a null userId becomes a database NULL through Add.
/// </summary>
public async Task AuditAsync(string entity,string action,string entityId,int? userId,string userName,string details){await EnsureSchemaAsync();await ExecuteAsync("INSERT dbo.AuditLog(EntityName,Action,EntityId,UserId,UserName,Details,CreatedAt) VALUES(@entity,@action,@entityId,@userId,@userName,@details,GETDATE())",("@entity",entity),("@action",action),("@entityId",entityId),("@userId",userId),("@userName",userName),("@details",details??string.Empty));}
/// <summary>
/// Opens a fresh connection per call, binds parameters and maps each row as it is read. The reader,
/// command and connection are disposed in reverse order when the method leaves.
/// </summary>
private async Task<List<T>> QueryAsync<T>(string sql,Func<SqlDataReader,T> map,params(string,object?)[] parameters){var result=new List<T>();await using var c=new SqlConnection(_db.Database.GetConnectionString());await c.OpenAsync();await using var cmd=new SqlCommand(sql,c);Add(cmd,parameters);await using var r=await cmd.ExecuteReaderAsync();while(await r.ReadAsync())result.Add(map(r));return result;}
/// <summary>
/// Returns the first column of the first row, converted to T. For example, the int from OUTPUT
/// INSERTED.Id becomes the returned id.
/// </summary>
private async Task<T> ScalarAsync<T>(string sql,params(string,object?)[] parameters){await using var c=new SqlConnection(_db.Database.GetConnectionString());await c.OpenAsync();await using var cmd=new SqlCommand(sql,c);Add(cmd,parameters);return (T)Convert.ChangeType(await cmd.ExecuteScalarAsync()!,typeof(T));}
/// <summary>
/// The trigger to drop before recreating at each index in TriggerSql; each name must match the name
/// in that index's CREATE TRIGGER text.
/// </summary>
private static readonly string[] TriggerNames =
{
    "trg_OrderItems_CostSnapshot",
    "trg_OrderItemExtras_CostSnapshot",
    "trg_Orders_CostSnapshot",
    "trg_Products_Audit",
    "trg_Orders_Audit",
    "trg_CashDrawer_Audit",
    "trg_Payments_Audit"
};
/// <summary>
/// Each entry is one CREATE TRIGGER batch. The first three use the same cost formula: recipe cost
/// per unit, or the stock item's cost when the product has no recipe, or 0, plus the extras' cost
/// divided by the item quantity. For example, a recipe cost of 10 plus extras costing 6 in total on
/// a quantity of 3 gives 12 per unit and a cost amount of 36. The extras trigger only updates
/// existing snapshots, the order trigger rewrites all of a paid order's items at once, and the last
/// four only append audit rows labelled 'Sistema'.
/// </summary>
private static readonly string[] TriggerSql =
{
    """
    CREATE TRIGGER dbo.trg_OrderItems_CostSnapshot ON dbo.OrderItems AFTER INSERT,UPDATE AS
    BEGIN
        SET NOCOUNT ON;
        MERGE dbo.OrderItemCostSnapshots AS target
        USING (
            SELECT i.Id AS OrderItemId,i.OrderId,i.ProductId,i.Quantity,
                CAST(COALESCE(
                    (SELECT SUM(rd.Quantity*ii.CostPerUnit) FROM dbo.RecipeDetails rd INNER JOIN dbo.InventoryItems ii ON ii.Id=rd.InventoryItemId WHERE rd.Type='producto' AND rd.ReferenceId=i.ProductId),
                    (SELECT ii.CostPerUnit FROM dbo.Products p INNER JOIN dbo.InventoryItems ii ON ii.Id=p.StockInventoryItemId WHERE p.Id=i.ProductId),0)
                    + CASE WHEN i.Quantity>0 THEN COALESCE((SELECT SUM(oie.Quantity*rd.Quantity*ii.CostPerUnit)
                        FROM dbo.OrderItemExtras oie INNER JOIN dbo.RecipeDetails rd ON rd.Type='extra' AND rd.ReferenceId=oie.ExtraId
                        INNER JOIN dbo.InventoryItems ii ON ii.Id=rd.InventoryItemId WHERE oie.OrderItemId=i.Id),0)/i.Quantity ELSE 0 END AS decimal(16,8)) AS UnitCost,
                orderHeader.Status AS OrderStatus,COALESCE(orderHeader.ClosedAt,GETDATE()) AS SoldAt
            FROM inserted i INNER JOIN dbo.Orders orderHeader ON orderHeader.Id=i.OrderId
            WHERE orderHeader.Status NOT IN (4,5)
        ) AS source ON target.OrderItemId=source.OrderItemId
        WHEN MATCHED AND source.OrderStatus NOT IN (3,4,5) THEN UPDATE SET Quantity=source.Quantity,UnitCost=source.UnitCost,CostAmount=source.UnitCost*source.Quantity
        WHEN NOT MATCHED THEN INSERT(OrderItemId,OrderId,ProductId,Quantity,UnitCost,CostAmount,SoldAt)
            VALUES(source.OrderItemId,source.OrderId,source.ProductId,source.Quantity,source.UnitCost,source.UnitCost*source.Quantity,source.SoldAt);
    END
    """,
    """
    CREATE TRIGGER dbo.trg_OrderItemExtras_CostSnapshot ON dbo.OrderItemExtras AFTER INSERT,UPDATE,DELETE AS
    BEGIN
        SET NOCOUNT ON;
        ;WITH ChangedItems AS (
            SELECT OrderItemId,MAX(CanUpdatePaidSnapshot) AS CanUpdatePaidSnapshot
            FROM (
                SELECT currentExtra.OrderItemId,CASE WHEN previousExtra.Id IS NULL THEN 1 ELSE 0 END AS CanUpdatePaidSnapshot
                FROM inserted currentExtra LEFT JOIN deleted previousExtra ON previousExtra.Id=currentExtra.Id
                UNION ALL
                SELECT previousExtra.OrderItemId,0 AS CanUpdatePaidSnapshot FROM deleted previousExtra
            ) changes
            GROUP BY OrderItemId
        ), SnapshotSource AS (
            SELECT oi.Id,oi.Quantity,changed.CanUpdatePaidSnapshot,
                CAST(COALESCE(
                    (SELECT SUM(rd.Quantity*ii.CostPerUnit) FROM dbo.RecipeDetails rd INNER JOIN dbo.InventoryItems ii ON ii.Id=rd.InventoryItemId WHERE rd.Type='producto' AND rd.ReferenceId=oi.ProductId),
                    (SELECT ii.CostPerUnit FROM dbo.Products p INNER JOIN dbo.InventoryItems ii ON ii.Id=p.StockInventoryItemId WHERE p.Id=oi.ProductId),0)
                    + CASE WHEN oi.Quantity>0 THEN COALESCE((SELECT SUM(oie.Quantity*rd.Quantity*ii.CostPerUnit)
                        FROM dbo.OrderItemExtras oie INNER JOIN dbo.RecipeDetails rd ON rd.Type='extra' AND rd.ReferenceId=oie.ExtraId
                        INNER JOIN dbo.InventoryItems ii ON ii.Id=rd.InventoryItemId WHERE oie.OrderItemId=oi.Id),0)/oi.Quantity ELSE 0 END AS decimal(16,8)) AS UnitCost
            FROM dbo.OrderItems oi INNER JOIN ChangedItems changed ON changed.OrderItemId=oi.Id
        )
        UPDATE targetSnapshot SET Quantity=source.Quantity,UnitCost=source.UnitCost,CostAmount=source.UnitCost*source.Quantity
        FROM dbo.OrderItemCostSnapshots targetSnapshot
        INNER JOIN SnapshotSource source ON source.Id=targetSnapshot.OrderItemId
        INNER JOIN dbo.OrderItems item ON item.Id=source.Id
        INNER JOIN dbo.Orders orderHeader ON orderHeader.Id=item.OrderId
        WHERE orderHeader.Status NOT IN (4,5)
            AND (orderHeader.Status NOT IN (3,4) OR source.CanUpdatePaidSnapshot=1);
    END
    """,
    """
    CREATE TRIGGER dbo.trg_Orders_CostSnapshot ON dbo.Orders AFTER INSERT,UPDATE AS
    BEGIN
        SET NOCOUNT ON;
        DECLARE @SoldAt datetime2 = GETDATE();
        ;WITH PaidOrders AS (
            SELECT currentOrder.Id FROM inserted currentOrder
            LEFT JOIN deleted previousOrder ON previousOrder.Id=currentOrder.Id
            WHERE currentOrder.Status=3 AND (previousOrder.Id IS NULL OR previousOrder.Status<>3)
        ), SnapshotSource AS (
            SELECT item.Id AS OrderItemId,item.OrderId,item.ProductId,item.Quantity,COALESCE(currentOrder.ClosedAt,@SoldAt) AS SoldAt,
                CAST(COALESCE(
                    (SELECT SUM(detail.Quantity*inventory.CostPerUnit) FROM dbo.RecipeDetails detail INNER JOIN dbo.InventoryItems inventory ON inventory.Id=detail.InventoryItemId WHERE detail.Type='producto' AND detail.ReferenceId=item.ProductId),
                    (SELECT inventory.CostPerUnit FROM dbo.Products product INNER JOIN dbo.InventoryItems inventory ON inventory.Id=product.StockInventoryItemId WHERE product.Id=item.ProductId),0)
                    + CASE WHEN item.Quantity>0 THEN COALESCE((SELECT SUM(soldExtra.Quantity*detail.Quantity*inventory.CostPerUnit)
                        FROM dbo.OrderItemExtras soldExtra INNER JOIN dbo.RecipeDetails detail ON detail.Type='extra' AND detail.ReferenceId=soldExtra.ExtraId
                        INNER JOIN dbo.InventoryItems inventory ON inventory.Id=detail.InventoryItemId WHERE soldExtra.OrderItemId=item.Id),0)/item.Quantity ELSE 0 END AS decimal(16,8)) AS UnitCost
            FROM dbo.OrderItems item INNER JOIN PaidOrders paid ON paid.Id=item.OrderId
            INNER JOIN inserted currentOrder ON currentOrder.Id=item.OrderId
            WHERE item.Status<>4
        )
        MERGE dbo.OrderItemCostSnapshots AS target
        USING SnapshotSource AS source ON target.OrderItemId=source.OrderItemId
        WHEN MATCHED THEN UPDATE SET OrderId=source.OrderId,ProductId=source.ProductId,Quantity=source.Quantity,
            UnitCost=source.UnitCost,CostAmount=CAST(source.UnitCost*source.Quantity AS decimal(16,8)),SoldAt=source.SoldAt
        WHEN NOT MATCHED THEN INSERT(OrderItemId,OrderId,ProductId,Quantity,UnitCost,CostAmount,SoldAt)
            VALUES(source.OrderItemId,source.OrderId,source.ProductId,source.Quantity,source.UnitCost,
                CAST(source.UnitCost*source.Quantity AS decimal(16,8)),source.SoldAt);
    END
    """,
    """
    CREATE TRIGGER dbo.trg_Products_Audit ON dbo.Products AFTER UPDATE AS
    BEGIN
        SET NOCOUNT ON;
        INSERT dbo.AuditLog(EntityName,Action,EntityId,UserName,Details)
        SELECT 'Product','Update',CAST(i.Id AS nvarchar(80)),'Sistema',
            'Precio: ' + ISNULL(CAST(d.Price AS nvarchar(40)),'') + ' -> ' + ISNULL(CAST(i.Price AS nvarchar(40)),'') +
            '; Activo: ' + ISNULL(CAST(d.IsActive AS nvarchar(5)),'') + ' -> ' + ISNULL(CAST(i.IsActive AS nvarchar(5)),'')
        FROM inserted i INNER JOIN deleted d ON d.Id=i.Id WHERE i.Price<>d.Price OR i.IsActive<>d.IsActive;
    END
    """,
    """
    CREATE TRIGGER dbo.trg_Orders_Audit ON dbo.Orders AFTER UPDATE AS
    BEGIN
        SET NOCOUNT ON;
        INSERT dbo.AuditLog(EntityName,Action,EntityId,UserName,Details)
        SELECT 'Order','Update',CAST(i.Id AS nvarchar(80)),'Sistema',
            'Estado: ' + ISNULL(CAST(d.Status AS nvarchar(20)),'') + ' -> ' + ISNULL(CAST(i.Status AS nvarchar(20)),'') +
            '; mesa: ' + ISNULL(CAST(d.TableId AS nvarchar(20)),'') + ' -> ' + ISNULL(CAST(i.TableId AS nvarchar(20)),'') +
            '; mesero: ' + ISNULL(CAST(d.UserId AS nvarchar(20)),'') + ' -> ' + ISNULL(CAST(i.UserId AS nvarchar(20)),'') +
            '; descuento: ' + ISNULL(CAST(d.DiscountAmount AS nvarchar(40)),'') + ' -> ' + ISNULL(CAST(i.DiscountAmount AS nvarchar(40)),'') +
            '; total: ' + ISNULL(CAST(d.Total AS nvarchar(40)),'') + ' -> ' + ISNULL(CAST(i.Total AS nvarchar(40)),'')
        FROM inserted i INNER JOIN deleted d ON d.Id=i.Id
        WHERE i.Status<>d.Status OR i.TableId<>d.TableId OR i.UserId<>d.UserId OR i.DiscountAmount<>d.DiscountAmount OR i.Total<>d.Total;
    END
    """,
    """
    CREATE TRIGGER dbo.trg_CashDrawer_Audit ON dbo.CashDrawerMovements AFTER INSERT AS
    BEGIN
        SET NOCOUNT ON;
        INSERT dbo.AuditLog(EntityName,Action,EntityId,UserId,UserName,Details)
        SELECT 'CashDrawer','Movement',CAST(i.Id AS nvarchar(80)),i.CreatedByUserId,'Sistema',
            'Tipo: ' + ISNULL(CAST(i.Type AS nvarchar(20)),'') + '; importe: ' + ISNULL(CAST(i.Amount AS nvarchar(40)),'') + '; motivo: ' + ISNULL(i.Reason,'')
        FROM inserted i;
    END
    """,
    """
    CREATE TRIGGER dbo.trg_Payments_Audit ON dbo.Payments AFTER INSERT AS
    BEGIN
        SET NOCOUNT ON;
        INSERT dbo.AuditLog(EntityName,Action,EntityId,UserId,UserName,Details)
        SELECT 'Payment','Create',CAST(i.Id AS nvarchar(80)),i.CashierUserId,'Sistema',
            'Orden: ' + ISNULL(CAST(i.OrderId AS nvarchar(20)),'') + '; método: ' + ISNULL(i.PaymentMethod,'') + '; importe: ' + ISNULL(CAST(i.Amount AS nvarchar(40)),'')
        FROM inserted i;
    END
    """
};
/// <summary>
/// Runs a parameterless statement on its own connection. Schema steps go through here so that each
/// one, such as a trigger definition, is sent as a separate batch.
/// </summary>
private async Task ExecuteSchemaCommandAsync(string sql)
{
 // Uses the same connection string that EnsureSchemaAsync keys its cache on.
 await using var c=new SqlConnection(_db.Database.GetConnectionString());
 await c.OpenAsync();
 await using var cmd=new SqlCommand(sql,c);
 // Any SQL error propagates, so EnsureSchemaAsync leaves the connection unmarked and retries setup
 // on the next call.
 await cmd.ExecuteNonQueryAsync();
}
/// <summary>
/// Like QueryAsync but discards results. For batches containing their own BEGIN TRAN and COMMIT,
/// the transaction boundaries come from the SQL text itself.
/// </summary>
private async Task ExecuteAsync(string sql,params(string,object?)[] parameters){await using var c=new SqlConnection(_db.Database.GetConnectionString());await c.OpenAsync();await using var cmd=new SqlCommand(sql,c);Add(cmd,parameters);await cmd.ExecuteNonQueryAsync();}
/// <summary>
/// Null values are replaced with DBNull.Value, because a SqlParameter whose Value is null is
/// treated as not supplied rather than as SQL NULL. AddWithValue infers the parameter type from the
/// value's runtime type.
/// </summary>
private static void Add(SqlCommand command,IEnumerable<(string Name,object? Value)> parameters){foreach(var p in parameters)command.Parameters.AddWithValue(p.Name,p.Value??DBNull.Value);}
}
