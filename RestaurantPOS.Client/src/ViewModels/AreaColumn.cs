/*
 * Holds an area name with the order-group collection it was given, not a copy, so OrderCount
 * always reflects that collection's current size.
 */
using RestaurantPOS.Client.ViewModels;
using System.Collections.ObjectModel;

namespace RestaurantPOS.Client.ViewModels
{
    public class AreaColumn
    {
        public string Name { get; }
        public ObservableCollection<KitchenOrderGroup> Groups { get; }
        public int OrderCount => Groups.Count;

        public AreaColumn(string name, ObservableCollection<KitchenOrderGroup> groups)
        {
            Name = name;
            Groups = groups;
        }
    }
}
