/*
 * Hosts a ListsView in floating, non-live mode inside a pop-out window that remembers its size,
 * position and maximized state in the app settings. Size is restored in the constructor and
 * position once on the first Opened event, and state and bounds are saved on every close attempt.
 * EmergencyDocking.ShouldCancelFloatClose decides from _allowClose whether a close is cancelled. A
 * cancelled close raises CloseToDockRequested, or hides the window if nothing subscribes.
 */
using System;
using Avalonia.Controls;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

/// <summary>
/// Emergency pop-out window hosting ListsView (floating mode).
/// </summary>
public partial class EmergencyWindow : Window
{
    /// <summary>
    /// Set only by AllowCloseForAppShutdown and passed to EmergencyDocking.ShouldCancelFloatClose
    /// on each close attempt.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Makes RestorePosition apply the stored position only once, even if Opened fires again after
    /// the window is hidden and shown.
    /// </summary>
    private bool _restoredPosition;

    public event Action? CloseToDockRequested;

    public ListsView Lists { get; }

    public EmergencyWindow()
    {
        InitializeComponent();
        Lists = new ListsView();

        Lists.SetFloating(true);
        Lists.SetLiveHost(false);
        PageHost.Content = Lists;

        RestoreSize();
        Opened += (_, _) => RestorePosition();
        Closing += OnClosing;
    }

    public void AllowCloseForAppShutdown() => _allowClose = true;

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Bounds are saved before the cancel decision, so they are stored whether the window
        // closes, docks or hides.
        SaveBounds();
        if (!EmergencyDocking.ShouldCancelFloatClose(_allowClose))
            return;

        e.Cancel = true;
        if (CloseToDockRequested != null)
            CloseToDockRequested();
        else
            Hide();
    }

    private void RestoreSize()
    {
        var settings = App.Services.Hub.Settings;
        var width = settings.GetDouble("emergency.window.width", 0);
        var height = settings.GetDouble("emergency.window.height", 0);

        var screen = ScreenMetrics.Probe(this);
        if (EmergencyWindowLayout.IsStoredSizeUsable(width, height))
        {
            // The stored size is clamped, then fitted to the screen size and scaling; the
            // maximized state is restored only together with a usable stored size.
            var fitted = UiScalePlanner.FitWindow(
                EmergencyWindowLayout.ClampWidth(width),
                EmergencyWindowLayout.ClampHeight(height),
                screen.Width, screen.Height, screen.Scaling);
            Width = fitted.Item1;
            Height = fitted.Item2;

            if (string.Equals(
                    settings.Get("emergency.window.state", "Normal"),
                    "Maximized", StringComparison.OrdinalIgnoreCase))
                WindowState = WindowState.Maximized;
        }
        else
        {
            // Without a usable stored size, a default of 1100 by 780 is fitted to the screen
            // instead.
            var fitted = UiScalePlanner.FitWindow(
                1100,
                780,
                screen.Width, screen.Height, screen.Scaling);
            Width = fitted.Item1;
            Height = fitted.Item2;
        }
    }

    private void RestorePosition()
    {
        if (_restoredPosition) return;

        var settings = App.Services.Hub.Settings;
        var left = settings.GetDouble("emergency.window.left", double.NaN);
        var top = settings.GetDouble("emergency.window.top", double.NaN);
        // The NaN defaults mark a position that was never saved, and the window then keeps its
        // startup location.
        if (double.IsNaN(left) || double.IsNaN(top)) return;

        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = ScreenMetrics.ClampPosition(this,
            new Avalonia.PixelPoint((int)Math.Round(left), (int)Math.Round(top)));
        _restoredPosition = true;
    }

    private void SaveBounds()
    {
        try
        {
            var s = App.Services.Hub.Settings;
            s.Set("emergency.window.state", WindowState.ToString());
            // State is always saved, but size and position only in Normal state, so a maximized or
            // minimized window keeps the last normal bounds.
            if (WindowState != WindowState.Normal) return;

            s.SetDouble("emergency.window.width", Width);
            s.SetDouble("emergency.window.height", Height);
            s.SetDouble("emergency.window.left", Position.X);
            s.SetDouble("emergency.window.top", Position.Y);
        }
        catch
        {
            // Not remembering the position is better than crashing the emergency pop-out
        }
    }
}
