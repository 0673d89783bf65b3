/*
 * Runs chat features across station hubs joined by a simulated air channel, plus pure list and
 * contact rules that need no hub. ChatServiceTests start one or two hubs on that channel and send
 * through their chat, group and reliable-group services. They poll with Hubs.Until until the
 * expected status or message appears. Air.Type injects heard frames and Air.Lines records what was
 * sent. ChatRulesTests call static organizer, exporter and contact helpers with hand-built rows.
 */
using AprsControl.Data.Repositories;
using AprsControl.Services;
using AprsControl.Tests.Services;

namespace AprsControl.Tests.Chat;

/// <summary>Chat services of station hubs on the simulated channel (stubs/air, helpers in Services/StationHubTests).</summary>
[Collection("StationHub")]
public sealed class ChatServiceTests
{
    /// <summary>
    /// Owns the channel and hubs for one test. DisposeAsync disposes the hubs before the air
    /// channel, and skips B when only one station was started.
    /// </summary>
    private sealed record Net(Stub Air, StationHub A, StationHub? B) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await A.DisposeAsync();
            if (B != null) await B.DisposeAsync();
            Air.Dispose();
        }
    }

    /// <summary>N0AAA and, when asked, N0BBB on one channel, retrying every 2.5 s (more than the 1.8 s channel-busy hold after a heard frame).</summary>
    private static async Task<Net> StationsAsync(bool two = true)
    {
        var (air, port) = await Stub.AirAsync();
        async Task<StationHub> Start(string call)
        {
            // Each hub joins the same channel port under its own callsign. The retry interval is
            // shortened on each hub after it starts.
            var hub = await Hubs.StartAsync(port, ("station.call", call));
            hub.MessageRetryInterval = TimeSpan.FromSeconds(2.5);
            return hub;
        }
        return new Net(air, await Start("N0AAA"), two ? await Start("N0BBB") : null);
    }

    [Fact]
    public async Task DirectMessage_LandsInPeerThread_AndAckMakesItAcked()
    {
        await using var net = await StationsAsync();
        var (a, b) = (net.A, net.B!);
        // SendChatAsync returns the message ids it assigned. ids[0] ties the sent row to its ack,
        // and the receiver stores the same id on its inbound row.
        var ids = await a.Chat.SendChatAsync("N0BBB", "hello bravo");
        await Hubs.Until(() => a.Chat.GetStatusByMsgId("N0BBB", ids[0]) == ChatDeliveryStatus.Acked);
        var inbound = Assert.Single(b.Chat.GetMessages("N0AAA"));
        Assert.Equal(("in", "hello bravo", ids[0]), (inbound.Direction, inbound.Body, inbound.MsgId));
        // The receiver counts the message as unread until MarkRead, after which the total across
        // all threads is zero.
        Assert.Equal(1, b.Chat.GetUnreadCount("N0AAA"));
        b.Chat.MarkRead("N0AAA");
        Assert.Equal(0, b.Chat.GetTotalUnreadCount());
    }

    [Fact]
    public async Task UnansweredMessage_EndsFailedWhenReliable_ElseSentNoAck()
    {
        await using var net = await StationsAsync(two: false);
        var a = net.A;
        // No station answers N0ZZZ, so the plain message must end as SentNoAck and the reliable
        // one as Failed.
        var plain = await a.Chat.SendChatAsync("N0ZZZ", "anyone");
        var reliable = await a.Chat.SendChatAsync("N0ZZZ", "anyone there", reliable: true);
        await Hubs.Until(() => a.Chat.GetStatusByMsgId("N0ZZZ", plain[0]) == ChatDeliveryStatus.SentNoAck
                               && a.Chat.GetStatusByMsgId("N0ZZZ", reliable[0]) == ChatDeliveryStatus.Failed);
        // The reliable line goes out three times before it fails. Matching "{" counts only lines
        // that carry a message id.
        Assert.Equal(3, net.Air.Lines.Count(l => l.Contains(":N0ZZZ    :anyone there{")));

        // With ACK off the line goes out once, without msgId.
        a.Chat.SetDirectAck("N0ZZZ", false);
        // With direct ACK off, SendChatAsync returns no ids and the stored row is SentNoAck at
        // once.
        Assert.Empty(await a.Chat.SendChatAsync("N0ZZZ", "no ack wanted"));
        Assert.Equal(ChatDeliveryStatus.SentNoAck, a.Chat.GetMessages("N0ZZZ").Last().Status);
        await Hubs.Until(() => net.Air.Saw(":N0ZZZ    :no ack wanted"));
        Assert.DoesNotContain(net.Air.Lines, l => l.Contains(":no ack wanted{"));
    }

    [Fact]
    public async Task RepeatedMessage_IsStoredOnce()
    {
        await using var net = await StationsAsync(two: false);
        // The same line with the same id is heard twice, once through a digipeater path. The
        // marker with its own id comes last, so waiting for it means both copies were handled.
        for (var i = 0; i < 2; i++) net.Air.Type("N0XYZ>APZMSG,WIDE1-1::N0AAA    :same again{7Q");
        net.Air.Type("N0XYZ>APZMSG::N0AAA    :marker{7R");
        await Hubs.Until(() => net.A.Chat.GetMessages("N0XYZ").Any(m => m.Body == "marker"));
        Assert.Single(net.A.Chat.GetMessages("N0XYZ"), m => m.Body == "same again");
        // Unread is 2: the single stored copy plus the marker. The duplicate adds neither a row
        // nor an unread.
        Assert.Equal(2, net.A.Chat.GetUnreadCount("N0XYZ"));

        // The manual ack for id 7Q is sent on top of the automatic acks already sent for each
        // copy.
        await net.A.Chat.SendManualAckAsync("N0XYZ", "7Q");
        // Two automatic acks for the two copies, then the manual one.
        await Hubs.Until(() => net.Air.Lines.Count(l => l.EndsWith("::N0XYZ    :ack7Q")) == 3);
    }

    [Fact]
    public async Task ChannelText_ReachesJoinedChannelThread()
    {
        await using var net = await StationsAsync();
        var (a, b) = (net.A, net.B!);
        // Join returns the uppercased channel name, so "team" and "TEAM" refer to the same thread.
        Assert.Equal("TEAM", a.GroupChat.Join("team"));
        b.GroupChat.Join("TEAM");
        await a.GroupChat.SendAsync("TEAM", "net check");
        await Hubs.Until(() => b.Chat.GetMessages("TEAM").Any());
        // Channel lines are stored with the sender's callsign and ": " in front of the text.
        Assert.Equal("N0AAA: net check", b.Chat.GetMessages("TEAM").Single().Body);
        Assert.True(b.GroupChat.IsGroup("TEAM"));
    }

    [Fact]
    public async Task Bulletin_ReceivedAfterJoin_NotAfterLeave()
    {
        await using var net = await StationsAsync(two: false);
        var a = net.A;
        // After joining "eq", a bulletin addressed to BLN1EQ is stored under the thread BLN1EQ.
        a.Chat.JoinBulletin("eq");
        net.Air.Type("N0XYZ>APZMSG::BLN1EQ   :quake drill");
        await Hubs.Until(() => a.Chat.GetMessages("BLN1EQ").Any());
        a.Chat.LeaveBulletin("BLN1EQ");
        net.Air.Type("N0XYZ>APZMSG::BLN1EQ   :second drill");
        // The direct marker is heard after the second bulletin, so once the marker is stored the
        // bulletin has been handled and left out.
        net.Air.Type("N0XYZ>APZMSG::N0AAA    :marker{7S");
        await Hubs.Until(() => a.Chat.GetMessages("N0XYZ").Any());
        Assert.Equal("N0XYZ: quake drill", Assert.Single(a.Chat.GetMessages("BLN1EQ")).Body);
    }

    [Fact]
    public async Task ReliableGroup_FansOutAndReportsPerMemberProgress()
    {
        await using var net = await StationsAsync();
        net.A.ReliableGroups.AddMember("OPS", "N0BBB");
        var batch = await net.A.ReliableGroups.SendAsync("OPS", "report in");
        // The list pattern requires exactly one member entry, N0BBB, with status Acked.
        await Hubs.Until(() => net.A.ReliableGroups.GetBatchProgress("OPS", batch) is [{ Member: "N0BBB", Status: ChatDeliveryStatus.Acked }]);
    }

    /// <summary>
    /// Columns are the route mode, the manual path, whether a route to N0BBB was heard, and the
    /// expected effective path and fallback flag. Learned mode prefers a manual path, then the
    /// heard digipeater N0DIG, and with neither falls back to WIDE1-1,WIDE2-2.
    /// </summary>
    [Theory]
    [InlineData("hops", "", false, "WIDE1-1", false)]
    [InlineData("learned", "N0DIG-2", true, "N0DIG-2", false)]
    [InlineData("learned", "", true, "N0DIG", false)]
    [InlineData("learned", "", false, "WIDE1-1,WIDE2-2", true)]
    public async Task DirectRoute_FollowsModeManualAndLearnedPath(string mode, string manual, bool heard, string path, bool fallback)
    {
        await using var hub = Hubs.Create(0, ("msg.hops", "3"));
        if (heard) hub.Routes.Upsert("N0BBB", "N0DIG", 1, "RF");
        hub.Chat.SetDirectRouteMode("N0BBB", mode);
        hub.Chat.SetDirectHopCount("N0BBB", mode == "hops" ? 1 : 3);
        // The path comes back uppercased from lowercase input, an empty path comes back empty, and
        // the lowercase callsign addresses the same station.
        Assert.Equal(manual, hub.Chat.SetDirectManualPath("n0bbb", manual.ToLowerInvariant()));
        var sel = hub.Chat.GetDirectRouteSelection("N0BBB");
        Assert.Equal((path, fallback, heard), (sel.EffectivePath, sel.UsesFallback, sel.HasLearnedRoute));
        // A path containing the used-hop marker "*" is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => hub.Chat.SetDirectManualPath("N0BBB", "N0DIG*"));
    }

    [Fact]
    public async Task Contacts_SaveValidCallsignsOnly_AndMapActions()
    {
        await using var hub = Hubs.Create(0, ("station.call", "N0AAA"));
        // Text that is not a callsign throws instead of being saved as a contact.
        Assert.Throws<ArgumentException>(() => hub.Contacts.AddOrUpdate("not a call"));
        // An unsaved station resolves to TrustedHeard. After saving "n0bbb-0" it resolves to
        // SavedContact under "N0BBB", while the station's own call resolves to None.
        Assert.Equal(StationAction.TrustedHeard, hub.Contacts.ResolveStationAction("N0BBB"));
        hub.Contacts.AddOrUpdate("n0bbb-0", "Bravo");
        Assert.Equal(StationAction.SavedContact, hub.Contacts.ResolveStationAction("N0BBB"));
        Assert.Equal(StationAction.None, hub.Contacts.ResolveStationAction("N0AAA"));
        Assert.Equal("Bravo", hub.Contacts.Get("N0BBB")?.DisplayName);
    }
}

public sealed class ChatRulesTests
{
    /// <summary>
    /// Builds a thread row whose key and title are both key, with last activity minutesAgo before
    /// now.
    /// </summary>
    private static ChatThreadRow T(string key, bool channel = false, bool archived = false, int minutesAgo = 0) =>
        new(key, key, channel, DateTime.UtcNow.AddMinutes(-minutesAgo), "", 0, archived);

    [Fact]
    public void Partition_SortsThreadsIntoSidebarSections()
    {
        // The first predicate picks TEAM, which then sorts among the channels, and the second
        // picks N0BBB as a contact thread. BLN1EQ goes to bulletins even though it is flagged like
        // CQ, and the archived N0DDD appears in no section.
        var p = ChatListOrganizer.Partition(
            [T("BLN1EQ", channel: true), T("CQ", channel: true), T("TEAM"), T("N0BBB"), T("N0CCC"), T("N0DDD", archived: true)],
            k => k == "TEAM", k => k == "N0BBB");
        Assert.Equal(["N0BBB"], p.MyContactThreads.Select(t => t.Key));
        Assert.Equal(["N0CCC"], p.UnfiledThreads.Select(t => t.Key));
        Assert.Equal(["CQ", "TEAM"], p.ChannelThreads.Select(t => t.Key));
        Assert.Equal(["BLN1EQ"], p.BulletinThreads.Select(t => t.Key));
    }

    [Fact]
    public void SavedContacts_LatestConversationFirst_ThenByName()
    {
        ContactRow C(string call, string? name) => new(call, name, DateTime.UtcNow, null);
        var rows = ChatListOrganizer.BuildSavedContacts(
            [C("N0AAA", "Zulu"), C("N0BBB", "Alpha"), C("N0CCC", null)],
            [T("N0AAA", minutesAgo: 5), T("N0CCC", minutesAgo: 1)],
            call => call == "N0CCC" ? "ONLINE" : "OFFLINE");
        // N0CCC talked 1 minute ago and N0AAA 5 minutes ago, so they lead in that order. N0BBB has
        // no thread, comes last, and has a null Thread.
        Assert.Equal(["N0CCC", "N0AAA", "N0BBB"], rows.Select(r => r.Contact.Callsign));
        Assert.Equal("ONLINE", rows[0].Presence);
        Assert.Null(rows[2].Thread);
    }

    [Fact]
    public void Export_WritesOneLinePerMessageWithSenderAndStatus()
    {
        var at = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        // The callback supplies each thread's messages. Outgoing rows are written with the local
        // call as sender, channel threads get a "== # TEAM ==" style header, and incoming bodies
        // appear as stored.
        var text = AprsControl.Data.Models.ChatExporter.ExportAll("N0AAA", [T("N0BBB"), T("TEAM", channel: true)], key => key == "TEAM"
            ? [new ChatMessageRow(2, "TEAM", "in", "N0CCC: hi all", null, ChatDeliveryStatus.Acked, at)]
            : [new ChatMessageRow(1, "N0BBB", "out", "hello", "1", ChatDeliveryStatus.Acked, at)]);
        Assert.Contains("2026-05-01 12:00:00 UTC  N0AAA: hello  [Acked]", text);
        Assert.Contains("== # TEAM ==", text);
        // Each message line ends with Environment.NewLine.
        Assert.Contains("UTC  N0CCC: hi all" + Environment.NewLine, text);
    }

    /// <summary>
    /// Input is trimmed and uppercased, a -0 SSID is dropped, and a call inside parentheses is
    /// taken. Text that is not a call, and empty input, give null.
    /// </summary>
    [Theory]
    [InlineData(" n0call-0 ", "N0CALL")]
    [InlineData("Bravo (N0BBB-9)", "N0BBB-9")]
    [InlineData("not a call", null)]
    [InlineData("", null)]
    public void NormalizeDestination_GivesCanonicalCallOrNull(string typed, string? expected) =>
        Assert.Equal(expected, ContactService.NormalizeDestination(typed));

    /// <summary>
    /// Suggestions are just N0AAA-7 when "N0" is typed, otherwise N0AAA and N0AAA-7. A highlight
    /// wins even over a typed prefix, an exact typed match is uppercased, and a single suggestion
    /// completes a partial entry.
    /// </summary>
    [Theory]
    [InlineData("N0BBB", "N0A", "N0BBB")]
    [InlineData(null, "n0aaa", "N0AAA")]
    [InlineData(null, "N0", "N0AAA-7")]
    public void PickerEnter_PrefersHighlight_ThenExactTyped_ThenOnlySuggestion(string? highlighted, string typed, string expected) =>
        Assert.Equal(expected, ContactService.ResolvePickerEnter(highlighted, typed,
            typed == "N0" ? ["N0AAA-7"] : ["N0AAA", "N0AAA-7"]));

    [Fact]
    public void DestinationChoices_ContactsFirst_HeardWithoutOwnOrRepeats()
    {
        // The saved contact keeps its name and comes first. The heard "n0bbb" repeats it, and it,
        // the station's own call and "bad call" are all dropped, leaving N0CCC without a name.
        var choices = ContactService.BuildDestinationChoices(
            [new ContactRow("N0BBB", "Bravo", DateTime.UtcNow, null)], ["n0bbb", "N0CCC", "N0AAA", "bad call"], "N0AAA");
        Assert.Equal([new ContactChoice("N0BBB", "Bravo"), new ContactChoice("N0CCC", null)], choices);
    }
}
