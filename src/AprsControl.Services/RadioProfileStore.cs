/*
 * Stores named snapshots of the radio-related settings as one JSON list in the settings table, and
 * remembers which one is active. Create and Update capture every live key with one of the five
 * prefixes, and Activate writes a profile's values back into live settings. Each call re-reads and
 * re-serializes the whole list, so no state is cached. A missing or unparsable list reads as
 * empty, and the next save overwrites it.
 */
using System.Text.Json;
using AprsControl.Core.Tnc;
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>A saved radio/TNC setup: the radio settings keys with their values.</summary>
public sealed record RadioProfile(string Id, string Name, Dictionary<string, string> Values);

/// <summary>
/// Radio profiles kept in settings (<c>radio.profiles</c> as JSON, <c>radio.active_profile</c>).
/// A profile holds the tnc.*, soundcard.*, hamlib.*, vara.* and rf.* keys; callsign, theme and
/// Internet settings stay shared.
/// </summary>
public sealed class RadioProfileStore
{
    /// <summary>
    /// Create refuses a 13th profile; Update and Delete are not limited.
    /// </summary>
    public const int MaxProfiles = 12;
    private const string ListKey = "radio.profiles";
    private const string ActiveKey = "radio.active_profile";
    /// <summary>
    /// Only keys starting with these prefixes are captured into a profile; all other settings stay
    /// shared.
    /// </summary>
    private static readonly string[] Prefixes = { "tnc.", "soundcard.", "hamlib.", "vara.", "rf." };

    private readonly SettingsRepository _settings;

    public RadioProfileStore(SettingsRepository settings) => _settings = settings;

    public string? ActiveId
    {
        get
        {
            var id = _settings.Get(ActiveKey);
            // A stored id that no longer matches a profile reads as null, so callers never get a
            // stale active id.
            return Get(id) is null ? null : id;
        }
    }

    public IReadOnlyList<RadioProfile> List()
    {
        var raw = _settings.Get(ListKey);
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<RadioProfile>();
        try
        {
            // A JSON null literal yields an empty list rather than null.
            return JsonSerializer.Deserialize<List<RadioProfile>>(raw) ?? new List<RadioProfile>();
        }
        catch (JsonException)
        {
            // Corrupt JSON reads as no profiles, and a following Create or Delete saves its new
            // list over it.
            return Array.Empty<RadioProfile>();
        }
    }

    public RadioProfile? Get(string? id)
        => string.IsNullOrWhiteSpace(id) ? null
            : List().FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public RadioProfile Create(string name)
    {
        // A null name is treated as empty, so it hits the name check below.
        name = (name ?? "").Trim();
        var list = List().ToList();
        if (name.Length == 0)
            throw new InvalidOperationException("Enter a name for this radio.");
        if (list.Count >= MaxProfiles)
            throw new InvalidOperationException($"You already have {MaxProfiles} radio profiles. Delete one to add another.");
        // Names must be unique ignoring case, so "Base" and "base" clash.
        if (list.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"A radio profile named “{name}” already exists.");
        // The id is the first 8 hex characters of a new GUID in "N" format, which has no dashes.
        var profile = new RadioProfile(Guid.NewGuid().ToString("N")[..8], name, Capture(_settings));
        list.Add(profile);
        Save(list);
        // The new profile becomes active without writing any radio settings, because its values
        // were just captured from them.
        _settings.Set(ActiveKey, profile.Id);
        return profile;
    }

    /// <summary>Copies the current radio settings into the profile.</summary>
    public RadioProfile Update(string id)
    {
        var list = List().ToList();
        var i = list.FindIndex(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        if (i < 0) throw new InvalidOperationException("Save this radio as a profile first.");
        // The record's with-expression replaces only Values, keeping Id and Name. A radio key
        // removed from live settings also disappears from the profile, because the whole
        // dictionary is replaced.
        list[i] = list[i] with { Values = Capture(_settings) };
        Save(list);
        return list[i];
    }

    public void Delete(string id)
    {
        // Deleting an unknown id rewrites the list unchanged.
        var list = List().Where(p => !p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
        Save(list);
        if (string.Equals(_settings.Get(ActiveKey), id, StringComparison.OrdinalIgnoreCase))
            _settings.Delete(ActiveKey);
    }

    public void UpdateActive()
    {
        // Nothing happens when no active id is stored or it no longer matches a profile.
        if (ActiveId is { } id) Update(id);
    }

    /// <summary>Writes the profile's values into the live settings and makes it the active one.</summary>
    public void Activate(RadioProfile profile)
    {
        // Only keys stored in the profile are written; a live radio key missing from the profile
        // keeps its current value.
        foreach (var (k, v) in profile.Values) _settings.Set(k, v);
        _settings.Set(ActiveKey, profile.Id);
    }

    public static bool IsAvailableOnThisOs(RadioProfile profile)
        => !VaraModem.IsVaraType(profile.Values.GetValueOrDefault("tnc.type")) || VaraModem.IsSupportedOnThisOs;

    public static string SuggestName(SettingsRepository s)
    {
        var type = s.Get("tnc.type", "none");
        return type switch
        {
            "soundcard" or "direwolf" => "Sound card",
            "kenwood" => "Kenwood " + s.Get("tnc.kenwood_model", "TM-D700"),
            "radtel-rt950" => "Radtel RT-950",
            "direwolf-kiss" => "KISS " + s.Get("tnc.host", "127.0.0.1") + ":" + s.Get("tnc.port", "8001"),
            "direwolf-agw" => "AGW " + s.Get("tnc.host", "127.0.0.1") + ":" + s.Get("tnc.agw_port", "8000"),
            "kantronics" => "Kantronics " + s.Get("tnc.serial", ""),
            "kiss-serial" => "Serial KISS " + s.Get("tnc.serial", ""),
            "vara-fm" => "VARA FM",
            "vara-hf" => "VARA HF",
            _ => "Radio",
        };
    }

    /// <summary>
    /// Names another (not active) profile that already drives the same radio, or null.
    /// </summary>
    public static string? ConflictsWithOtherProfile(SettingsRepository s, string tncType,
        string? serialKissPort, string? kenwoodModel, string? kenwoodSerial, string? radtelSerial, string? catSerial)
    {
        var store = new RadioProfileStore(s);
        // Only serial-attached types have a port to compare; every other type leaves port null and
        // returns at once.
        var port = tncType switch
        {
            "kenwood" => kenwoodSerial,
            "radtel-rt950" => radtelSerial,
            "kiss-serial" or "kantronics" => serialKissPort,
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(port)) return null;
        foreach (var p in store.List())
        {
            // The active profile is skipped, since it is the one being edited.
            if (p.Id.Equals(store.ActiveId, StringComparison.OrdinalIgnoreCase)) continue;
            var v = p.Values;
            // The chosen port is always compared with the saved profile's tnc.serial, ignoring
            // case. For example, a saved kiss-serial on COM3 conflicts with a new kiss-serial on
            // com3. Kenwood radios must also match on model.
            if (v.GetValueOrDefault("tnc.type") == tncType
                && string.Equals(v.GetValueOrDefault("tnc.serial"), port, StringComparison.OrdinalIgnoreCase)
                && (tncType != "kenwood" || string.Equals(v.GetValueOrDefault("tnc.kenwood_model"), kenwoodModel, StringComparison.OrdinalIgnoreCase)))
                return $"This radio ({port}) is already saved as profile “{p.Name}”. Switch to that profile instead.";
        }
        return null;
    }

    private static Dictionary<string, string> Capture(SettingsRepository s)
        => s.ListAll().Where(kv => Prefixes.Any(kv.Key.StartsWith))
            .ToDictionary(kv => kv.Key, kv => kv.Value);

    private void Save(List<RadioProfile> list) => _settings.Set(ListKey, JsonSerializer.Serialize(list));
}
