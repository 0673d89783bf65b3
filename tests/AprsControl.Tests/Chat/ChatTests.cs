using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AprsControl.Data;
using AprsControl.Data.Repositories;
using AprsControl.Services;

namespace AprsControl.Tests.Chat;

/// <summary>Two station hubs on one simulated channel (stubs/air/air.py, a KISS TCP relay).</summary>
[Collection("StationHub")]
public sealed class ChatOverAirTests : IAsyncLifetime
{
    private Process? _air;
    private StationHub _a = null!, _b = null!;
    private readonly List<string> _dirs = new();

    public async Task InitializeAsync()
    {
        var port = FreePort();
        _air = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(RepoRoot(), "stubs", "air", "air.py")}\" --port {port}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        await Until(() => CanConnect(port));
        _a = await StartHubAsync("N0AAA", port);
        _b = await StartHubAsync("N0BBB", port);
    }

    public async Task DisposeAsync()
    {
        await _a.DisposeAsync();
        await _b.DisposeAsync();
        if (_air is { HasExited: false }) _air.Kill();
        foreach (var d in _dirs) try { Directory.Delete(d, true); } catch (IOException) { }
    }

    private async Task<StationHub> StartHubAsync(string call, int port)
    {
        var dir = Directory.CreateTempSubdirectory("aprs-chat-").FullName;
        _dirs.Add(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        var settings = new SettingsRepository(new AppDatabase());
        settings.Set("station.call", call);
        settings.Set("tnc.type", "direwolf-kiss");
        settings.Set("tnc.host", "127.0.0.1");
        settings.Set("tnc.port", port.ToString());
        settings.Set("msg.hops", "0");
        var hub = new StationHub { MessageRetryInterval = TimeSpan.FromMilliseconds(600) };
        await hub.StartAsync(CancellationToken.None);
        await Until(() => hub.RadioConnected);
        return hub;
    }

    [Fact]
    public async Task DirectMessage_LandsInPeerThread_AndAckMakesItAcked()
    {
        var ids = await _a.Chat.SendChatAsync("N0BBB", "hello bravo");
        await Until(() => _a.Chat.GetStatusByMsgId("N0BBB", ids[0]) == ChatDeliveryStatus.Acked);
        var inbound = Assert.Single(_b.Chat.GetMessages("N0AAA"));
        Assert.Equal(("in", "hello bravo", ids[0]), (inbound.Direction, inbound.Body, inbound.MsgId));
        Assert.Equal(1, _b.Chat.GetUnreadCount("N0AAA"));
        _b.Chat.MarkRead("N0AAA");
        Assert.Equal(0, _b.Chat.GetTotalUnreadCount());
    }

    [Fact]
    public async Task UnansweredMessage_EndsFailedWhenReliable_ElseSentNoAck()
    {
        var plain = await _a.Chat.SendChatAsync("N0ZZZ", "anyone");
        var reliable = await _a.Chat.SendChatAsync("N0ZZZ", "anyone reliable", reliable: true);
        await Until(() => _a.Chat.GetStatusByMsgId("N0ZZZ", plain[0]) == ChatDeliveryStatus.SentNoAck
                          && _a.Chat.GetStatusByMsgId("N0ZZZ", reliable[0]) == ChatDeliveryStatus.Failed);
    }

    [Fact]
    public async Task RepeatedMessage_IsStoredOnce()
    {
        for (var i = 0; i < 2; i++)
            Assert.True(await _a.SendAprsAsync("APZMSG", ":N0BBB    :same again{7Q", Array.Empty<string>(), true, false));
        await _a.Chat.SendChatAsync("N0BBB", "marker");
        await Until(() => _b.Chat.GetMessages("N0AAA").Any(m => m.Body == "marker"));
        Assert.Single(_b.Chat.GetMessages("N0AAA"), m => m.Body == "same again");
    }

    [Fact]
    public async Task ChannelText_ReachesJoinedChannelThread()
    {
        Assert.Equal("TEAM", _a.GroupChat.Join("team"));
        _b.GroupChat.Join("TEAM");
        await _a.GroupChat.SendAsync("TEAM", "net check");
        await Until(() => _b.Chat.GetMessages("TEAM").Any());
        Assert.Equal("N0AAA: net check", _b.Chat.GetMessages("TEAM").Single().Body);
        Assert.True(_b.GroupChat.IsGroup("TEAM"));
    }

    [Fact]
    public async Task Bulletin_ReceivedAfterJoin_NotAfterLeave()
    {
        _b.Chat.JoinBulletin("EQ");
        await _a.Chat.SendChatAsync("BLN1EQ", "quake drill");
        await Until(() => _b.Chat.GetMessages("BLN1EQ").Any());
        _b.Chat.LeaveBulletin("BLN1EQ");
        await _a.Chat.SendChatAsync("BLN1EQ", "second drill");
        var ids = await _a.Chat.SendChatAsync("N0BBB", "after");
        await Until(() => _a.Chat.GetStatusByMsgId("N0BBB", ids[0]) == ChatDeliveryStatus.Acked);
        Assert.Equal("N0AAA: quake drill", Assert.Single(_b.Chat.GetMessages("BLN1EQ")).Body);
    }

    [Fact]
    public async Task ReliableGroup_FansOutAndReportsPerMemberProgress()
    {
        _a.ReliableGroups.AddMember("OPS", "N0BBB");
        var batch = await _a.ReliableGroups.SendAsync("OPS", "report in");
        await Until(() => _a.ReliableGroups.GetBatchProgress("OPS", batch) is [{ Member: "N0BBB", Status: ChatDeliveryStatus.Acked }]);
    }

    [Fact]
    public void Contacts_SaveValidCallsignsOnly_AndMapActions()
    {
        Assert.Throws<ArgumentException>(() => _a.Contacts.AddOrUpdate("not a call"));
        Assert.Equal(StationAction.TrustedHeard, _a.Contacts.ResolveStationAction("N0BBB"));
        _a.Contacts.AddOrUpdate("n0bbb-0", "Bravo");
        Assert.Equal(StationAction.SavedContact, _a.Contacts.ResolveStationAction("N0BBB"));
        Assert.Equal(StationAction.None, _a.Contacts.ResolveStationAction("N0AAA"));
        Assert.Equal("Bravo", _a.Contacts.Get("N0BBB")?.DisplayName);
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private static bool CanConnect(int port)
    {
        try { using var c = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    private static string RepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AprsControl.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    internal static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) Assert.Fail("condition not reached in time");
            await Task.Delay(100);
        }
    }
}

public sealed class ChatRulesTests
{
    private static ChatThreadRow T(string key, bool channel = false, bool archived = false, int minutesAgo = 0) =>
        new(key, key, channel, DateTime.UtcNow.AddMinutes(-minutesAgo), "", 0, archived);

    [Fact]
    public void Partition_SortsThreadsIntoSidebarSections()
    {
        var p = ChatListOrganizer.Partition(
            [T("BLN1EQ", channel: true), T("CQ", channel: true), T("TEAM"), T("N0BBB"), T("N0CCC"), T("N0DDD", archived: true)],
            k => k == "TEAM", k => k == "N0BBB");
        Assert.Equal(["N0BBB"], p.MyContactThreads.Select(t => t.Key));
        Assert.Equal(["N0CCC"], p.UnfiledThreads.Select(t => t.Key));
        Assert.Equal(["CQ", "TEAM"], p.ChannelThreads.Select(t => t.Key));
        Assert.Equal(["BLN1EQ"], p.BulletinThreads.Select(t => t.Key));
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void HeardList_ShowsOnlyStationsWithoutContactOrThread(bool isContact, bool hasThread, bool shown) =>
        Assert.Equal(shown, ChatListOrganizer.ShowInHeard(isContact, hasThread));

    [Fact]
    public void SavedContacts_LatestConversationFirst_ThenByName()
    {
        ContactRow C(string call, string? name) => new(call, name, DateTime.UtcNow, null);
        var rows = ChatListOrganizer.BuildSavedContacts(
            [C("N0AAA", "Zulu"), C("N0BBB", "Alpha"), C("N0CCC", null)],
            [T("N0AAA", minutesAgo: 5), T("N0CCC", minutesAgo: 1)],
            call => call == "N0CCC" ? "ONLINE" : "OFFLINE");
        Assert.Equal(["N0CCC", "N0AAA", "N0BBB"], rows.Select(r => r.Contact.Callsign));
        Assert.Equal("ONLINE", rows[0].Presence);
        Assert.Null(rows[2].Thread);
    }

    [Theory]
    [InlineData(" n0call-0 ", "N0CALL")]
    [InlineData("Bravo (N0BBB-9)", "N0BBB-9")]
    [InlineData("not a call", null)]
    [InlineData("", null)]
    public void NormalizeDestination_GivesCanonicalCallOrNull(string typed, string? expected) =>
        Assert.Equal(expected, ContactService.NormalizeDestination(typed));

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
        var choices = ContactService.BuildDestinationChoices(
            [new ContactRow("N0BBB", "Bravo", DateTime.UtcNow, null)], ["n0bbb", "N0CCC", "N0AAA", "bad call"], "N0AAA");
        Assert.Equal([new ContactChoice("N0BBB", "Bravo"), new ContactChoice("N0CCC", null)], choices);
    }
}
