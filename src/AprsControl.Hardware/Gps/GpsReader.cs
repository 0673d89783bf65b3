/*
 * Reads NMEA sentences from a serial GPS on one background loop and keeps the latest fix. The loop
 * opens the port at 8N1 and passes each line to Accept. After an error or end of stream it waits 3
 * s and opens the port again, repeating until disposed. Accept fills any field a sentence leaves
 * empty from the previous fix, so separate sentence types together build one fix. DisposeAsync
 * cancels the loop, closes the port to break a pending read, and waits briefly.
 */
using System.IO.Ports;
using System.Text;
using AprsControl.Core.Aprs;

namespace AprsControl.Hardware.Gps;

/// <summary>Idle → Connecting (opening the port) → Connected (port open) → Open (NMEA arriving); Failed retries.</summary>
public enum GpsReaderState
{
    Idle,
    Connecting,
    /// <summary>
    /// Open is set by Accept when the first sentence parses.
    /// </summary>
    Open,
    /// <summary>
    /// Connected is set as soon as the serial port opens, before any sentence arrives.
    /// </summary>
    Connected,
    Failed,
}

/// <summary>Reads NMEA RMC/GGA from a serial GPS and keeps the latest fix; reopens the port after a failure.</summary>
public sealed class GpsReader : IAsyncDisposable
{
    private readonly int _baudRate;
    private readonly CancellationTokenSource _cts = new();
    private SerialPort? _port;
    private Task? _loop;

    public GpsReader(string portName, int baudRate)
    {
        PortName = portName;
        _baudRate = baudRate;
    }

    public string? PortName { get; }
    public GpsReaderState State { get; private set; }
    public GpsFix? Latest { get; private set; }
    /// <summary>Raised for each sentence that carries a valid fix (off the UI thread).</summary>
    public event Action<GpsFix>? FixReceived;

    /// <summary>
    /// The ??= ensures repeated Start calls reuse the loop already running.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            State = GpsReaderState.Connecting;
            try
            {
                using var port = new SerialPort(PortName!, _baudRate, Parity.None, 8, StopBits.One);
                port.Open();
                // The open port is kept so DisposeAsync can close it and end a blocked read.
                _port = port;
                State = GpsReaderState.Connected;
                using var reader = new StreamReader(port.BaseStream, Encoding.ASCII);
                // A null line means the stream ended. The loop then drops to Failed and retries
                // like after an error.
                while (await reader.ReadLineAsync(ct) is { } line)
                    Accept(line);
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            catch (Exception) { break; }
            _port = null;
            State = GpsReaderState.Failed;
            // Attempts are spaced 3 s apart. Cancellation during the wait ends the loop.
            try { await Task.Delay(3000, ct); } catch (OperationCanceledException) { break; }
        }
    }

    private void Accept(string line)
    {
        // Lines that fail to parse are ignored and leave State unchanged.
        if (!NmeaParser.TryParse(line, out var s) || s is null) return;
        State = GpsReaderState.Open;
        var prev = Latest ?? default;
        // Any value the sentence leaves null is taken from the previous fix. The timestamp falls
        // back to the current time when the sentence has none.
        var fix = new GpsFix(
            s.HasFix,
            s.Latitude ?? prev.Latitude,
            s.Longitude ?? prev.Longitude,
            s.SpeedKmh ?? prev.SpeedKmh,
            s.CourseDeg ?? prev.CourseDeg,
            s.AltitudeMeters ?? prev.AltitudeMeters,
            s.Satellites ?? prev.Satellites,
            s.UtcTimestamp ?? DateTimeOffset.UtcNow);
        Latest = fix;
        // Latest is updated for every parsed sentence, but the event fires only when the sentence
        // reports a fix.
        if (fix.HasFix) FixReceived?.Invoke(fix);
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Closing the port ends the loop's pending read. Errors from Close are ignored.
        try { _port?.Close(); } catch { }
        if (_loop is not null)
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        State = GpsReaderState.Idle;
    }
}
