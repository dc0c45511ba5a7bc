/*
 * Runs the kitchen display server in-process on Kestrel and drives it over HTTP and SignalR.
 * InitializeAsync registers the services and seeds a waiter, a kitchen burger with a cheese extra,
 * a bar beer under an automatic 2x1, and one table. It then adds the token middleware and endpoint
 * maps before starting. DisposeAsync stops the app and deletes the database folder. Tests open the
 * table, add items and act on orders through the routes, then check the JSON answers and the
 * stored rows, read through Query in a new scope.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RestaurantPOS.Client.Features.Kds;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.KDS;
using RestaurantPOS.Client.Realtime;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Infrastructure.Services;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The kitchen display server as KdsServerHost.StartAsync builds it (same services, token
/// middleware, Kds*Endpoints mapped in the same order, its promotion pricing), bound to 127.0.0.1
/// on a free port, over RestaurantDbContext on a SQLite file (KdsSchemaService's T-SQL is not run).
/// Printing is not reached: no printer is configured, so preparation areas come back as missing.
/// </summary>
public sealed class KdsServerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder and database
    /// files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "kds-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The server's token, sent as a Bearer header by _http and as a query value in the anonymous
    /// checks.
    /// </summary>
    private readonly string _token = KdsTokenProvider.GetToken();
    private WebApplication _app = null!;
    private HttpClient _http = null!;
    private readonly User _waiter = new() { Username = "mesero1", FullName = "Mesero Uno", Role = UserRole.Waiter, PasswordHash = "x" };
    private readonly Category _category = new() { Name = "Carta" };
    private readonly Product _burger = new() { Name = "Hamburguesa", Price = 100, KitchenArea = KitchenArea.Kitchen };
    private readonly Product _beer = new() { Name = "Cerveza", Price = 30, KitchenArea = KitchenArea.Bar };
    private readonly Extra _cheese = new() { Name = "Queso extra", Price = 15 };
    private readonly Table _table = new() { Name = "Mesa 1" };

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_folder);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS choose a free port; the bound address is read back from _app.Urls
        // once the app has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddDbContext<RestaurantDbContext>(options =>
            ClientDatabase.UseClientSqlite(options, $"Data Source={Path.Combine(_folder, "restaurant.db")}"));
        builder.Services.AddDbContext<LayoutDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(_folder, "layout.db")}"));
        builder.Services.AddSignalR().AddJsonProtocol(options =>
            options.PayloadSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        builder.Services.AddSingleton<IKdsNotifier, KdsNotifier>();
        builder.Services.AddSingleton<IPrinterService, WindowsPrinterService>();
        builder.Services.AddTransient<ICashDrawerService, CashDrawerService>();
        builder.Services.AddSingleton<StationSettingsService>();
        builder.Services.AddSingleton<TerminalContext>();
        builder.Services.AddSingleton<TerminalStateService>();
        builder.Services.AddSingleton<MobileWaiterPermissionsService>();
        builder.Services.AddSingleton<OperationSettingsService>();
        builder.Services.AddSingleton<ISalesEventService, SalesEventService>();
        builder.Services.AddSingleton<IInventoryService, ReliableInventoryService>();
        _app = builder.Build();
        // Resolving the inventory singleton constructs it at start-up instead of on its first use.
        _app.Services.GetRequiredService<IInventoryService>();

        using (var scope = _app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<RestaurantDbContext>();
            db.Database.EnsureCreated();
            _burger.Category = _beer.Category = _category;
            // One SaveChanges inserts these and the product-extra link, and sets the ids the tests
            // later read from the fields.
            db.AddRange(_waiter, _burger, _beer, _cheese, _table);
            db.ProductExtras.Add(new ProductExtra { Product = _burger, Extra = _cheese });
            // This save comes first so _beer.Id is assigned before the promotion stores it as
            // text.
            db.SaveChanges();
            // An automatic 2x1 on beer.
            db.Promotions.Add(new Promotion
            {
                Name = "2x1 cerveza", Type = PromotionType.QuantityBased, IsAutomatic = true,
                BuyQuantity = 2, PayQuantity = 1, ApplicableProductIds = _beer.Id.ToString()
            });
            db.SaveChanges();
        }

        // The middleware is added before any endpoint is mapped, so every request passes through
        // it; /health still answers without a token, as the first test shows.
        _app.UseMiddleware<AuthTokenMiddleware>(_token);
        KdsEndpointModules.MapShared(_app);
        KdsMapSalonEndpoints.MapLayout(_app);
        KdsTableEndpoints.MapLifecycle(_app);
        KdsTableEndpoints.MapQueries(_app);
        KdsMobileOrderQueryEndpoints.Map(_app);
        // Routes that change amounts get the host's promotion pricing, so automatic promotions are
        // recomputed when items change.
        KdsOrderActionEndpoints.MapStateActions(_app, KdsServerHost.CalculatePromotionsDiscount);
        KdsOrderActionEndpoints.MapPreparationAction(_app);
        KdsOrderActionEndpoints.MapSyncQuery(_app);
        KdsOrderActionEndpoints.MapItemEdits(_app, KdsServerHost.CalculatePromotionsDiscount);
        KdsOrderActionEndpoints.MapExtrasEdit(_app, KdsServerHost.CalculatePromotionsDiscount);
        KdsOrderActionEndpoints.MapExtrasDiagnostics(_app);
        KdsOrderActionEndpoints.MapItemCreation(_app, KdsServerHost.CalculatePromotionsDiscount);
        KdsOrderActionEndpoints.MapMobilePayment(_app, KdsServerHost.CalculatePromotionsDiscount);
        await _app.StartAsync();

        // After StartAsync, Urls holds the real port the OS assigned.
        _http = new HttpClient { BaseAddress = new Uri(_app.Urls.First()) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _app.DisposeAsync();
        // Pooled SQLite connections keep the files open; clearing the pools lets the folder be
        // deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Each call gets its own scope and context, so it sees what the server committed rather than
    /// cached entities; the same helper also serves for writes.
    /// </summary>
    private T Query<T>(Func<RestaurantDbContext, T> read)
    {
        using var scope = _app.Services.CreateScope();
        return read(scope.ServiceProvider.GetRequiredService<RestaurantDbContext>());
    }

    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        // A failing status fails the test with the code and body in the message, instead of a
        // later JSON parse error.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Opens the seeded table for the waiter and returns the new order's id.
    /// </summary>
    private async Task<int> OpenTableAsync() =>
        (await JsonAsync(await _http.PostAsJsonAsync($"/api/tables/{_table.Id}/open", new { waiterUserId = _waiter.Id })))
            .GetProperty("orderId").GetInt32();

    /// <summary>
    /// Adds one unit of the product with the given extras and returns the order item's id.
    /// </summary>
    private async Task<int> AddItemAsync(int orderId, Product product, params int[] extraIds) =>
        (await JsonAsync(await _http.PostAsJsonAsync($"/api/orders/{orderId}/items", new { productId = product.Id, quantity = 1, extraIds })))
            .GetProperty("id").GetInt32();

    private async Task<JsonElement[]> BoardAsync(string path) =>
        (await JsonAsync(await _http.GetAsync(path))).EnumerateArray().ToArray();

    [Fact]
    public async Task HealthIsOpenAndEveryOtherRouteWantsTheToken()
    {
        using var anonymous = new HttpClient { BaseAddress = _http.BaseAddress };

        Assert.Equal("ok", await anonymous.GetStringAsync("/health"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/kds/token")).StatusCode);
        // A wrong token in the query string is refused as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/products?token=wrong")).StatusCode);
        // The right token is accepted from the query string.
        var byQuery = await JsonAsync(await anonymous.GetAsync($"/api/kds/token?token={_token}"));
        Assert.Equal(_token, byQuery.GetProperty("token").GetString());
        // The phones' catalogue, through the Bearer header.
        var products = (await JsonAsync(await _http.GetAsync("/api/products"))).EnumerateArray().ToArray();
        // Both seeded products are listed.
        Assert.Equal(2, products.Length);
    }

    [Fact]
    public async Task TableOrderWithExtraAndPromotionGoesToKitchenAndBarBoards()
    {
        var orderId = await OpenTableAsync();
        var burgerId = await AddItemAsync(orderId, _burger, _cheese.Id);
        var beerId = await AddItemAsync(orderId, _beer);
        (await _http.PostAsJsonAsync($"/api/orders/{orderId}/items/{beerId}/qty", new { quantity = 2 })).EnsureSuccessStatusCode();

        // 100 + 15 (extra) + 2 x 30, less one beer free by the automatic 2x1.
        var order = Query(db => db.Orders.AsNoTracking().Single(o => o.Id == orderId));
        // The discount lowers only Total; Subtotal keeps the undiscounted 175.
        Assert.Equal(175m, order.Subtotal);
        Assert.Equal(145m, order.Total);
        Assert.Equal(TableStatus.Occupied, Query(db => db.Tables.Single(t => t.Id == _table.Id).Status));
        // A table that is already occupied cannot be opened again.
        Assert.Equal(HttpStatusCode.Conflict, (await _http.PostAsJsonAsync($"/api/tables/{_table.Id}/open", new { waiterUserId = _waiter.Id })).StatusCode);

        var send = await JsonAsync(await _http.PostAsync($"/api/orders/{orderId}/send", null));
        Assert.Equal("Submitted", send.GetProperty("status").GetString());
        // With no printer configured, each area reports its lines as missing: the burger line for
        // Cocina and the beer line for Barra.
        var missing = send.GetProperty("result").GetProperty("missing").EnumerateArray()
            .Select(area => (area.GetProperty("area").GetString(), area.GetProperty("count").GetInt32())).ToList();
        Assert.Equal([("Cocina", 1), ("Barra", 1)], missing);

        // Each board shows only its own area's line; the kitchen one also carries the table name
        // and the chosen extra.
        var kitchen = Assert.Single(await BoardAsync("/kds/active/kitchen"));
        Assert.Equal(burgerId, kitchen.GetProperty("orderItemId").GetInt32());
        Assert.Equal((int)KitchenArea.Kitchen, kitchen.GetProperty("area").GetInt32());
        Assert.Equal("Mesa 1", kitchen.GetProperty("tableName").GetString());
        Assert.Equal("Queso extra", Assert.Single(kitchen.GetProperty("extras").EnumerateArray()).GetProperty("name").GetString());
        var bar = Assert.Single(await BoardAsync("/kds/active/bar"));
        Assert.Equal(beerId, bar.GetProperty("orderItemId").GetInt32());
        // The quantity change updated the same beer line, which now shows 2.
        Assert.Equal(2, bar.GetProperty("quantity").GetInt32());
        Assert.Equal((int)KitchenArea.Bar, bar.GetProperty("area").GetInt32());
    }

    [Fact]
    public async Task ServedItemLeavesTheActiveBoard()
    {
        var orderId = await OpenTableAsync();
        var burgerId = await AddItemAsync(orderId, _burger);
        var beerId = await AddItemAsync(orderId, _beer);

        (await _http.PostAsync($"/api/orders/{orderId}/items/{burgerId}/served", null)).EnsureSuccessStatusCode();

        // Once served, the burger leaves the active board and only the beer remains.
        var active = await BoardAsync("/kds/active");
        Assert.Equal([beerId], active.Select(item => item.GetProperty("orderItemId").GetInt32()));
        // The served burger appears in the kitchen history.
        var history = await BoardAsync("/kds/history/kitchen");
        Assert.Equal(burgerId, Assert.Single(history).GetProperty("orderItemId").GetInt32());
        // An item id paired with another order is not found.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsync($"/api/orders/{orderId + 1}/items/{beerId}/served", null)).StatusCode);
    }

    [Fact]
    public async Task KitchenScreenOnKdsHubReceivesOrderItemAdded()
    {
        // Continuations run asynchronously, so completing the task does not run the test's code
        // inside the SignalR receive callback.
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var screen = new HubConnectionBuilder()
            .WithUrl(new Uri(_http.BaseAddress!, $"/kdsHub?token={_token}&role=kitchen"))
            .Build();
        // The handler is registered before StartAsync so no message can arrive unhandled.
        screen.On<JsonElement>("OrderItemAdded", item => received.TrySetResult(item));
        await screen.StartAsync();

        // The status route counts connected screens per role: this one kitchen screen and no bar
        // screen.
        var status = await JsonAsync(await _http.GetAsync("/kdsStatus"));
        Assert.Equal(1, status.GetProperty("kitchen").GetInt32());
        Assert.Equal(0, status.GetProperty("bar").GetInt32());

        var orderId = await OpenTableAsync();
        var burgerId = await AddItemAsync(orderId, _burger, _cheese.Id);

        // Fails after ten seconds instead of hanging if the event never arrives.
        var item = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(burgerId, item.GetProperty("orderItemId").GetInt32());
        Assert.Equal(orderId, item.GetProperty("orderId").GetInt32());
        Assert.Equal("Hamburguesa", item.GetProperty("productName").GetString());
        // The area is sent as the DeviceRole value.
        Assert.Equal((int)DeviceRole.Kitchen, item.GetProperty("area").GetInt32());
        Assert.Equal("Queso extra", Assert.Single(item.GetProperty("extras").EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task PayingFromThePhoneClosesTheOrderAndFreesTheTable()
    {
        var orderId = await OpenTableAsync();
        await AddItemAsync(orderId, _burger, _cheese.Id);
        // Burger 100 plus cheese 15 is 115, paid with 150 in cash.
        var pay = new { method = "Efectivo", cashAmount = 150m };

        // Phones may only charge when the till allows it.
        var permissions = _app.Services.GetRequiredService<MobileWaiterPermissionsService>();
        // The server reads these permissions from the same singleton, so each save applies to the
        // next request.
        permissions.SaveSettings(new MobileWaiterPermissions { CanCharge = false });
        Assert.Equal(HttpStatusCode.Forbidden, (await _http.PostAsJsonAsync($"/api/orders/{orderId}/pay", pay)).StatusCode);
        permissions.SaveSettings(new MobileWaiterPermissions { CanCharge = true });
        // 100 in cash is under 115, so the payment is rejected.
        var tooLittle = await _http.PostAsJsonAsync($"/api/orders/{orderId}/pay", new { method = "Efectivo", cashAmount = 100m });
        Assert.Equal(HttpStatusCode.BadRequest, tooLittle.StatusCode);

        var paid = await JsonAsync(await _http.PostAsJsonAsync($"/api/orders/{orderId}/pay", pay));

        Assert.Equal((int)OrderStatus.Paid, paid.GetProperty("status").GetInt32());
        // Change is 150 − 115 = 35.
        Assert.Equal(35m, paid.GetProperty("change").GetDecimal());
        var order = Query(db => db.Orders.AsNoTracking().Include(o => o.Payments).Include(o => o.OrderItems).Single(o => o.Id == orderId));
        Assert.Equal(OrderStatus.Paid, order.Status);
        Assert.NotNull(order.ClosedAt);
        var payment = Assert.Single(order.Payments);
        // Efectivo is stored as Cash, with 115 as both the amount and the cash amount, not the 150
        // handed over.
        Assert.Equal(("Cash", 115m, 115m), (payment.PaymentMethod, payment.Amount, payment.CashAmount));
        // Paying also serves the remaining item, frees the table, deactivates the table link and
        // empties the active board, so the table has no order left to return.
        Assert.Equal(ItemStatus.Served, Assert.Single(order.OrderItems).Status);
        Assert.Equal(TableStatus.Free, Query(db => db.Tables.Single(t => t.Id == _table.Id).Status));
        Assert.False(Query(db => db.OrderTableLinks.Any(link => link.OrderId == orderId && link.IsActive)));
        Assert.Empty(await BoardAsync("/kds/active"));
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"/api/tables/{_table.Id}/order")).StatusCode);
        // A second payment of the same order records nothing more.
        (await _http.PostAsJsonAsync($"/api/orders/{orderId}/pay", pay)).EnsureSuccessStatusCode();
        // The second call succeeds but leaves a single payment row.
        Assert.Equal(1, Query(db => db.Payments.Count()));
    }

    [Fact]
    public async Task FreeingTheTakeawayTableFromThePhoneLeavesItsOrdersOpen()
    {
        // Freeing is allowed, so the refusal below is not a permission one.
        _app.Services.GetRequiredService<MobileWaiterPermissionsService>().SaveSettings(new MobileWaiterPermissions { CanFreeTable = true });
        var takeaway = new Table { Name = "PARA LLEVAR", Status = TableStatus.Occupied };
        var order = new Order { Table = takeaway, UserId = _waiter.Id, Status = OrderStatus.Open, CreatedAt = DateTime.Now };
        // The new takeaway table is inserted through the order's navigation in the same save.
        Query(db => { db.Orders.Add(order); return db.SaveChanges(); });

        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsync($"/api/tables/{takeaway.Id}/free", null)).StatusCode);
        // The takeaway table's open order stays open.
        Assert.Equal(OrderStatus.Open, Query(db => db.Orders.Single(o => o.Id == order.Id).Status));
    }

    [Fact]
    public async Task UnknownOrderAnswersNotFound()
    {
        // Charging is allowed, so the pay request reaches the order lookup instead of being
        // refused for permission.
        _app.Services.GetRequiredService<MobileWaiterPermissionsService>().SaveSettings(new MobileWaiterPermissions { CanCharge = true });
        const int unknown = 4242;

        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"/api/orders/{unknown}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync($"/api/orders/{unknown}/sync")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsJsonAsync($"/api/orders/{unknown}/items", new { productId = _burger.Id, quantity = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsJsonAsync($"/api/orders/{unknown}/pay", new { method = "Tarjeta" })).StatusCode);
        // Opening an unknown table answers 404 as well.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsJsonAsync($"/api/tables/{unknown}/open", new { waiterUserId = _waiter.Id })).StatusCode);
    }
}
