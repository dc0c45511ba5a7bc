/*
 * Plain row models for sales reports: one row per sale with its payment details and refund, and
 * summary rows per hour, product and user. Computed members derive the net total and the refund
 * and payment-change flags from the stored values.
 */
using System;
using System.Collections.Generic;

namespace RestaurantPOS.Client.ViewModels
{
    // ── Modelos de fila ───────────────────────────────────────────────────

    public class ReportSaleRow
    {
        public int Folio { get; set; }
        public string FolioTexto { get; set; } = string.Empty;
        public DateTime FechaHora { get; set; }
        public string Caja { get; set; } = string.Empty;
        public string Mesa { get; set; } = string.Empty;
        public string Mesero { get; set; } = string.Empty;
        public string Cajero { get; set; } = string.Empty;
        public decimal Subtotal { get; set; }
        public decimal Total { get; set; }
        public decimal OrderTotal { get; set; }
        public string MetodoPago { get; set; } = string.Empty;
        public List<ReportPaymentDetail> Pagos { get; set; } = new();
        /// <summary>
        /// Set on its own, separately from the Pagos list; CanChangePaymentMethod reads only this
        /// count.
        /// </summary>
        public int CantidadPagos { get; set; }
        /// <summary>
        /// Only a sale with exactly one payment allows changing the method; zero or split payments
        /// turn it off.
        /// </summary>
        public bool CanChangePaymentMethod => CantidadPagos == 1;
        public string Estado { get; set; } = string.Empty;
        public int OrderId { get; set; }
        public decimal RefundAmount { get; set; }
        public string RefundLabel { get; set; } = string.Empty;
        public string RefundReason { get; set; } = string.Empty;
        /// <summary>
        /// Net is Total minus the refund, for example 250 with a 50 refund gives 200; IsRefunded is
        /// true for any positive refund.
        /// </summary>
        public decimal NetTotal => Total - RefundAmount;
        public bool IsRefunded => RefundAmount > 0;
    }

    public class ReportPaymentDetail
    {
        public string Folio { get; set; } = string.Empty;
        public DateTime FechaHora { get; set; }
        public string Metodo { get; set; } = string.Empty;
        public decimal Importe { get; set; }
        public decimal Efectivo { get; set; }
        public decimal Tarjeta { get; set; }
        public decimal Transferencia { get; set; }
        public string Cajero { get; set; } = string.Empty;
        public string Referencia { get; set; } = string.Empty;
    }

    public class HourlySalesRow
    {
        public string Hora { get; set; } = string.Empty;
        public int Ventas { get; set; }
        public decimal Total { get; set; }
    }

    public class ProductSalesRow
    {
        public string Producto { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        public decimal Total { get; set; }
    }

    public class UserSalesRow
    {
        public string Tipo { get; set; } = string.Empty;
        public string Usuario { get; set; } = string.Empty;
        public int Ventas { get; set; }
        public decimal Total { get; set; }
    }
}
