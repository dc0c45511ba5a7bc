/*
 * Reprints a closed cash cut. The command takes the selected CashCutRow and collects the order id
 * of every payment recorded against that cut's id. It passes those ids to
 * BuildProductSalesSummaryAsync for the product lines, then hands one CashCutPrintRequest to
 * _cashCutPrintService, mixing the row's stored totals with the freshly counted sales. Any
 * exception along the way ends in an error message box and is not rethrown.
 */
using System.Linq.Expressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Client.Features.Cash;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class CashControlViewModel : ObservableObject
    {
        [RelayCommand]
        private async Task RePrint(object parameter)
        {
            try
            {
                // Any other parameter type makes the command return silently without printing
                // anything.
                if (parameter is not CashCutRow corte)
                    return;

                // An order paid in several payments appears once per payment here; for example,
                // order 7 paid twice gives [7, 7].
                var orderIds = await _context.Payments
                    .AsNoTracking()
                    .Where(p => p.CashRegisterId == corte.Id)
                    .Select(p => p.OrderId)
                    .ToListAsync();

                var productos = await BuildProductSalesSummaryAsync(orderIds, corte.Id);

                // The fallbacks keep the header readable when the row has no register name or
                // closing user. Movements is passed as null here.
                _cashCutPrintService.Print(new CashCutPrintRequest(
                    Title: string.IsNullOrWhiteSpace(corte.Caja)
                        ? "CORTE DE CAJA"
                        : $"CORTE DE {corte.Caja.ToUpperInvariant()}",

                    Date: corte.FechaCierre,

                    User: string.IsNullOrWhiteSpace(corte.UsuarioCierre)
                        ? "Usuario"
                        : corte.UsuarioCierre,

                    TotalSold: corte.TotalVendido,
                    Expected: corte.TotalEsperado,
                    Cash: corte.TotalEfectivo,
                    Card: corte.TotalTarjeta,
                    Counted: corte.TotalContado,
                    Difference: corte.Diferencia,

                    SalesCount: orderIds.Distinct().Count(),
                    Observations: corte.Observaciones,

                    Products: productos,
                    Transfer: corte.TotalTransferencia,

                    Movements: null
                ));
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Error al reimprimir: {ex.Message}",
                    "Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
