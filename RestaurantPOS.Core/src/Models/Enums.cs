using System.ComponentModel;

namespace RestaurantPOS.Core.Models
{
    public enum UserRole
    {
        Admin,
        Cashier,
        Waiter,
        Kitchen
    }

    public enum TableStatus
    {
        Free,
        Occupied,
        /// <summary>
        /// BillOpen is a separate state from Occupied, so a table can show that its bill is open.
        /// </summary>
        BillOpen
    }

    // Forma geometrica del elemento en el plano: cuadrada por defecto, redonda si la
    // mesa se dibuja como un circulo. El alto y el ancho ya los define
    // Width/Height; la forma solo dice como se pinta sobre esa caja.
    public enum TableShape
    {
        Square,
        Round
    }

    public enum OrderServiceMode
    {
        Table,
        /// <summary>
        /// BarAccount covers orders that have no table, such as a tab at the bar.
        /// </summary>
        BarAccount,
        Takeaway,
        External
    }

    public enum OrderStatus
    {
        Open,
        SentToKitchen,
        Ready,
        Paid,
        Closed,
        Cancelled
    }

    /// <summary>
    /// How far an order was cancelled; Full leaves none of its lines as sold.
    /// </summary>
    public enum OrderCancellationLevel
    {
        None = 0,
        Full = 1
    }

    public enum OrderDiscountType
    {
        None,
        Percent,
        FixedAmount
    }

    public enum ItemStatus
    {
        Pending,
        InPreparation,
        Ready,
        Served,
        Cancelled
    }

    public enum SendState
    {
        Pending,
        Sent,
        /// <summary>
        /// CancelPending means a cancel for an already sent item still has to be printed;
        /// CancelSent means it was printed.
        /// </summary>
        CancelPending,
        CancelSent
    }

    public enum TransactionType
    {
        Sale,
        Adjustment,
        Waste,
        Purchase
    }

    public enum KitchenArea
    {
        [Description("Cocina")]
        Kitchen,
        [Description("Barra")]
        Bar,
        [Description("Ambos")]
        Both
    }

    /// <summary>Roles de impresión.</summary>
    public enum PrintZone
    {
        Caja,
        Cocina,
        Barra
    }

    /// <summary>
    /// Tipo de corte físico que se envía a la impresora tras un ticket.
    /// </summary>
    public enum PrintCutMode
    {
        /// <summary>
        /// These numeric values may be stored in configuration, so keep them fixed.
        /// </summary>
        SinCorte = 0,
        CorteParcial = 1,
        CorteCompleto = 2
    }

    public enum PromotionType
    {
        PercentageDiscount,
        FixedAmountDiscount,
        Combo,
        QuantityBased
    }

    public enum InventoryType
    {
        /// <summary>
        /// None means selling the product does not touch stock; Recipe takes ingredients, Direct
        /// takes the item itself.
        /// </summary>
        None = 0,
        Recipe = 1,
        Direct = 2
    }

    /// <summary>
    /// Define si la terminal actúa como caja única local, servidor principal
    /// o caja adicional conectada a un servidor central.
    /// </summary>
    public enum TerminalMode
    {
        Standalone,
        Server,
        Client
    }

    /// <summary>
    /// Definición de los elementos funcionales del salón.
    /// </summary>
    public enum LayoutItemType
    {
        Chair,
        Bench,
        Wall
    }
}
