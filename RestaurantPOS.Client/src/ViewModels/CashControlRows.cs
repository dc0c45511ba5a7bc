/*
 * UserOption pairs a user id with its display text for selection lists. SaleHistoryRow is one
 * observable row of the sales history, and CashCutRow.Movimientos holds rows of this type.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Client.Helpers;

namespace RestaurantPOS.Client.ViewModels
{
    public class UserOption
    {
        public int Id { get; set; }
        public string Display { get; set; } = "";
    }

    public partial class SaleHistoryRow : ObservableObject
    {
        /// <summary>
        /// Each [ObservableProperty] field produces a public property with change notification, so
        /// this field is seen as SortAt.
        /// </summary>
        [ObservableProperty] private DateTime sortAt;
        [ObservableProperty] private string hora = "";
        [ObservableProperty] private string tipo = "";
        [ObservableProperty] private int venta;
        [ObservableProperty] private string metodoPago = "";
        [ObservableProperty] private string referencia = "";
        [ObservableProperty] private decimal monto;
        [ObservableProperty] private string mesero = "";
        [ObservableProperty] private string cajero = "";
        [ObservableProperty] private decimal totalOrdenado;
    }
}
