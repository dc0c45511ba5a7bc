using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models
{
    public class PrinterConfig
    {
        public int Id { get; set; }
        /// <summary>
        /// One configuration per print role (till, kitchen, bar), with its own printer and cut
        /// mode.
        /// </summary>
        public PrintZone Zone { get; set; }

        [MaxLength(200)]
        public string PrinterName { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the narrower 58 mm roll.
        /// </summary>
        public int PaperWidth { get; set; } = 58; // Typical 58mm or 80mm

        /// <summary>
        /// Corte físico aplicado al final del ticket.
        /// </summary>
        public PrintCutMode CutMode { get; set; } = PrintCutMode.SinCorte;
    }
}
