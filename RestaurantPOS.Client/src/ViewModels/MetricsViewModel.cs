/*
 * Loads restaurant metrics for a date range and turns them into bindable collections for tables
 * and charts. LoadMetricsAsync awaits each service and database query in turn. It then switches to
 * the UI dispatcher to replace the collections and call BuildCharts. BuildCharts derives daily and
 * hourly bars, a payment mix and two product pies, using FillBars, AddPayment and BuildPie, with
 * CreatePieGeometry drawing each pie slice. IsLoading is shared state that blocks overlapping
 * loads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Interfaces;
using RestaurantPOS.Infrastructure.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class MetricsViewModel : ObservableObject
    {
        private readonly IMetricsService _metricsService;
        private readonly IRestaurantOperationsService _operations;
        private readonly IAdminAnalyticsService _adminAnalytics;
        private readonly RestaurantDbContext _db;
        /// <summary>
        /// The default range is the last 30 days up to now; loading uses only the date parts of
        /// both ends.
        /// </summary>
        [ObservableProperty] private DateTime _startDate = DateTime.Now.AddDays(-30);
        [ObservableProperty] private DateTime _endDate = DateTime.Now;
        [ObservableProperty] private MetricsSummary _summary;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private OperationalMetricRow _operational;

        public BulkObservableCollection<ProductCostMetric> ProductCosts { get; } = new();
        public BulkObservableCollection<IngredientConsumptionMetric> IngredientConsumptions { get; } = new();
        public BulkObservableCollection<StockAlertMetric> StockAlerts { get; } = new();
        public BulkObservableCollection<TopProductMetric> TopProducts { get; } = new();
        public BulkObservableCollection<MetricBarRow> DailySales { get; } = new();
        public BulkObservableCollection<MetricBarRow> HourlySales { get; } = new();
        public BulkObservableCollection<PaymentMetricRow> PaymentMix { get; } = new();
        public BulkObservableCollection<ProductPieSliceRow> ProductRevenueSlices { get; } = new();
        public BulkObservableCollection<ProductPieSliceRow> ProductQuantitySlices { get; } = new();
        public BulkObservableCollection<MenuEngineeringRow> MenuEngineering { get; } = new();

        public MetricsViewModel(IMetricsService metricsService, IRestaurantOperationsService operations,
            IAdminAnalyticsService adminAnalytics, RestaurantDbContext db)
        {
            _metricsService = metricsService;
            _operations = operations;
            _adminAnalytics = adminAnalytics;
            _db = db;
        }

        [RelayCommand]
        public async Task LoadMetricsAsync()
        {
            // A call made while a load is still running returns at once instead of queuing a
            // second load.
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                // This moves the end to the last tick of EndDate's day, so the inclusive
                // comparisons cover that whole day: an EndDate of 5 March 14:00 becomes 5 March
                // 23:59:59.9999999.
                var effectiveEndDate = EndDate.Date.AddDays(1).AddTicks(-1);
                var summary = await _metricsService.GetSummaryAsync(StartDate.Date, effectiveEndDate);
                Operational = await _operations.GetOperationalMetricsAsync(StartDate.Date, effectiveEndDate);
                var productCosts = await _metricsService.GetProductCostsAsync();
                var consumption = await _metricsService.GetIngredientConsumptionAsync(StartDate.Date, effectiveEndDate);
                var alerts = await _metricsService.GetStockAlertsAsync();
                var topProducts = await _metricsService.GetTopProductsAsync(StartDate.Date, effectiveEndDate);
                var menuEngineering = await _adminAnalytics.GetMenuEngineeringAsync(StartDate.Date, effectiveEndDate);
                // Cost is the sum of the menu engineering rows' Cost, and profit is total sales
                // minus that sum: sales of 1000 and costs of 400 give a profit of 600.
                summary.EstimatedCost = menuEngineering.Sum(row => row.Cost);
                summary.EstimatedProfit = summary.TotalSales - summary.EstimatedCost;
                Summary = summary;
                // The query keeps payments in the range whose order status, cast to int, equals 3,
                // and projects only the five fields BuildCharts reads.
                var payments = await _db.Payments.AsNoTracking()
                    .Where(p => p.CreatedAt >= StartDate.Date && p.CreatedAt <= effectiveEndDate && (int)p.Order!.Status == 3)
                    .Select(p => new { p.CreatedAt, p.Amount, p.CashAmount, p.CardAmount, p.TransferAmount }).ToListAsync();
                // The bound collections are replaced on the dispatcher thread, after all queries
                // have finished.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ProductCosts.ReplaceRange(productCosts);
                    IngredientConsumptions.ReplaceRange(consumption);
                    StockAlerts.ReplaceRange(alerts);
                    TopProducts.ReplaceRange(topProducts);
                    MenuEngineering.ReplaceRange(menuEngineering);
                    BuildCharts(payments, topProducts);
                });
            }
            catch (InvalidOperationException ex) when (ex.Message?.IndexOf("connection is closed", StringComparison.OrdinalIgnoreCase) >= 0) { }
            finally { IsLoading = false; }
        }

        /// <summary>
        /// The payments arrive as anonymous objects typed dynamic, so every field is cast before it
        /// is grouped or summed.
        /// </summary>
        private void BuildCharts(IEnumerable<dynamic> payments, IEnumerable<TopProductMetric> topProducts)
        {
            var list = payments.ToList();
            // Groups by calendar day in date order, labelled like "05 Mar", and sums Amount for
            // each day.
            var daily = list.GroupBy(p => ((DateTime)p.CreatedAt).Date).OrderBy(g => g.Key)
                .Select(g => (g.Key.ToString("dd MMM"), g.Sum((dynamic x) => (decimal)x.Amount))).ToList();
            // Groups by hour of day across the whole range, so 14:00 combines every day's 2 pm
            // payments, and hours with no payments get no bar.
            var hourly = list.GroupBy(p => (int)((DateTime)p.CreatedAt).Hour).OrderBy(g => g.Key)
                .Select(g => ($"{g.Key:00}:00", g.Sum((dynamic x) => (decimal)x.Amount))).ToList();
            FillBars(DailySales, daily, 150);
            FillBars(HourlySales, hourly, 130);
            var cash = list.Sum((dynamic p) => (decimal)p.CashAmount);
            var card = list.Sum((dynamic p) => (decimal)p.CardAmount);
            var transfer = list.Sum((dynamic p) => (decimal)p.TransferAmount);
            // Any part of Amount not covered by the split fields counts as cash, floored at zero
            // per payment: an Amount of 100 with 60 on card leaves 40 of extra cash.
            var remainingCash = list.Sum((dynamic p) => Math.Max(0m, (decimal)p.Amount - (decimal)p.CashAmount - (decimal)p.CardAmount - (decimal)p.TransferAmount));
            var total = cash + card + transfer + remainingCash;
            // PaymentMix is cleared and filled one row at a time, always with three rows in fixed
            // order.
            PaymentMix.Clear();
            AddPayment("Efectivo", cash + remainingCash, total, "#2E7D32");
            AddPayment("Tarjeta", card, total, "#1565C0");
            AddPayment("Transferencia", transfer, total, "#7B1FA2");
            // Only the first six products are charted, matching the six colors in BuildPie.
            var products = topProducts.Take(6).ToList();
            BuildPie(ProductRevenueSlices, products, p => p.Revenue, "Ingresos");
            BuildPie(ProductQuantitySlices, products, p => p.QuantitySold, "Cantidad");
        }

        /// <summary>
        /// Scales each bar against the largest value, with a floor of 8. With a max of 200 and
        /// maxHeight 150, a value of 50 gets 37.5, and a value of 5 gets 3.75, raised to 8. A zero
        /// max gives height 0 for every row.
        /// </summary>
        private static void FillBars(BulkObservableCollection<MetricBarRow> target, IEnumerable<(string Label, decimal Value)> source, double maxHeight)
        {
            var rows = source.ToList();
            var maximum = rows.Count == 0 ? 0 : rows.Max(x => x.Value);
            target.ReplaceRange(rows.Select(row => new MetricBarRow(row.Label, row.Value, maximum == 0 ? 0 : Math.Max(8, (double)(row.Value / maximum) * maxHeight))));
        }

        private void AddPayment(string name, decimal amount, decimal total, string color)
        {
            // The share is a percentage of total, and a zero total yields 0 so that no division
            // happens.
            PaymentMix.Add(new PaymentMetricRow(name, amount, total == 0 ? 0 : (double)(amount / total * 100), color));
        }

        /// <summary>
        /// Slices start at -90 degrees, the top of the circle since WPF's y axis points down, and
        /// each one continues where the last ended. Each sweep is value/total*360, so values 30 and
        /// 10 give 270 and 90 degrees.
        /// </summary>
        private static void BuildPie(BulkObservableCollection<ProductPieSliceRow> target, List<TopProductMetric> products, Func<TopProductMetric, decimal> selector, string metric)
        {
            var total = products.Sum(selector);
            // The color index wraps modulo the palette length.
            var colors = new[] { "#0F766E", "#2563EB", "#7C3AED", "#EA580C", "#DB2777", "#64748B" };
            var start = -90.0;
            var slices = new List<ProductPieSliceRow>();
            for (var i = 0; i < products.Count; i++)
            {
                var value = selector(products[i]);
                var sweep = total == 0 ? 0 : (double)(value / total * 360);
                slices.Add(new ProductPieSliceRow(products[i].ProductName, value, metric, colors[i % colors.Length], CreatePieGeometry(90, 78, start, sweep)));
                start += sweep;
            }
            target.ReplaceRange(slices);
        }

        private static Geometry CreatePieGeometry(double center, double radius, double startAngle, double sweep)
        {
            // The same center value is used for x and y, so the pie sits in a square area whose
            // side is twice center.
            Point PointAt(double e, double r, double angle)
            {
                var radians = angle * Math.PI / 180;
                return new Point(e + r * Math.Cos(radians), e + r * Math.Sin(radians));
            }
            // An empty sweep draws nothing. A near-full sweep becomes a circle, because an arc
            // whose start and end points coincide would draw nothing.
            if (sweep <= 0) return Geometry.Empty;
            if (sweep >= 359.99) return new EllipseGeometry(new Point(center, center), radius, radius);
            var start = PointAt(center, radius, startAngle);
            var end = PointAt(center, radius, startAngle + sweep);
            var figure = new PathFigure { StartPoint = new Point(center, center), IsClosed = true };
            figure.Segments.Add(new LineSegment(start, true));
            // isLargeArc must be set above 180 degrees, or WPF would pick the shorter arc between
            // the same two points.
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, sweep > 180,
                SweepDirection.Clockwise, true));
            return new PathGeometry(new[] { figure });
        }
    }
}
