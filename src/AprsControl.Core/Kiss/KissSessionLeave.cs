using System.Threading;
using System.Threading.Tasks;

namespace AprsControl.Core.Kiss;

/// <summary>
/// Ordered exit traffic when leaving KISS: KISS FEND FF FEND twice, then optional Kantronics
/// echo/command reset so the modem does not stick in KISS after Disconnect / Apply / Auto.
/// </summary>
public static class KissSessionLeave
{
    public const int BetweenExitFramesMs = 250;
    public const int AfterExitMs = 300;
    public const int AfterTerminalMs = 400;

    /// <summary>True when the buffer is exactly a KISS-off command (C0 FF C0).</summary>
    public static bool IsExitFrame(byte[] data) =>
        data.Length == 3 && data[0] == KissFramer.Fend && data[1] == KissFramer.CmdReturn && data[2] == KissFramer.Fend;

    public static async Task SendAsync(
        Func<byte[], CancellationToken, Task> writeBytes,
        Func<string, CancellationToken, Task>? writeCrLine,
        KissLeaveKind kind,
        Action<string>? log,
        CancellationToken ct)
    {
        if (kind == KissLeaveKind.None)
        {
            log?.Invoke("Leaving KISS skipped (modem stays in KISS).");
            return;
        }

        // Sent twice so one copy arriving while the modem is still mid-frame does not leave it in
        // KISS.
        var exit = KissFramer.EncodeExitKiss();
        log?.Invoke("Leaving KISS (FEND FF FEND ×2).");
        await writeBytes(exit, ct);
        // Task.Delay honours ct, so cancelling can stop the exit sequence between writes.
        await Task.Delay(BetweenExitFramesMs, ct);
        await writeBytes(exit, ct);
        await Task.Delay(AfterExitMs, ct);

        // The terminal command is skipped when no line writer is supplied, even for the Kantronics
        // kind.
        if (kind == KissLeaveKind.KantronicsTerminal && writeCrLine is not null)
        {
            log?.Invoke("Kantronics: INTFACE TERMINAL so the TNC does not stay in KISS.");
            await writeCrLine("INTFACE TERMINAL", ct);
            await Task.Delay(AfterTerminalMs, ct);
        }
    }
}
