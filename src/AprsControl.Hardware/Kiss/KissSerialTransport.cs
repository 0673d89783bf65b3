using System.IO.Ports;
using AprsControl.Core.Kiss;
using AprsControl.Hardware.Tnc;

namespace AprsControl.Hardware.Kiss;

/// <summary>
/// KISS over a serial port (KISS TNCs, Kantronics KPC/KAM, Kenwood built-in TNCs, Radtel RT-950 UART).
/// With <see cref="EnterKantronicsKiss"/> or <see cref="EnterKissCommands"/> the TNC is taken from
/// command mode into KISS first; on dispose of a link that is still up
/// the <see cref="LeaveKind"/> exit traffic is sent.
/// </summary>
public sealed class KissSerialTransport : IFrameTransport
{
    private readonly string _portName;
    private readonly int _baudRate;
    private SerialPort? _port;
    private KissStreamPump? _pump;

    public KissSerialTransport(string portName, int baudRate)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    public KissParameters? Parameters { get; init; }
    public int Channel { get; init; }
    public bool EnterKantronicsKiss { get; init; }
    /// <summary>Kantronics radio-channel speed (HBAUD) written before INTFACE KISS when set.</summary>
    public int? Hbaud { get; init; }
    /// <summary>Commands sent line by line to enter KISS (a Kenwood model's sequence) instead of the Kantronics ones.</summary>
    public IReadOnlyList<string>? EnterKissCommands { get; init; }
    public KissLeaveKind LeaveKind { get; init; } = KissLeaveKind.None;

    public event Action<byte[]>? FrameReceived;
    /// <summary>Each command sent to the TNC and its reply (or the lack of one).</summary>
    public event Action<string>? LogLine;

    public bool IsConnected => _port?.IsOpen == true && _pump?.IsOpen == true;

    /// <summary>RS-232 Carrier Detect; null when closed or the device has no modem lines.</summary>
    public bool? CarrierDetect
    {
        get
        {
            try { return _port?.IsOpen == true ? _port.CDHolding : null; }
            catch (IOException) { return null; }
        }
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await CloseAsync(sendLeave: false);
        var port = SerialLink.Open(_portName, _baudRate);
        try
        {
            if (EnterKantronicsKiss || EnterKissCommands is not null)
                await EnterKissAsync(port, ct);
        }
        catch
        {
            port.Dispose();
            throw;
        }
        port.DiscardInBuffer();
        _port = port;
        _pump = new KissStreamPump(port.BaseStream, Channel, f => FrameReceived?.Invoke(f));
        _pump.Start();
        await _pump.SendParametersAsync(Parameters, ct);
    }

    private async Task EnterKissAsync(SerialPort port, CancellationToken ct)
    {
        // A TNC left in KISS by an earlier session ignores text commands, so leave KISS first.
        await KissSessionLeave.SendAsync((b, c) => SerialLink.WriteAsync(port, b, c), null, KissLeaveKind.ExitKiss, Log, ct);
        if (EnterKissCommands is { } commands)
        {
            foreach (var command in commands)
                await CommandAsync(port, command, ct, waitMs: command == "RESTART" ? 1500 : 400);
            return;
        }
        await CommandAsync(port, "", ct);
        await CommandAsync(port, "XFLOW OFF", ct);
        if (Hbaud is int hb)
            await CommandAsync(port, "HBAUD " + hb, ct);
        await CommandAsync(port, "INTFACE KISS", ct);
        await CommandAsync(port, "RESET", ct, waitMs: 1500);
    }

    private async Task CommandAsync(SerialPort port, string line, CancellationToken ct, int waitMs = 400)
    {
        await SerialLink.WriteLineAsync(port, line, ct);
        var reply = SerialLink.Printable(await SerialLink.ReadPendingAsync(port, waitMs, ct));
        Log($"> {line}  < {(reply.Length > 0 ? reply : "(no reply)")}");
    }

    private void Log(string line) => LogLine?.Invoke(line);

    public Task SendFrameAsync(byte[] ax25Frame, CancellationToken ct = default)
        => (_pump ?? throw new InvalidOperationException("KISS serial link is not connected.")).SendFrameAsync(ax25Frame, ct);

    private async Task CloseAsync(bool sendLeave)
    {
        var port = _port;
        if (port is null) return;
        if (sendLeave && port.IsOpen && _pump is { IsOpen: true } pump)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                await KissSessionLeave.SendAsync(pump.WriteAsync, (l, c) => pump.WriteAsync(System.Text.Encoding.ASCII.GetBytes(l + "\r"), c),
                    LeaveKind, Log, cts.Token);
            }
            catch (Exception ex) { Log("Leaving KISS failed: " + ex.Message); }
        }
        var stopping = _pump?.StopAsync();
        try { port.Close(); } catch { }
        if (stopping is not null) await stopping;
        port.Dispose();
        _port = null;
        _pump = null;
    }

    public async ValueTask DisposeAsync() => await CloseAsync(sendLeave: true);
}
