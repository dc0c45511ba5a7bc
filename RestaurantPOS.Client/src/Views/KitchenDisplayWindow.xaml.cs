/*
 * Lets the kitchen display window switch between normal and borderless maximized fullscreen. F11
 * toggles it, and Escape only leaves it. The window's style, resize mode and state are saved on
 * entry and restored on exit.
 */
using System.Windows;

namespace RestaurantPOS.Client.Views;

public partial class KitchenDisplayWindow : Window
{
    /// <summary>
    /// These hold the values from just before fullscreen; they are only valid while _isFullscreen
    /// is true.
    /// </summary>
    private WindowState _previousState;
    private WindowStyle _previousStyle;
    private ResizeMode _previousResizeMode;
    private bool _isFullscreen;

    public KitchenDisplayWindow()
    {
        InitializeComponent();

        // Window-level key handling so F11 works even when Kitchen content is focused.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    /// <summary>
    /// PreviewKeyDown tunnels from the window down, so it runs before any focused child can handle
    /// the key.
    /// </summary>
    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F11)
        {
            ToggleFullscreen();
            e.Handled = true;
            return;
        }

        // Optional: allow exit fullscreen with ESC.
        if (e.Key == System.Windows.Input.Key.Escape && _isFullscreen)
        {
            ToggleFullscreen();
            e.Handled = true;
        }
    }

    private void ToggleFullscreen()
    {
        if (!_isFullscreen)
        {
            _previousState = WindowState;
            _previousStyle = WindowStyle;
            _previousResizeMode = ResizeMode;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;

            _isFullscreen = true;
        }
        else
        {
            // The saved values are restored, so a window that was maximized before fullscreen
            // comes back maximized.
            WindowStyle = _previousStyle;
            ResizeMode = _previousResizeMode;
            WindowState = _previousState;

            _isFullscreen = false;
        }
    }
}
