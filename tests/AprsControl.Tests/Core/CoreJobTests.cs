/*
 * Checks core codecs and engines one behavior at a time. They cover APRS position, object, message
 * and weather formats, AX.25 over KISS framing, the WIDEn-N digipeater, the APRS-IS passcode and
 * country filter, map tile plans, emergency detection, and the ICS 213, document table, file
 * transfer and RFL codecs. Each test builds input by hand, passes it through the code under test,
 * and compares the result with literal expected values. Several round trips feed pieces split or
 * out of order, which shows that decoders and assemblers keep state across calls.
 */
using System.Text;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Core.Docs;
using AprsControl.Core.Emergency;
using AprsControl.Core.Kiss;
using AprsControl.Core.Maps;
using AprsControl.Core.Rfl;
using AprsControl.Core.Tnc;

namespace AprsControl.Tests.Core;

public class CoreJobTests
{
    // Mic-E: destination "S32U6T" = 33°25.64'N, W; info = 12°07.74'W, 20 kn, course 251.
    private const string MicEInfo = "`(#fn\"O>/ hello";

    /// <summary>
    /// Rows cover an uncompressed position without a timestamp, a timestamped one with course and
    /// speed, a compressed one and a Mic-E one. Course 88 and speed 36 in the second row come from
    /// "088/036". "!" gives messaging false, while "@" and "=" give true.
    /// </summary>
    [Theory]
    [InlineData("!4903.50N/07201.75W-Test", "APRS", 49.058333, -72.029167, '/', '-', 0, 0, false, "Test")]
    [InlineData("@092345z4903.50N/07201.75W>088/036 car", "APRS", 49.058333, -72.029167, '/', '>', 88, 36, true, " car")]
    [InlineData("=/5L!!<*e7>7P[", "APRS", 49.5, -72.75, '/', '>', 88, 36, true, "")]
    [InlineData(MicEInfo, "S32U6T", 33.427333, -12.129, '/', '>', 251, 20, true, " hello")]
    public void Position_decodes_plain_timestamped_compressed_and_MicE(string info, string dest, double lat, double lon,
        char table, char code, int course, int speed, bool messaging, string comment)
    {
        Assert.True(AprsPosition.TryParse(info, dest, out var p));
        // Coordinates are compared to 4 decimal places. 4903.50N is 49 + 3.50/60 = 49.058333, and
        // 07201.75W is -(72 + 1.75/60) = -72.029167.
        Assert.Equal(lat, p.Latitude, 4);
        Assert.Equal(lon, p.Longitude, 4);
        Assert.Equal((table, code, course, speed, messaging, comment),
            (p.SymbolTable, p.SymbolCode, p.Course, p.SpeedKnots, p.MessagingCapable, p.Comment));
    }

    [Theory]
    [InlineData(":N0CALL   :hello")] // a message is not a position
    [InlineData("!4903.50X/07201.75W-")] // bad hemisphere
    [InlineData("!4903.50N/072")] // truncated
    [InlineData("@0923454903.50N/07201.75W-")] // timestamp without its type letter
    public void Position_rejects_non_positions(string info) =>
        Assert.False(AprsPosition.TryParse(info, "APRS", out _));

    [Fact]
    public void Object_decodes_live_and_killed()
    {
        // "*" after the nine-character name marks a live object and "_" a killed one, while any
        // other character makes the parse fail. The 092345z timestamp gives 23:45 UTC.
        Assert.True(AprsObject.TryParse(";LEADER   *092345z4903.50N/07201.75W>088/036", out var o));
        Assert.Equal(("LEADER", true, '>'), (o.Name, o.IsLive, o.SymbolCode));
        Assert.Equal(49.058333, o.Latitude, 4);
        Assert.Equal(-72.029167, o.Longitude, 4);
        Assert.Equal((23, 45), (o.TimestampUtc.Hour, o.TimestampUtc.Minute));
        Assert.True(AprsObject.TryParse(";LEADER   _092345z4903.50N/07201.75W>", out var killed));
        Assert.False(killed.IsLive);
        Assert.False(AprsObject.TryParse(";LEADER   x092345z4903.50N/07201.75W>", out _));
    }

    [Fact]
    public void Emergency_is_detected_from_sos_object_MicE_and_message_once_per_window()
    {
        // The SOS object is encoded and then classified, giving back its position and its text
        // prefixed with "EMERGENCY". The two Mic-E rows differ only in destination, and just one
        // counts as an emergency. A killed object, with "_" in place of "*", does not count.
        var sos = EmergencyDistress.BuildSosObject("K1AB", -33.45, -70.66, "flood", DateTime.UtcNow).Encode();
        Assert.True(EmergencyDetector.TryClassify(sos, "APZMSG", out var lat, out var lon, out var text));
        Assert.Equal((-33.45, -70.66, "EMERGENCY flood"), (Math.Round(lat!.Value, 2), Math.Round(lon!.Value, 2), text));
        Assert.True(EmergencyDetector.TryClassify(MicEInfo[..9], "332U6T", out _, out _, out var micText));
        Assert.Equal("Mic-E EMERGENCY", micText);
        Assert.False(EmergencyDetector.TryClassify(MicEInfo, "S32U6T", out _, out _, out _));
        Assert.False(EmergencyDetector.TryClassify(sos.Replace('*', '_'), "APZMSG", out _, out _, out _));

        // The detector keeps state between calls. The same message one minute later is suppressed,
        // and a packet whose source is the station's own call is ignored.
        var detector = new EmergencyDetector();
        var now = DateTime.UtcNow;
        Assert.True(detector.TryDetect("K1AB", "APZMSG", ":N0CALL   :EMERGENCY need help", "N0CALL", now, out _));
        Assert.False(detector.TryDetect("K1AB", "APZMSG", ":N0CALL   :EMERGENCY need help", "N0CALL", now.AddMinutes(1), out _));
        Assert.False(detector.TryDetect("N0CALL", "APZMSG", sos, "N0CALL", now, out _));
    }

    [Fact]
    public void Message_with_id_round_trips_and_ack_is_recognised()
    {
        // The addressee is uppercased and padded to nine characters. The text's own braces
        // survive, and the id still parses as 12.
        var info = new AprsMessage { Addressee = "n0call-9", Text = "hello {x}", MessageId = "12" }.Encode();
        Assert.Equal(":N0CALL-9 :hello {x}{12", info);
        Assert.True(AprsMessage.TryParse(info, out var m));
        Assert.Equal(("N0CALL-9", "hello {x}", "12", false), (m!.Addressee, m.Text, m.MessageId, m.IsAck));
        Assert.True(AprsMessage.TryParse(":N0CALL   :ack12", out var ack));
        Assert.True(ack!.IsAck);
        Assert.Equal("12", ack.MessageId);
        // An "ack12" body parses as an ack carrying id 12, and it is not treated as chat aimed at
        // a person.
        Assert.False(ChatIngressClassifier.IsHumanDirected(ack));
    }

    [Fact]
    public void Ax25_frame_survives_kiss_round_trip()
    {
        // The characters U+00C0 and U+00DB share their values with the KISS FEND (0xC0) and FESC
        // (0xDB) bytes.
        Assert.True(Ax25Frame.TryParseTnc2("N0CALL-7>APZMSG,WIDE1-1,WIDE2-2::K1AB     :h\u00C0i\u00DB{1", out var frame));
        byte[]? got = null;
        var decoder = new KissFramer.Decoder();
        decoder.FrameReceived += (_, _, payload) => got = payload;
        var kiss = KissFramer.Encode(frame!.Encode());
        // Feeding the frame in two pieces, split after 5 bytes, shows that the decoder holds a
        // partial frame across Feed calls.
        decoder.Feed(kiss.AsSpan(0, 5));
        decoder.Feed(kiss.AsSpan(5));
        Assert.Equal(frame.ToTnc2(), Ax25Frame.Decode(got).ToTnc2());
    }

    [Theory]
    [InlineData("K1AB>APRS,WIDE2-2:!x", "K1AB>APRS,N0CALL*,WIDE2-1:!x")]
    [InlineData("K1AB>APRS,WIDE1-1,WIDE2-1:!x", "K1AB>APRS,N0CALL*,WIDE2-1:!x")]
    [InlineData("K1AB>APRS,WIDE7-7:!x", null)] // more hops than MaxN
    [InlineData("N0CALL>APRS,WIDE2-2:!x", null)] // our own packet
    [InlineData("K1AB>APRS,TCPIP*,WIDE2-2:!x", null)] // from the internet
    public void Digipeater_repeats_by_the_wide_rules(string tnc2, string? expected)
    {
        // Only MyCall is set, so the hop limit is the config default, which the WIDE7-7 row
        // exceeds.
        var engine = new DigipeaterEngine(new DigipeaterConfig { MyCall = new Ax25Address("N0CALL") });
        // Parsing must succeed whenever a result is expected. When parsing fails, f is null and
        // the row must expect null.
        Assert.True(Ax25Frame.TryParseTnc2(tnc2, out var f) || expected is null);
        Assert.Equal(expected, f is null ? null : engine.TryDigipeat(f)?.ToTnc2());
    }

    [Theory]
    [InlineData("N0CALL", 13023)]
    [InlineData("n0call-9", 13023)]
    public void Passcode_is_the_aprs_is_hash_of_the_base_call(string call, int expected) =>
        Assert.Equal(expected, AprsPasscode.Compute(call));

    [Fact]
    public void Tile_plan_counts_tiles_and_refuses_over_cap()
    {
        // The first plan, 5 around the point at zooms 10 to 12, stays under the safety cap, and
        // Enumerate yields exactly TileCount tiles. The 200 plan at zooms 8 to 15 goes over the
        // cap, and Enumerate throws instead of listing it.
        var small = TileMath.PlanRadius(-33.45, -70.66, 5, 10, 12);
        Assert.False(small.ExceedsSafetyCap);
        Assert.Equal(small.TileCount, TileMath.Enumerate(small).Count);
        var big = TileMath.PlanRadius(-33.45, -70.66, 200, 8, 15);
        Assert.True(big.ExceedsSafetyCap);
        Assert.ThrowsAny<Exception>(() => TileMath.Enumerate(big));
    }

    [Fact]
    public void Ics213_csv_round_trips_commas_quotes_and_lines()
    {
        // The fields include a comma, double quotes and newlines, which the CSV has to quote and
        // escape. Code is lowercased before comparison.
        var form = new Ics213Form { Code = "ab12cd", IncidentName = "Flood, north", To = "K1AB", From = "N0CALL",
            Subject = "Say \"hi\"", Message = "line 1\nline 2, more", ApprovedBy = "Chief", Reply = "Received\nsending 2 trucks" };
        var back = Ics213Form.ImportCsv(form.ExportCsv());
        Assert.Equal((form.Code, form.IncidentName, form.Subject, form.Message, form.ApprovedBy, form.Reply),
            (back.Code.ToLowerInvariant(), back.IncidentName, back.Subject, back.Message, back.ApprovedBy, back.Reply));
    }

    [Fact]
    public void Doc_table_with_a_multiline_cell_assembles_when_end_overtakes_a_piece()
    {
        var table = DocumentTable.CreateEmpty("Shelter 3");
        table.Rows.Add(new() { "Ana Diaz", "34", "F", "Plaza", "Luis", "555-0101", "seen at noon,\nnear the bridge", "missing" });
        table.Rows.Add(new() { "Juan Rojas", "60", "M", "Rio", "", "", "", "found" });
        // The out value is not used. Count > 3 makes sure the table spans several chunks.
        var chunks = DocCodec.Encode(table, out _);
        Assert.True(chunks.Count > 3);
        var assembler = new DocAssembler();
        // The first DATA piece is delayed on RF and comes after END.
        Assert.All(chunks.Where((_, i) => i != 1), c => Assert.Null(assembler.Accept(c)));
        // Only the delayed piece completes the table, every earlier Accept returns null, and
        // afterwards no partial document is left.
        var back = assembler.Accept(chunks[1]);
        Assert.Equal(table.Rows, back!.Rows);
        Assert.False(assembler.HasIncomplete);
    }

    [Theory]
    [InlineData("OE1ABC", 48.21, 16.37, 47.27, 11.39)] // Vienna, Innsbruck
    [InlineData("HA5ABC", 47.5, 19.04, 46.25, 20.15)] // Budapest, Szeged
    public void Country_scope_filter_boxes_the_callsigns_country(string call, double lat1, double lon1, double lat2, double lon2)
    {
        // Compose returns space-separated filter terms. The first term's text after its two
        // leading characters is four slash-separated numbers, read as the GeoBox bounds, and both
        // cities of the call's country must fall inside.
        var area = AprsIsScopeFilter.Compose(AprsIsReceiveScope.Country, null, null, call).Split(' ')[0];
        var n = area[2..].Split('/').Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        var box = new CallsignRegions.GeoBox(n[0], n[1], n[2], n[3]);
        Assert.True(box.Contains(lat1, lon1) && box.Contains(lat2, lon2), area);
    }

    [Fact]
    public void File_transfer_chunks_reassemble_in_any_order_before_end()
    {
        // The phrase is 24 characters long and repeated 12 times, giving 288 bytes, so the content
        // needs several chunks.
        var content = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("reunion list 0123456789 ", 12)));
        var bodies = TacticalFileCodec.Encode(content, "doc", "list.txt", "F1A2B3").Select(TacticalFileCodec.EncodeBody).ToList();
        // Every encoded body must fit within a single APRS message body.
        Assert.All(bodies, b => Assert.True(b.Length <= TacticalFileCodec.MaxAprsBody));
        var assembler = new TacticalFileAssembler();
        TacticalFile? file = null;
        // Data chunks reversed, one resent, META late; END completes the file.
        foreach (var body in bodies.Skip(1).SkipLast(1).Reverse().Append(bodies[1]).Append(bodies[0]).Append(bodies[^1]))
        {
            Assert.True(TacticalFileCodec.TryParse(body, out var chunk));
            // Accept returns null until the file is complete. "?? file" keeps a file already
            // returned if a later Accept yields null.
            file = assembler.Accept(chunk) ?? file;
        }
        Assert.Equal(content, file!.Content);
        Assert.Equal("list.txt", file.FileName);
    }

    [Fact]
    public void Rfl_record_round_trips_on_the_wire_within_one_message()
    {
        // FullName contains "|", the wire's field separator, plus 60 x's to force truncation, and
        // EventId is empty. The parse gives EventId DFLT, the record id, status and gender
        // uppercased, "|" turned into "/", and a wire within MaxBody.
        var row = new RflRegistry { RecordId = "ab12", EventId = "", Status = "found", FullName = "María | López " + new string('x', 60),
            Age = 30, Gender = "f", LocationName = "Shelter 3" };
        var wire = RflCodec.Encode(row);
        Assert.True(wire.Length <= RflCodec.MaxBody);
        Assert.True(RflCodec.IsRflMessage(wire));
        Assert.True(RflCodec.TryParse(wire, out var back));
        Assert.Equal(("AB12", "DFLT", "FOUND", 30, "F"), (back!.RecordId, back.EventId, back.Status, back.Age!.Value, back.Gender));
        Assert.StartsWith("María / López", back.FullName);
        // NormalizeName strips accents, punctuation and extra spaces, then uppercases the result.
        Assert.Equal("MARIA LOPEZ", RflCodec.NormalizeName(" maría  lópez!"));
        // This wire has "Q" where the status goes, so it does not parse.
        Assert.False(RflCodec.TryParse("RFL|v1|AB12|DFLT|Q|30|F|x|y", out _));
    }

    [Fact]
    public void Weather_report_encodes_like_the_spec()
    {
        // Wind 220 at 4 mph with gusts of 5, 77 °F, no rain, 50 % humidity and 9900 tenths of a
        // millibar become the fixed-width fields 220/004g005t077r000p000P000h50b09900.
        var wx = new AprsWeather { WindDirection = 220, WindSpeedMph = 4, GustMph = 5, TempF = 77, Rain1hHundredths = 0,
            Rain24hHundredths = 0, RainSinceMidnightHundredths = 0, HumidityPercent = 50, PressureTenthsMb = 9900 };
        Assert.Equal("!4903.50N/07201.75W_220/004g005t077r000p000P000h50b09900", wx.EncodePositioned(49.058333, -72.029167, '/', '_'));
        // Unknown wind comes out as "..." placeholders, -5 °F as t-05, 100 % humidity as h00, and
        // unset rain fields are left out.
        Assert.Equal("!0000.00N/00000.00E_.../...g...t-05h00", new AprsWeather { TempF = -5, HumidityPercent = 100 }.EncodePositioned(0, 0, '/', '_'));
    }
}
