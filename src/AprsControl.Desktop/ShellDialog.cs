using Avalonia.Controls;

namespace AprsControl.Desktop;

public static class ShellDialog
{
    /// <summary>
    /// Caps a dialog's size to the work area of its screen, so its buttons stay reachable on small
    /// or highly scaled displays. Applied now and again once the window is on its screen.
    /// </summary>
    public static void LimitToWorkArea(Window window)
    {
        Limit(window);
        window.Opened += (_, _) => Limit(window);
    }

    private static void Limit(Window window)
    {
        var screen = ScreenMetrics.Probe(window);
        if (!screen.FromRealScreen)
            return;
        var maxW = Math.Floor(screen.Width / screen.Scaling * AprsControl.Services.UiScalePlanner.WorkAreaShare);
        var maxH = Math.Floor(screen.Height / screen.Scaling * AprsControl.Services.UiScalePlanner.WorkAreaShare);
        if (double.IsInfinity(window.MaxWidth) || window.MaxWidth > maxW)
            window.MaxWidth = maxW;
        if (double.IsInfinity(window.MaxHeight) || window.MaxHeight > maxH)
            window.MaxHeight = maxH;
    }
}
