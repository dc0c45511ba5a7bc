/*
 * Backs an administrative dashboard for a chosen date range. LoadAsync validates the dates,
 * fetches an analytics result, and hands it to ApplyResult. ApplyResult fills the bound
 * collections, builds the daily sales bar geometry and category shares, then raises change
 * notifications. LoadAsync then reads live table counts through the metrics service and the
 * database context. Sales, profit and waste targets are read from a JSON file next to the
 * executable when the object is built, and are written back by SaveTargets. Most figures are
 * computed on every read, so every change to their inputs has to go through
 * NotifyCalculatedProperties or the bindings will show stale values.
 */
using System;
using System.Linq;

namespace RestaurantPOS.Client.ViewModels;

public partial class AdminDashboardViewModel : 
    CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly RestaurantPOS.Client.Helpers.IAdminAnalyticsService _analytics;

    private readonly RestaurantPOS.Client.Features.Dashboard.DashboardMetricsService _dashboardMetrics;

    private readonly RestaurantPOS.Infrastructure.Data.RestaurantDbContext _db;

    /// <summary>
    /// The file sits in the application base directory. LoadTargets reads it from the constructor,
    /// and SaveTargets overwrites it.
    /// </summary>
    private readonly string _settingsPath =
        System.IO.Path.Combine(System.AppContext.BaseDirectory,"admin_targets.json");

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// The default range is the last seven days through today. LoadAsync uses only the date part of
    /// both ends.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private System.DateTime _startDate =
        System.DateTime.Today.AddDays(-7);

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private System.DateTime _endDate =
        System.DateTime.Today;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private RestaurantPOS.Client.Helpers.AdminSummaryRow? _summary;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private decimal _salesTarget;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private decimal _profitTarget;

    /// <summary>
    /// A waste limit of 2 percent applies until LoadTargets finds a saved value.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private decimal _wasteLimitPercent =
        2;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _freeTables;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _occupiedTables;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _billOpenTables;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int _totalTables;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isTableStatusAvailable;

    /// <summary>
    /// Net sales as a percentage of the target, clamped to 0–100. Example: sales 750 against a
    /// target of 1000 gives 75, and sales of 1500 gives 100. A target of zero or less gives 0, and
    /// the labels then show "Sin meta".
    /// </summary>
    public decimal SalesProgress =>
        SalesTarget <= 0
            ? 0
            : Math.Clamp(
                (Summary?.NetSales ?? 0)
                / SalesTarget * 100,
                0,
                100);

    public decimal ProfitProgress =>
        ProfitTarget <= 0
            ? 0
            : Math.Clamp(
                (Summary?.GrossProfit ?? 0)
                / ProfitTarget * 100,
                0,
                100);

    /// <summary>
    /// True only when a positive target exists and progress has reached the clamp ceiling, that is,
    /// net sales are at or above the target.
    /// </summary>
    public bool SalesGoalReached =>
        SalesTarget > 0
        && SalesProgress >= 100;

    public bool ProfitGoalReached =>
        ProfitTarget > 0
        && ProfitProgress >= 100;

    /// <summary>
    /// A signed difference that is not clamped. With no target it equals the recorded amount, which
    /// is why the variance labels switch wording when the target is zero or less.
    /// </summary>
    public decimal SalesVariance =>
        (Summary?.NetSales ?? 0)
        - SalesTarget;

    public decimal ProfitVariance =>
        (Summary?.GrossProfit ?? 0)
        - ProfitTarget;

    public string SalesProgressLabel =>
        SalesTarget <= 0
            ? "Sin meta"
            : $"{SalesProgress:N0}%";

    public string ProfitProgressLabel =>
        ProfitTarget <= 0
            ? "Sin meta"
            : $"{ProfitProgress:N0}%";

    public string SalesVarianceLabel =>
        SalesTarget <= 0
            ? "Venta registrada: "
            : "Diferencia: ";

    public string ProfitVarianceLabel =>
        ProfitTarget <= 0
            ? "Utilidad registrada: "
            : "Diferencia: ";

    /// <summary>
    /// Recipe cost as a percentage of net sales, not clamped. Zero sales returns 0 instead of
    /// dividing. The null-forgiving access relies on sales being nonzero only when Summary is not
    /// null.
    /// </summary>
    public decimal FoodCostPercent
    {
        get
        {
            var sales = Summary?.NetSales ?? 0;

            return
                sales == 0
                    ? 0
                    : Summary!.CurrentRecipeCost
                    / sales * 100;
        }
    }

    public decimal WastePercent
    {
        get
        {
            var sales = Summary?.NetSales ?? 0;

            return
                sales == 0
                    ? 0
                    : Summary!.WasteCost
                    / sales * 100;
        }
    }

    /// <summary>
    /// Actual waste percent relative to the limit. Example: waste of 1% against a limit of 2 gives
    /// 50. Waste of 3% clamps to 100, and IsWasteOverLimit turns true.
    /// </summary>
    public decimal WasteProgress =>
        WasteLimitPercent <= 0
            ? 0
            : Math.Clamp(
                WastePercent
                / WasteLimitPercent * 100,
                0,
                100);

    public bool IsWasteOverLimit =>
        WasteLimitPercent > 0
        && WastePercent > WasteLimitPercent;

    public string WasteProgressLabel =>
        WasteLimitPercent <= 0
            ? $"{WastePercent:N1}% · Sin límite"
            : $"{WastePercent:N1}% real";

    /// <summary>
    /// Each table state as a share of TotalTables, not clamped. LoadAsync sets TotalTables to the
    /// sum of the three counts, so the three shares add up to 100 whenever there is at least one
    /// table.
    /// </summary>
    public decimal FreeTableProgress =>
        TotalTables <= 0
            ? 0
            : (decimal)FreeTables
              / TotalTables * 100;

    public decimal OccupiedTableProgress =>
        TotalTables <= 0
            ? 0
            : (decimal)OccupiedTables
              / TotalTables * 100;

    public decimal BillOpenTableProgress =>
        TotalTables <= 0
            ? 0
            : (decimal)BillOpenTables
              / TotalTables * 100;

    /// <summary>
    /// Reads Alerts live but raises no notification of its own. ApplyResult announces its change by
    /// hand.
    /// </summary>
    public int ExceptionCount =>
        Alerts.Count;

    /// <summary>
    /// These plain properties do not notify when set. ApplyResult raises PropertyChanged for each
    /// of them after assigning it.
    /// </summary>
    public bool HasAlerts { get; private set; }

    public bool HasDailySales { get; private set; }

    public bool HasCategorySales { get; private set; }

    /// <summary>
    /// Labels for the five gridlines of the daily chart, from top to bottom. They show "$0" until
    /// the first load.
    /// </summary>
    public string DailyAxisTopLabel { get; private set; } = "$0";

    public string DailyAxisUpperLabel { get; private set; } = "$0";

    public string DailyAxisMiddleLabel { get; private set; } = "$0";

    public string DailyAxisLowerLabel { get; private set; } = "$0";

    public string DailyAxisBottomLabel { get; private set; } = "$0";

    /// <summary>
    /// These bulk collections are replaced wholesale through ReplaceRange on each load.
    /// </summary>
    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.MenuEngineeringRow>
        Menu { get; } = new();

    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.HourPerformanceRow>
        Hours { get; } = new();

    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.StaffPerformanceRow>
        Staff { get; } = new();

    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.ChannelPerformanceRow>
        Channels { get; } = new();

    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.InventoryControlRow>
        Inventory { get; } = new();

    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.TablePerformanceRow>
        Tables { get; } = new();

    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.CustomerPerformanceRow>
        Customers { get; } = new();

    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.SupplierPerformanceRow>
        Suppliers { get; } = new();

    public BulkObservableCollection<
        RestaurantPOS.Client.Helpers.AdminAlertRow>
        Alerts { get; } = new();

    /// <summary>
    /// These three collections are rebuilt item by item with Clear and Add in ApplyResult.
    /// </summary>
    public System.Collections.ObjectModel
        .ObservableCollection<
            DashboardTopProduct>
        TopProducts { get; } = new();

    public System.Collections.ObjectModel
        .ObservableCollection<
            DashboardDailyBar>
        DailySalesChart { get; } = new();

    public System.Collections.ObjectModel
        .ObservableCollection<
            DashboardCategoryShare>
        CategoryShares { get; } = new();

    /// <summary>
    /// The constructor only restores saved targets. No dashboard data appears until LoadAsync runs.
    /// </summary>
    public AdminDashboardViewModel(
        RestaurantPOS.Client.Helpers.IAdminAnalyticsService analytics,
        RestaurantPOS.Client.Features.Dashboard.DashboardMetricsService dashboardMetrics,
        RestaurantPOS.Infrastructure.Data.RestaurantDbContext db)
    {
        this._analytics = analytics;
        this._dashboardMetrics = dashboardMetrics;
        this._db = db;

        this.LoadTargets();
    }

    /// <summary>
    /// The RelayCommand attribute exposes this method as a bindable command.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async System.Threading.Tasks.Task LoadAsync()
    {
        // Reentrancy guard: a second invocation while a load is in progress returns at once.
        if (this.IsLoading)
        {
            return;
        }

        // Only the dates are compared. Equal dates are allowed and select a single day.
        if (this.EndDate.Date < this.StartDate.Date)
        {
            System.Windows.MessageBox.Show(
                "La fecha final no puede ser anterior a la inicial.",
                "Control administrativo");

            return;
        }

        this.IsLoading = true;

        try
        {
            var start = this.StartDate.Date;

            // Makes the end inclusive: for end day D this is one tick before midnight at the start
            // of D+1.
            var end =
                this.EndDate.Date.AddDays(1).AddTicks(-1);

            var result =
                await this._analytics
                    .GetAsync(
                        start,
                        end);

            // Analytics are applied before the table query, so a failure in the table step cannot
            // discard them.
            this.ApplyResult(result);

            // Cleared before the attempt. If the live query fails, the panel is flagged
            // unavailable while the previous counts stay in the properties.
            this.IsTableStatusAvailable = false;

            // Exceptions from the live table query are swallowed here. The availability flag is
            // their only trace.
            try
            {
                var liveTables =
                    await this._dashboardMetrics
                        .LoadAsync(
                            this._db);

                this.FreeTables =
                    liveTables.FreeTables;

                this.OccupiedTables =
                    liveTables.OccupiedTables;

                this.BillOpenTables =
                    liveTables.BillOpenTables;

                // The total is derived from the three counts. Each of these setters triggers
                // NotifyCalculatedProperties through its generated change hook.
                this.TotalTables =
                    liveTables.FreeTables
                    + liveTables.OccupiedTables
                    + liveTables.BillOpenTables;

                this.IsTableStatusAvailable =
                    true;
            }
            catch
            {
            }
        }
        catch (System.Exception ex)
        {
            // Failures from the analytics call or from ApplyResult end up here. GetBaseException
            // unwraps to the innermost exception's message.
            System.Windows.MessageBox.Show(
                ex.GetBaseException().Message,
                "Control administrativo",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, so the reentrancy guard never stays stuck.
            this.IsLoading = false;
        }
    }

    /// <summary>
    /// Copies the result into the view model. It then derives top products, the daily chart and
    /// category shares, and finally raises notifications for everything that is not auto-notifying.
    /// </summary>
    private void ApplyResult(
        RestaurantPOS.Client.Helpers.AdminAnalyticsResult result)
    {
        // Summary has no change hook. Its dependent figures are refreshed by
        // NotifyCalculatedProperties at the end of this method.
        this.Summary = result.Summary;

        Replace(this.Menu, result.Menu);

        Replace(this.Hours, result.Hours);

        Replace(this.Staff, result.Staff);

        Replace(this.Channels, result.Channels);

        Replace(this.Inventory, result.Inventory);

        Replace(this.Tables, result.Tables);

        Replace(this.Customers, result.Customers);

        Replace(this.Suppliers, result.Suppliers);

        Replace(this.Alerts, result.Alerts);

        this.HasAlerts =
            result.Alerts.Count > 0;

        this.TopProducts.Clear();

        // Takes the five best sellers by quantity, ranked 1 to 5. Ties keep their source order
        // because OrderByDescending is stable.
        var rank = 1;

        foreach (
            var item
            in result.Menu
                .OrderByDescending(
                    x => x.Quantity)
                .Take(5))
        {
            this.TopProducts.Add(
                new DashboardTopProduct(
                    rank++,
                    item.Product,
                    item.Quantity,
                    item.Revenue));
        }

        // The maximum is floored at 0 and the minimum capped at 0, so with no days, or no sales on
        // one side, that side is 0. Example: sales of −200, 500 and 300 give a maximum of 500 and
        // a minimum of −200.
        var maximumDailySales =
            result.DailySales.Count == 0
                ? 0
                : result.DailySales.Max(
                    x => Math.Max(0, x.NetSales));

        var minimumDailySales =
            result.DailySales.Count == 0
                ? 0
                : result.DailySales.Min(
                    x => Math.Min(0, x.NetSales));

        var hasNegativeDailySales =
            minimumDailySales < 0;

        // With negatives, the axis has two steps above zero and two below, so the step is sized
        // from twice the larger magnitude. Example: max(500, 200) × 2 = 1000, which yields a step
        // of 500, a top of 1000 and a bottom of −1000. For positives only, a maximum of 500 gives
        // a step of 200 and a top of 800.
        var axisStep =
            GetDailyAxisStep(
                Math.Max(
                    maximumDailySales,
                    Math.Abs(minimumDailySales))
                * (hasNegativeDailySales ? 2 : 1));

        var axisMaximum =
            axisStep
            * (hasNegativeDailySales
                ? 2
                : 4);

        var axisMinimum =
            hasNegativeDailySales
                ? -axisStep * 2
                : 0;

        var axisRange =
            axisMaximum
            - axisMinimum;

        // Distance from the top of the 148-unit plot area down to the zero line. It is 74 for the
        // mixed example and 148 when all sales are non-negative. A zero range puts the baseline at
        // the bottom.
        var zeroHeight =
            axisRange <= 0
                ? 148
                : axisMaximum
                  / axisRange
                  * 148;

        // Whole-currency format once either end reaches 1000 in magnitude, otherwise two decimals.
        // The symbol follows the current culture.
        var axisFormat =
            axisMaximum >= 1000
            || axisMinimum <= -1000
                ? "C0"
                : "C2";

        // A positive-only axis reads 4, 3, 2, 1 and 0 steps. A mixed axis reads 2, 1, 0, −1 and −2
        // steps.
        this.DailyAxisTopLabel =
            axisMaximum.ToString(axisFormat);

        this.DailyAxisUpperLabel =
            (hasNegativeDailySales
                ? axisStep
                : axisStep * 3)
            .ToString(axisFormat);

        this.DailyAxisMiddleLabel =
            (hasNegativeDailySales
                ? 0
                : axisStep * 2)
            .ToString(axisFormat);

        this.DailyAxisLowerLabel =
            (hasNegativeDailySales
                ? -axisStep
                : axisStep)
            .ToString(axisFormat);

        this.DailyAxisBottomLabel =
            axisMinimum.ToString(axisFormat);

        this.DailySalesChart.Clear();

        foreach (
            var item
            in result.DailySales)
        {
            // Bar height is proportional to the absolute sales over the range. Positive bars end
            // at the zero line, and negative bars start there. The bottom margin fills the rest of
            // the 148 units, floored at 0. Example with a range of 2000 and zero at 74: 500 gives
            // height 37, top 37, bottom 74. −200 gives height 14.8, top 74, bottom 59.2.
            var barHeight =
                axisRange <= 0
                    ? 0
                    : Math.Abs(item.NetSales)
                      / axisRange
                      * 148;

            var topSpace =
                item.NetSales >= 0
                    ? zeroHeight
                      - barHeight
                    : zeroHeight;

            var bottomSpace =
                Math.Max(
                    0,
                    148
                    - topSpace
                    - barHeight);

            // The day label and the tooltip are formatted with the current culture.
            this.DailySalesChart.Add(
                new DashboardDailyBar(
                    item.Date.ToString(
                        "dd MMM"),
                    item.NetSales,
                    (double)barHeight,
                    new System.Windows.Thickness(
                        0,
                        (double)topSpace,
                        0,
                        (double)bottomSpace),
                    item.NetSales < 0,
                    $"{item.Date:d}: {item.NetSales:C}"));
        }

        this.HasDailySales =
            result.DailySales.Count > 0;

        // Only positive category sales form the denominator, so losses do not inflate anyone's
        // share. Example: sales of 300, 100 and −50 give a total of 400 and shares of 75, 25 and
        // −12.5.
        var categoryTotal =
            result.CategorySales.Sum(
                x =>
                    Math.Max(
                        0,
                        x.NetSales));

        this.CategoryShares.Clear();

        foreach (
            var item
            in result.CategorySales)
        {
            this.CategoryShares.Add(
                new DashboardCategoryShare(
                    item.Category,
                    item.Quantity,
                    item.NetSales,
                    categoryTotal <= 0
                        ? 0
                        : item.NetSales
                            / categoryTotal
                            * 100));
        }

        this.HasCategorySales =
            this.CategoryShares.Count > 0;

        // Refreshes the figures that depend on Summary, then the plain properties assigned above.
        this.NotifyCalculatedProperties();

        this.OnPropertyChanged(
            nameof(this.ExceptionCount));

        this.OnPropertyChanged(
            nameof(this.HasAlerts));

        this.OnPropertyChanged(
            nameof(this.HasDailySales));

        this.OnPropertyChanged(
            nameof(this.HasCategorySales));

        this.OnPropertyChanged(
            nameof(
                this.DailyAxisTopLabel));

        this.OnPropertyChanged(
            nameof(
                this.DailyAxisUpperLabel));

        this.OnPropertyChanged(
            nameof(
                this.DailyAxisMiddleLabel));

        this.OnPropertyChanged(
            nameof(
                this.DailyAxisLowerLabel));

        this.OnPropertyChanged(
            nameof(
                this.DailyAxisBottomLabel));
    }

    /// <summary>
    /// Targets are already live in their properties. This command validates them, persists them by
    /// overwriting the file, and confirms. Zero is accepted and means "no target".
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void SaveTargets()
    {
        if (this.SalesTarget < 0
            || this.ProfitTarget < 0
            || this.WasteLimitPercent < 0)
        {
            System.Windows.MessageBox.Show(
                "Las metas no pueden ser negativas.",
                "Control administrativo");

            return;
        }

        try
        {
            System.IO.File.WriteAllText(
                this._settingsPath,
                System.Text.Json.JsonSerializer.Serialize(
                    new TargetSettings(
                        this.SalesTarget,
                        this.ProfitTarget,
                        this.WasteLimitPercent)));

            this.NotifyCalculatedProperties();

            System.Windows.MessageBox.Show(
                "Metas guardadas.",
                "Control administrativo",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            // On a write failure the message is shown, and the unsaved values stay in memory.
            System.Windows.MessageBox.Show(
                ex.Message,
                "Control administrativo",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A missing file keeps the defaults. Any read or parse error is swallowed, leaving the
    /// defaults or whatever was assigned before the failure. A file containing JSON null returns
    /// early.
    /// </summary>
    private void LoadTargets()
    {
        try
        {
            if (!System.IO.File.Exists(
                this._settingsPath))
            {
                return;
            }

            var settings =
                System.Text.Json.JsonSerializer
                    .Deserialize<
                        TargetSettings>(
                        System.IO.File.ReadAllText(
                            this._settingsPath));

            if (settings is null)
            {
                return;
            }

            // Each assignment fires its change hook, which refreshes the dependent figures.
            this.SalesTarget =
                settings.SalesTarget;

            this.ProfitTarget =
                settings.ProfitTarget;

            this.WasteLimitPercent =
                settings.WasteLimitPercent;
        }
        catch
        {
        }
    }

    /// <summary>
    /// The ObservableProperty generator calls these hooks after the value changes. Each one
    /// refreshes every computed figure, because several of them read these inputs.
    /// </summary>
    partial void OnSalesTargetChanged(
        decimal value)
    {
        this.NotifyCalculatedProperties();
    }

    partial void OnProfitTargetChanged(
        decimal value)
    {
        this.NotifyCalculatedProperties();
    }

    partial void OnWasteLimitPercentChanged(
        decimal value)
    {
        this.NotifyCalculatedProperties();
    }

    partial void OnFreeTablesChanged(
        int value)
    {
        this.NotifyCalculatedProperties();
    }

    partial void OnOccupiedTablesChanged(
        int value)
    {
        this.NotifyCalculatedProperties();
    }

    partial void OnBillOpenTablesChanged(
        int value)
    {
        this.NotifyCalculatedProperties();
    }

    partial void OnTotalTablesChanged(
        int value)
    {
        this.NotifyCalculatedProperties();
    }

    /// <summary>
    /// Lists every computed property that reads a target, Summary or a table count. A new computed
    /// property has to be added here or its bindings will not refresh.
    /// </summary>
    private void NotifyCalculatedProperties()
    {
        this.OnPropertyChanged(
            nameof(
                this.SalesProgress));

        this.OnPropertyChanged(
            nameof(
                this.SalesProgressLabel));

        this.OnPropertyChanged(
            nameof(
                this.SalesGoalReached));

        this.OnPropertyChanged(
            nameof(
                this.ProfitProgress));

        this.OnPropertyChanged(
            nameof(
                this.ProfitProgressLabel));

        this.OnPropertyChanged(
            nameof(
                this.ProfitGoalReached));

        this.OnPropertyChanged(
            nameof(
                this.SalesVariance));

        this.OnPropertyChanged(
            nameof(
                this.SalesVarianceLabel));

        this.OnPropertyChanged(
            nameof(
                this.ProfitVariance));

        this.OnPropertyChanged(
            nameof(
                this.ProfitVarianceLabel));

        this.OnPropertyChanged(
            nameof(
                this.FoodCostPercent));

        this.OnPropertyChanged(
            nameof(
                this.WastePercent));

        this.OnPropertyChanged(
            nameof(
                this.WasteProgress));

        this.OnPropertyChanged(
            nameof(
                this.WasteProgressLabel));

        this.OnPropertyChanged(
            nameof(
                this.IsWasteOverLimit));

        this.OnPropertyChanged(
            nameof(
                this.FreeTableProgress));

        this.OnPropertyChanged(
            nameof(
                this.OccupiedTableProgress));

        this.OnPropertyChanged(
            nameof(
                this.BillOpenTableProgress));
    }

    /// <summary>
    /// Delegates to ReplaceRange so that each collection is swapped in a single operation.
    /// </summary>
    private static void Replace<T>(
        BulkObservableCollection<T> target,
        System.Collections.Generic.IEnumerable<T> values)
    {
        target.ReplaceRange(
            values);
    }

    /// <summary>
    /// Rounds a quarter of the maximum up to 1, 2, 5 or 10 times a power of ten, so four steps
    /// always cover the maximum. Example: 3700 gives a raw step of 925 and a magnitude of 100. That
    /// normalizes to 9.25, which rounds up to 10, for a step of 1000 and an axis of 4000. A
    /// non-positive input returns 0, which collapses the axis range to 0.
    /// </summary>
    private static decimal GetDailyAxisStep(
        decimal maximum)
    {
        if (maximum <= 0)
        {
            return 0;
        }

        var rawStep =
            maximum / 4m;

        var magnitude =
            (decimal)Math.Pow(
                10,
                Math.Floor(
                    Math.Log10(
                        (double)rawStep)));

        var normalized =
            rawStep / magnitude;

        var niceNormalized =
            normalized <= 1
                ? 1
                : normalized <= 2
                    ? 2
                    : normalized <= 5
                        ? 5
                        : 10;

        return
            niceNormalized
            * magnitude;
    }

    /// <summary>
    /// Defines the shape of the settings file. System.Text.Json uses these property names as the
    /// JSON keys by default.
    /// </summary>
    private sealed record TargetSettings(
        decimal SalesTarget,
        decimal ProfitTarget,
        decimal WasteLimitPercent);
}
