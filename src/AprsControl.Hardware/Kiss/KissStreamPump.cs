/*
 * Turns a byte stream into a KISS link. Start launches a background loop that feeds received bytes
 * into a decoder, and the decoder's event passes on only data frames for the configured port.
 * Frame, parameter and raw writes all share one semaphore, so the bytes of two KISS frames never
 * interleave. IsOpen turns false when StopAsync runs or when the stream ends or throws.
 */
using AprsControl.Core.Kiss;

namespace AprsControl.Hardware.Kiss;

/// <summary>
/// KISS over any byte stream: a read loop that decodes data frames for one KISS port, and
/// serialized writes. Shared by the TCP and serial transports.
/// </summary>
internal sealed class KissStreamPump
{
    private readonly Stream _stream;
    private readonly byte _channel;
    private readonly KissFramer.Decoder _decoder = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private Task? _readLoop;

    public KissStreamPump(Stream stream, int channel, Action<byte[]> onFrame)
    {
        _stream = stream;
        // Only the low nibble is kept because KISS has sixteen ports; for example, channel 17
        // becomes port 1.
        _channel = (byte)(channel & 0x0F);
        _decoder.FrameReceived += (port, cmd, payload) =>
        {
            // Command frames, frames for other ports and empty payloads are dropped without
            // notice.
            if (cmd == KissFramer.CmdData && port == _channel && payload.Length > 0)
                onFrame(payload);
        };
    }

    /// <summary>False once the stream has ended or failed.</summary>
    public bool IsOpen { get; private set; } = true;

    public void Start() => _readLoop = Task.Run(ReadLoopAsync);

    private async Task ReadLoopAsync()
    {
        var buf = new byte[4096];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                int n = await _stream.ReadAsync(buf, _cts.Token);
                // A zero-byte read means the other end closed the stream, so the loop ends.
                if (n <= 0) break;
                _decoder.Feed(buf.AsSpan(0, n));
            }
        }
        catch (Exception) { }
        // Any exception ends the loop the same way as end of stream, including the cancellation
        // raised from StopAsync, and the pump then reports closed.
        IsOpen = false;
    }

    public async Task WriteAsync(byte[] bytes, CancellationToken ct)
    {
        // Waiting on the lock before the write and the flush keeps one caller's frame whole while
        // another caller is writing.
        await _writeLock.WaitAsync(ct);
        try
        {
            await _stream.WriteAsync(bytes, ct);
            await _stream.FlushAsync(ct);
        }
        finally { _writeLock.Release(); }
    }

    public Task SendFrameAsync(byte[] ax25Frame, CancellationToken ct)
    {
        if (!IsOpen) throw new InvalidOperationException("KISS link is not connected.");
        return WriteAsync(KissFramer.Encode(ax25Frame, _channel), ct);
    }

    /// <summary>Sends each parameter that is set as a KISS command (values clamped to one byte).</summary>
    public async Task SendParametersAsync(KissParameters? p, CancellationToken ct)
    {
        if (p is null) return;
        async Task Send(byte cmd, int? value)
        {
            // Out-of-range values are clamped rather than rejected; for example, 300 is sent as
            // 255 and -5 as 0.
            if (value is int v) await WriteAsync(KissFramer.EncodeParam(cmd, (byte)Math.Clamp(v, 0, 255), _channel), ct);
        }
        await Send(KissFramer.CmdTxDelay, p.TxDelay);
        await Send(KissFramer.CmdPersistence, p.Persist);
        await Send(KissFramer.CmdSlotTime, p.SlotTime);
        await Send(KissFramer.CmdTxTail, p.TxTail);
        if (p.FullDuplex is bool fd) await WriteAsync(KissFramer.EncodeFullDuplex(fd, _channel), ct);
    }

    public async Task StopAsync()
    {
        _cts.Cancel();
        IsOpen = false;
        // The wait is capped at 2 s, and its timeout or fault is swallowed, so stopping cannot
        // hang on a stuck read.
        if (_readLoop is not null)
            try { await _readLoop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
    }
}
