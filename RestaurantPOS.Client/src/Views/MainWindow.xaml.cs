/*
 * Main shell window that adapts its layout to its size. On load and on every resize,
 * ApplyResponsiveLayout sets the compact flag, the sidebar's visibility and column width, and the
 * content scale, and raises PropertyChanged so bindings update. The sidebar toggle stores a manual
 * override that then takes priority over the width rule. On load the window also opens a start
 * view if none is set, then refreshes the dashboard.
 */
using System;
using System.Windows;
using RestaurantPOS.Client.ViewModels;
using System.ComponentModel;

namespace RestaurantPOS.Client.Views
{
    public partial class MainWindow : Window
    {
        private bool _isCompactLayout;
        private double _contentScale = 1.0;
        /// <summary>
        /// null means the width rule controls the sidebar; once the toggle sets it, the value holds
        /// across every later resize.
        /// </summary>
        private bool? _sidebarVisibilityOverride;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsCompactLayout
        {
            get => _isCompactLayout;
            private set
            {
                if (_isCompactLayout == value) return;
                _isCompactLayout = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsCompactLayout)));
            }
        }

        public bool IsSidebarVisible { get; private set; } = true;

        public double ContentScale
        {
            get => _contentScale;
            private set
            {
                // Changes smaller than 0.001 are ignored, so repeated resizes in the same band
                // raise no event.
                if (Math.Abs(_contentScale - value) < 0.001) return;
                _contentScale = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ContentScale)));
            }
        }

        public MainWindow(MainViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += OnLoaded;
            SizeChanged += OnSizeChanged;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyResponsiveLayout();

            // Admins open on "Inicio" and others on "Ventas", but only when no view has been set
            // yet.
            if (DataContext is MainViewModel vm && vm.CurrentView == null)
            {
                await vm.Navigate(vm.IsAdmin ? "Inicio" : "Ventas");
            }

            // Refresh dashboard with real metrics after login
            if (DataContext is MainViewModel vmMain)
            {
                await vmMain.RefreshDashboardAsync();
            }
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout();
        }

        private void ApplyResponsiveLayout()
        {
            // ActualWidth is 0 before the first layout pass, so the window keeps its current
            // settings until then.
            if (ActualWidth <= 0) return;

            // Example: at 800 px the layout is compact and the sidebar shows at 76 px. At 700 px
            // the sidebar hides unless overridden. At 1000 px it is expanded at 250 px.
            var isCompact = ActualWidth < 900;
            var shouldShowExpanded = ActualWidth >= 720;
            var shouldShowSidebar = _sidebarVisibilityOverride ?? shouldShowExpanded;

            IsCompactLayout = isCompact || ActualWidth < 720;
            IsSidebarVisible = shouldShowSidebar;
            // IsSidebarVisible has no change check, so this event is raised on every call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSidebarVisible)));

            SidebarBorder.Visibility = shouldShowSidebar ? Visibility.Visible : Visibility.Collapsed;
            SidebarColumn.Width = shouldShowSidebar ? new GridLength(IsCompactLayout ? 76 : 250) : new GridLength(0);

            // Keep full design scale on large desktops; only shrink on smaller windows.
            if (ActualWidth < 720)
            {
                // Example: 700 px wide gives 0.82. At 720 px and above, 1100x1000 gives 0.88,
                // 1400x850 gives 0.93 because the height is at most 900, and 1920x1080 gives 1.0.
                ContentScale = 0.82;
            }
            else
            {
                // Compact design band to keep desktop UI proportional across resolutions
                    ContentScale = ActualWidth <= 1152 || ActualHeight <= 820
                        ? 0.88
                        : (ActualWidth <= 1280 || ActualHeight <= 900
                            ? 0.93
                            : 1.0);
            }
        }

        private void ApplyScale()
        {
            RootGrid.LayoutTransform = System.Windows.Media.Transform.Identity;
        }

        private void OnToggleSidebar_Click(object sender, RoutedEventArgs e)
        {
            // The override is the inverse of the current state. For example, toggling at 1000 px
            // hides the sidebar, and it stays hidden when the window is enlarged.
            _sidebarVisibilityOverride = !IsSidebarVisible;
            ApplyResponsiveLayout();
        }
    }
}
