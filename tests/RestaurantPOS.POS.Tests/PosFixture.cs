using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Application;
using RestaurantPOS.Domain;
using RestaurantPOS.Infrastructure;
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
/// menu), with the admin signed in. The services are made over it as the program makes them.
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

    public static async Task<PosDb> CreateAsync()
    {
        CurrencyInfo.Activate(CurrencyInfo.Euro, "DE");
        var pos = new PosDb();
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

    public async Task<Table> TableAsync(int number)
    {
        var table = new Table { RestaurantId = RestaurantId, TableNumber = number, Capacity = 4 };
        await Tables.CreateAsync(table);
        return table;
    }

    public OrderService Orders => new(Db, Auth);
    public PaymentService Payments => new(Db, Auth);
    public PaymentAdjustmentService PaymentAdjustments => new(Db, Auth, Session);
    public TableService Tables => new(Db, Auth);
    public ProductService Products => new(Db, Auth);
    public ProductCategoryService Categories => new(Db, Auth);
    public ProductPriceVariantService Variants => new(Db, Auth);
    public AddOnService AddOns => new(Db, Auth);
    public PriceChangeService PriceChanges => new(Db, Auth);
    public CustomerService Customers => new(Db, Auth);
    public DeliveryOrderService Deliveries => new(Db, Auth);
    public DeliveryDriverService Drivers => new(Db, Auth);
    public DeliveryZoneService Zones => new(Db, Auth);
    public ReservationService Reservations => new(Db, Auth);
    public UserService Users => new(Db, Auth);
    public WorkTimeService WorkTime => new(Db, Auth);
    public CashBookService CashBook => new(Db, Auth);
    public CashClosingService CashClosings => new(Db, Auth, Session);
    public CashRegisterIdentityService Registers => new(Db, Auth);
    public BusinessReceiptService BusinessReceipts => new(Db, Auth, Session);
    public DsfinvkExportService Dsfinvk => new(Db, Auth);
    public RestaurantService Restaurants => new(Db, Auth);

    public void Dispose()
    {
        Db.Dispose();
        Connection.Dispose();
    }
}
