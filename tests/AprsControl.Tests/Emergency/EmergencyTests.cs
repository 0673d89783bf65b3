/*
 * Checks the emergency-messaging layer in two parts. Static rules map a form kind to IER
 * membership, an outbound transport class and a route label. End-to-end tests run two StationHub
 * instances on one shared channel: the channel starts first, then one hub per callsign on its
 * port. Tests subscribe to hub events and poll for up to 60 s, covering ICS-213 delivery with an
 * attachment, timeouts for files that never complete, and RFL seek/found matching reported on both
 * stations.
 */
using System.Text;
using AprsControl.Core.Docs;
using AprsControl.Core.Emergency;
using AprsControl.Services;
using AprsControl.Tests.Services;

namespace AprsControl.Tests.Emergency;

public sealed class EmergencyKindRuleTests
{
    /// <summary>
    /// The ICSPACK alias gets the same IER flag, transport and label as ics213, and the other kinds
    /// here each land in a different transport class.
    /// </summary>
    [Theory]
    [InlineData("ics213", true, OutboundTransportKind.RouteAwareRf, "ICS-213")]
    [InlineData("ICSPACK", true, OutboundTransportKind.RouteAwareRf, "ICS-213")]
    [InlineData("radiogram", false, OutboundTransportKind.RouteAwareRf, "Radiogram")]
    [InlineData("listpack", false, OutboundTransportKind.RequiresDirectLane, "List")]
    [InlineData("chatjpg", false, OutboundTransportKind.LocalRfOnly, "CHATJPG")]
    public void FormKind_DecidesIerTransportAndLabel(string kind, bool ier, OutboundTransportKind transport, string label)
    {
        Assert.Equal(ier, IerForm.IsKind(kind));
        Assert.Equal(transport, OutboundKindPolicy.Classify(kind));
        Assert.Equal(label, Ics213CsvBuilder.RouteLabelFor(kind));
    }

    [Fact]
    public void IerDocument_ReadsIcsCsvOnly()
    {
        var form = new Ics213Form { Code = "AB12CD", To = "N0BBB", From = "N0AAA", Subject = "Water", Message = "Need 40 L\nat shelter" };
        // An exported ICS-213 CSV round-trips with the newline in its message kept. A radiogram
        // CSV and empty text both give null instead of a document.
        var doc = IerDocument.FromProtocolCsv(form.ExportCsv());
        Assert.Equal(("ics213", "Water", "Need 40 L\nat shelter"), (doc!.Kind, doc.Form.Subject, doc.Form.Message));
        Assert.Null(IerDocument.FromProtocolCsv(new ArrlRadiogram { Text = "hello" }.ExportCsv()));
        Assert.Null(IerDocument.FromProtocolCsv(""));
    }
}

/// <summary>Two station hubs on one simulated channel (stubs/air/air.py).</summary>
[Collection("StationHub")]
public sealed class EmergencyOverAirTests : IAsyncLifetime
{
    private Stub _air = null!;
    /// <summary>
    /// One hub per callsign, both attached to the same channel port.
    /// </summary>
    private StationHub _a = null!, _b = null!;

    /// <summary>
    /// The channel starts first because both hubs need its port.
    /// </summary>
    public async Task InitializeAsync()
    {
        (_air, var port) = await Stub.AirAsync();
        _a = await StartHubAsync("N0AAA", port);
        _b = await StartHubAsync("N0BBB", port);
    }

    /// <summary>
    /// Hubs are disposed before the channel they use.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _a.DisposeAsync();
        await _b.DisposeAsync();
        _air.Dispose();
    }

    private static async Task<StationHub> StartHubAsync(string call, int port)
    {
        var hub = await Hubs.StartAsync(port, ("station.call", call));
        // Longer than the 1.8 s receive hold of the channel-activity detector, so a retry never
        // keeps the peer from answering.
        hub.MessageRetryInterval = TimeSpan.FromSeconds(2.5);
        return hub;
    }

    [Fact]
    public async Task Ics213WithAttachment_ArrivesUnreadInPeerInbox()
    {
        // The sender builds the bundle, queues it with the CSV, attachment and transport class,
        // then flushes it. The receiver should raise Received once and store the pack as unread,
        // with the attachment in its inbox folder.
        var notices = new List<Ics213Notice>();
        _b.Ics213.Received += notices.Add;
        var form = new Ics213Form { To = "N0BBB", From = "N0AAA", Subject = "Count", Message = "42 people\nneed water" };
        var doc = new TacticalBundleAttachment("count.txt", Encoding.UTF8.GetBytes("adults 30"));
        var (packId, bundle) = Ics213Pack.BuildBundle(form);
        var csv = form.ExportCsv();

        var queued = await Ics213Pack.QueueOutboundAsync(_a, "N0BBB", csv, form.Kind, doc, IerDocument.FromProtocolCsv(csv),
            OutboundKindPolicy.Classify(form.Kind), packId, null, bundle, (Func<string, bool>?)null);
        Assert.True(queued.Queued);
        var lines = new List<string>();
        // Progress lines go into the list through the callback, and the result's Detail gives the
        // reason if Ok is false.
        var result = await Ics213Pack.FlushBundleAsync(_a, queued.TxOwner, queued.PeerCall, (l, _, s) => l.Add(s), lines);

        Assert.True(result.Ok, result.Detail);
        // Delivery is asynchronous, so the test polls until the notice arrives.
        await Until(() => notices.Count == 1);
        Assert.Equal(new Ics213Notice(packId, "Count", "N0AAA"), notices[0]);
        Assert.Equal(1, _b.Ics213.UnreadCount);
        var row = _b.Packs.Get(packId)!;
        Assert.Equal(("in", csv), (row.Direction, row.Csv));
        Assert.Equal("42 people\nneed water", Ics213Form.ImportMailboxCsv(row.Csv).Message);
        // The attachment is stored under exactly one name in the inbox directory, with its bytes
        // unchanged.
        var stored = Path.Combine(_b.Files.InboxDir, Assert.Single(row.PhotoNames));
        Assert.Equal(doc.Content, File.ReadAllBytes(stored));
        _b.Ics213.MarkRead(packId);
        Assert.Equal(0, _b.Ics213.UnreadCount);
    }

    [Fact]
    public async Task TransferThatNeverCompletes_RaisesTransferFailed_ARepeatedEndDoesNot()
    {
        var failed = new List<string>();
        var received = new List<TacticalFile>();
        _b.Files.TransferFailed += failed.Add;
        _b.Files.FileReceived += (_, f) => received.Add(f);
        // The 10 s transfer timeout lets the failure fire well within the 60 s poll.
        _b.Files.TransferTimeout = TimeSpan.FromSeconds(10);
        var done = TacticalFileCodec.Encode(new byte[10], "bin", "whole.bin", "DONE01");
        // The whole file, its END once more (as after a lost ack), then META and one part of
        // another file whose END never comes.
        var parts = done.Append(done[^1]).Concat(TacticalFileCodec.Encode(new byte[200], "bin", "part.bin", "DEAD01").Take(2));
        var n = 0;
        // Each chunk goes as an acked message with its own id (F0, F1 and so on), and each send
        // must report Acked before the next starts.
        foreach (var c in parts)
            Assert.Equal(MessageSendResult.Acked, await _a.SendMessageAsync("N0BBB", TacticalFileCodec.EncodeBody(c),
                "F" + n++, Array.Empty<string>(), true, false, 3, _a.MessageRetryInterval));
        // The extra wait after the first failure gives a repeated END or the completed file time
        // to cause a spurious failure or a second copy, which the single-item checks would catch.
        await Until(() => failed.Count > 0);
        await Task.Delay(3000);
        Assert.Contains("DEAD01", Assert.Single(failed));
        Assert.Equal("whole.bin", Assert.Single(received).FileName);
    }

    [Fact]
    public async Task SeekOnOneStation_AndMatchingFoundOnOther_RaiseMatchOnBoth()
    {
        var onA = new List<RflMatchNotice>();
        var onB = new List<RflMatchNotice>();
        _a.Rfl.MatchFound += onA.Add;
        _b.Rfl.MatchFound += onB.Add;
        // The SEEK is shared to the other hub, which must list it under DFLT before the FOUND is
        // added. The FOUND differs in case and accents and is one year older.
        await _a.Rfl.AddLocalAsync("SEEK", "María López", 34, "F", "Zone 3", eventId: null);
        await Until(() => _b.Rfl.ListByEventAsync("DFLT").Result.Count == 1);
        await _b.Rfl.AddLocalAsync("FOUND", "MARIA LOPEZ", 35, "F", "Shelter 1", eventId: null);

        // Each side reports the peer's callsign with the local status and location first, then the
        // remote ones.
        await Until(() => onA.Count > 0 && onB.Count > 0);
        var b = Assert.Single(onB);
        Assert.Equal(("N0AAA", "FOUND", "Shelter 1", "SEEK", "Zone 3"), (b.PeerCall, b.LocalStatus, b.LocalLocation, b.RemoteStatus, b.RemoteLocation));
        Assert.Equal(("N0BBB", "SEEK", "FOUND"), (onA[0].PeerCall, onA[0].LocalStatus, onA[0].RemoteStatus));
    }

    /// <summary>
    /// Polls the condition for up to 60000 ms.
    /// </summary>
    private static Task Until(Func<bool> condition) => Hubs.Until(condition, 60000);
}
