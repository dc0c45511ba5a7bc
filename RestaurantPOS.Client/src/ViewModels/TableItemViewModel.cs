/*
 * Wraps a Core Table model as a bindable floor-layout item. Name, salon, position, size and status
 * read and write the shared model, while shape, rotation, label offsets, selection, editing and
 * z-order live only here. Order data such as total, order id, opening time, items, guests, waiter
 * and stage sits in generated observable properties. Their change hooks re-raise the computed
 * texts OperationalDetail, WaiterSummary and ServiceSummary. StatusColor is rebuilt from the
 * joined-table flag, the bank-table flag and the status, and ElapsedText only moves when
 * RefreshElapsed is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RestaurantPOS.Core.Models;
using System.Windows.Media; // Required for Colors
using System;

namespace RestaurantPOS.Client.ViewModels
{
    public partial class TableItemViewModel : ObservableObject, ILayoutItem
    {
        /// <summary>
        /// Backing store for Name, SalonName, X, Y, Width, Height and Status, so those setters
        /// change the shared Table instance directly.
        /// </summary>
        private readonly Table _model;
        private TableShape _shape;
        private double _rotation;
        private bool _isSelected;
        private double _labelOffsetX;
        private double _labelOffsetY;
        private bool _isBankTable;
        private bool _isEditingName;
        /// <summary>
        /// Generated property whose change hook repaints StatusColor, because joined tables
        /// override every status color.
        /// </summary>
        [ObservableProperty]
        private bool _hasJoinedTables;
        private int _zIndex;
        [ObservableProperty]
        private decimal _currentTotal;

        [ObservableProperty]
        private int? _currentOrderId;

        [ObservableProperty]
        private DateTime? _openedAt;

        [ObservableProperty]
        private int _itemCount;

        /// <summary>
        /// Empty or blank means AccountDisplayName falls back to Name.
        /// </summary>
        private string _accountDisplayName = string.Empty;
        public TableItemViewModel(Table model)
        {
            _model = model;
            // Derives IsBankTable from the model name first, so the color computed afterwards
            // already sees the bank flag.
            UpdateNameFlags();
            UpdateStatusColor();
        }

        public Table Model => _model;
        public int Id => _model.Id;

        public string Name
        {
            get => _model.Name;
            set
            {
                if (_model.Name != value)
                {
                    _model.Name = value;
                    OnPropertyChanged();
                    // Runs after the Name notification so that IsBankTable and StatusColor follow
                    // a rename.
                    UpdateNameFlags();
                }
            }
        }

        public string AccountDisplayName
        {
            // A whitespace-only value counts as unset, so "  " displays Name.
            get => string.IsNullOrWhiteSpace(_accountDisplayName) ? Name : _accountDisplayName;
            set
            {
                if (_accountDisplayName != value)
                {
                    _accountDisplayName = value;
                    OnPropertyChanged();
                }
            }
        }

        public string SalonName
        {
            get => string.IsNullOrWhiteSpace(_model.SalonName) ? "Principal" : _model.SalonName;
            set
            {
                // Null, empty or blank input is stored as "Principal", and other input is trimmed,
                // so " Terraza " is stored as "Terraza". The getter applies the same fallback, so
                // a model loaded blank also shows "Principal".
                var normalized = string.IsNullOrWhiteSpace(value) ? "Principal" : value.Trim();
                if (_model.SalonName != normalized)
                {
                    _model.SalonName = normalized;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsEditingName
        {
            get => _isEditingName;
            set
            {
                if (_isEditingName != value)
                {
                    _isEditingName = value;
                    OnPropertyChanged();
                }
            }
        }

        public double X
        {
            get => _model.XPosition;
            set
            {
                if (_model.XPosition != value)
                {
                    _model.XPosition = value;
                    OnPropertyChanged();
                }
            }
        }

        public double Y
        {
            get => _model.YPosition;
            set
            {
                if (_model.YPosition != value)
                {
                    _model.YPosition = value;
                    OnPropertyChanged();
                }
            }
        }

        public TableStatus Status
        {
            get => _model.Status;
            set
            {
                if (_model.Status != value)
                {
                    _model.Status = value;
                    // IsOccupied, StatusText and the summaries are computed with no backing field,
                    // so each must be raised by hand here or bound views keep stale text.
                    OnPropertyChanged();
                    UpdateStatusColor();
                    OnPropertyChanged(nameof(IsOccupied));
                    OnPropertyChanged(nameof(StatusText));
                    OnPropertyChanged(nameof(OperationalDetail));
                    OnPropertyChanged(nameof(WaiterSummary));
                    OnPropertyChanged(nameof(ServiceSummary));
                }
            }
        }

        public double Width
        {
            get => _model.Width;
            set
            {
                if (_model.Width != value)
                {
                    _model.Width = value;
                    OnPropertyChanged();
                }
            }
        }

        public double Height
        {
            get => _model.Height;
            set
            {
                if (_model.Height != value)
                {
                    _model.Height = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// BillOpen counts as occupied, so those tables also show waiter and service details.
        /// </summary>
        public bool IsOccupied => Status == TableStatus.Occupied || Status == TableStatus.BillOpen;

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case TableStatus.Free:
                        return "Libre";
                    case TableStatus.Occupied:
                        return "Ocupada";
                    case TableStatus.BillOpen:
                        return "Cuenta abierta";
                    default:
                        // Any status beyond the three handled ones shows its enum name.
                        return Status.ToString();
                }
            }
        }

        public TableShape Shape
        {
            get => _shape;
            set { if (_shape != value) { _shape = value; OnPropertyChanged(); } }
        }

        public double Rotation
        {
            get => _rotation;
            set { if (_rotation != value) { _rotation = value; OnPropertyChanged(); } }
        }

        public double LabelOffsetX
        {
            get => _labelOffsetX;
            set { if (_labelOffsetX != value) { _labelOffsetX = value; OnPropertyChanged(); } }
        }

        public double LabelOffsetY
        {
            get => _labelOffsetY;
            set { if (_labelOffsetY != value) { _labelOffsetY = value; OnPropertyChanged(); } }
        }

        public bool IsBankTable
        {
            get => _isBankTable;
            private set
            {
                if (_isBankTable != value)
                {
                    _isBankTable = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
        }

        public int ZIndex
        {
            get => _zIndex;
            set { if (_zIndex != value) { _zIndex = value; OnPropertyChanged(); } }
        }

        /// <summary>
        /// Read against the current clock at each get, but the view only re-reads it when
        /// RefreshElapsed runs or OpenedAt changes.
        /// </summary>
        public string ElapsedText =>
            OpenedAt.HasValue
                ? FormatElapsed(DateTime.Now - OpenedAt.Value)
                : string.Empty;

        /// <summary>
        /// For an occupied table with 4 guests, 7 items and stage "Ordenando", this gives
        /// "&lt;waiter&gt; · 4 pers. · 7 prod. · Ordenando". Otherwise it shows a non-blank
        /// reservation, or "Disponible".
        /// </summary>
        public string OperationalDetail =>
            IsOccupied
                ? $"{WaiterName} · {GuestCount} pers. · {ItemCount} prod. · {ServiceStage}"
                : !string.IsNullOrWhiteSpace(UpcomingReservation)
                    ? UpcomingReservation
                    : "Disponible";

        public string WaiterSummary =>
            IsOccupied
                ? WaiterName
                : !string.IsNullOrWhiteSpace(UpcomingReservation)
                    ? UpcomingReservation
                    : "Disponible";

        /// <summary>
        /// Empty for tables that are not occupied, unlike the other two texts, which fall back to
        /// the reservation or "Disponible".
        /// </summary>
        public string ServiceSummary =>
            IsOccupied
                ? $"{GuestCount} pers. · {ItemCount} prod. · {ServiceStage}"
                : string.Empty;

        [ObservableProperty]
        private SolidColorBrush _statusColor = new(System.Windows.Media.Colors.Gray);

        [ObservableProperty]
        private string _waiterName = string.Empty;

        /// <summary>
        /// Starts at 1, and ClearOperationalData resets it to 1, not 0.
        /// </summary>
        [ObservableProperty]
        private int _guestCount = 1;

        [ObservableProperty]
        private string _serviceStage = "Ordenando";

        [ObservableProperty]
        private string _orderChannel = "Salón";

        [ObservableProperty]
        private string _upcomingReservation = string.Empty;

        /// <summary>
        /// Only raises the notification, so it must be called repeatedly for the shown elapsed time
        /// to advance.
        /// </summary>
        public void RefreshElapsed()
        {
            OnPropertyChanged(nameof(ElapsedText));
        }

        public void ClearOperationalData()
        {
            // Assigns through the generated properties so each change hook fires and the computed
            // texts refresh. UpcomingReservation, Status and HasJoinedTables are left as they are.
            CurrentOrderId = null;
            CurrentTotal = 0;
            WaiterName = string.Empty;
            OpenedAt = null;
            ItemCount = 0;
            GuestCount = 1;
            ServiceStage = "Ordenando";
            OrderChannel = "Salón";
        }

        private static string FormatElapsed(TimeSpan elapsed)
        {
            // An OpenedAt later than now would give a negative span, which is clamped so it shows
            // "0 min".
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            if (elapsed.TotalHours >= 1)
            {
                // Hours are truncated from TotalHours, and Minutes is only the minute component.
                // So 1h 5m 30s gives "1h 5m", and exactly 26 hours gives "26h 0m".
                return $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m";
            }

            // Under one hour, seconds are dropped, so 45m 50s gives "45 min".
            return $"{elapsed.Minutes} min";
        }

        private void UpdateStatusColor()
        {
            // Checked before status, so a joined table stays blue even when occupied or with an
            // open bill.
            if (HasJoinedTables)
            {
                // Distinct Blue (Material Blue 800) for Combined Tables
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192));
                return;
            }

            // Distinct Blue (Material Blue 800) for Bank Tables
            if (Status == TableStatus.Free && IsBankTable)
            {
                // Bank tables are blue only while free; once occupied or billed they fall through
                // to the standard status colors.
                StatusColor = new SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192));
                return;
            }

            // Each call makes a new brush, so StatusColor raises a change on every recompute even
            // when the color is the same.
            StatusColor = Status switch
            {
                // Dark Green (Material Green 800) for Available Standard Tables
                TableStatus.Free => new SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50)),

                // Orange (500) for Occupied Standard Tables
                TableStatus.Occupied => new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 152, 0)),

                // Dark Red (Material Red 900) for Bill Open
                TableStatus.BillOpen => new SolidColorBrush(System.Windows.Media.Color.FromRgb(183, 28, 28)),

                _ => new SolidColorBrush(System.Windows.Media.Colors.Gray)
            };
        }

        private void UpdateNameFlags()
        {
            // Check if this is a bank table based on name
            IsBankTable = Name.StartsWith("Banco", StringComparison.OrdinalIgnoreCase);
            // IsBankTable comes from a case-insensitive "Banco" prefix, so "banco 3" counts but
            // "Mesa Banco" does not. The color is then recomputed because it depends on that flag.
            UpdateStatusColor();
        }

        partial void OnHasJoinedTablesChanged(bool value)
        {
            // Keeps the blue override in step with joining and separating tables.
            UpdateStatusColor();
        }

        partial void OnWaiterNameChanged(string value)
        {
            // Each hook below re-raises only the computed texts that include its value, so a new
            // computed text needs its source hooks extended here.
            OnPropertyChanged(nameof(OperationalDetail));
            OnPropertyChanged(nameof(WaiterSummary));
        }

        partial void OnOpenedAtChanged(DateTime? value)
        {
            // ElapsedText is computed from OpenedAt, so setting or clearing the opening time
            // refreshes it at once.
            OnPropertyChanged(nameof(ElapsedText));
        }

        partial void OnItemCountChanged(int value)
        {
            // Item count appears in both OperationalDetail and ServiceSummary but not in
            // WaiterSummary.
            OnPropertyChanged(nameof(OperationalDetail));
            OnPropertyChanged(nameof(ServiceSummary));
        }

        partial void OnGuestCountChanged(int value)
        {
            // Guest count feeds the same two texts as the item count.
            OnPropertyChanged(nameof(OperationalDetail));
            OnPropertyChanged(nameof(ServiceSummary));
        }

        partial void OnServiceStageChanged(string value)
        {
            // The service stage is the last segment of both occupied-table texts.
            OnPropertyChanged(nameof(OperationalDetail));
            OnPropertyChanged(nameof(ServiceSummary));
        }

        partial void OnUpcomingReservationChanged(string value)
        {
            // A reservation only shows for tables that are not occupied, in OperationalDetail and
            // WaiterSummary, so ServiceSummary is not raised.
            OnPropertyChanged(nameof(OperationalDetail));
            OnPropertyChanged(nameof(WaiterSummary));
        }
    }
}
