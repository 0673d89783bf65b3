/*
 * Opens a TCP link to an AGW server, asks it for raw frames with a 'k' message, and then runs a
 * background loop that raises RawAx25Received for each 'K' message. Every message in either
 * direction has a 36-byte header with the payload length at offset 28, little-endian. ConnectAsync
 * first tears down any earlier link through CloseAsync. The read loop clears _open when it ends,
 * so IsConnected turns false once the server hangs up.
 */
using System.Buffers.Binary;
using System.Net.Sockets;

namespace AprsControl.Hardware.Agw;

/// <summary>
/// AGWPE TCP client (Dire Wolf's AGW port) in raw-frame mode: 'k' asks the server for every heard
/// frame, which then arrives as 'K'; frames go out as 'K' too. Each AGW 'K' payload is one KISS-style
/// leading byte followed by the AX.25 frame without FCS.
/// </summary>
public sealed class AgwClient : IAsyncDisposable
{
    private const int HeaderLength = 36;
    private readonly string _host;
    private readonly int _port;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    private Task? _readLoop;
    private bool _open;

    public AgwClient(string host, int port)
    {
        _host = host;
        _port = port;
    }

    /// <summary>Raw AX.25 frames heard by the AGW server (leading AGW port byte removed).</summary>
    public event Action<byte[]>? RawAx25Received;

    public bool IsConnected => _open && _client?.Connected == true;

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // Reconnecting drops the old socket and waits for its read loop before a new one starts.
        await CloseAsync();
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(_host, _port, ct);
        }
        catch
        {
            client.Dispose();
            throw;
        }
        _client = client;
        _stream = client.GetStream();
        _cts = new CancellationTokenSource();
        _open = true;
        await WriteAsync(0, (byte)'k', [], ct);
        // The loop gets the stream and token directly, so CloseAsync nulling the fields does not
        // touch a loop already running.
        _readLoop = Task.Run(() => ReadLoopAsync(_stream, _cts.Token));
    }

    public Task SendRawAx25Async(byte[] frame, int port = 0, CancellationToken ct = default)
    {
        if (!IsConnected) throw new InvalidOperationException("AGW link is not connected.");
        // Byte 0 stays zero as the leading byte. A 20-byte frame gives a 21-byte payload and a
        // 57-byte message.
        var data = new byte[frame.Length + 1];
        frame.CopyTo(data, 1);
        return WriteAsync((byte)port, (byte)'K', data, ct);
    }

    private async Task WriteAsync(byte port, byte kind, byte[] data, CancellationToken ct)
    {
        var msg = new byte[HeaderLength + data.Length];
        msg[0] = port;
        msg[4] = kind;
        BinaryPrimitives.WriteUInt32LittleEndian(msg.AsSpan(28), (uint)data.Length);
        data.CopyTo(msg, HeaderLength);
        // Serialises writers, so one message's header and payload never interleave with another's.
        await _writeLock.WaitAsync(ct);
        try { await _stream!.WriteAsync(msg, ct); }
        finally { _writeLock.Release(); }
    }

    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[HeaderLength];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await stream.ReadExactlyAsync(header, ct);
                var length = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(28));
                // A declared length above 1 MiB (1,048,576 bytes) ends the loop instead of
                // allocating.
                if (length > 1 << 20) break; // not an AGW stream
                var data = new byte[length];
                await stream.ReadExactlyAsync(data, ct);
                // Only 'K' messages with at least one byte after the leading byte are passed on.
                // Other kinds are read and discarded.
                if (header[4] == (byte)'K' && data.Length > 1)
                    RawAx25Received?.Invoke(data[1..]);
            }
        }
        catch (Exception) { }
        // Reached on end of stream, on a read error or on cancellation.
        _open = false;
    }

    private async Task CloseAsync()
    {
        _open = false;
        _cts?.Cancel();
        // Closing the socket makes a pending read fail, so the loop exits. CloseAsync waits at
        // most 2 seconds for it.
        _client?.Close();
        if (_readLoop is not null)
            try { await _readLoop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        _client?.Dispose();
        _cts?.Dispose();
        _client = null;
        _stream = null;
        _cts = null;
        _readLoop = null;
    }

    public async ValueTask DisposeAsync() => await CloseAsync();
}
