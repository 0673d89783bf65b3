/*
 * Maps stored density strings to known values: input is trimmed and lower-cased, anything
 * unrecognized (including null) becomes auto, and auto yields no manual override.
 */
namespace AprsControl.Services;

/// <summary>Persisted UI density values and normalization.</summary>
public static class UiDensityPreference
{
    public const string SettingKey = "ui.density";
    public const string Auto = "auto";
    public const string Compact = "compact";
    public const string Normal = "normal";
    public const string Wide = "wide";

    public static string Normalize(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            Compact => Compact,
            Normal => Normal,
            Wide => Wide,
            _ => Auto,
        };

    /// <summary>
    /// Because it normalizes first, " Wide " gives UiDensity.Wide, while null or "auto" gives null.
    /// </summary>
    public static UiDensity? ToManualOverride(string? value) =>
        Normalize(value) switch
        {
            Compact => UiDensity.Compact,
            Normal => UiDensity.Normal,
            Wide => UiDensity.Wide,
            _ => null,
        };
}
