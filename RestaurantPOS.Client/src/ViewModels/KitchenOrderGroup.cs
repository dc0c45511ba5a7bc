/*
 * Wraps one order and a chosen set of its items as a kitchen ticket. Time, age, urgency colour,
 * channel and sort ranks are computed on every read rather than stored. Age reads the current
 * clock, so urgency can change between reads with no other change. The short constructor builds
 * the location label itself and uses fixed 15 and 25 minute thresholds. The long constructor takes
 * the label and area from the caller and clamps the thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RestaurantPOS.Client.Helpers;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.ViewModels
{
    public class KitchenOrderGroup
    {
        public Order Order { get; }
        public List<OrderItem> Items { get; }
        public string TableName { get; }
        public string AreaName { get; }
        public double? ManualRank { get; set; }
        public bool IsUrgent { get; set; }
        public int WarningMinutes { get; }
        public int CriticalMinutes { get; }

        /// <summary>
        /// Uses the earliest item creation time, and falls back to the order's creation time when
        /// the item list is empty.
        /// </summary>
        public DateTime ReceivedAt => Items.Count == 0 ? Order.CreatedAt : Items.Min(i => i.CreatedAt);
        public string TimeStr => ReceivedAt.ToString("HH:mm");
        /// <summary>
        /// Truncates to whole minutes and floors at zero, so 14.9 minutes shows 14 and a future
        /// ReceivedAt shows 0.
        /// </summary>
        public int AgeMinutes => Math.Max(0, (int)(DateTime.Now - ReceivedAt).TotalMinutes);
        public string ElapsedText => $"{AgeMinutes} min";
        /// <summary>
        /// All is true for an empty list, so a group with no items counts as cancelled.
        /// </summary>
        public bool IsCancelled => Items.All(i => i.Status == ItemStatus.Cancelled) || Order.Status == OrderStatus.Cancelled;
        /// <summary>
        /// Checks run in a fixed order: cancellation beats manual urgency, and both beat age. With
        /// 15/25 thresholds, age 20 gives the warning colour and age 25 the critical one.
        /// </summary>
        public string UrgencyBrush
        {
            get
            {
                if (IsCancelled) return "#455A64";   // Cancelado
                if (IsUrgent) return "#7B1FA2";      // Urgente manual
                if (AgeMinutes >= CriticalMinutes) return "#C62828"; // Crítico
                if (AgeMinutes >= WarningMinutes) return "#EF6C00";  // Advertencia
                return "#2E7D32"; // Normal
            }
        }
        /// <summary>
        /// Matches table names case-insensitively. TAKEAWAY_INTERNAL or PARA LLEVAR give Mostrador
        /// and PEDIDOS_INTERNAL gives Delivery. Any other name, including a missing table, gives
        /// Salon.
        /// </summary>
        public string ChannelName
        {
            get
            {
                var tableName = Order.Table?.Name ?? string.Empty;
                if (string.Equals(tableName, "TAKEAWAY_INTERNAL", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tableName, "PARA LLEVAR", StringComparison.OrdinalIgnoreCase))
                {
                    return "Mostrador";
                }

                return string.Equals(tableName, "PEDIDOS_INTERNAL", StringComparison.OrdinalIgnoreCase)
                    ? "Delivery"
                    : "Salon";
            }
        }
        public int ChannelPriorityRank => ChannelName switch
        {
            "Salon" => 0,
            "Mostrador" => 1,
            "Delivery" => 2,
            _ => 3
        };
        /// <summary>
        /// Keeps the same channel order as ChannelPriorityRank but leaves rank 1 empty between
        /// Salon and Mostrador.
        /// </summary>
        public int RushPriorityRank => ChannelName switch
        {
            "Salon" => 0,
            "Mostrador" => 2,
            "Delivery" => 3,
            _ => 4
        };
        public int ChannelSortRank => ChannelPriorityRank;

        /// <summary>
        /// Ranks by the first matching status: any item in preparation gives 0 even if others are
        /// pending. A group with none of the three statuses gets 3.
        /// </summary>
        public int StatusSortRank
        {
            get
            {
                if (Items.Any(i => i.Status == ItemStatus.InPreparation)) return 0;
                if (Items.Any(i => i.Status == ItemStatus.Pending)) return 1;
                if (Items.Any(i => i.Status == ItemStatus.Ready)) return 2;
                return 3;
            }
        }

        /// <summary>
        /// Pending is checked first, so a mixed group still offers to start. Cancellation is
        /// considered only when nothing is pending or in preparation.
        /// </summary>
        public string NextActionText
        {
            get
            {
                if (Items.Any(i => i.Status == ItemStatus.Pending)) return "Iniciar pedido";
                if (Items.Any(i => i.Status == ItemStatus.InPreparation)) return "Marcar listo";
                if (IsCancelled) return "Quitar";
                return "Entregar pedido";
            }
        }

        public KitchenOrderGroup(Order order, List<OrderItem> items)
        {
            Order = order;
            Items = items;
            WarningMinutes = 15;
            CriticalMinutes = 25;
            TableName = OrderLocationDisplay.Get(Order);
            AreaName = string.Empty;
        }

        /// <summary>
        /// Keeps warning at least 1 and critical strictly above warning, so warning 0 with critical
        /// 1 becomes 1 and 2.
        /// </summary>
        public KitchenOrderGroup(Order order, List<OrderItem> items, string displayName, string areaName, int warningMinutes = 15, int criticalMinutes = 25)
        {
            Order = order;
            Items = items;
            TableName = displayName;
            AreaName = areaName;
            WarningMinutes = Math.Max(1, warningMinutes);
            CriticalMinutes = Math.Max(WarningMinutes + 1, criticalMinutes);
        }
    }
}
