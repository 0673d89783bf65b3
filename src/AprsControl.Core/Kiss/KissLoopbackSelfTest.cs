using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;

namespace AprsControl.Core.Kiss;

/// <summary>
/// Offline check that KISS byte-stuffing round-trips a real encoded AX.25 frame, so the daily
/// "test your decoding works" routine never needs radio hardware.
/// </summary>
public static class KissLoopbackSelfTest
{
    public readonly record struct Result(bool Ok, string Message);

    public static Result Run()
    {
        try
        {
            var plain = BuildSampleFrame("Test message for self-test");
            if (!RoundTrip(plain, port: 0))
                return new Result(false, "KISS round-trip mismatch on a plain frame.");

            // Payload deliberately contains the bytes KISS escapes (FEND 0xC0, FESC 0xDB).
            var tricky = BuildSampleFrame(new byte[] { 0xC0, 0xDB, (byte)'A', 0xC0, 0x00, 0xDB, 0xFF });
            // A nonzero port checks that the header nibble survives encode and decode, not just
            // the payload.
            if (!RoundTrip(tricky, port: 1))
                return new Result(false, "KISS round-trip mismatch on a frame containing FEND/FESC bytes.");

            return new Result(true, "KISS framing round-trip OK (plain + escaped payloads, ports 0 and 1).");
        }
        catch (Exception ex)
        {
            return new Result(false, "KISS self-test threw an exception: " + ex.Message);
        }
    }

    private static bool RoundTrip(byte[] ax25Frame, byte port)
    {
        var wire = KissFramer.Encode(ax25Frame, port: port);
        byte[]? received = null;
        // Starts at 0xFF because a decoded port is at most 15, so a frame that never arrives
        // cannot match.
        byte receivedPort = 0xFF;

        var decoder = new KissFramer.Decoder();
        decoder.FrameReceived += (p, cmd, payload) =>
        {
            // Only data frames count; any parameter frame in the stream leaves the result unset.
            if (cmd != KissFramer.CmdData) return;
            received = payload;
            receivedPort = p;
        };

        // Feed one byte at a time to also exercise fragmented reads.
        foreach (var b in wire) decoder.Feed(new[] { b });

        // Null means the decoder produced no data frame at all, such as when escaping broke the
        // closing FEND.
        return received is not null && receivedPort == port && received.AsSpan().SequenceEqual(ax25Frame);
    }

    private static byte[] BuildSampleFrame(string info)
        => BuildSampleFrame(System.Text.Encoding.ASCII.GetBytes(info));

    private static byte[] BuildSampleFrame(byte[] info)
    {
        // Built from a full AX.25 encode so the round trip covers real address bytes as well as
        // the info field.
        var f = new Ax25Frame
        {
            Source = new Ax25Address("APRSTS", 1, false, false),
            Destination = AprsToCall.CreateAddress(),
            Info = info,
            Digipeaters = { new Ax25Address("WIDE1", 1, false, false) }
        };
        return f.Encode();
    }
}
