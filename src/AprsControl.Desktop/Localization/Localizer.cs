using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using AprsControl.Data.Repositories;

namespace AprsControl.Desktop.Localization;

/// <summary>
/// Holds the effective UI language and publishes its catalog as application resources, which
/// {DynamicResource} and GetResourceObservable read. A key the Spanish catalog lacks takes the
/// English text.
/// </summary>
public sealed class Localizer : INotifyPropertyChanged
{
    // The OS language, taken once before this class changes CurrentUICulture.
    private static readonly CultureInfo OsCulture = CultureInfo.CurrentUICulture;

    private readonly SettingsRepository? _settings;
    private ResourceDictionary _resources = new();
    private Application? _app;
    private IReadOnlyDictionary<string, string> _catalog = I18n.Catalog(UiLanguagePreference.English);

    public Localizer(SettingsRepository? settings)
    {
        _settings = settings;
        Apply(settings?.Get(UiLanguagePreference.SettingKey, UiLanguagePreference.Auto) ?? UiLanguagePreference.Auto);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The stored choice: "auto", "en" or "es".</summary>
    public string Preference { get; private set; } = UiLanguagePreference.Auto;

    /// <summary>The language shown: "en" or "es".</summary>
    public string EffectiveLanguage { get; private set; } = UiLanguagePreference.English;

    /// <summary>Stores the choice, switches the catalog and tells the views.</summary>
    public void SetLanguage(string tagOrAuto)
    {
        Apply(tagOrAuto);
        _settings?.Set(UiLanguagePreference.SettingKey, Preference);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EffectiveLanguage)));
    }

    /// <summary>Text of a key in the effective language; the key itself when no catalog has it.</summary>
    public string Tr(string key) => _catalog.TryGetValue(key, out var text) ? text : key;

    /// <summary>Puts the catalog into the application's resources; later switches replace it there.</summary>
    public void Publish(Application app)
    {
        // A dictionary has one owner: moving to a new application instance releases the old one.
        if (_app is not null && _app != app)
            _app.Resources.MergedDictionaries.Remove(_resources);
        if (!app.Resources.MergedDictionaries.Contains(_resources))
            app.Resources.MergedDictionaries.Add(_resources);
        _app = app;
    }

    private static CultureInfo LanguageCulture(string language)
    {
        try
        {
            return CultureInfo.GetCultureInfo(language);
        }
        catch (CultureNotFoundException)
        {
            // Without culture data (invariant globalization) only the texts switch.
            return CultureInfo.InvariantCulture;
        }
    }

    private void Apply(string? tagOrAuto)
    {
        Preference = UiLanguagePreference.Normalize(tagOrAuto);
        var effective = Preference == UiLanguagePreference.Auto
            ? (UiLanguagePreference.Normalize(OsCulture.Name) == UiLanguagePreference.Spanish
                ? UiLanguagePreference.Spanish : UiLanguagePreference.English)
            : Preference;
        EffectiveLanguage = effective;

        var merged = new Dictionary<string, string>(I18n.Catalog(UiLanguagePreference.English), StringComparer.Ordinal);
        if (effective != UiLanguagePreference.English)
        {
            foreach (var (key, text) in I18n.Catalog(effective))
                merged[key] = text;
        }
        _catalog = merged;

        // The OS culture stays when it already speaks the chosen language (es-CO keeps its number
        // format); otherwise the neutral culture of the language is used.
        var culture = OsCulture.TwoLetterISOLanguageName == effective ? OsCulture : LanguageCulture(effective);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        // A fresh dictionary swapped in as a whole raises one resource change, not one per key.
        var resources = new ResourceDictionary();
        foreach (var (key, text) in merged)
            resources[key] = text;
        var old = _resources;
        _resources = resources;
        if (_app is not null)
        {
            var list = _app.Resources.MergedDictionaries;
            var at = list.IndexOf(old);
            if (at >= 0)
                list[at] = resources;
            else
                list.Add(resources);
        }
    }
}
