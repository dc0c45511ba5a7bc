/*
 * Runs an in-process ASP.NET Core host that serves the kitchen display and mobile endpoints over
 * HTTP and SignalR, and works out automatic promotion discounts for order items.
 * EnsureStartedAsync starts the host at most once under a semaphore with a double check and calls
 * StartAsync. StartAsync registers the database contexts and services, builds the app, prepares
 * the schema and publishes the notifier and hub context through static properties. It then adds
 * token middleware and maps the endpoint groups, several of which receive
 * CalculatePromotionsDiscount as a delegate.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using RestaurantPOS.Infrastructure.Services;
using System.Text.Json;
using RestaurantPOS.Client.Features.Kds;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Client.Realtime;
using TableStatus = RestaurantPOS.Core.Models.TableStatus;

namespace RestaurantPOS.Client.KDS;

public static class KdsServerHost
{
	private static IHost? _host;
	/// <summary>
	/// Until StartAsync replaces it with the container's singleton, notifications go to a
	/// NoOpNotifier, so callers can notify before the host exists.
	/// </summary>
	public static IKdsNotifier NotifierInstance { get; private set; } = new NoOpNotifier();
	public static IHubContext<PosHub>? PosHubContext { get; private set; }
	private static Exception? _lastStartError;
	/// <summary>
	/// Single-permit gate that lets only one caller run startup at a time.
	/// </summary>
	private static readonly SemaphoreSlim _startGate = new(1, 1);

	public static event Action<int, TableStatus>? TableStatusChangedLocal;

	/// <summary>
	/// True only after a successful start, because _host is assigned only when StartAsync returns.
	/// </summary>
	public static bool IsRunning => _host is not null;
	public static string? LastStartErrorMessage => _lastStartError?.Message;

	/// <summary>
	/// Lets in-process subscribers react to table status changes without going through SignalR.
	/// </summary>
	public static void RaiseTableStatusChanged(int tableId, TableStatus status)
	{
		TableStatusChangedLocal?.Invoke(tableId, status);
	}

	public static async Task<bool> EnsureStartedAsync(int port = 5099)
	{
		if (_host is not null)
			return true;

		await _startGate.WaitAsync();
		try
		{
			// Checked again after waiting, since another caller may have started the host while
			// this one was blocked.
			if (_host is not null)
				return true;

			try
			{
				_host = await StartAsync(port);
				_lastStartError = null;
				return true;
			}
			catch (Exception ex)
			{
				// The failure is kept so LastStartErrorMessage can report it, and a later
				// successful start clears it.
				_lastStartError = ex;
				// A logging failure is swallowed so the method still returns false.
				try { KdsDebugLogger.Log("KDS start failed: " + ex); } catch { }
				return false;
			}
		}
		finally
		{
			// Released in finally so a failed start does not block later attempts.
			_startGate.Release();
		}
	}

	public static async Task<IHost> StartAsync(int port = 5099)
{
	var builder = WebApplication.CreateBuilder();
	// Listens on all IPv4 interfaces so other devices on the network can reach the endpoints.
	builder.WebHost.UseUrls($"http://0.0.0.0:{port}");

	var conn = KdsConnectionStringService.ResolveRestaurantConnection();
	builder.Services.AddDbContext<RestaurantDbContext>(options => options.UseSqlServer(conn, sqlOptions => sqlOptions.UseCompatibilityLevel(120)));

	// The layout connection is resolved from the restaurant connection string.
	var layoutConn = KdsConnectionStringService.ResolveLayoutConnection(conn);
	builder.Services.AddDbContext<LayoutDbContext>(options => options.UseSqlServer(layoutConn, sqlOptions => sqlOptions.UseCompatibilityLevel(120)));
	builder.Services.AddSignalR().AddJsonProtocol(options =>
	{
		// Hub payloads use camelCase property names.
		options.PayloadSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
	});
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
	var app = builder.Build();
	var inventoryService = app.Services.GetRequiredService<IInventoryService>();
	// The schema is prepared before app.StartAsync, so no request is served against an unprepared
	// database.
	KdsSchemaService.EnsureRuntimeSchema(app.Services);
	NotifierInstance = app.Services.GetRequiredService<IKdsNotifier>();
	PosHubContext = app.Services.GetRequiredService<IHubContext<PosHub>>();
	var kdsToken = KdsTokenProvider.GetToken();
	// Added before the endpoints are mapped, so the token check runs ahead of them in the
	// pipeline.
	app.UseMiddleware<AuthTokenMiddleware>(kdsToken);
	KdsEndpointModules.MapShared(app);
	KdsMapSalonEndpoints.MapLayout(app);
	KdsTableEndpoints.MapLifecycle(app);
	KdsTableEndpoints.MapQueries(app);
	KdsMobileOrderQueryEndpoints.Map(app);
	KdsOrderActionEndpoints.MapStateActions(app, CalculatePromotionsDiscount);
	KdsOrderActionEndpoints.MapPreparationAction(app);
	KdsOrderActionEndpoints.MapSyncQuery(app);
	KdsOrderActionEndpoints.MapItemEdits(app, CalculatePromotionsDiscount);
	KdsOrderActionEndpoints.MapExtrasEdit(app, CalculatePromotionsDiscount);
	KdsOrderActionEndpoints.MapExtrasDiagnostics(app);
	KdsOrderActionEndpoints.MapItemCreation(app, CalculatePromotionsDiscount);
	KdsOrderActionEndpoints.MapMobilePayment(app, CalculatePromotionsDiscount);
	await app.StartAsync();
	return app;
}

	/// <summary>
	/// Returns the total discount for the items, never below zero. Combos run first and consume
	/// units. Buy-X-pay-Y promotions then use up the remaining quantity. Fixed-amount and
	/// percentage promotions read what is left without reducing it.
	/// </summary>
	internal static async Task<decimal> CalculatePromotionsDiscount(List<OrderItem> validItems, RestaurantDbContext db)
	{
		if (validItems.Count == 0) return 0m;

		var now = DateTime.Now;
		var allActive = await KdsPromotionCatalogQueryService.LoadActiveAutomaticAsync(db, now);
		if (allActive.Count == 0) return 0m;

		// Turns each product into a list with one price per unit, sorted highest first, and counts
		// negative quantities as zero. For example, product 7 with 2 units at 5 and 1 unit at 6
		// becomes [6, 5, 5].
		var remainingUnits = validItems
			.GroupBy(item => item.ProductId)
			.ToDictionary(
				group => group.Key,
				group => group.SelectMany(item => Enumerable.Repeat(item.UnitPrice, Math.Max(0, item.Quantity)))
					.OrderByDescending(price => price)
					.ToList());
		var remainingQty = remainingUnits.ToDictionary(pair => pair.Key, pair => pair.Value.Count);
		// Later stages price each product by the first item's unit price.
		var unitPrice = validItems
			.GroupBy(item => item.ProductId)
			.ToDictionary(group => group.Key, group => group.First().UnitPrice);

		decimal totalDiscount = 0;

		// Ranks combos by savings estimated once from the starting units. For example, one unit
		// from {1,2} plus one from {3} at price 10, with units 1:[8] and 3:[6], gives 14 - 10 = 4.
		var comboCandidates = allActive
			.Where(promotion => promotion.Type == PromotionType.Combo)
			.Select(promotion =>
			{
				var groups = PromotionRuleParser.ParseComboGroups(promotion);
				var original = groups.Sum(group => group.ProductIds
					.Where(remainingUnits.ContainsKey)
					.SelectMany(id => remainingUnits[id])
					.OrderByDescending(price => price)
					.Take(group.Quantity)
					.Sum());
				var savings = original - promotion.DiscountValue;
				return (promotion, groups, savings);
			})
			.Where(candidate => candidate.groups.Count > 0)
			.OrderByDescending(candidate => candidate.savings);

		foreach (var candidate in comboCandidates.ToList())
		{
			// Applies the same combo again and again while a full set can still be formed and
			// costs more than the combo price.
			while (true)
			{
				var selectedUnitIds = new List<int>();
				decimal selectedOriginal = 0;
				var complete = true;

				foreach (var group in candidate.groups)
				{
					// Skip leaves out units of a product already picked in this pass, so no unit
					// fills two groups. ThenBy makes ties on price pick the lower product id.
					var selected = group.ProductIds
						.Where(remainingUnits.ContainsKey)
						.SelectMany(id => remainingUnits[id].Skip(selectedUnitIds.Count(taken => taken == id)).Select(price => (id, price)))
						.OrderByDescending(option => option.price)
						.ThenBy(option => option.id)
						.Take(group.Quantity)
						.ToList();
					if (selected.Count < group.Quantity) { complete = false; break; }

					selectedUnitIds.AddRange(selected.Select(option => option.id));
					selectedOriginal += selected.Sum(option => option.price);
				}

				if (!complete || selectedOriginal <= candidate.promotion.DiscountValue) break;

				foreach (var productId in selectedUnitIds)
				{
					// Removing index 0 drops the most expensive unit, which matches the selection
					// because it reads each list from its start.
					remainingUnits[productId].RemoveAt(0);
					remainingQty[productId]--;
				}

				totalDiscount += selectedOriginal - candidate.promotion.DiscountValue;
			}
		}

		foreach (var promotion in allActive.Where(p => p.Type == PromotionType.QuantityBased))
		{
			var productIds = PromotionRuleParser.ParseProductIds(promotion.ApplicableProductIds);
			var buyQuantity = promotion.BuyQuantity;
			var payQuantity = promotion.PayQuantity;
			// Rules whose buy or pay count is not positive, or whose pay count is larger than the
			// buy count, are skipped.
			if (buyQuantity <= 0 || payQuantity <= 0 || payQuantity > buyQuantity) continue;

			foreach (var productId in productIds)
			{
				if (!remainingQty.TryGetValue(productId, out var qty) || qty <= 0) continue;
				if (!unitPrice.TryGetValue(productId, out var price)) continue;

				// Buy 3 pay 2 with 7 units left gives 2 sets, 2 free units and a discount of 2 ×
				// price, leaving 1 unit.
				var sets = qty / buyQuantity;
				var freeUnits = sets * (buyQuantity - payQuantity);
				if (freeUnits <= 0) continue;

				totalDiscount += price * freeUnits;
				remainingQty[productId] -= sets * buyQuantity;
			}
		}

		foreach (var promotion in allActive.Where(p => p.Type == PromotionType.FixedAmountDiscount))
		{
			var productIds = PromotionRuleParser.ParseProductIds(promotion.ApplicableProductIds);
			foreach (var productId in productIds)
			{
				if (!remainingQty.TryGetValue(productId, out var qty) || qty <= 0) continue;
				// The discount value applies once per remaining unit of each listed product.
				totalDiscount += promotion.DiscountValue * qty;
			}
		}

		foreach (var promotion in allActive.Where(p => p.Type == PromotionType.PercentageDiscount))
		{
			var percent = promotion.DiscountValue;
			if (percent <= 0 || percent > 100) continue;

			// An empty product or category set imposes no filter. The category check looks up each
			// product in the database.
			var productIds = PromotionRuleParser.ParseProductIds(promotion.ApplicableProductIds).ToHashSet();
			var categoryIds = PromotionRuleParser.ParseProductIds(promotion.ApplicableCategoryIds).ToHashSet();
			foreach (var (productId, quantity) in remainingQty)
			{
				if (quantity <= 0) continue;
				if (productIds.Count > 0 && !productIds.Contains(productId)) continue;
				if (!unitPrice.TryGetValue(productId, out var price)) continue;

				if (categoryIds.Count > 0)
				{
					var categoryId = await KdsProductCategoryQueryService.GetCategoryIdAsync(db, productId);
					if (!categoryIds.Contains(categoryId)) continue;
				}

				// For example, 10% of 3 units at 4 adds 1.2.
				totalDiscount += price * quantity * percent / 100m;
			}
		}

		return totalDiscount < 0 ? 0 : totalDiscount;
	}

}
