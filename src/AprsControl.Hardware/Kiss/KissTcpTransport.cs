/*
 * Connects to a network KISS TNC over TCP and hands the socket stream to a KissStreamPump, which
 * does the framing, reading and locked writes. Frames the pump accepts for Channel are raised
 * again through FrameReceived. ConnectAsync first tears down any earlier link, so calling it again
 * reconnects, and it sends Parameters after each connect.
 */
using System.Net.Sockets;

namespace AprsControl.Hardware.Kiss;

/// <summary>KISS over TCP (Dire Wolf KISSPORT, VARA KISS interface, other network TNCs).</summary>
public sealed class KissTcpTransport : IFrameTransport
{
    private readonly string _host;
    private readonly int _port;
    private TcpClient? _client;
    private KissStreamPump? _pump;

    public KissTcpTransport(string host, int port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>Sent once after each connect.</summary>
    public KissParameters? Parameters { get; init; }

    /// <summary>KISS port nibble used for sending and accepted on receive.</summary>
    public int Channel { get; init; }

    public event Action<byte[]>? FrameReceived;

    public bool IsConnected => _client?.Connected == true && _pump?.IsOpen == true;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        await CloseAsync();
        // NoDelay sends each small KISS frame at once instead of holding it back to batch with
        // later bytes.
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(_host, _port, ct);
        }
        catch
        {
            // A failed connect leaves _client and _pump null, because CloseAsync has already
            // cleared them.
            client.Dispose();
            throw;
        }
        _client = client;
        _pump = new KissStreamPump(client.GetStream(), Channel, f => FrameReceived?.Invoke(f));
        _pump.Start();
        await _pump.SendParametersAsync(Parameters, ct);
    }

    public Task SendFrameAsync(byte[] ax25Frame, CancellationToken ct = default)
        => (_pump ?? throw new InvalidOperationException("KISS TCP link is not connected.")).SendFrameAsync(ax25Frame, ct);

    private async Task CloseAsync()
    {
        // Closing the client before stopping the pump ends any read still waiting on the socket.
        _client?.Close();
        if (_pump is not null) await _pump.StopAsync();
        _client?.Dispose();
        _client = null;
        _pump = null;
    }

    public async ValueTask DisposeAsync() => await CloseAsync();
}
