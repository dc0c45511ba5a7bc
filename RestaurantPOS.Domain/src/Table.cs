/*
 * A restaurant table with a number, capacity, shape, occupied and deleted flags, and the optional
 * id of another table it is merged into.
 */
namespace RestaurantPOS.Domain;

public class Table
{
    public Guid Id { get; set; }
    public Guid RestaurantId { get; set; }
    public int TableNumber { get; set; }
    public int Capacity { get; set; }
    public bool IsOccupied { get; set; }
    public bool IsDeleted { get; set; }
    public Guid? MergedIntoTableId { get; set; }
    public TableShape Shape { get; set; }
}
