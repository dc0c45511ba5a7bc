using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RestaurantPOS.Client.ViewModels
{
    /// <summary>
    /// A closed cash shift in the cut history. Movimientos is filled on first expand
    /// (HasDetailsLoaded) and exported to Excel with the cut.
    /// </summary>
    public partial class CashCutRow : ObservableObject
    {
        public int Id { get; set; }
        public string Caja { get; set; } = string.Empty;
        public DateTime FechaApertura { get; set; }
        public DateTime FechaCierre { get; set; }
        public string UsuarioApertura { get; set; } = string.Empty;
        public string UsuarioCierre { get; set; } = string.Empty;
        public decimal FondoInicial { get; set; }
        public decimal TotalVendido { get; set; }
        public decimal TotalEfectivo { get; set; }
        public decimal TotalTarjeta { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal TotalGeneral { get; set; }
        public decimal TotalEsperado { get; set; }
        public decimal TotalContado { get; set; }
        public decimal Diferencia { get; set; }
        public decimal EfectivoEsperado { get; set; }
        public decimal EfectivoContado { get; set; }
        public decimal DiferenciaEfectivo { get; set; }
        public string Observaciones { get; set; } = string.Empty;

        [ObservableProperty] private bool isExpanded;
        public bool HasDetailsLoaded { get; set; }
        public ObservableCollection<SaleHistoryRow> Movimientos { get; } = new();
    }

    /// <summary>A sale, drawer movement or refund of the open shift; SortAt orders the list.</summary>
    public class CashMovementRow
    {
        public DateTime SortAt { get; set; }
        public string Hora { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string MetodoPago { get; set; } = string.Empty;
        public string Referencia { get; set; } = string.Empty;
        public decimal Monto { get; set; }
    }

    /// <summary>One product line of a cut; refunds come in as negative quantity and amount.</summary>
    public class CashCutProductRow
    {
        public string Name { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>A cash in/out movement printed on the cut; withdrawals carry a negative amount.</summary>
    public class CashCutCashMovementRow
    {
        public DateTime Time { get; set; }
        public string Type { get; set; } = string.Empty;
        public string Concept { get; set; } = string.Empty;
        public decimal Amount { get; set; }
    }

    /// <summary>A terminal tab of the cash screen; Display is the name, or the code when unnamed.</summary>
    public class TerminalOption
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Display { get; set; } = string.Empty;
    }
}
