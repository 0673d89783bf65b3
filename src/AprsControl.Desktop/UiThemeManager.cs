using Avalonia;
using Avalonia.Styling;
using AprsControl.Data;

namespace AprsControl.Desktop;

public static class UiThemeManager
{
    /// <summary>
    /// Switches the application between the light and dark palettes of App.axaml and returns the
    /// normalized theme that was applied ("light" or "dark").
    /// </summary>
    public static string Apply(string? theme)
    {
        var applied = UiThemePreference.Normalize(theme);
        if (Application.Current is { } app)
            app.RequestedThemeVariant = applied == UiThemePreference.Dark ? ThemeVariant.Dark : ThemeVariant.Light;
        return applied;
    }
}
