namespace AprsControl.Desktop.Localization;

/// <summary>Stored UI language values ("ui.language") and their normalization.</summary>
public static class UiLanguagePreference
{
    public const string SettingKey = "ui.language";
    public const string Auto = "auto";
    public const string English = "en";
    public const string Spanish = "es";

    /// <summary>
    /// "en"/"es" (also culture tags such as "es-CO" or "en_US.UTF-8") map to their language;
    /// blank and unknown values are "auto".
    /// </summary>
    public static string Normalize(string? value)
    {
        var v = value?.Trim().ToLowerInvariant() ?? "";
        if (v.Length >= 2 && (v.Length == 2 || v[2] is '-' or '_' or '.'))
        {
            var lang = v[..2];
            if (lang is English or Spanish)
                return lang;
        }
        return Auto;
    }
}
