/*
 * Drives the cash screen's view model against an in-memory database. The first test closes a shift
 * through the cash service with a known shortfall, adds paid sales around that cut, logs in, and
 * checks the totals, movement rows and cut history that the view model loads. The second test logs
 * in two cashiers with different section lists and checks which cash actions each view model
 * grants. Entities are saved through ClientDatabase.Save, and each view model gets its own context
 * from CashControl. A login comes before each LoadAsync, since the loaded permissions and figures
 * follow the user logged in at that point.
 */
using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The "Caja" screen's view model, built as NavigationViewFactory builds it. Its commands ask
/// through InputBoxWindow/MessageBox (WPF) and the open shift's figures read dbo.Refunds through
/// T-SQL, so the shift is opened, moved and closed here through the service those commands call;
/// the view model then shows the screen between shifts. The tests share the per-user settings files.
/// </summary>
[Collection("Client app data")]
public sealed class CashControlTests : IDisposable
{
    /// <summary>
    /// Authentication and the settings services are singletons, so the user logged in through
    /// Services is the one every view model built by CashControl sees. The cash drawer, operations
    /// and refund services are transient and are built anew on each resolve.
    /// </summary>
    private readonly ClientDatabase _db = new(services =>
    {
        services.AddSingleton<StationSettingsService>();
        services.AddSingleton<TerminalContext>();
        services.AddSingleton<OfflineOutboxService>();
        services.AddSingleton<OperationSettingsService>();
        services.AddSingleton<IAuthenticationService, SecureAuthenticationService>();
        services.AddTransient<ICashDrawerService, CashDrawerService>();
        services.AddTransient<IRestaurantOperationsService, RestaurantOperationsService>();
        services.AddTransient<IRefundService, RefundService>();
    });

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task AfterAShiftWithAWithdrawalIsClosedTheScreenOffersANewShiftShowsLaterSalesAndTheCutWithItsDifference()
    {
        var admin = User("ana", "Ana López", UserRole.Admin);
        var caja1 = new Terminal { Code = "CAJA1", Name = "Caja 1" };
        var caja2 = new Terminal { Code = "CAJA2", Name = "Caja 2" };
        // Save sets the generated ids, which the shift, the payments and the terminal tabs below
        // rely on.
        _db.Save(admin, caja1, caja2);
        // The shift is opened, moved and closed in its own context, which is disposed before the
        // view model loads, so the view model reads the closed cut from the database.
        using (var context = _db.NewContext())
        {
            // What AbrirTurno, RetirarDinero and RealizarCorte hand to the service: fund 500,
            // withdrawal 120, 370 counted against 380 expected.
            var cash = new CashRegisterOperationsService(context);
            var register = await cash.OpenShiftAsync(caja1, admin.Id, 500m);
            await cash.RegisterMovementAsync(register, caja1, CashDrawerMovementType.Withdrawal, 120m, "Proveedor", admin.Id, admin.Id);
            // Only the fund of 500 and the withdrawal of 120 are given, so the expected cash is
            // 380. The count of 370 against it gives a difference of -10, the figures the history
            // asserts later.
            var expected = CashCutCalculationService.CalculateExpectedCash(500m, 0m, 0m, 120m);
            await cash.CloseShiftAsync(new CashShiftCloseRequest(register.Id, caja1, admin.Id, 370m, 0m, 0m, 0m, 0m,
                expected, CashCutCalculationService.CalculateDifference(370m, expected), "Cierre", []));
        }
        // Three hours back, this sale falls before the cut just closed and must stay out of the
        // totals below.
        var beforeCut = Paid(caja1, "Efectivo", 60m, cash: 60m, at: DateTime.Now.AddHours(-3));
        var card = Paid(caja1, "Tarjeta", 80m, card: 80m, folio: "A-0012", reference: "VOUCH-9");
        // One second ahead of the card sale, so the two times differ, and the expected rows list
        // this newer sale first. It is paid with 150 cash for a 120 sale, leaving 30 in change.
        var cashSale = Paid(caja1, "Efectivo", 120m, cash: 150m, at: DateTime.Now.AddSeconds(1));
        _db.Save(beforeCut, card, cashSale);
        // This is the password that User hashes for every account; logging in must happen before
        // LoadAsync.
        await _db.Services.GetRequiredService<IAuthenticationService>().LoginAsync("ana", "clave-segura-1");

        var vm = CashControl();
        await vm.LoadAsync();

        // Two terminals give two tabs, so the tab strip shows, and CAJA1 (the terminal the shift
        // was closed on) is the one selected.
        Assert.Equal(["Caja 1", "Caja 2"], vm.TerminalTabs.Select(tab => tab.Display));
        Assert.True(vm.ShowTerminalTabs);
        Assert.Equal("CAJA1", vm.SelectedTerminalTab.Code);
        // The only shift is closed, so no register is open and the open-shift button is offered.
        Assert.False(vm.HasOpenRegister);
        Assert.True(vm.ShowOpenShiftButton);
        // Sales since the cut that no shift holds yet; the cash one counts without its change.
        Assert.Equal((200m, 120m, 80m, 0m, 120m),
            (vm.TotalVendido, vm.TotalEfectivo, vm.TotalTarjeta, vm.FondoInicial, vm.TotalEsperado));
        Assert.Equal(["Efectivo", "Tarjeta"], vm.Movimientos.Select(row => row.MetodoPago));
        Assert.Equal("A-0012 | Ref: VOUCH-9", vm.Movimientos[1].Referencia);

        // Running the history command with a null parameter hides the cut panel and fills the
        // history with the one cut closed above.
        await vm.MostrarHistorialCommand.ExecuteAsync(null);

        Assert.False(vm.IsCutVisible);
        var cut = Assert.Single(vm.HistorialCortes);
        // The cut carries the terminal code and the closing user's full name, not the username,
        // with the 500, 380, 370 and -10 from the close.
        Assert.Equal(("CAJA1", "Ana López", 500m, 380m, 370m, -10m, -10m),
            (cut.Caja, cut.UsuarioCierre, cut.FondoInicial, cut.TotalEsperado, cut.TotalContado, cut.Diferencia, cut.DiferenciaEfectivo));
        Assert.Equal(-10m, vm.HistorialDiferencia);
    }

    [Fact]
    public async Task ACashierSeesOnlyTheCashActionsTheUserRecordGrantsAndNoneWithoutCashSections()
    {
        // Sections are split on semicolons. The odd spacing and casing of caja.verhistorial still
        // grant the history, so entries are trimmed and matched regardless of case.
        var configured = User("caro", "Carolina", UserRole.Cashier, "Ventas;Caja; caja.verhistorial ;Caja.Movimientos");
        // Only general sections: Caja on its own grants none of the cash actions checked below.
        var older = User("beto", "Alberto", UserRole.Cashier, "Ventas;Caja");
        _db.Save(configured, older, new Terminal { Code = "CAJA1", Name = "Caja 1" });
        var auth = _db.Services.GetRequiredService<IAuthenticationService>();

        // Both logins go through the same singleton service. The granted view model is loaded
        // before beto logs in, yet its flags still show Carolina's afterwards, so they are fixed
        // at load time.
        await auth.LoginAsync("caro", "clave-segura-1");
        var granted = CashControl();
        await granted.LoadAsync();
        await auth.LoginAsync("beto", "clave-segura-1");
        var none = CashControl();
        await none.LoadAsync();

        // History and movements are granted, and CanManageCashActions follows from movements
        // alone; expected amounts, cut result, performing a cut and opening the drawer stay
        // denied.
        Assert.Equal((true, false, false, false, false, true, true),
            (granted.CanViewCashHistory, granted.CanViewExpectedAmounts, granted.CanViewCutResult, granted.CanPerformCashCut,
             granted.CanOpenCashDrawer, granted.CanManageCashMovements, granted.CanManageCashActions));
        // Without an open shift the movement buttons stay hidden; the open-shift button stays.
        Assert.Equal((false, true, true), (granted.CanShowMovementButtons, granted.CanShowCashMovementPanel, granted.CanShowCashActions));
        Assert.Equal((false, false, false, false, false, false, false),
            (none.CanViewCashHistory, none.CanViewExpectedAmounts, none.CanViewCutResult, none.CanPerformCashCut,
             none.CanOpenCashDrawer, none.CanManageCashMovements, none.CanManageCashActions));
    }

    /// <summary>As NavigationViewFactory builds it for "Caja".</summary>
    private CashControlViewModel CashControl()
    {
        // Each call takes a new context from the transient registration, so a view model never
        // shares tracked entities with the contexts the test saved through.
        var services = _db.Services;
        return new CashControlViewModel(
            _db.NewContext(),
            services.GetRequiredService<IAuthenticationService>(),
            services.GetRequiredService<TerminalContext>(),
            services.GetRequiredService<OfflineOutboxService>(),
            services.GetRequiredService<ICashDrawerService>(),
            services.GetRequiredService<IRefundService>(),
            services.GetRequiredService<OperationSettingsService>());
    }

    /// <summary>
    /// Every account gets the same password hash, which the LoginAsync calls rely on. A null
    /// sections value leaves CashierAllowedSections unset, as for the admin.
    /// </summary>
    private static User User(string username, string name, UserRole role, string? sections = null) =>
        new() { Username = username, FullName = name, Role = role, PasswordHash = PasswordSecurity.Hash("clave-segura-1"), CashierAllowedSections = sections };

    private Payment Paid(Terminal terminal, string method, decimal amount, decimal cash = 0m, decimal card = 0m,
        string? folio = null, string? reference = null, DateTime? at = null)
    {
        // Each payment gets its own waiter with a random six-character suffix, so repeated calls
        // don't reuse a username. The order needs the saved user's id.
        var waiter = new User { Username = "m" + Guid.NewGuid().ToString("N")[..6], FullName = "Mesero", Role = UserRole.Waiter };
        _db.Save(waiter);
        // The order is not saved here; EF adds it along with the payment when Save receives the
        // payment. CreatedAt defaults to local DateTime.Now, the same clock the sale times above
        // use.
        return new Payment
        {
            Order = new Order { UserId = waiter.Id, Status = OrderStatus.Paid, Total = amount, Subtotal = amount },
            TerminalId = terminal.Id,
            TerminalCodeSnapshot = terminal.Code,
            PaymentMethod = method,
            Amount = amount,
            CashAmount = cash,
            CardAmount = card,
            LocalFolioText = folio,
            ReferenceFolio = reference,
            CreatedAt = at ?? DateTime.Now
        };
    }
}
