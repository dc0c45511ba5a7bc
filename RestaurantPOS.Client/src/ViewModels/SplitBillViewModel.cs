/*
 * Splits a restaurant order's bill in one of two ways: by assigning single units of order items to
 * people (product mode), or by collecting equal or custom money amounts (amount mode).
 * Construction works out the totals and restores this order's saved entry from a JSON file in
 * local application data. Product-mode actions move SplitBillItem units between MainList and
 * People, then call SaveState to rewrite that file. Payments go through caller-supplied delegates,
 * and local state changes only when a delegate returns true. After any payment is registered, the
 * payment mode can no longer be switched.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Client.Features.Sales;
using RestaurantPOS.Client.Views;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.ViewModels;

public partial class SplitBillViewModel : ObservableObject
{
    /// <summary>
    /// Its OrderItems are expanded into units, its Id keys the saved state, and it is passed to
    /// both print calls.
    /// </summary>
    private readonly Order _originalOrder;
    private readonly Dictionary<int, string> _productNameLookup;
    private readonly SplitTicketPrintService _splitTicketPrintService = new();
    /// <summary>
    /// Promotion discount per unit, keyed by UnitKey. It is filled from the saved state and
    /// refreshed by ReconcileWithCurrentOrder, and BuildSplitItems lets these values override the
    /// share it computes itself.
    /// </summary>
    private readonly Dictionary<string, decimal> _savedPromotionDiscounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches one key per OrderItem, so repeated BuildSplitItems calls give the same UnitKey prefix
    /// for the same line, including lines that have no Id yet.
    /// </summary>
    private readonly Dictionary<OrderItem, string> _originalItemKeys = [];
    private readonly string _stateFilePath;
    /// <summary>
    /// This counter only increases, so each draft key is unique within one view model instance.
    /// </summary>
    private int _nextOriginalItemKey;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSplitVisible))]
    private bool _isSetupMode = true;

    [ObservableProperty] private int _numberOfPeople = 2;

    public ObservableCollection<SplitBillPerson> People { get; } = new();
    public ObservableCollection<SplitBillItem> MainList { get; } = new();

    public SplitBillViewModel(
        Order order,
        Dictionary<int, string> productNameLookup,
        string? printerName = null,
        int paperWidth = 58,
        decimal promotionDiscount = 0,
        IReadOnlyCollection<int>? promotedProductIds = null,
        decimal alreadyPaidAmount = 0)
    {
        _originalOrder = order;
        _productNameLookup = productNameLookup;
        PromotionDiscount = Math.Max(0, promotionDiscount);
        PromotedProductIds = (promotedProductIds ?? []).ToHashSet();
        OrderTotal = Math.Max(0, order.Total);
        // Clamped into the range 0 to OrderTotal, so RemainingAmount never starts negative; for
        // example, a total of 100 with 120 already paid gives PaidAmount 100.
        PaidAmount = Math.Clamp(alreadyPaidAmount, 0, OrderTotal);
        // Uses the raw argument, so any earlier payment locks the mode and opens in amount mode.
        HasRegisteredSplitPayment = alreadyPaidAmount > 0;
        IsAmountMode = alreadyPaidAmount > 0;
        CustomPaymentAmount = RemainingAmount;
        // One file holds entries for all orders, each identified by OrderId.
        _stateFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RALDATIXRestaurantPOS",
            "split_bill_state.json");
        PrinterName = printerName;
        PaperWidth = paperWidth;
        // Must run last because BuildSplitItems reads PromotionDiscount and PromotedProductIds,
        // which are set above.
        RestoreSavedState();
    }

    private decimal PromotionDiscount { get; }
    private HashSet<int> PromotedProductIds { get; }

    public bool IsSplitVisible => !IsSetupMode;
    public bool IsProductMode => !IsAmountMode;
    public bool CanChangePaymentMode => !HasRegisteredSplitPayment;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProductMode))]
    private bool _isAmountMode;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangePaymentMode))]
    private bool _hasRegisteredSplitPayment;
    [ObservableProperty] private decimal _paidAmount;
    [ObservableProperty] private decimal _customPaymentAmount;
    [ObservableProperty] private int _equalPaymentsRemaining;
    public decimal RemainingAmount => Math.Max(0, OrderTotal - PaidAmount);
    public decimal OrderTotal { get; }
    public string RemainingAmountLabel => $"Pendiente: {RemainingAmount:C}";
    public string PaidAmountLabel => $"Pagado: {PaidAmount:C}";
    public System.Action? CloseAction { get; set; }
    public Func<Task>? PrintedAsync { get; set; }
    public Func<SplitBillPerson, Task<bool>>? PayPersonAsync { get; set; }
    public Func<decimal, Task<bool>>? PayAmountAsync { get; set; }
    public string? PrinterName { get; set; }
    public int PaperWidth { get; set; }

    [RelayCommand]
    public void StartSplit()
    {
        // Amount mode builds no item list and saves no state; it only sets how many equal parts to
        // collect, with a minimum of 2.
        if (IsAmountMode)
        {
            if (RemainingAmount <= 0)
            {
                MessageBox.Show("La cuenta ya está liquidada.");
                return;
            }
            EqualPaymentsRemaining = Math.Max(2, NumberOfPeople);
            IsSetupMode = false;
            // EqualPartAmount and the labels are computed properties, so they need explicit
            // notification.
            NotifyAmountStateChanged();
            return;
        }
        // Product mode rebuilds MainList from the order and discards any previous assignment of
        // items to people.
        if (NumberOfPeople < 2) { MessageBox.Show("Mínimo 2 personas."); return; }
        BuildMainList();
        People.Clear();
        for (int i = 1; i <= NumberOfPeople; i++)
            People.Add(new SplitBillPerson { Id = i, Name = $"Persona {i}" });
        IsSetupMode = false;
        // This runs after IsSetupMode is cleared because SaveState ignores calls made in setup
        // mode.
        SaveState();
    }

    [RelayCommand]
    private async Task PayNextEqualPart()
    {
        if (PayAmountAsync == null || RemainingAmount <= 0)
        {
            return;
        }

        // The count restarts after it reaches zero, which happens for example after a custom
        // payment.
        if (EqualPaymentsRemaining <= 0)
        {
            EqualPaymentsRemaining = Math.Max(2, NumberOfPeople);
        }

        // The last part takes the exact balance so rounding leaves nothing behind. For 100 split
        // into 3 parts: the first part is 33.33, the second is 66.67/2 = 33.335, which rounds to
        // 33.34, and the last part is the remaining 33.33.
        decimal amount = EqualPaymentsRemaining == 1
            ? RemainingAmount
            : decimal.Round(
                RemainingAmount / EqualPaymentsRemaining,
                2,
                MidpointRounding.AwayFromZero);
        amount = Math.Min(amount, RemainingAmount);

        // If the delegate declines the payment, no state changes.
        if (amount <= 0 || !await PayAmountAsync(amount))
        {
            return;
        }

        HasRegisteredSplitPayment = true;
        PaidAmount = Math.Min(OrderTotal, PaidAmount + amount);
        // Once the bill is settled, the count drops to zero so EqualPartAmount shows 0.
        if (RemainingAmount <= 0)
        {
            EqualPaymentsRemaining = 0;
        }
        else
        {
            EqualPaymentsRemaining = Math.Max(0, EqualPaymentsRemaining - 1);
        }
        CustomPaymentAmount = RemainingAmount;
        NotifyAmountStateChanged();
    }

    [RelayCommand]
    private async Task PayCustomAmount()
    {
        // The amount is rounded to cents before it is checked; for example, 10.005 becomes 10.01
        // and must still be no more than the balance.
        decimal amount = decimal.Round(CustomPaymentAmount, 2, MidpointRounding.AwayFromZero);
        if (PayAmountAsync == null || amount <= 0 || amount > RemainingAmount)
        {
            MessageBox.Show(
                $"Ingrese un monto mayor que cero y no mayor al saldo de {RemainingAmount:C}.",
                "Dividir cuenta", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!await PayAmountAsync(amount))
        {
            return;
        }

        HasRegisteredSplitPayment = true;
        PaidAmount = Math.Min(OrderTotal, PaidAmount + amount);
        // A custom payment abandons the equal-part plan, so the next equal payment recounts from
        // NumberOfPeople.
        EqualPaymentsRemaining = 0;
        CustomPaymentAmount = RemainingAmount;
        NotifyAmountStateChanged();
    }

    private void NotifyAmountStateChanged()
    {
        OnPropertyChanged(nameof(RemainingAmount));
        OnPropertyChanged(nameof(RemainingAmountLabel));
        OnPropertyChanged(nameof(PaidAmountLabel));
        OnPropertyChanged(nameof(EqualPartAmount));
        OnPropertyChanged(nameof(HasRemainingAmount));
    }

    /// <summary>
    /// Uses the same rounding as PayNextEqualPart, so it shows the amount of the next equal part.
    /// </summary>
    public decimal EqualPartAmount => EqualPaymentsRemaining > 0
        ? decimal.Round(RemainingAmount / EqualPaymentsRemaining, 2, MidpointRounding.AwayFromZero)
        : 0;

    public bool HasRemainingAmount => RemainingAmount > 0;

    [RelayCommand]
    private void SelectProductMode()
    {
        // Mode switching is refused once any split payment has been registered.
        if (!CanChangePaymentMode)
        {
            return;
        }
        IsAmountMode = false;
    }

    [RelayCommand]
    private void SelectAmountMode()
    {
        if (!CanChangePaymentMode)
        {
            return;
        }
        IsAmountMode = true;
    }

    /// <summary>
    /// Looks in MainList first and then in each person. An item found in neither place is ignored,
    /// and moving an item to its current holder puts it at the end of that holder's list.
    /// </summary>
    public void MoveItem(SplitBillItem item, SplitBillPerson targetPerson)
    {
        if (MainList.Contains(item))
        {
            MainList.Remove(item);
            targetPerson.Items.Add(item);
            targetPerson.UpdateTotal();
            SaveState();
            return;
        }

        foreach (var person in People)
        {
            if (!person.Items.Contains(item))
            {
                continue;
            }

            person.Items.Remove(item);
            person.UpdateTotal();
            targetPerson.Items.Add(item);
            targetPerson.UpdateTotal();
            SaveState();
            return;
        }
    }

    [RelayCommand]
    public void ReturnItem(SplitBillItem item)
    {
        // Items that are already in MainList, or that no person holds, are left alone.
        foreach (var person in People)
            if (person.Items.Contains(item))
            {
                person.Items.Remove(item);
                person.UpdateTotal();
                MainList.Add(item);
                SaveState();
                return;
            }
    }

    [RelayCommand]
    public void AddPerson()
    {
        // The new Id is one above the current maximum, so gaps left by other Ids stay;
        // RemovePerson closes such gaps by renumbering.
        var newId = People.Any() ? People.Max(p => p.Id) + 1 : 1;
        People.Add(new SplitBillPerson { Id = newId, Name = $"Persona {newId}" });
        NumberOfPeople = People.Count;
        // Leaving setup mode here lets SaveState store the new person.
        IsSetupMode = false;
        SaveState();
    }

    [RelayCommand]
    public void RemovePerson(SplitBillPerson person)
    {
        // At least one person always remains.
        if (person == null || People.Count <= 1 || !People.Contains(person))
        {
            return;
        }

        // Iterates over a snapshot because removing items from a collection while enumerating it
        // would throw.
        foreach (var item in person.Items.ToList())
        {
            person.Items.Remove(item);
            MainList.Add(item);
        }

        People.Remove(person);
        // Renumbers the people as 1..n and resets every name, so custom names are overwritten.
        for (int i = 0; i < People.Count; i++)
        {
            People[i].Id = i + 1;
            People[i].Name = $"Persona {i + 1}";
        }
        NumberOfPeople = People.Count;
        SaveState();
    }

    [RelayCommand]
    public void PrintTicket(SplitBillPerson person)
    {
        // A person with no items gets no ticket.
        if (person == null || !person.Items.Any()) return;
        person.UpdateTotal();
        _splitTicketPrintService.PrintPerson(person, _originalOrder, PrinterName, PaperWidth);
    }

    [RelayCommand]
    public void OpenDiscount(SplitBillPerson person)
    {
        if (person == null || !person.Items.Any())
        {
            return;
        }

        // The total is refreshed so the dialog receives the current subtotal.
        person.UpdateTotal();
        var window = new DiscountWindow(person.DiscountType, person.DiscountValue, person.Subtotal)
        {
            Owner = Application.Current.MainWindow
        };
        if (window.ShowDialog() != true)
        {
            return;
        }

        person.DiscountType = window.SelectedDiscountType;
        // Choosing None resets the value to zero, so no leftover amount is stored.
        person.DiscountValue = window.SelectedDiscountType == OrderDiscountType.None
            ? 0
            : window.DiscountValue;
        person.UpdateTotal();
        SaveState();
    }

    [RelayCommand]
    public async Task PayPerson(SplitBillPerson person)
    {
        if (person == null || !person.Items.Any() || PayPersonAsync == null)
        {
            return;
        }

        // The total is refreshed first so the payment delegate sees the current amounts.
        person.UpdateTotal();
        if (!await PayPersonAsync(person))
        {
            return;
        }

        HasRegisteredSplitPayment = true;

        // Quitar sus items de la subcuenta evita cobrarlo dos veces.
        foreach (var item in person.Items.ToList())
        {
            person.Items.Remove(item);
        }
        person.UpdateTotal();
        // Rebuilds the units from the order, which may have changed during payment, and keeps each
        // person's share per order line.
        ReconcileWithCurrentOrder();
        SaveState();
    }

    [RelayCommand]
    public async Task PrintAllTicket()
    {
        if (!People.Any())
        {
            return;
        }

        foreach (var person in People)
        {
            person.UpdateTotal();
        }

        // Only people who hold items get a section on the combined ticket.
        var printablePeople = People.Where(p => p.Items.Any()).ToList();
        if (!printablePeople.Any())
        {
            return;
        }

        _splitTicketPrintService.PrintSections(printablePeople, _originalOrder, PrinterName, PaperWidth);
        // The print callback runs after printing and before state is saved.
        if (PrintedAsync != null)
        {
            await PrintedAsync();
        }
        SaveState();
    }

    [RelayCommand]
    public void Close()
    {
        SaveState();
        CloseAction?.Invoke();
    }

    /// <summary>
    /// Restores only the entry whose OrderId matches this order. Discounts are loaded before
    /// BuildSplitItems so the saved values override the computed ones, saved keys that no longer
    /// exist are skipped, and units not assigned to anyone go to MainList.
    /// </summary>
    private void RestoreSavedState()
    {
        var saved = LoadStates().FirstOrDefault(s => s.OrderId == _originalOrder.Id);
        if (saved?.PromotionDiscounts is not null)
        {
            foreach (var discount in saved.PromotionDiscounts)
            {
                _savedPromotionDiscounts[discount.Key] = Math.Max(0, discount.Value);
            }
        }
        if (saved is not null)
        {
            // Combined with OR, so a lock stored in the file cannot be cleared by opening with no
            // prior payment.
            HasRegisteredSplitPayment = HasRegisteredSplitPayment || saved.HasRegisteredSplitPayment;
        }
        var allItems = BuildSplitItems();
        if (saved is null)
        {
            IsSetupMode = true;
            return;
        }

        MainList.Clear();
        People.Clear();
        // Each UnitKey is a line key plus a 1-based index, which makes them unique, so
        // ToDictionary finds no duplicates.
        var itemsByKey = allItems.ToDictionary(i => i.UnitKey);
        var assignedKeys = new HashSet<string>();
        foreach (var savedPerson in saved.People.OrderBy(p => p.Id))
        {
            var person = new SplitBillPerson
            {
                Id = savedPerson.Id,
                Name = string.IsNullOrWhiteSpace(savedPerson.Name) ? $"Persona {savedPerson.Id}" : savedPerson.Name,
                DiscountType = savedPerson.DiscountType,
                DiscountValue = savedPerson.DiscountValue
            };

            foreach (var key in savedPerson.ItemKeys)
            {
                if (!itemsByKey.TryGetValue(key, out var item))
                {
                    continue;
                }
                person.Items.Add(item);
                assignedKeys.Add(key);
            }

            person.UpdateTotal();
            People.Add(person);
        }

        foreach (var item in allItems.Where(i => !assignedKeys.Contains(i.UnitKey)))
        {
            MainList.Add(item);
        }

        // Kept at 2 or more so that returning to setup remains valid.
        NumberOfPeople = Math.Max(People.Count, 2);
        // A saved entry with no people sends the view back to setup.
        IsSetupMode = !People.Any();
    }

    /// <summary>
    /// Rebuilds the units from the order and reassigns them by count per order line. Each person
    /// takes back as many fresh units of a line as they held before, as far as the units last; for
    /// example, a person who held 2 units of a line now reduced to 1 gets 1. Any fresh units left
    /// over go to MainList, and lines that no longer exist are dropped.
    /// </summary>
    private void ReconcileWithCurrentOrder()
    {
        // Stores the current discount amounts so fresh units with the same UnitKey keep them.
        foreach (var item in MainList.Concat(People.SelectMany(p => p.Items)))
        {
            _savedPromotionDiscounts[item.UnitKey] = item.PromotionDiscountAmount;
        }

        // Counts are captured before the collections are cleared below.
        var savedAssignments = People
            .Select(p => new
            {
                Person = p,
                Counts = p.Items.GroupBy(i => i.OriginalItem)
                    .ToDictionary(g => g.Key, g => g.Count())
            })
            .ToList();

        var freshBySourceLine = BuildSplitItems()
            .GroupBy(i => i.OriginalItem)
            .ToDictionary(g => g.Key, g => new Queue<SplitBillItem>(g));

        foreach (var person in People)
        {
            person.Items.Clear();
        }
        MainList.Clear();

        foreach (var assignment in savedAssignments)
        {
            foreach (var pair in assignment.Counts)
            {
                if (!freshBySourceLine.TryGetValue(pair.Key, out var unitPool))
                {
                    continue;
                }
                // Stops early when the line now has fewer units than the person held.
                for (int i = 0; i < pair.Value && unitPool.Count > 0; i++)
                {
                    assignment.Person.Items.Add(unitPool.Dequeue());
                }
            }
            assignment.Person.UpdateTotal();
        }

        foreach (var pool in freshBySourceLine.Values)
        {
            while (pool.Count > 0)
            {
                MainList.Add(pool.Dequeue());
            }
        }
    }

    private void BuildMainList()
    {
        MainList.Clear();
        foreach (var item in BuildSplitItems())
            MainList.Add(item);
    }

    /// <summary>
    /// Expands each non-cancelled line into one unit per Quantity. Extras are spread evenly without
    /// rounding; for example, extras of 3.00 on a line of 3 add 1.00 to each unit. The promotion
    /// discount is split across promoted units in proportion to UnitPrice and rounded to cents, and
    /// the last unit takes the remainder; for example, a discount of 5 over units priced 6 and 4
    /// gives 3.00 and then 2.00.
    /// </summary>
    private List<SplitBillItem> BuildSplitItems()
    {
        var items = new List<SplitBillItem>();
        var promotionUnits = new List<(string Key, decimal Amount)>();
        foreach (var item in _originalOrder.OrderItems.Where(i =>
                     i.Status != ItemStatus.Cancelled ))
        {
            var extrasTotal = item.Extras?.Sum(e => e.UnitPrice * e.Quantity) ?? 0;
            // A quantity of zero produces no units and skips the division.
            var lineExtraShare = item.Quantity > 0 ? extrasTotal / item.Quantity : 0m;
            for (int i = 0; i < item.Quantity; i++)
            {
                var unitKey = $"{GetOriginalItemKey(item)}:{i + 1}";
                items.Add(new SplitBillItem
                {
                    OriginalItem = item,
                    UnitKey = unitKey,
                    Name = item.Product?.Name ?? (_productNameLookup.TryGetValue(item.ProductId, out var n) ? n : "Item"),
                    Price = item.UnitPrice + lineExtraShare
                });
                if (PromotedProductIds.Contains(item.ProductId) && item.UnitPrice > 0)
                {
                    promotionUnits.Add((unitKey, item.UnitPrice));
                }
            }
        }
        var promotedSubtotal = promotionUnits.Sum(unit => unit.Amount);
        // The discount can never exceed the total price of the promoted units.
        var promotedDiscountRemaining = Math.Min(PromotionDiscount, promotedSubtotal);
        decimal assignedDiscount = 0;
        for (int i = 0; i < promotionUnits.Count; i++)
        {
            var unit = promotionUnits[i];
            var remainingDiscount = Math.Max(0, promotedDiscountRemaining - assignedDiscount);
            var discountPortion = i == promotionUnits.Count - 1
                ? remainingDiscount
                : decimal.Round(promotedDiscountRemaining * unit.Amount / promotedSubtotal, 2, MidpointRounding.AwayFromZero);
            // Each share is limited to both the unit's price and the discount still unassigned.
            discountPortion = Math.Clamp(discountPortion, 0, Math.Min(unit.Amount, remainingDiscount));
            items.First(item => item.UnitKey == unit.Key).PromotionDiscountAmount = discountPortion;
            assignedDiscount += discountPortion;
        }

        foreach (var item in items)
        {
            if (!_savedPromotionDiscounts.TryGetValue(item.UnitKey, out var savedDiscount))
            {
                continue;
            }

            // Saved amounts override the computed share but are clamped to the lower of the unit
            // price with extras and the line's base unit price.
            item.PromotionDiscountAmount = Math.Clamp(
                savedDiscount,
                0,
                Math.Min(item.Price, item.OriginalItem.UnitPrice));
        }

        return items;
    }

    private string GetOriginalItemKey(OrderItem item)
    {
        if (_originalItemKeys.TryGetValue(item, out var existing))
        {
            return existing;
        }

        // Lines with a positive Id get a key that does not change; other lines are numbered in the
        // order this instance first sees them.
        var key = item.Id > 0
            ? $"id-{item.Id}"
            : $"draft-{++_nextOriginalItemKey}";
        _originalItemKeys[item] = key;
        return key;
    }

    private void SaveState()
    {
        // Nothing is saved during setup or for an order without a positive Id.
        if (IsSetupMode || _originalOrder.Id <= 0)
        {
            return;
        }

        try
        {
            // Read-modify-write of the whole file: this order's old entry is replaced and the
            // other orders' entries are kept.
            var states = LoadStates();
            states.RemoveAll(s => s.OrderId == _originalOrder.Id);
            states.Add(new SplitBillSavedState
            {
                OrderId = _originalOrder.Id,
                NumberOfPeople = People.Count,
                HasRegisteredSplitPayment = HasRegisteredSplitPayment,
                PromotionDiscounts = MainList.Concat(People.SelectMany(p => p.Items))
                    .ToDictionary(
                        i => i.UnitKey,
                        i => i.PromotionDiscountAmount,
                        StringComparer.Ordinal),
                People = People.Select(p => new SplitBillSavedPerson
                {
                    Id = p.Id,
                    Name = p.Name,
                    ItemKeys = p.Items.Select(i => i.UnitKey).ToList(),
                    DiscountType = p.DiscountType,
                    DiscountValue = p.DiscountValue
                }).ToList()
            });

            var directory = Path.GetDirectoryName(_stateFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Overwrites the entire file with the merged list.
            File.WriteAllText(_stateFilePath, JsonSerializer.Serialize(states));
        }
        catch
        {
            // Persistencia local best-effort; la venta real no depende de esto.
        }
    }

    /// <summary>
    /// A missing, unreadable or invalid file yields an empty list, so the next SaveState writes a
    /// file that holds only the current order's entry.
    /// </summary>
    private List<SplitBillSavedState> LoadStates()
    {
        try
        {
            if (!File.Exists(_stateFilePath))
            {
                return [];
            }

            return JsonSerializer.Deserialize<List<SplitBillSavedState>>(File.ReadAllText(_stateFilePath))
                   ?? [];
        }
        catch
        {
            return [];
        }
    }
}
