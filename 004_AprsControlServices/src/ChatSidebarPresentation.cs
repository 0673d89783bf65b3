using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>
/// A saved contact in the My Contacts section, with its chat thread and its
/// derived presence.
/// </summary>
public sealed record SavedContactListRow(ContactRow Contact, ChatThreadRow Thread, string Presence);

/// <summary>
/// The sidebar's thread partitions: saved-contact threads, unfiled thread groups,
/// channels, and bulletin threads.
/// </summary>
public sealed record ChatSidebarPartition(
    IReadOnlyList<ChatThreadRow> MyContactThreads,
    IReadOnlyList<ChatThreadRow> UnfiledThreads,
    IReadOnlyList<ChatThreadRow> ChannelThreads,
    IReadOnlyList<ChatThreadRow> BulletinThreads);
