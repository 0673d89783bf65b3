using System.Text;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>
/// UNPROTO group channels (CQ and named groups): plain-text UI frames addressed to the group name,
/// no ack. Joined channels live in the groups table; their text goes to the channel's chat thread
/// as "SENDER: text".
/// </summary>
public sealed class GroupChatService
{
    private readonly StationHub _hub;
    private readonly GroupRepository _groups;
    private readonly ChatRepository _repo;

    public event Action? ThreadsChanged;

    /// <summary>New channel text was stored; the argument is the channel's thread key.</summary>
    public event Action<string>? IncomingMessage;

    public GroupChatService(StationHub hub)
    {
        _hub = hub;
        _groups = new GroupRepository(hub.Db);
        _repo = new ChatRepository(hub.Db);
        hub.PacketReceived += OnPacketReceived;
        hub.MessageReceived += OnMessageReceived;
    }

    public bool IsGroup(string name) => _groups.IsJoined(name);

    public IReadOnlyList<GroupRow> ListGroups() => _groups.List();

    /// <summary>Creates or joins a channel and gives it a thread; returns its key. ArgumentException on a bad name.</summary>
    public string Join(string name)
    {
        if (!UnprotoGroup.IsValidGroupName(name.Trim()))
            throw new ArgumentException($"'{name}' is not a valid group name (1-6 alphanumeric characters).", nameof(name));
        var key = UnprotoGroup.CanonicalizeGroupName(name);
        _groups.Join(key);
        if (_repo.GetThread(key) is null)
            _repo.UpsertThread(key, key, true, DateTime.UtcNow, "", countUnread: false);
        ThreadsChanged?.Invoke();
        return key;
    }

    public void Leave(string name)
    {
        _groups.Leave(name.Trim());
        ThreadsChanged?.Invoke();
    }

    /// <summary>Sends <paramref name="text"/> to the channel on every link that is up and stores it.</summary>
    public async Task SendAsync(string group, string text)
    {
        var key = UnprotoGroup.CanonicalizeGroupName(group);
        var parts = MultipartSplitter.SplitChat(text);
        var (toRf, toAprsIs) = ChatService.Lanes(_hub.CurrentEgress);
        var path = _hub.Chat.ChannelPath();
        foreach (var part in parts)
        {
            var sent = await _hub.SendAprsAsync(key, part, path, toRf, toAprsIs);
            var now = DateTime.UtcNow;
            _repo.UpsertThread(key, key, true, now, part, countUnread: false);
            _repo.AddMessage(key, "out", part, null, sent ? ChatDeliveryStatus.Sent : ChatDeliveryStatus.Failed, now);
        }
        ThreadsChanged?.Invoke();
    }

    private void OnPacketReceived(InboundPacket p)
    {
        var key = UnprotoGroup.CanonicalizeGroupName(p.Destination);
        if (key.Length == 0 || !_groups.IsJoined(key) || OwnStationIdentity.IsOwn(_hub.MyCall, p.Source)) return;
        var frame = new Ax25Frame { Info = Encoding.ASCII.GetBytes(p.Info) };
        if (!ChatIngressClassifier.IsHumanUnproto(frame)) return;
        Store(key, p.Source + ": " + p.Info, null, p.ReceivedUtc);
    }

    /// <summary>Some stations address channel text as an APRS message to the group name.</summary>
    private void OnMessageReceived(InboundMessage m)
    {
        var key = UnprotoGroup.CanonicalizeGroupName(m.Addressee);
        if (key.Length == 0 || !_groups.IsJoined(key)) return;
        var message = new AprsMessage { Addressee = key, Text = m.Text, MessageId = m.MsgId };
        if (!ChatIngressClassifier.IsHumanDirected(message)) return;
        Store(key, m.From + ": " + m.Text, m.MsgId, m.ReceivedUtc);
    }

    private void Store(string key, string body, string? msgId, DateTime utc)
    {
        if (!_hub.Chat.StoreInbound(key, body, msgId, true, utc)) return;
        ThreadsChanged?.Invoke();
        IncomingMessage?.Invoke(key);
    }
}
