using System.Net.Sockets;
using System.Text;

namespace AprsControl.Services;

/// <summary>An APRS-IS connection packets can be sent over.</summary>
public interface IAprsIsLink
{
    bool IsConnected { get; }
    Task SendPacketAsync(string packet, CancellationToken ct = default);
}

/// <summary>
/// APRS-IS client: TCP text lines, login <c>user CALL pass N vers AprsControl VER filter ...</c>;
/// the server's <c># logresp CALL verified</c> line marks the login verified.
/// </summary>
public sealed class AprsIsClient : IAprsIsLink, IAsyncDisposable
{
    private readonly string _server;
    private readonly int _port;
    private readonly string _callsign;
    private readonly string _passcode;
    private readonly string _filter;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private TcpClient? _tcp;
    private StreamWriter? _writer;
    private Task? _readLoop;

    public AprsIsClient(string server, int port, string callsign, string passcode, string filter)
    {
        _server = server;
        _port = port;
        _callsign = callsign;
        _passcode = string.IsNullOrWhiteSpace(passcode) ? "-1" : passcode.Trim();
        _filter = filter;
    }

    /// <summary>Every line the server sends, comments ('#') included.</summary>
    public event Action<string>? LineReceived;
    public event Action? StateChanged;

    public bool IsConnected { get; private set; }
    public bool IsVerified { get; private set; }
    public string LoginLine => $"user {_callsign} pass {_passcode} vers AprsControl {Version}"
                               + (string.IsNullOrWhiteSpace(_filter) ? "" : " filter " + _filter);

    private static string Version => typeof(AprsIsClient).Assembly.GetName().Version?.ToString(3) ?? "1.0";

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(_server, _port, ct);
        var stream = _tcp.GetStream();
        var reader = new StreamReader(stream, Encoding.Latin1);
        _writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        IsConnected = true;
        await WriteLineAsync(LoginLine, ct);
        StateChanged?.Invoke();
        _readLoop = Task.Run(() => ReadLoopAsync(reader, _cts.Token));
    }

    private async Task ReadLoopAsync(StreamReader reader, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && await reader.ReadLineAsync(ct) is { } line)
            {
                if (line.StartsWith("# logresp ", StringComparison.OrdinalIgnoreCase))
                {
                    // "# logresp N0CALL verified, server T2X"; "unverified" leaves the login read-only.
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    IsVerified = parts.Length > 3 && parts[3].TrimEnd(',').Equals("verified", StringComparison.OrdinalIgnoreCase);
                    StateChanged?.Invoke();
                }
                LineReceived?.Invoke(line);
            }
        }
        catch (Exception)
        {
            // A reset, a closed socket or a cancelled read all end the session the same way.
        }
        IsConnected = false;
        IsVerified = false;
        StateChanged?.Invoke();
    }

    /// <summary>Resolves once the server has closed the connection or the client is disposed.</summary>
    public Task Completion => _readLoop ?? Task.CompletedTask;

    public Task SendPacketAsync(string packet, CancellationToken ct = default)
    {
        if (!IsConnected) throw new InvalidOperationException("APRS-IS is not connected.");
        return WriteLineAsync(packet, ct);
    }

    private async Task WriteLineAsync(string line, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            await _writer!.WriteLineAsync(line.AsMemory(), ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _tcp?.Dispose();
        if (_readLoop != null)
            await _readLoop;
        IsConnected = false;
    }
}
