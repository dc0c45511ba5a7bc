using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
using RestaurantPOS.Infrastructure.Services;
using Xunit;

// Money rounding, the active currency and the licence folder are process-wide, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RestaurantPOS.POS.Tests;

/// <summary>The signed-in user the services see in the tests.</summary>
public sealed class SignedInUser(User? user) : ICurrentUserContext
{
    public User? User { get; set; } = user;
    public bool IsAuthenticated => User is not null;
}

/// <summary>
/// A fresh POS database in memory, set up by the first-run setup (German restaurant, EUR, starter
/// menu), with the admin signed in. Each service is made over its own context on the one
/// connection, as the program makes them per scope.
/// </summary>
public sealed class PosDb : IDisposable
{
    public const string AdminPassword = "secret-pass";

    /// <summary>The licence state lives in a temp folder, so every test run is inside the trial.</summary>
    public static readonly string LicenseFolder = Directory.CreateTempSubdirectory("pos-license-").FullName;

    static PosDb() => Environment.SetEnvironmentVariable("RESTAURANTPOS_LICENSE_DIR", LicenseFolder);

    private PosDb()
    {
        Connection = new SqliteConnection("Data Source=:memory:");
        Connection.Open();
        Options = new DbContextOptionsBuilder<AppDbContext>().UseSqlite(Connection).Options;
        Db = new AppDbContext(Options);
        Db.Database.EnsureCreated();
        Db.Database.Migrate();
        Session = new SignedInUser(null);
        Auth = new AuthorizationService(Session);
    }

    public SqliteConnection Connection { get; }
    public DbContextOptions<AppDbContext> Options { get; }
    public AppDbContext Db { get; }
    public SignedInUser Session { get; }
    public IAuthorizationService Auth { get; }
    public Restaurant Restaurant { get; private set; } = null!;
    public User Admin { get; private set; } = null!;

    /// <summary>With setUp false the database stays empty and nobody is signed in.</summary>
    public static async Task<PosDb> CreateAsync(bool setUp = true)
    {
        CurrencyInfo.Activate(CurrencyInfo.Euro, "DE");
        var pos = new PosDb();
        if (!setUp) return pos;
        await new FirstRunSetupService(pos.Db).InitializeAsync("Test Restaurant", "admin", AdminPassword, "Anna Admin");
        pos.Restaurant = await pos.Db.Restaurants.SingleAsync();
        pos.Admin = await pos.Db.Users.AsNoTracking().SingleAsync();
        pos.Session.User = pos.Admin;
        pos.Db.ChangeTracker.Clear();
        return pos;
    }

    public Guid RestaurantId => Restaurant.Id;

    /// <summary>A starter-menu dish by its number: 1-5 starters, 6-10 pizza (6 Margherita 9.50),
    /// 11-15 drinks (11 cola 3.20), 16-20 meat, 21-25 pasta.</summary>
    public Task<Product> ProductAsync(int number) => Db.Products.AsNoTracking().SingleAsync(p => p.ProductNumber == number);

    /// <summary>An open order with a first line of the given dish.</summary>
    public async Task<Order> OrderAsync(OrderType type, int productNumber, int quantity = 1, Guid? tableId = null)
    {
        var order = new Order { RestaurantId = RestaurantId, Type = type, TableId = tableId };
        await Orders.CreateOrderWithFirstItemAsync(order, new OrderItem { ProductId = (await ProductAsync(productNumber)).Id, Quantity = quantity });
        return order;
    }

    public async Task<Table> TableAsync(int number)
    {
        var table = new Table { RestaurantId = RestaurantId, TableNumber = number, Capacity = 4 };
        await Tables.CreateAsync(table);
        return table;
    }

    public OrderService Orders => new(Scope(), Auth);
    public PaymentService Payments => new(Scope(), Auth);
    public PaymentAdjustmentService PaymentAdjustments => new(Scope(), Auth, Session);
    public TableService Tables => new(Scope(), Auth);
    public ProductService Products => new(Scope(), Auth);
    public ProductCategoryService Categories => new(Scope(), Auth);
    public ProductPriceVariantService Variants => new(Scope(), Auth);
    public AddOnService AddOns => new(Scope(), Auth);
    public PriceChangeService PriceChanges => new(Scope(), Auth);
    public CustomerService Customers => new(Scope(), Auth);
    public DeliveryOrderService Deliveries => new(Scope(), Auth);
    public DeliveryDriverService Drivers => new(Scope(), Auth);
    public DeliveryZoneService Zones => new(Scope(), Auth);
    public ReservationService Reservations => new(Scope(), Auth);
    public UserService Users => new(Scope(), Auth);
    public WorkTimeService WorkTime => new(Scope(), Auth);
    public CashBookService CashBook => new(Scope(), Auth);
    public CashClosingService CashClosings => new(Scope(), Auth, Session);
    public CashRegisterIdentityService Registers => new(Scope(), Auth);
    public BusinessReceiptService BusinessReceipts => new(Scope(), Auth, Session);
    public DsfinvkExportService Dsfinvk => new(Scope(), Auth);
    public RestaurantService Restaurants => new(Scope(), Auth);
    public BackupService Backups => new(Scope(), Auth);

    private readonly List<AppDbContext> _scopes = [];

    /// <summary>A new context on the same database, like one scope of the program.</summary>
    public AppDbContext Scope()
    {
        var db = new AppDbContext(Options);
        _scopes.Add(db);
        return db;
    }

    public void Dispose()
    {
        _scopes.ForEach(db => db.Dispose());
        Db.Dispose();
        Connection.Dispose();
    }
}

/// <summary>
/// An SMTP server on 127.0.0.1 (the SmtpServer package) that takes mail only from the given user
/// and password and keeps what it receives.
/// </summary>
public sealed class LocalSmtpServer : IAsyncDisposable
{
    private readonly SmtpServer.SmtpServer _server;
    private readonly Task _running;

    public LocalSmtpServer(string user, string password)
    {
        using (var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
        {
            probe.Start();
            Port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        }
        var options = new SmtpServer.SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(e => e.Endpoint(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, Port))
                .AuthenticationRequired().AllowUnsecureAuthentication())
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(new Store(Messages));
        services.Add(new Users(user, password));
        _server = new SmtpServer.SmtpServer(options, services);
        _running = _server.StartAsync(CancellationToken.None);
    }

    public int Port { get; }
    public List<MimeKit.MimeMessage> Messages { get; } = [];

    public async ValueTask DisposeAsync()
    {
        _server.Shutdown();
        await _running;
    }

    private sealed class Store(List<MimeKit.MimeMessage> messages) : SmtpServer.Storage.MessageStore
    {
        public override async Task<SmtpServer.Protocol.SmtpResponse> SaveAsync(SmtpServer.ISessionContext context,
            SmtpServer.IMessageTransaction transaction, System.Buffers.ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            using var stream = new MemoryStream(System.Buffers.BuffersExtensions.ToArray(buffer));
            var message = await MimeKit.MimeMessage.LoadAsync(stream, cancellationToken);
            lock (messages) messages.Add(message);
            return SmtpServer.Protocol.SmtpResponse.Ok;
        }
    }

    private sealed class Users(string user, string password) : SmtpServer.Authentication.UserAuthenticator
    {
        public override Task<bool> AuthenticateAsync(SmtpServer.ISessionContext context, string name, string secret, CancellationToken cancellationToken) =>
            Task.FromResult(name == user && secret == password);
    }
}
