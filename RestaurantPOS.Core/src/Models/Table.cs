using System.ComponentModel.DataAnnotations;

namespace RestaurantPOS.Core.Models
{
    /// <summary>
    /// Mesa del salón. El estado aquí refleja la mesa visual, no un pedido.
    /// Los pedidos pueden abarcar varias mesas a la vez y se ligan a través
    /// de OrderTableLink.
    /// </summary>
    public class Table
    {
        public int Id { get; set; }

        [Required]
        [MaxLength(20)]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Capacity is not checked against the orders linked to the table.
        /// </summary>
        public int Capacity { get; set; }

        // Salón al que pertenece la mesa.
        [MaxLength(80)]
        public string SalonName { get; set; } = "Principal";

        /// <summary>
        /// Tamaño de la mesa en el plano del editor. Persistido.
        /// </summary>
        public double Width { get; set; } = 120;
        public double Height { get; set; } = 120;

        /// <summary>
        /// Posición visual en el plano del salón.
        /// </summary>
        public double XPosition { get; set; }
        /// <summary>
        /// XPosition and YPosition give the table's place on its salon's plan.
        /// </summary>
        public double YPosition { get; set; }

        /// <summary>
        /// This reflects the drawn table only; the orders on it come from OrderTableLink.
        /// </summary>
        public TableStatus Status { get; set; } = TableStatus.Free;

        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
