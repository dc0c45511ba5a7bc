/*
 * Date range presets for exports: today, week, month, custom.
 */
namespace RestaurantPOS.Client.ViewModels;

public enum ExportRangePreset
{
    Hoy,
    Semana,
    Mes,
    Personalizado
}
