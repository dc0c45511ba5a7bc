/*
 * Wraps a LayoutItem for editing in a bindable form. Id, type, position, size, rotation and salon
 * name read and write the wrapped model directly. Each setter raises a change notification only
 * when the value actually differs. Selection and stacking order live only in this view model and
 * never reach the model. Model returns the wrapped instance, which already carries every edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RestaurantPOS.Core.Models;
using System;

namespace RestaurantPOS.Client.ViewModels
{
    public class LayoutItemViewModel : ObservableObject, ILayoutItem
    {
        private readonly LayoutItem _model;
        private bool _isSelected;
        private int _zIndex;

        /// <summary>
        /// The model is held by reference. Changes made to it directly elsewhere raise no
        /// notification from this view model.
        /// </summary>
        public LayoutItemViewModel(LayoutItem model) { _model = model; }

        /// <summary>
        /// A blank name reads and stores as Principal, and other names are trimmed, so " Terraza "
        /// stores "Terraza". Re-setting an equal normalized value raises nothing.
        /// </summary>
        public string SalonName
        {
            get => string.IsNullOrWhiteSpace(_model.SalonName) ? "Principal" : _model.SalonName;
            set
            {
                var nextValue = string.IsNullOrWhiteSpace(value) ? "Principal" : value.Trim();
                if (_model.SalonName != nextValue)
                {
                    _model.SalonName = nextValue;
                    OnPropertyChanged(nameof(SalonName));
                }
            }
        }

        public int Id { get => _model.Id; set { if (_model.Id != value) { _model.Id = value; OnPropertyChanged(nameof(Id)); } } }
        public LayoutItemType ItemType { get => _model.Type; set { if (_model.Type != value) { _model.Type = value; OnPropertyChanged(nameof(ItemType)); } } }
        /// <summary>
        /// Doubles are compared exactly, so even a tiny position change writes the model and
        /// notifies.
        /// </summary>
        public double X { get => _model.XPosition; set { if (_model.XPosition != value) { _model.XPosition = value; OnPropertyChanged(nameof(X)); } } }
        public double Y { get => _model.YPosition; set { if (_model.YPosition != value) { _model.YPosition = value; OnPropertyChanged(nameof(Y)); } } }
        public double Width { get => _model.Width; set { if (_model.Width != value) { _model.Width = value; OnPropertyChanged(nameof(Width)); } } }
        public double Height { get => _model.Height; set { if (_model.Height != value) { _model.Height = value; OnPropertyChanged(nameof(Height)); } } }
        public double Rotation { get => _model.Rotation; set { if (_model.Rotation != value) { _model.Rotation = value; OnPropertyChanged(nameof(Rotation)); } } }

        public bool IsSelected { get => _isSelected; set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } } }
        public int ZIndex { get => _zIndex; set { if (_zIndex != value) { _zIndex = value; OnPropertyChanged(nameof(ZIndex)); } } }

        public LayoutItem Model => _model;
    }
}
