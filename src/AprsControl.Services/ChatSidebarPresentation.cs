using AprsControl.Core.Aprs;
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>
/// A saved contact in the My Contacts section, with its chat thread and its
/// derived presence.
/// </summary>
public sealed record SavedContactListRow(ContactRow Contact, ChatThreadRow? Thread, string Presence);

/// <summary>
/// The sidebar's thread partitions: saved-contact threads, unfiled thread groups,
/// channels, and bulletin threads.
/// </summary>
public sealed record ChatSidebarPartition(
    IReadOnlyList<ChatThreadRow> MyContactThreads,
    IReadOnlyList<ChatThreadRow> UnfiledThreads,
    IReadOnlyList<ChatThreadRow> ChannelThreads,
    IReadOnlyList<ChatThreadRow> BulletinThreads);

/// <summary>
/// Sidebar rules of the chat screen: which list a thread or heard station belongs to, search, and
/// the order of saved contacts.
/// </summary>
public static class ChatListOrganizer
{
    /// <summary>A heard station is listed only while it is neither a contact nor has a thread.</summary>
    public static bool ShowInHeard(bool isContact, bool hasThread) => !isContact && !hasThread;

    public static bool MatchesSearch(string? query, string callsign, string? displayName = null) =>
        string.IsNullOrWhiteSpace(query)
        || callsign.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
        || (displayName?.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Bulletin (BLN*) threads, channels, contact threads, and the rest as unfiled; archived threads
    /// leave the unfiled list.
    /// </summary>
    public static ChatSidebarPartition Partition(IReadOnlyList<ChatThreadRow> threads, Func<string, bool> isGroup, Func<string, bool> isContact)
    {
        var mine = new List<ChatThreadRow>();
        var unfiled = new List<ChatThreadRow>();
        var channels = new List<ChatThreadRow>();
        var bulletins = new List<ChatThreadRow>();
        foreach (var t in threads)
        {
            if (MultipartSplitter.IsBulletinAddressee(t.Key)) bulletins.Add(t);
            else if (t.IsChannel || isGroup(t.Key)) channels.Add(t);
            else if (isContact(t.Key)) mine.Add(t);
            else if (!t.Archived) unfiled.Add(t);
        }
        return new ChatSidebarPartition(mine, unfiled, channels, bulletins);
    }

    /// <summary>Every contact with its thread (if any) and presence; latest conversation first, then by name.</summary>
    public static IReadOnlyList<SavedContactListRow> BuildSavedContacts(IReadOnlyList<ContactRow> contacts, IReadOnlyList<ChatThreadRow> threads, Func<string, string> presenceFor)
    {
        var byKey = new Dictionary<string, ChatThreadRow>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in threads) byKey.TryAdd(t.Key, t);
        return contacts
            .Select(c => new SavedContactListRow(c,
                byKey.GetValueOrDefault(MultipartSplitter.NormalizeThreadKey(c.Callsign)),
                presenceFor(c.Callsign)))
            .OrderByDescending(r => r.Thread?.LastUtc ?? DateTime.MinValue)
            .ThenBy(r => string.IsNullOrWhiteSpace(r.Contact.DisplayName) ? r.Contact.Callsign : r.Contact.DisplayName,
                StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
