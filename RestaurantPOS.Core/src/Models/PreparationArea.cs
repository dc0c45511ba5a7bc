using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models
{
    /// <summary>
    /// Representa un área de preparación configurable (ej. Cocina General, Barra Principal).
    /// Cada área tiene su propia impresora y anchura de papel asociada.
    /// </summary>
    public class PreparationArea
    {
        public int Id { get; set; }

        /// <summary>
        /// Identificador global del área, generado al crearla.
        /// </summary>
        public Guid GlobalId { get; set; } = Guid.NewGuid();

        [MaxLength(100)]
        public string Name { get; set; } = string.Empty;

        [MaxLength(200)]
        public string? PrinterName { get; set; }

        /// <summary>
        /// Paper width in millimetres, defaulting to 58; each area can set its own.
        /// </summary>
        public int PaperWidth { get; set; } = 58;

        /// <summary>
        /// Tipo de corte físico aplicado al finalizar el ticket de preparación por esta área.
        /// </summary>
        public PrintCutMode CutMode { get; set; } = PrintCutMode.SinCorte;

        /// <summary>
        /// Indica si el área es una de las incorporadas por defecto (Cocina, Barra).
        /// </summary>
        public bool IsBuiltIn { get; set; } = false;

        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
