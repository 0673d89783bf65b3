namespace AprsControl.Data;

/// <summary>
/// UI-only theme value stored under its own settings key.
/// </summary>
public static class UiThemePreference
{
    public const string SettingKey = "ui.theme";
    public const string Light = "light";
    public const string Dark = "dark";

    /// <summary>Only dark is non-default. Corrupt/unknown values are light.</summary>
    public static string Normalize(string? value)
        => string.Equals(value?.Trim(), Dark, StringComparison.OrdinalIgnoreCase)
            ? Dark : Light;
}
