using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace AprsControl.Desktop;

/// <summary>
/// Work area of a screen in physical pixels with its scaling. FromRealScreen is false when no
/// screen was reported (before the window exists on a display) and a 1920 x 1080 guess is used.
/// </summary>
public readonly record struct ScreenInfo(double Width, double Height, double Scaling, bool FromRealScreen)
{
    public static readonly ScreenInfo Fallback = new(1920, 1040, 1.0, false);
}

public static class ScreenMetrics
{
    /// <summary>Work area of the screen the window is on, else of the primary screen.</summary>
    public static ScreenInfo Probe(Window window)
    {
        var screen = ScreenOf(window);
        if (screen is null || screen.WorkingArea.Width <= 0 || screen.WorkingArea.Height <= 0)
            return ScreenInfo.Fallback;
        return new ScreenInfo(screen.WorkingArea.Width, screen.WorkingArea.Height,
            screen.Scaling > 0 ? screen.Scaling : 1.0, true);
    }

    /// <summary>
    /// Keeps a saved position where the window's top-left area is on some screen's work area;
    /// otherwise moves it into the work area of the nearest screen.
    /// </summary>
    public static PixelPoint ClampPosition(Window window, PixelPoint position)
    {
        var screens = window.Screens?.All;
        if (screens is null || screens.Count == 0)
            return position;
        // At least this much of the title bar must stay reachable.
        const int grip = 48;
        foreach (var s in screens)
        {
            var area = s.WorkingArea;
            if (area.Contains(new PixelPoint(position.X + grip, position.Y + grip / 2)))
                return position;
        }
        var target = window.Screens!.ScreenFromPoint(position) ?? window.Screens.Primary ?? screens[0];
        var wa = target.WorkingArea;
        var scaling = target.Scaling > 0 ? target.Scaling : 1.0;
        var w = double.IsNaN(window.Width) ? 0 : (int)(window.Width * scaling);
        var h = double.IsNaN(window.Height) ? 0 : (int)(window.Height * scaling);
        var x = Math.Clamp(position.X, wa.X, Math.Max(wa.X, wa.Right - w));
        var y = Math.Clamp(position.Y, wa.Y, Math.Max(wa.Y, wa.Bottom - h));
        return new PixelPoint(x, y);
    }

    internal static Screen? ScreenOf(Window window)
    {
        var screens = window.Screens;
        if (screens is null || screens.ScreenCount == 0)
            return null;
        Screen? screen = null;
        try
        {
            screen = screens.ScreenFromWindow(window);
        }
        catch (Exception)
        {
            // Not on a display yet.
        }
        return screen ?? screens.Primary ?? screens.All.FirstOrDefault();
    }
}
