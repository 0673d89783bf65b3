using Avalonia.Controls;
using AprsControl.Services;

namespace AprsControl.Desktop;

/// <summary>Applies the UI density (fonts) for the main window's screen and plans its first-run size.</summary>
public static class UiShell
{
    public sealed record Plan(UiDensity Density, double FontScale, double WindowWidth, double WindowHeight);

    /// <summary>The screen measured by the last <see cref="Apply"/>.</summary>
    public static ScreenInfo LastScreen { get; private set; } = ScreenInfo.Fallback;

    public static Plan Apply(Window window)
    {
        var screen = ScreenMetrics.Probe(window);
        LastScreen = screen;
        var stored = App.Services?.Hub?.Settings.Get(UiDensityPreference.SettingKey, UiDensityPreference.Auto);
        var density = UiDensityPreference.ToManualOverride(stored)
            ?? UiScalePlanner.AutoDensity(screen.Width, screen.Height, screen.Scaling);
        var scale = UiScalePlanner.FontScale(density);
        UiFonts.Apply(scale);
        var (w, h) = UiScalePlanner.MainWindowSize(density, screen.Width, screen.Height, screen.Scaling);
        return new Plan(density, scale, w, h);
    }
}
