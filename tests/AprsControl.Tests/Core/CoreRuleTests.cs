/*
 * Pins the shared rules that do no I/O: group-name canonicalisation and sender-prefix splitting
 * for unproto chat, detection of protocol metadata and APRS reports in group text, modem bit-rate
 * and path rules, TNC type round-tripping, airtime-based fan-out limits and what is sent when
 * leaving KISS. Each test calls static helpers directly and compares their output with inline
 * expectations, so a changed rule fails a single data row.
 */
using AprsControl.Core.Aprs;
using AprsControl.Core.Kiss;
using AprsControl.Core.Tnc;

namespace AprsControl.Tests.Core;

public class CoreRuleTests
{
    /// <summary>
    /// Case and surrounding spaces are ignored, the cqcqcq spelling canonicalises to CQ as the
    /// default group, and an over-long name or one with punctuation canonicalises to empty.
    /// </summary>
    [Theory]
    [InlineData("cqcqcq", "CQ", true)]
    [InlineData(" wx ", "WX", false)]
    [InlineData("TOOLONG", "", false)]
    [InlineData("C-Q", "", false)]
    public void Group_names_canonicalise_with_cq_as_default(string name, string canon, bool isDefault)
    {
        Assert.Equal(canon, UnprotoGroup.CanonicalizeGroupName(name));
        Assert.Equal(isDefault, UnprotoGroup.IsDefaultGroup(name));
        // Validity is checked as a non-empty canonical name, so the empty expectation doubles as
        // the invalid case.
        Assert.Equal(canon.Length > 0, UnprotoGroup.IsValidGroupName(name));
    }

    /// <summary>
    /// A prefix is split off only when it looks like a callsign; Note has no digit, so the whole
    /// body stays as text. Only the first colon splits, which keeps the rest of the body intact.
    /// </summary>
    [Theory]
    [InlineData("K1AB-7: hello: there", "K1AB-7", "hello: there")]
    [InlineData("Note: hi", null, "Note: hi")] // no digit, not a callsign
    [InlineData("hello", null, "hello")]
    public void Sender_prefix_splits_only_on_a_callsign(string body, string? sender, string rest)
    {
        Assert.Equal(sender is not null, UnprotoGroup.TrySplitSenderPrefix(body, out var s, out var r));
        if (sender is not null) Assert.Equal((sender, rest), (s, r));
        // For an incoming body from another station, BubbleContent gives the same pair as the
        // split, with a null label when no callsign prefix is found.
        Assert.Equal((sender, rest), UnprotoGroup.BubbleContent("in", body, "N0CALL"));
    }

    [Fact]
    public void Own_and_outgoing_channel_bubbles_carry_no_label_and_metadata_is_hidden()
    {
        // The sender matches the own call with its SSID ignored, so the own-station echo loses its
        // prefix and gets no label; outgoing bubbles drop the prefix whoever it names.
        Assert.Equal((null, "hi"), UnprotoGroup.BubbleContent("in", "N0CALL: hi", "N0CALL-9"));
        Assert.Equal((null, "hi"), UnprotoGroup.BubbleContent("out", "K1AB: hi", "N0CALL"));
        // A short ack token after the prefix and a pipe-delimited RFL record count as protocol
        // metadata, while a longer word beginning with ack does not.
        Assert.True(ChatIngressClassifier.IsHistoricalProtocolMetadata("K1AB: ack12"));
        Assert.True(ChatIngressClassifier.IsHistoricalProtocolMetadata("RFL|v1|AB12|DFLT|S||X|Ana|"));
        Assert.False(ChatIngressClassifier.IsHistoricalProtocolMetadata("K1AB: acknowledged"));
    }

    /// <summary>
    /// Position reports, addressed messages, telemetry lines and blank text are not plain group
    /// chat, while ordinary sentences, including one that ends in a digit, are.
    /// </summary>
    [Theory]
    [InlineData("hello all", true)]
    [InlineData("Tomorrow at 9", true)]
    [InlineData("!4903.50N/07201.75W-", false)]
    [InlineData(":K1AB     :hi", false)]
    [InlineData("T#001,1,2", false)]
    [InlineData("  ", false)]
    public void Plain_group_text_excludes_aprs_reports(string info, bool plain) =>
        Assert.Equal(plain, UnprotoGroup.IsPlainGroupText(info));

    /// <summary>
    /// Modem types report a bit rate per profile, and an unknown profile still succeeds with a
    /// rate, while a non-modem type fails with zero. When the hf type forces a direct path, no
    /// stored hops are kept; otherwise both comma-separated hops are returned.
    /// </summary>
    [Theory]
    [InlineData("vara-hf", "hf-2750", true, 5500, true)]
    [InlineData("VARA-FM", "bogus", true, 12000, false)]
    [InlineData("kiss-serial", "fm-wide", false, 0, false)]
    public void Vara_profiles_give_bit_rates_and_hf_is_direct(string type, string profile, bool vara, int bps, bool direct)
    {
        Assert.Equal(vara, VaraModem.TryGetEffectiveBps(type, profile, out var got));
        Assert.Equal(bps, got);
        Assert.Equal(direct, VaraModem.ForcesDirectRfPath(type));
        Assert.Equal(direct ? 0 : 2, VaraModem.StoredRfPathHops(type, "WIDE1-1, WIDE2-1").Count());
    }

    [Fact]
    public void Every_stored_tnc_type_parses_and_maps_back()
    {
        // Every enum member must survive ToSetting and then Parse, so a TncKind added without a
        // setting string fails here; an alias parses to an existing kind and unknown text falls
        // back to None.
        foreach (var kind in Enum.GetValues<TncKind>())
            Assert.Equal(kind, TncKindParser.Parse(TncKindParser.ToSetting(kind)));
        Assert.Equal(TncKind.RadtelSerialKiss, TncKindParser.Parse("radtel-rt950"));
        Assert.Equal(TncKind.None, TncKindParser.Parse("unknown"));
    }

    [Fact]
    public void Reliable_group_capacity_uses_the_airtime_budget()
    {
        // At 1200 bps with these arguments the budget allows 14 members, zero bps gives zero
        // capacity, and a faster link must allow strictly more.
        var slow = RfAirtimeModel.Analyze(1200, 1, 60, 20);
        Assert.Equal(14, slow.MaxSafeFanoutMembers);
        Assert.Equal(0, RfAirtimeModel.Analyze(0, 1, 60, 20).MaxSafeFanoutMembers);
        Assert.True(RfAirtimeModel.Analyze(9600, 1, 60, 20).MaxSafeFanoutMembers > slow.MaxSafeFanoutMembers);
    }

    [Theory]
    [InlineData(KissLeaveKind.None, 0, 0)]
    [InlineData(KissLeaveKind.ExitKiss, 2, 0)]
    [InlineData(KissLeaveKind.KantronicsTerminal, 2, 1)]
    public async Task Leaving_kiss_sends_exit_frames_and_the_kantronics_command(KissLeaveKind kind, int frames, int lines)
    {
        // The send delegates record each frame and text line instead of writing to a port. Exit
        // frames are counted through IsExitFrame, so the test does not depend on their bytes; the
        // terminal kind adds exactly one INTFACE TERMINAL line.
        var sentFrames = new List<byte[]>();
        var sentLines = new List<string>();
        await KissSessionLeave.SendAsync((b, _) => { sentFrames.Add(b); return Task.CompletedTask; },
            (l, _) => { sentLines.Add(l); return Task.CompletedTask; }, kind, null, CancellationToken.None);
        Assert.Equal(frames, sentFrames.Count(KissSessionLeave.IsExitFrame));
        Assert.Equal(lines, sentLines.Count(l => l == "INTFACE TERMINAL"));
    }
}
