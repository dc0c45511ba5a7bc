/*
 * Immutable row records holding chart data for metrics views: bar heights, payment shares with
 * colours, and pie slices carrying WPF geometry.
 */
using System.Windows.Media;

namespace RestaurantPOS.Client.ViewModels;

public sealed record MetricBarRow(string Label, decimal Value, double BarHeight);

public sealed record PaymentMetricRow(string Name, decimal Amount, double Percentage, string Color);

public sealed record ProductPieSliceRow(string Name, decimal Value, string Metric, string Color, Geometry Geometry)
{
    /// <summary>
    /// Only the metric "Cantidad" shows a whole-number unit count, such as 1235 uds; any other
    /// metric shows currency with no decimals, in the current culture.
    /// </summary>
    public string DisplayValue => Metric == "Cantidad" ? $"{Value:N0} uds" : Value.ToString("C0");
}
