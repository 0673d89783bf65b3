using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>What the map may offer for a station: nothing, chat + save, or chat (already saved).</summary>
public enum StationAction
{
    None,
    TrustedHeard,
    SavedContact,
}

/// <summary>One destination offered by the callsign picker: a contact (with its name) or a heard station.</summary>
public sealed record ContactChoice(string Callsign, string? Name);

/// <summary>Saved contacts (callsign, display name, notes) and the callsign rules of the pickers.</summary>
public sealed class ContactService
{
    private readonly StationHub _hub;
    private readonly ContactRepository _contacts;

    public event Action? ContactsChanged;

    public ContactService(StationHub hub)
    {
        _hub = hub;
        _contacts = new ContactRepository(hub.Db);
    }

    public IReadOnlyList<ContactRow> List() => _contacts.List();

    public ContactRow? Get(string callsign) => _contacts.Get(callsign);

    public bool IsContact(string callsign) => _contacts.Exists(callsign);

    /// <summary>Saves a contact; a null name or note keeps the stored one. ArgumentException on a bad callsign.</summary>
    public void AddOrUpdate(string callsign, string? displayName = null, string? notes = null)
    {
        var call = NormalizeDestination(callsign)
                   ?? throw new ArgumentException($"'{callsign}' is not a valid callsign.", nameof(callsign));
        _contacts.Add(call, displayName?.Trim(), notes);
        ContactsChanged?.Invoke();
    }

    public void Delete(string callsign)
    {
        _contacts.Delete(callsign);
        ContactsChanged?.Invoke();
    }

    public StationAction ResolveStationAction(string callsign)
    {
        if (!IsValidCallsign(callsign) || OwnStationIdentity.IsOwn(_hub.MyCall, callsign)) return StationAction.None;
        return IsContact(callsign) ? StationAction.SavedContact : StationAction.TrustedHeard;
    }

    public static bool IsValidCallsign(string? callsign) => Ax25Address.TryParse(callsign, out _);

    /// <summary>
    /// The canonical callsign in a typed destination ("n0call-0" gives N0CALL; a picker display form
    /// "Name (N0CALL)" gives N0CALL); null when blank or not a callsign.
    /// </summary>
    public static string? NormalizeDestination(string? text)
    {
        var t = (text ?? "").Trim();
        var open = t.LastIndexOf('(');
        if (open >= 0 && t.EndsWith(')')) t = t[(open + 1)..^1];
        return Ax25Address.TryParse(t, out var address) ? address!.ToCallSsid() : null;
    }

    /// <summary>The picked suggestion wins over the typed text; "" when neither is a callsign.</summary>
    public static string ResolvePickerDestination(string? picked, string? typed) =>
        NormalizeDestination(picked) ?? NormalizeDestination(typed) ?? "";

    /// <summary>
    /// Enter/Tab in the picker: the highlighted suggestion, else the visible one equal to the typed
    /// callsign, else the only visible one, else the typed callsign (null when none).
    /// </summary>
    public static string? ResolvePickerEnter(string? highlighted, string? typed, IReadOnlyList<string> visible)
    {
        if (NormalizeDestination(highlighted) is { } h) return h;
        var t = NormalizeDestination(typed);
        if (t is not null && visible.Any(v => v.Equals(t, StringComparison.OrdinalIgnoreCase))) return t;
        if (visible.Count == 1) return NormalizeDestination(visible[0]);
        return t;
    }

    public static bool MatchesQuery(string callsign, string? displayName, string? query) =>
        ChatListOrganizer.MatchesSearch(query, callsign, displayName);

    /// <summary>Contacts first (with names), then heard stations that are neither contacts nor this station.</summary>
    public static IEnumerable<ContactChoice> BuildDestinationChoices(IReadOnlyList<ContactRow> contacts, IEnumerable<string> heard, string? ownCall)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in contacts)
            if (seen.Add(c.Callsign))
                yield return new ContactChoice(c.Callsign, string.IsNullOrWhiteSpace(c.DisplayName) ? null : c.DisplayName);
        foreach (var h in heard)
        {
            var call = NormalizeDestination(h);
            if (call is not null && !OwnStationIdentity.IsOwn(ownCall, call) && seen.Add(call))
                yield return new ContactChoice(call, null);
        }
    }
}
