using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Data.Repositories;

namespace AprsControl.Services;

/// <summary>
/// 1:1 APRS messaging, bulletins and per-peer routes over the hub's radio and APRS-IS links. History
/// lives in chat_threads/chat_messages; each outgoing line carries a msgId and is retried by the hub
/// until the peer acks it.
/// </summary>
public sealed class ChatService
{
    /// <summary>Transmissions per message line before it is given up.</summary>
    private const int MaxAttempts = 3;

    private readonly StationHub _hub;
    private readonly ChatRepository _repo;
    private readonly HeardStationRepository _heard;
    private readonly RouteRepository _routes;
    private readonly object _inboundGate = new();

    public event Action? ThreadsChanged;

    /// <summary>A new inbound message was stored; the argument is its thread key.</summary>
    public event Action<string>? IncomingMessage;

    public ChatService(StationHub hub)
    {
        _hub = hub;
        _repo = new ChatRepository(hub.Db);
        _heard = new HeardStationRepository(hub.Db);
        _routes = new RouteRepository(hub.Db);
        hub.MessageReceived += OnMessageReceived;
    }

    public IReadOnlyList<ChatThreadRow> GetThreads() => _repo.ListThreads();

    public IEnumerable<ChatMessageRow> GetMessages(string threadKey) => _repo.ListMessages(Key(threadKey));

    public IReadOnlyList<ChatMessageRow> GetFullHistory(string threadKey) => _repo.ListMessages(Key(threadKey));

    public int GetUnreadCount(string threadKey) => _repo.GetUnread(Key(threadKey));

    public int GetTotalUnreadCount() => _repo.GetTotalUnread();

    public ChatDeliveryStatus? GetStatusByMsgId(string threadKey, string msgId) => _repo.GetStatus(Key(threadKey), msgId);

    /// <summary>Opening a thread clears its unread count.</summary>
    public void MarkRead(string threadKey)
    {
        var key = Key(threadKey);
        // Only a real change raises ThreadsChanged, so a view that marks read on reload does not loop.
        if (_repo.GetUnread(key) <= 0) return;
        _repo.MarkRead(key);
        ThreadsChanged?.Invoke();
    }

    public void DeleteThread(string threadKey)
    {
        _repo.DeleteThread(Key(threadKey));
        ThreadsChanged?.Invoke();
    }

    public void DeleteAllThreads()
    {
        _repo.DeleteAll();
        ThreadsChanged?.Invoke();
    }

    public void ArchiveThreads(IReadOnlyCollection<string> threadKeys)
    {
        _repo.Archive(threadKeys.Select(Key).ToList());
        ThreadsChanged?.Invoke();
    }

    /// <summary>
    /// Stores <paramref name="text"/> (split into APRS lines) as Queued in the peer's thread, returns
    /// the msgIds at once and delivers the lines in the background: Sent on the first transmission,
    /// then Acked, Rejected, or after the last retry Failed (reliable sends) / SentNoAck.
    /// A bulletin thread, or a peer with ACK turned off (unless <paramref name="reliable"/>), gets
    /// its lines once without msgId.
    /// </summary>
    public async Task<IReadOnlyList<string>> SendChatAsync(string peerOrThread, string text, CancellationToken ct = default, bool reliable = false)
    {
        var key = Key(peerOrThread);
        var bulletin = MultipartSplitter.IsBulletinAddressee(key);
        // Throws ArgumentException before anything is stored when the peer is no callsign.
        if (!bulletin) DirectMessageRoute.CanonicalPeer(key);
        var once = bulletin || !(reliable || GetDirectAck(key));
        var parts = MultipartSplitter.SplitChat(text);
        ct.ThrowIfCancellationRequested();
        var path = bulletin ? ChannelPath() : RfPath(key);
        var (toRf, toAprsIs) = Lanes(bulletin ? _hub.CurrentEgress : PeekEgressForPeer(key));

        var lines = new List<(string Body, string MsgId)>();
        foreach (var part in parts)
        {
            var now = DateTime.UtcNow;
            _repo.UpsertThread(key, key, bulletin, now, part, countUnread: false);
            if (once)
            {
                var result = await _hub.SendMessageAsync(key, part, null, path, toRf, toAprsIs, 1, _hub.MessageRetryInterval, ct: ct);
                _repo.AddMessage(key, "out", part, null,
                    result == MessageSendResult.NotSent ? ChatDeliveryStatus.Failed : ChatDeliveryStatus.SentNoAck, now);
                continue;
            }
            // The id sequence restarts with the program; skipping ids the thread already holds keeps
            // an ack from landing on an older message.
            string msgId;
            do msgId = MsgIdFactory.Next(); while (_repo.GetStatus(key, msgId) is not null);
            _repo.AddMessage(key, "out", part, msgId, ChatDeliveryStatus.Queued, now);
            lines.Add((part, msgId));
        }
        ThreadsChanged?.Invoke();
        if (lines.Count > 0)
            _ = Task.Run(() => DeliverAsync(key, lines, path, toRf, toAprsIs, reliable));
        return lines.Select(l => l.MsgId).ToList();
    }

    private async Task DeliverAsync(string key, List<(string Body, string MsgId)> lines, IReadOnlyList<string> path,
        bool toRf, bool toAprsIs, bool reliable)
    {
        // Lines go out one after another so a multipart text arrives in order.
        foreach (var (body, msgId) in lines)
        {
            ChatDeliveryStatus status;
            try
            {
                var result = await _hub.SendMessageAsync(key, body, msgId, path, toRf, toAprsIs, MaxAttempts,
                    _hub.MessageRetryInterval,
                    attempt => { if (attempt == 1) SetStatus(key, msgId, ChatDeliveryStatus.Sent); });
                status = result switch
                {
                    MessageSendResult.Acked => ChatDeliveryStatus.Acked,
                    MessageSendResult.Rejected => ChatDeliveryStatus.Rejected,
                    MessageSendResult.NoAck when !reliable => ChatDeliveryStatus.SentNoAck,
                    _ => ChatDeliveryStatus.Failed,
                };
            }
            catch (Exception ex)
            {
                _hub.Log($"Chat: send to {key} failed: {ex.Message}");
                status = ChatDeliveryStatus.Failed;
            }
            SetStatus(key, msgId, status);
        }
    }

    private void SetStatus(string key, string msgId, ChatDeliveryStatus status)
    {
        _repo.SetStatus(key, msgId, status);
        ThreadsChanged?.Invoke();
    }

    /// <summary>Sends an ack for <paramref name="msgId"/> to the peer again (its ack got lost).</summary>
    public async Task SendManualAckAsync(string peer, string msgId)
    {
        var key = Key(peer);
        var info = new AprsMessage { Addressee = key, IsAck = true, MessageId = msgId }.Encode();
        var (toRf, toAprsIs) = Lanes(PeekEgressForPeer(key));
        if (!await _hub.SendAprsAsync(AprsToCall.Callsign, info, RfPath(key), toRf, toAprsIs))
            throw new InvalidOperationException("No radio or APRS-IS link is up to send the ack.");
    }

    // ---- bulletins -------------------------------------------------------------------------

    /// <summary>Subscribes to a BLN group and gives it a placeholder thread.</summary>
    public void JoinBulletin(string name)
    {
        if (!AprsBulletin.IsValidSubscription(name))
            throw new ArgumentException($"'{name}' is not a valid bulletin group (1-9 letters/digits).", nameof(name));
        var joined = JoinedBulletins().Append(AprsBulletin.CanonicalSubscription(name));
        _hub.Settings.Set(AprsBulletin.JoinedSettingKey, AprsBulletin.FormatList(joined));
        var key = AprsBulletin.PlaceholderThreadKey(name);
        if (_repo.GetThread(key) is null)
            _repo.UpsertThread(key, key, true, DateTime.UtcNow, "", countUnread: false);
        ThreadsChanged?.Invoke();
    }

    /// <summary>Drops every subscription that feeds the bulletin thread <paramref name="threadKey"/>.</summary>
    public void LeaveBulletin(string threadKey)
    {
        var key = AprsBulletin.NormalizeAddressee(threadKey);
        var kept = JoinedBulletins().Where(s => s != key
                                                && AprsBulletin.PlaceholderThreadKey(s) != key
                                                && !AprsBulletin.Matches(key, s));
        _hub.Settings.Set(AprsBulletin.JoinedSettingKey, AprsBulletin.FormatList(kept));
        ThreadsChanged?.Invoke();
    }

    public void LeaveAllBulletins()
    {
        _hub.Settings.Set(AprsBulletin.JoinedSettingKey, "");
        ThreadsChanged?.Invoke();
    }

    private IReadOnlyList<string> JoinedBulletins() =>
        AprsBulletin.ParseList(_hub.Settings.Get(AprsBulletin.JoinedSettingKey));

    // ---- routes ----------------------------------------------------------------------------

    /// <summary>Route for RF files to <paramref name="peer"/> (file hop budget); ArgumentException on a bad peer.</summary>
    public DirectRouteSelection GetFileRouteSelection(string peer) => Selection(peer, file: true);

    /// <summary>Route for chat messages to <paramref name="peer"/> (chat hop budget); ArgumentException on a bad peer.</summary>
    public DirectRouteSelection GetDirectRouteSelection(string peer) => Selection(peer, file: false);

    public void SetDirectHopCount(string peer, int hops) =>
        _hub.Settings.Set(DirectMessageRoute.HopCountSettingKey(peer), NewNHopPath.Clamp(hops).ToString());

    /// <summary>Whether messages to <paramref name="peer"/> ask for an ack (msgId and retries); on by default.</summary>
    public bool GetDirectAck(string peer) => _hub.Settings.GetBool(AckSettingKey(peer), true);

    public void SetDirectAck(string peer, bool ack) => _hub.Settings.SetBool(AckSettingKey(peer), ack);

    private static string AckSettingKey(string peer) => "chat.route." + DirectMessageRoute.CanonicalPeer(peer) + ".ack";

    public void SetDirectRouteMode(string peer, string mode) =>
        _hub.Settings.Set(DirectMessageRoute.ModeSettingKey(peer), DirectMessageRoute.NormalizeMode(mode));

    public void SetFileHopCount(string peer, int hops) =>
        _hub.Settings.Set(DirectMessageRoute.FileHopCountSettingKey(peer), NewNHopPath.Clamp(hops).ToString());

    /// <summary>Stores a manual digipeater path and returns it normalized; ArgumentException when invalid.</summary>
    public string SetDirectManualPath(string peer, string? raw)
    {
        var settingKey = DirectMessageRoute.ManualPathSettingKey(peer);
        var path = DirectMessageRoute.NormalizeManualPath(raw);
        _hub.Settings.Set(settingKey, path);
        return path;
    }

    /// <summary>The lane a message to <paramref name="peer"/> takes: APRS-IS only when the peer was last heard there.</summary>
    public EgressPath PeekEgressForPeer(string peer)
    {
        var egress = _hub.CurrentEgress;
        return egress is EgressPath.RfDigi or EgressPath.AprsIs && PeerHeardOnInternet(peer)
            ? EgressPath.PeerInternet
            : egress;
    }

    public bool PeerHeardOnInternet(string peer)
    {
        var heard = _heard.Get(peer.Trim().ToUpperInvariant());
        return heard is not null && HeardPathFormatter.IsInternet(heard.Path, heard.Source);
    }

    private DirectRouteSelection Selection(string peer, bool file)
    {
        var call = DirectMessageRoute.CanonicalPeer(peer);
        var s = _hub.Settings;
        var mode = DirectMessageRoute.NormalizeMode(s.Get(DirectMessageRoute.ModeSettingKey(call)));
        var manual = SafeNormalize(s.Get(DirectMessageRoute.ManualPathSettingKey(call)));
        var hops = file
            ? IcsRfPath.ClampFileHopCount(NewNHopPath.Parse(s.Get(DirectMessageRoute.FileHopCountSettingKey(call)), IcsRfPath.MaxFileWideHops))
            : HopCount(call);
        var hopsPath = NewNHopPath.ToCanonical(hops);

        var route = _routes.Get(call);
        string? learned = route is not null
                          && !RouteDiscovery.IsExpired(route.UpdatedUtc, _hub.RouteMaxAge)
                          && !HeardPathFormatter.IsInternet(route.Path, route.Source)
            ? SafeNormalize(route.Path)
            : null;

        if (mode == DirectMessageRoute.HopsMode)
            return new DirectRouteSelection(mode, manual, hopsPath, false, "hops", learned is not null, hops);
        if (manual.Length > 0)
            return new DirectRouteSelection(mode, manual, manual, false, "manual", learned is not null, hops);
        if (learned is not null)
            return new DirectRouteSelection(mode, manual, learned, false, "learned", true, hops);
        // Learned mode with nothing heard falls back to the hop budget.
        return new DirectRouteSelection(mode, manual, hopsPath, true, "fallback", false, hops);
    }

    private static string SafeNormalize(string? path)
    {
        try { return DirectMessageRoute.NormalizeManualPath(path); }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>Chat hop budget: the peer's own count, else the station's msg.hops.</summary>
    private int HopCount(string? call)
    {
        var station = NewNHopPath.Parse(_hub.Settings.Get(NewNHopPath.SettingKey));
        return call is null ? station : NewNHopPath.Parse(_hub.Settings.Get(DirectMessageRoute.HopCountSettingKey(call)), station);
    }

    private IReadOnlyList<string> RfPath(string key) =>
        SplitPath(Selection(key, file: false).EffectivePath);

    /// <summary>UNPROTO channel (and bulletin) path from the station hop budget.</summary>
    internal IReadOnlyList<string> ChannelPath() => NewNHopPath.ForHopCount(HopCount(null));

    private static IReadOnlyList<string> SplitPath(string path) =>
        path.Length == 0 ? Array.Empty<string>() : path.Split(',');

    /// <summary>Which links a send uses for an egress: RF, APRS-IS, or both.</summary>
    internal static (bool ToRf, bool ToAprsIs) Lanes(EgressPath egress) => egress switch
    {
        EgressPath.RfDirect => (true, false),
        EgressPath.RfDigi => (true, true),
        EgressPath.AprsIs or EgressPath.PeerInternet => (false, true),
        _ => (false, false),
    };

    // ---- inbound ---------------------------------------------------------------------------

    private void OnMessageReceived(InboundMessage m)
    {
        var addressee = Key(m.Addressee);
        if (MultipartSplitter.IsBulletinAddressee(addressee))
        {
            if (!AprsBulletin.MatchesAny(addressee, JoinedBulletins())) return;
            if (StoreInbound(addressee, m.From + ": " + m.Text, m.MsgId, true, m.ReceivedUtc)) Raise(addressee);
            return;
        }
        if (!string.Equals(addressee, _hub.MyCall, StringComparison.OrdinalIgnoreCase)) return;
        var message = new AprsMessage { Addressee = addressee, Text = m.Text, MessageId = m.MsgId };
        // Presence, RFL, documents and files share the channel but are not chat.
        if (!ChatIngressClassifier.IsHumanDirected(message) || ChatIngressClassifier.IsHistoricalProtocolMetadata(m.Text))
            return;
        if (QueryBotFilter.ShouldHideFromChat(m.From, _hub.Settings.GetBool(QueryBotFilter.HideSettingKey)))
            return;
        var key = Key(m.From);
        if (StoreInbound(key, m.Text, m.MsgId, false, m.ReceivedUtc)) Raise(key);
    }

    private void Raise(string key)
    {
        ThreadsChanged?.Invoke();
        IncomingMessage?.Invoke(key);
    }

    /// <summary>
    /// Stores one inbound line in its thread and counts it unread. False for a repeat: the same
    /// msgId and text again, or the same text without msgId inside the dedupe window.
    /// </summary>
    internal bool StoreInbound(string key, string body, string? msgId, bool isChannel, DateTime utc)
    {
        lock (_inboundGate)
        {
            if (msgId is null && _repo.ListMessages(key).Any(x =>
                    x.Direction == "in" && x.Body == body && (utc - x.CreatedUtc).Duration() < DedupeDefaults.FingerprintWindow))
                return false;
            if (_repo.AddMessage(key, "in", body, msgId, ChatDeliveryStatus.Acked, utc) is null) return false;
            _repo.UpsertThread(key, key, isChannel, utc, body, countUnread: true);
            return true;
        }
    }

    private static string Key(string callOrThread) => MultipartSplitter.NormalizeThreadKey(callOrThread);
}
