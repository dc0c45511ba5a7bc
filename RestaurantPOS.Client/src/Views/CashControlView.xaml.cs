using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using RestaurantPOS.Client.ViewModels;

namespace RestaurantPOS.Client.Views
{
    /// <summary>
    /// The cash screen ("Caja"), bound to CashControlViewModel. A PasswordBox cannot be bound, so
    /// the closing password goes to AuthPassword from here, and the box empties when the view model
    /// clears it.
    /// </summary>
    public partial class CashControlView : UserControl
    {
        public CashControlView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is CashControlViewModel oldViewModel)
                oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            if (e.NewValue is CashControlViewModel viewModel)
                viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CashControlViewModel.AuthPassword) &&
                sender is CashControlViewModel viewModel &&
                string.IsNullOrEmpty(viewModel.AuthPassword) &&
                AuthPasswordBox.Password.Length > 0)
            {
                AuthPasswordBox.Clear();
            }
        }

        private void AuthPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is CashControlViewModel viewModel)
                viewModel.AuthPassword = AuthPasswordBox.Password;
        }
    }
}
