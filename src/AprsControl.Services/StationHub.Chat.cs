/*
 * Builds the chat, group-chat, contact and reliable-group services once, from the hub constructor.
 * Chat is created before the reliable-group service because that service receives it. It also gets
 * two repositories over the hub database and a speed callback that falls back to 1200.
 */
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

public sealed partial class StationHub
{
    public ChatService Chat { get; private set; } = null!;
    public GroupChatService GroupChat { get; private set; } = null!;
    public ContactService Contacts { get; private set; } = null!;
    public ReliableGroupService ReliableGroups { get; private set; } = null!;

    partial void InitChatServices()
    {
        Chat = new ChatService(this);
        GroupChat = new GroupChatService(this);
        Contacts = new ContactService(this);
        // The reliable-group cap follows the configured radio speed (rf.baud, also set for VARA).
        ReliableGroups = new ReliableGroupService(
            new ReliableGroupMemberRepository(Db),
            new ReliableGroupSendRepository(Db),
            Chat,
            () => int.TryParse(Settings.Get("rf.baud"), out var baud) && baud > 0 ? baud : 1200);
    }
}
