/*
 * Hosts a floating map view in its own window and persists its size, state and position in
 * settings. The constructor fits the stored size to the screen, and the position is applied once
 * the window opens. On close, bounds are saved first. If MapDocking.ShouldCancelFloatClose returns
 * true for the _allowClose flag, the close is cancelled and the window either raises
 * CloseToDockRequested or hides itself. AllowCloseForAppShutdown sets that flag.
 */
using System;
using Avalonia.Controls;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class TacticalMapWindow : Window
{
    public TacticalMapWindow()
    {
        InitializeComponent();
        Map = new MapView();
        Map.SetFloating(true);
        MapHost.Content = Map;
        RestoreSize();
        // Position is set on Opened rather than here, and _restoredPosition limits it to the first
        // time it is applied.
        Opened += (_, _) => RestorePosition();
        Closing += OnClosing;
    }

    public MapView Map { get; }
    private bool _allowClose;
    private bool _restoredPosition; public event Action? CloseToDockRequested;

    public void AllowCloseForAppShutdown() => _allowClose = true;

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Saved before the cancel decision, so bounds are stored whether the window docks, hides
        // or really closes.
        SaveBounds();
        if (!MapDocking.ShouldCancelFloatClose(_allowClose))
            return;
        e.Cancel = true;
        // Without a subscriber the window just hides, keeping this Map instance alive.
        if (CloseToDockRequested is not null)
            CloseToDockRequested();
        else
            Hide();
    }

    private void RestoreSize()
    {
        var s = App.Services.Hub.Settings;
        double w = s.GetDouble("map.window.width", 0);
        double h = s.GetDouble("map.window.height", 0);
        var area = ScreenMetrics.Probe(this);
        // The 0 defaults mark a missing size; that case falls back to 1200x800, fitted to the
        // screen area.
        if (AprsControl.Services.TacticalMapWindowLayout.IsStoredSizeUsable(w, h))
        {
            var fit = AprsControl.Services.UiScalePlanner.FitWindow(
                AprsControl.Services.TacticalMapWindowLayout.ClampWidth(w),
                AprsControl.Services.TacticalMapWindowLayout.ClampHeight(h),
                area.Width, area.Height, area.Scaling);
            Width = fit.Width;
            Height = fit.Height;
            // Maximized is restored only when a usable size was also stored.
            if (string.Equals(s.Get("map.window.state", "Normal"), "Maximized",
                    StringComparison.OrdinalIgnoreCase))
                WindowState = WindowState.Maximized;
        }
        else
        {
            var fallback = AprsControl.Services.UiScalePlanner.FitWindow(1200, 800,
                area.Width, area.Height, area.Scaling);
            Width = fallback.Width;
            Height = fallback.Height;
        }
    }

    private void RestorePosition()
    {
        if (_restoredPosition)
            return;
        var s = App.Services.Hub.Settings;
        double left = s.GetDouble("map.window.left", double.NaN);
        double top = s.GetDouble("map.window.top", double.NaN);
        // A NaN means no stored position, so the default start location stays.
        if (double.IsNaN(left) || double.IsNaN(top))
            return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = ScreenMetrics.ClampPosition(this,
            new Avalonia.PixelPoint((int)System.Math.Round(left), (int)System.Math.Round(top)));
        _restoredPosition = true;
    }

    private void SaveBounds()
    {
        try
        {
            var s = App.Services.Hub.Settings;
            s.Set("map.window.state", WindowState.ToString());
            // When maximized or minimized, only the state is written, so the earlier normal bounds
            // are kept.
            if (WindowState != WindowState.Normal)
                return;
            s.SetDouble("map.window.width", Width);
            s.SetDouble("map.window.height", Height);
            s.SetDouble("map.window.left", Position.X);
            s.SetDouble("map.window.top", Position.Y);
        }
        catch
        {
        }
    }
}
