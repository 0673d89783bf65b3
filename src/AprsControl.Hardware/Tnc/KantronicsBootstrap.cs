using AprsControl.Core.Kiss;

namespace AprsControl.Hardware.Tnc;

public sealed record KantronicsProbeResult(bool Responded, bool NoiseDetected, string? RawResponse, string Summary);

/// <summary>Checks that a Kantronics-style TNC answers in command mode, without entering KISS or keying.</summary>
public static class KantronicsBootstrap
{
    /// <summary>
    /// Opens the port, leaves any KISS session a previous program left running, sends a blank line
    /// and reads the reply. A reply mostly made of unprintable bytes points at a wrong baud rate.
    /// </summary>
    public static async Task<KantronicsProbeResult> ProbeAsync(string port, int baud, Action<string>? log, CancellationToken ct)
    {
        using var sp = SerialLink.Open(port, baud);
        await KissSessionLeave.SendAsync((b, c) => SerialLink.WriteAsync(sp, b, c), null, KissLeaveKind.ExitKiss, log, ct);
        sp.DiscardInBuffer();
        await SerialLink.WriteLineAsync(sp, "", ct);
        var reply = await SerialLink.ReadPendingAsync(sp, 1500, ct);
        var text = SerialLink.Printable(reply);
        log?.Invoke($"Probe {port}@{baud}: {(reply.Length == 0 ? "(no reply)" : text)}");
        if (reply.Length == 0)
            return new(false, false, null, $"No reply from {port} at {baud} bps. Check the cable, TNC power and the serial speed (ABAUD).");
        int junk = reply.Count(b => b is not ((>= 0x20 and < 0x7F) or (byte)'\r' or (byte)'\n' or (byte)'\t'));
        bool noise = junk * 4 > reply.Length;
        return new(true, noise, text, noise
            ? $"{port} at {baud} bps answered with garbled bytes: the serial speed probably does not match the TNC (ABAUD)."
            : $"TNC answered on {port} at {baud} bps in command mode.");
    }
}
