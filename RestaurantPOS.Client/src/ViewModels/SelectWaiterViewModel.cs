/*
 * Exposes active waiters, read from the database and sorted by full name, as a bindable list with
 * a bindable selection; the list stays empty until LoadAsync runs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;

namespace RestaurantPOS.Client.ViewModels;

public partial class SelectWaiterViewModel : ObservableObject
{
    private readonly RestaurantDbContext _context;

    [ObservableProperty] private List<User> _meseros = new();
    [ObservableProperty] private User? _seleccionado;

    public SelectWaiterViewModel(RestaurantDbContext context)
    {
        _context = context;
    }

    public async Task LoadAsync()
    {
        // Assigning the generated property rather than the field raises change notification, so
        // bound views refresh.
        Meseros = await _context.Users
            .Where(u => u.Role == UserRole.Waiter && u.IsActive)
            .OrderBy(u => u.FullName)
            .ToListAsync();
    }
}
