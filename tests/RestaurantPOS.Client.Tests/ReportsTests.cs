using Microsoft.Extensions.DependencyInjection;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.ViewModels;
using RestaurantPOS.Core.Interfaces;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The "Reportes" view model as the composition resolves it. Its sales query reads dbo.Refunds over
/// a SqlConnection (T-SQL) and reports failures in a MessageBox, so the day's sales are handed to
/// it here as the query leaves them; paging and the per-user drill-down are the view model's own.
/// </summary>
public sealed class ReportsTests : IDisposable
{
    private readonly ClientDatabase _db = new(services =>
    {
        services.AddSingleton<StationSettingsService>();
        services.AddSingleton<TerminalContext>();
        services.AddSingleton<IAuthenticationService, SecureAuthenticationService>();
        services.AddTransient<ICashDrawerService, CashDrawerService>();
        services.AddTransient<IRestaurantOperationsService, RestaurantOperationsService>();
        services.AddTransient<IRefundService, RefundService>();
    });

    public void Dispose() => _db.Dispose();

    [Fact]
    public void ADaysSalesArePagedAndTheCashiersRowNarrowsThemToThatCashier()
    {
        var day = new DateTime(2026, 5, 8);
        var sales = Enumerable.Range(1, 30).Select(i => new ReportSaleRow
        {
            OrderId = i,
            Folio = i,
            FechaHora = day.AddHours(9).AddMinutes(i * 15),
            Mesero = "Mesero 1",
            Cajero = i % 3 == 0 ? "Luis" : "Ana",
            Total = 100m
        }).OrderByDescending(row => row.FechaHora).ToList();
        var vm = ActivatorUtilities.CreateInstance<ReportsViewModel>(_db.Services);

        vm.Resultados = sales;

        Assert.Equal((2, 25, "Mostrando 1 - 25 de 30"), (vm.TotalPages, vm.ResultadosPagina.Count, vm.PaginationStatus));
        Assert.False(vm.PreviousPageCommand.CanExecute(null));
        vm.NextPageCommand.Execute(null);
        Assert.Equal([5, 4, 3, 2, 1], vm.ResultadosPagina.Select(row => row.OrderId));
        Assert.Equal("Mostrando 26 - 30 de 30", vm.PaginationStatus);
        Assert.False(vm.NextPageCommand.CanExecute(null));
        Assert.True(vm.FirstPageCommand.CanExecute(null));

        vm.PageSize = 50;

        Assert.Equal((1, 1, 30), (vm.CurrentPage, vm.TotalPages, vm.ResultadosPagina.Count));

        vm.SelectUserRow(new UserSalesRow { Tipo = "Cajero", Usuario = "Luis" });

        Assert.Equal("Ventas de Luis", vm.DrillDownTitle);
        Assert.Equal([30, 27, 24, 21, 18, 15, 12, 9, 6, 3], vm.DrillDownSales.Select(row => row.OrderId));
    }
}
