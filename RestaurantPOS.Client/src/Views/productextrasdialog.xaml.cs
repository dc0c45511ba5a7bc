/*
 * Shows a modal dialog for choosing extras and a free-text note for one product. The constructor
 * splits the compatible extras into named groups, sorted by group order and then by name, plus a
 * flat list of ungrouped extras. Each extra starts selected, with its quantity, when it appears in
 * the incoming selection. OnAccept checks every group against its minimum and maximum before it
 * sets DialogResult. After that, the caller reads SelectedExtras and NoteText.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using RestaurantPOS.Core.Models;

namespace RestaurantPOS.Client.Views;

public partial class ProductExtrasDialog : Window, INotifyPropertyChanged
{
    private string _noteText = string.Empty;

    public string DialogTitle { get; } = "Configurar producto";
    public string HeaderText { get; }
    public ObservableCollection<ExtraOption> ExtraOptions { get; } = new();
    public ObservableCollection<ExtraGroupOption> ExtraGroups { get; } = new();
    public ObservableCollection<ExtraGroupBlock> ExtraGroupBlocks { get; } = new();

    public string NoteText
    {
        get => _noteText;
        set
        {
            if (_noteText == value) return;
            _noteText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Collects grouped options first and then ungrouped ones. It keeps only the ticked entries
    /// with a positive quantity, so a ticked extra set to 0 is left out.
    /// </summary>
    public List<(int ExtraId, int Quantity)> SelectedExtras =>
        ExtraGroups.SelectMany(g => g.Options)
            .Concat(ExtraOptions)
            .Where(x => x.IsSelected && x.Quantity > 0)
            .Select(x => (x.Id, x.Quantity))
            .ToList();

    public ProductExtrasDialog(
        string productName,
        IEnumerable<Extra> compatibleExtras,
        IEnumerable<(int ExtraId, int Quantity)>? selectedExtras = null,
        string initialNote = "")
    {
        InitializeComponent();
        HeaderText = productName;

        // ToDictionary throws if the incoming selection repeats an ExtraId.
        var selectedMap = selectedExtras?.ToDictionary(x => x.ExtraId, x => x.Quantity)
                          ?? new Dictionary<int, int>();

        // Extras with no group id go to the flat list further down. Groups without a loaded
        // ExtraGroup sort last (int.MaxValue) and then by an empty name.
        var grouped = compatibleExtras
            .Where(e => e.ExtraGroupId.HasValue)
            .GroupBy(e => e.ExtraGroupId!.Value)
            .OrderBy(g => g.FirstOrDefault()?.ExtraGroup?.DisplayOrder ?? int.MaxValue)
            .ThenBy(g => g.FirstOrDefault()?.ExtraGroup?.Name ?? string.Empty);

        foreach (var group in grouped)
        {
            var groupDef = group.FirstOrDefault()?.ExtraGroup;
            // A missing group definition gives the name "Grupo {id}", optional, with minimum 0. A
            // maximum that is missing, zero or negative becomes 1, so a group stored with
            // MaxSelections 0 allows one choice. groupDef! is only reached when the definition
            // exists and its maximum is positive.
            var vm = new ExtraGroupOption
            {
                Id = group.Key,
                Name = groupDef?.Name ?? $"Grupo {group.Key}",
                IsRequired = groupDef?.IsRequired ?? false,
                MinSelections = groupDef?.MinSelections ?? 0,
                MaxSelections = (groupDef?.MaxSelections ?? 0) <= 0 ? 1 : groupDef!.MaxSelections
            };

            foreach (var extra in group.OrderBy(e => e.Name))
                vm.Options.Add(new ExtraOption
                {
                    Id = extra.Id,
                    Name = extra.Name,
                    Price = extra.Price,
                    IsSelected = selectedMap.ContainsKey(extra.Id),
                    Quantity = selectedMap.TryGetValue(extra.Id, out int qty) ? qty : 1
                });

            ExtraGroups.Add(vm);
            // The block wraps the same ExtraGroupOption instance, so a choice made through either
            // collection appears in both.
            ExtraGroupBlocks.Add(new ExtraGroupBlock { Group = vm });
        }

        foreach (var extra in compatibleExtras.Where(e => !e.ExtraGroupId.HasValue).OrderBy(e => e.Name))
            ExtraOptions.Add(new ExtraOption
            {
                Id = extra.Id,
                Name = extra.Name,
                Price = extra.Price,
                IsSelected = selectedMap.ContainsKey(extra.Id),
                Quantity = selectedMap.TryGetValue(extra.Id, out int qty) ? qty : 1
            });

        NoteText = initialNote ?? string.Empty;
        // DataContext is set after every collection and NoteText are filled.
        DataContext = this;
    }

    /// <summary>
    /// For callers that only have ids: each id becomes a selection with quantity 1.
    /// </summary>
    public ProductExtrasDialog(
        string productName,
        IEnumerable<Extra> compatibleExtras,
        IEnumerable<int> selectedExtraIds,
        string initialNote)
        : this(productName, compatibleExtras, selectedExtraIds.Select(id => (id, 1)), initialNote)
    {
    }

    /// <summary>
    /// Checks groups in display order and stops at the first one that fails, so only one warning
    /// shows. Ungrouped extras are never checked.
    /// </summary>
    private void OnAccept(object sender, RoutedEventArgs e)
    {
        foreach (var group in ExtraGroups)
        {
            var selectedInGroup = group.Options.Count(x => x.IsSelected && x.Quantity > 0);
            // A required group whose minimum is 0 or less still needs one pick. Example:
            // IsRequired, Min 0, Max 1, nothing ticked gives 0 < 1 and a warning. Two ticked gives
            // 2 > 1 and the maximum warning.
            var minRequired = group.IsRequired && group.MinSelections <= 0
                ? 1
                : group.MinSelections;
            if (selectedInGroup < minRequired)
            {
                MessageBox.Show(
                    $"Selecciona al menos {minRequired} opcion(es) en {group.Name}.",
                    "Extras",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (selectedInGroup > group.MaxSelections)
            {
                MessageBox.Show(
                    $"Selecciona maximo {group.MaxSelections} opcion(es) en {group.Name}.",
                    "Extras",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }

        // Setting DialogResult to true reports acceptance to the ShowDialog caller.
        DialogResult = true;
        Close();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Raises change notifications for IsSelected and Quantity so check boxes and quantity inputs
    /// stay in sync. The setters do not validate, so any integer can be stored as a quantity.
    /// </summary>
    public class ExtraOption : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isSelected;
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        private int _quantity = 1;
        public int Quantity
        {
            get => _quantity;
            set
            {
                if (_quantity == value) return;
                _quantity = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Quantity)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    public class ExtraGroupOption
    {
        public int? Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsRequired { get; set; }
        public int MinSelections { get; set; }
        /// <summary>
        /// The int.MaxValue default applies only to instances built elsewhere; the dialog
        /// constructor always sets a maximum of at least 1.
        /// </summary>
        public int MaxSelections { get; set; } = int.MaxValue;
        public string RuleText
        {
            get
            {
                var required = IsRequired ? "Obligatorio" : "Opcional";
                // A maximum of 1 reads "elige 1" whatever the minimum is. Otherwise it shows the
                // range, e.g. optional, 0 to 3 gives "Opcional - elige 0 a 3". The text is
                // computed on read and raises no change notice.
                return MaxSelections == 1
                    ? $"{required} - elige 1"
                    : $"{required} - elige {MinSelections} a {MaxSelections}";
            }
        }
        public ObservableCollection<ExtraOption> Options { get; } = new();
    }

    public class ExtraGroupBlock
    {
        public ExtraGroupOption Group { get; set; } = new();
    }
}
