/*
 * Keeps a customer list for a WPF screen in step with a database through an EF Core context.
 * LoadAsync reads every customer into Customers. RefreshFilteredCustomers narrows that list by the
 * search text into FilteredCustomers, and RefreshPage slices the result into PagedCustomers for
 * the current page. Commands that touch the database share one single-slot semaphore, so their
 * work on the context never overlaps. Each command releases it before calling LoadAsync, which
 * takes it again. Add, save and delete all end with a full reload, and EnsureSchemaAsync runs
 * first in load, add and delete.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class CustomersViewModel : ObservableObject
{
    /// <summary>
    /// A single context is used by every command, and the _ops gate keeps their operations on it
    /// from overlapping.
    /// </summary>
    private readonly RestaurantDbContext _context;

    public CustomersViewModel(RestaurantDbContext context)
    {
        _context = context;
        // The three counts are computed from Customers each time they are read, so any change to
        // the collection raises notifications for all of them and bindings re-read them.
        Customers.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CustomersWithPhoneCount));
            OnPropertyChanged(nameof(CustomersWithAddressCount));
            OnPropertyChanged(nameof(ActiveCustomersCount));
        };
    }
    public int CustomersWithPhoneCount => Customers.Count(c => !string.IsNullOrWhiteSpace(c.Phone));
    public int CustomersWithAddressCount => Customers.Count(c => !string.IsNullOrWhiteSpace(c.Address));
    public int ActiveCustomersCount => Customers.Count(c => c.IsActive);
    public BulkObservableCollection<Customer> Customers { get; } = new();

    public BulkObservableCollection<Customer> FilteredCustomers { get; } = new();
    public BulkObservableCollection<Customer> PagedCustomers { get; } = new();
    /// <summary>
    /// The semaphore has one slot and is not reentrant, so a method holding it must release it
    /// before awaiting LoadAsync or it would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _ops = new(1, 1);
    public ObservableCollection<int> PageSizes { get; } = new() { 10, 20, 50, 100 };

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private Customer? _selectedCustomer;
    [ObservableProperty] private int _pageSize = 20;
    [ObservableProperty] private int _currentPage = 1;
    public bool HasCustomersToShow => FilteredCustomers.Count > 0;
    public bool HasSelectedCustomer => SelectedCustomer is not null;
    /// <summary>
    /// For example, 45 filtered customers at page size 20 gives ceiling(2.25) = 3 pages. An empty
    /// list still gives 1 page, and Math.Max(1, PageSize) avoids dividing by zero.
    /// </summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling(FilteredCustomers.Count / (double)Math.Max(1, PageSize)));
    public string PageIndicator => $"{CurrentPage} / {TotalPages}";
    /// <summary>
    /// For example, page 3 of 45 customers at size 20 reads 41–45 of 45, with Math.Min capping the
    /// upper bound at the count.
    /// </summary>
    public string PageSummary => FilteredCustomers.Count == 0 ? "No hay clientes para mostrar" : $"Mostrando {((CurrentPage - 1) * PageSize) + 1}–{Math.Min(CurrentPage * PageSize, FilteredCustomers.Count)} de {FilteredCustomers.Count} clientes";
    public bool CanGoPrevious => CurrentPage > 1;
    public bool CanGoNext => CurrentPage < TotalPages;

    /// <summary>
    /// The selection id is captured first because resetting the page can run RefreshPage on the old
    /// list, and that may clear SelectedCustomer before filtering can restore it.
    /// </summary>
    partial void OnSearchTextChanged(string value) { var selectedId = SelectedCustomer?.Id; CurrentPage = 1; RefreshFilteredCustomers(selectedId); }

    partial void OnSelectedCustomerChanged(Customer? value) => OnPropertyChanged(nameof(HasSelectedCustomer));

    /// <summary>
    /// Setting CurrentPage only triggers RefreshPage when the value actually changes, so
    /// RefreshPage is also called directly for the case where the page was already 1.
    /// </summary>
    partial void OnPageSizeChanged(int value) { CurrentPage = 1; RefreshPage(); }

    partial void OnCurrentPageChanged(int value) => RefreshPage();

    [RelayCommand]
    public async Task LoadAsync()
    {
        await _ops.WaitAsync();
        try
        {
            IsBusy = true;
            await EnsureSchemaAsync();
            var selectedId = SelectedCustomer?.Id;
            // Sorting by name and then phone gives a stable order, which the paging and the
            // selection's page index both depend on.
            var loaded = await _context.Customers.OrderBy(c => c.Name).ThenBy(c => c.Phone).ToListAsync();
            Customers.ReplaceRange(loaded);
            RefreshFilteredCustomers(selectedId);
        }
        finally
        {
            IsBusy = false;
            _ops.Release();
        }
    }


    [RelayCommand] private void FirstPage() => CurrentPage = 1;
    [RelayCommand] private void PreviousPage() => CurrentPage = Math.Max(1, CurrentPage - 1);
    /// <summary>
    /// Clamped to TotalPages so the command cannot move past the last page.
    /// </summary>
    [RelayCommand] private void NextPage() => CurrentPage = Math.Min(TotalPages, CurrentPage + 1);
    [RelayCommand] private void LastPage() => CurrentPage = TotalPages;

    private void RefreshFilteredCustomers(int? selectedId = null)
    {
        var search = SearchText.Trim();
        // A blank search keeps everyone. Otherwise a customer matches when the name, phone or
        // address contains the text, ignoring case under the current culture. A null field counts
        // as no match.
        var filtered = Customers
            .Where(c => string.IsNullOrWhiteSpace(search)
                     || (c.Name?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)
                     || (c.Phone?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false)
                     || (c.Address?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false))
            .ToList();

        FilteredCustomers.ReplaceRange(filtered);
        // Pulls the page back into range after the list shrinks, for example from page 3 to page 1
        // when only 10 matches remain at size 20.
        CurrentPage = Math.Clamp(CurrentPage, 1, TotalPages);

        if (selectedId.HasValue && filtered.Any(c => c.Id == selectedId.Value))
        {
            var index = filtered.FindIndex(c => c.Id == selectedId.Value);
            // Jumps to the page that holds the selection, for example index 45 at size 20 gives
            // page 3. The selection is set after the page change because that change can clear it.
            CurrentPage = (index / Math.Max(1, PageSize)) + 1;
            SelectedCustomer = filtered[index];
        }
        else if (selectedId.HasValue)
        {
            // The previously selected customer no longer matches the search, so the selection is
            // dropped.
            SelectedCustomer = null;
        }

        // Called directly because the CurrentPage assignments above only refresh when the value
        // changes.
        RefreshPage();
    }

    private void RefreshPage()
    {
        if (PageSize < 1) return;
        var totalPages = TotalPages;
        // Assigning CurrentPage here re-enters RefreshPage through its change hook. The inner call
        // fills the page, and this call then repeats the work with the same value.
        if (CurrentPage < 1) CurrentPage = 1;
        else if (CurrentPage > totalPages) CurrentPage = totalPages;
        PagedCustomers.ReplaceRange(FilteredCustomers.Skip((CurrentPage - 1) * PageSize).Take(PageSize));
        // A selection that is not on the visible page is cleared, so it always refers to a shown
        // row.
        if (SelectedCustomer is not null && !PagedCustomers.Any(c => c.Id == SelectedCustomer.Id))
            SelectedCustomer = null;
        // These are computed properties with no setters, so they are announced by hand after every
        // page rebuild.
        OnPropertyChanged(nameof(TotalPages));
        OnPropertyChanged(nameof(PageIndicator));
        OnPropertyChanged(nameof(PageSummary));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(HasCustomersToShow));
    }

    [RelayCommand]
    private async Task AddCustomerAsync()
    {
        // Input is trimmed and validated before the gate is taken. A blank name shows a warning
        // and writes nothing.
        var cleanName = Name.Trim();
        var cleanPhone = Phone.Trim();
        var cleanAddress = Address.Trim();
        if (string.IsNullOrWhiteSpace(cleanName))
        {
            MessageBox.Show("Ingresa el nombre del cliente.", "Clientes", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await _ops.WaitAsync();
        try
        {
            await EnsureSchemaAsync();
            // A non-empty phone acts as a key: an existing customer with that phone is updated and
            // reactivated instead of being duplicated. An empty phone always inserts a new row.
            if (!string.IsNullOrWhiteSpace(cleanPhone))
            {
                var existing = await _context.Customers.FirstOrDefaultAsync(c => c.Phone == cleanPhone);
                if (existing is not null)
                {
                    existing.Name = cleanName;
                    existing.Address = cleanAddress;
                    existing.IsActive = true;
                }
                else
                {
                    _context.Customers.Add(new Customer { Name = cleanName, Phone = cleanPhone, Address = cleanAddress, IsActive = true });
                }
            }
            else
            {
                _context.Customers.Add(new Customer { Name = cleanName, Phone = cleanPhone, Address = cleanAddress, IsActive = true });
            }
            await _context.SaveChangesAsync();
        }
        finally
        {
            _ops.Release();
        }
        // The form is cleared only after a successful save. If the save throws, the exception
        // propagates and the typed input stays in place.
        Name = string.Empty;
        Phone = string.Empty;
        Address = string.Empty;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SaveCustomerAsync(Customer? customer)
    {
        // The customer passed in is an entity tracked by the context, so SaveChangesAsync writes
        // whatever edits have already been made to it.
        if (customer is null) return;
        // The gate is released before each LoadAsync, as in AddCustomerAsync.
        if (string.IsNullOrWhiteSpace(customer.Name))
        {
            MessageBox.Show("El cliente necesita nombre.", "Clientes", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The rejected edit is undone on the tracked entity, so the next save does not write it.
            await _ops.WaitAsync();
            try { await _context.Entry(customer).ReloadAsync(); }
            finally { _ops.Release(); }
            await LoadAsync();
            return;
        }
        await _ops.WaitAsync();
        try { await _context.SaveChangesAsync(); }
        finally { _ops.Release(); }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteCustomerAsync(Customer? customer)
    {
        if (customer is null) return;
        // Anything other than Yes cancels the delete before the gate is taken.
        if (MessageBox.Show($"Eliminar a {customer.Name}?", "Clientes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await _ops.WaitAsync();
        try
        {
            await EnsureSchemaAsync();
            // Order rows that point at this customer get a null CustomerId before the customer row
            // is removed. The interpolated id is sent as a SQL parameter.
            await _context.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.Orders SET CustomerId = NULL WHERE CustomerId = {customer.Id};");
            await _context.Database.ExecuteSqlInterpolatedAsync($"UPDATE dbo.OrderOperationalDetails SET CustomerId = NULL WHERE CustomerId = {customer.Id};");
            _context.Customers.Remove(customer);
            await _context.SaveChangesAsync();
        }
        finally
        {
            _ops.Release();
        }
        await LoadAsync();
    }

    /// <summary>
    /// Every statement is guarded by OBJECT_ID, COL_LENGTH or a sys.indexes check, so repeated
    /// calls change nothing once the schema exists. The SQL is written for SQL Server.
    /// </summary>
    private async Task EnsureSchemaAsync()
    {
        await _context.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID('dbo.Customers','U') IS NULL
    CREATE TABLE dbo.Customers(
        Id int IDENTITY PRIMARY KEY,
        Name nvarchar(120) NOT NULL,
        Phone nvarchar(40) NOT NULL DEFAULT(''),
        Address nvarchar(250) NOT NULL DEFAULT(''),
        IsActive bit NOT NULL DEFAULT(1),
        CreatedAt datetime2 NOT NULL DEFAULT(GETDATE())
    );
IF OBJECT_ID('dbo.Customers','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Customers_Phone' AND object_id = OBJECT_ID('dbo.Customers'))
    CREATE INDEX IX_Customers_Phone ON dbo.Customers(Phone);
IF OBJECT_ID('dbo.Orders','U') IS NOT NULL AND COL_LENGTH('dbo.Orders','CustomerId') IS NULL
    ALTER TABLE dbo.Orders ADD CustomerId int NULL;
IF OBJECT_ID('dbo.OrderOperationalDetails','U') IS NOT NULL AND COL_LENGTH('dbo.OrderOperationalDetails','CustomerId') IS NULL
    ALTER TABLE dbo.OrderOperationalDetails ADD CustomerId int NULL;");
    }
}
