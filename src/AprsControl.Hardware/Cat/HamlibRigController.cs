/*
 * Runs a private rigctld for one radio and talks to it over a loopback socket. ConnectAsync first
 * stops any earlier instance, then launches rigctld on a freshly picked port. It retries the TCP
 * connect until rigctld listens, exits or 10 s pass, and finishes with a frequency read to prove
 * the radio answers. Every command goes through CommandAsync, which holds a single lock so each
 * request is matched with its own reply on the shared reader. Keying PTT arms a timer that sends
 * "T 0" after the configured timeout. StopAsync unkeys if that timer is pending, then closes the
 * socket and kills rigctld.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AprsControl.Hardware.DireWolf;

namespace AprsControl.Hardware.Cat;

/// <summary>
/// Radio CAT through Hamlib: starts rigctld for the configured model and port on a free loopback
/// TCP port and speaks rigctl's extended protocol ("+cmd", answered by "Key: value" lines and RPRT).
/// PTT is keyed by CAT command (-P RIG) and dropped after the safety timeout.
/// </summary>
public sealed class HamlibRigController : IHamlibRigController, IAsyncDisposable
{
    private readonly string? _rigctldPath;
    /// <summary>
    /// This lock admits one command at a time. Without it, two callers could read each other's
    /// reply lines.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Process? _rigctld;
    private TcpClient? _client;
    private StreamReader? _reader;
    private Stream? _stream;
    private TimeSpan _pttTimeout = TimeSpan.FromSeconds(25);
    /// <summary>
    /// The token source is non-null only after a timed key-up that has not yet been followed by
    /// another SetPttAsync or StopAsync. StopAsync treats it as the sign that the radio may still
    /// be keyed.
    /// </summary>
    private CancellationTokenSource? _pttWatchdog;
    /// <summary>
    /// rigctld's stderr is collected here on the process reader thread, under a lock. It is read
    /// only when rigctld exits during startup, to explain the failure.
    /// </summary>
    private readonly StringBuilder _stderr = new();

    public HamlibRigController(string? rigctldPath = null) => _rigctldPath = rigctldPath;

    /// <summary>
    /// Connected requires both a live socket and a running rigctld. Either one failing reports
    /// false.
    /// </summary>
    public bool IsConnected => _client?.Connected == true && _rigctld is { HasExited: false };

    /// <summary>Loopback TCP port rigctld listens on (other Hamlib clients reach the radio through it as model 2).</summary>
    public int TcpPort { get; private set; }

    public async Task ConnectAsync(HamlibRigConfig config, CancellationToken ct = default)
    {
        await StopAsync();
        var exe = _rigctldPath ?? DireWolfHost.FindTool("rigctld")
            ?? throw new FileNotFoundException("Hamlib rigctld not found (install hamlib / libhamlib-utils).");
        // TcpPort is published before rigctld starts, so the same value is used for its -t option
        // and for the connect loop below.
        int tcpPort = TcpPort = FreeLoopbackPort();
        var args = new List<string> { "-m", config.ModelId.ToString(CultureInfo.InvariantCulture), "-P", "RIG" };
        // Without a serial port, neither -r nor -s is passed, and rigctld uses its own defaults
        // for the model.
        if (!string.IsNullOrWhiteSpace(config.SerialPort)) args.AddRange(["-r", config.SerialPort.Trim(), "-s", config.BaudRate.ToString(CultureInfo.InvariantCulture)]);
        if (config.CivAddress is int civ) args.AddRange(["-c", civ.ToString(CultureInfo.InvariantCulture)]);
        // "Default" or any unrecognised text maps to null, and the -C option is then left out.
        if (LineState(config.DtrState) is { } dtr) args.AddRange(["-C", "dtr_state=" + dtr]);
        if (LineState(config.RtsState) is { } rts) args.AddRange(["-C", "rts_state=" + rts]);
        args.AddRange(["-T", "127.0.0.1", "-t", tcpPort.ToString(CultureInfo.InvariantCulture)]);
        _pttTimeout = config.PttSafetyTimeout;

        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        args.ForEach(psi.ArgumentList.Add);
        var p = Process.Start(psi) ?? throw new InvalidOperationException("rigctld did not start.");
        _rigctld = p;
        p.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (_stderr) _stderr.AppendLine(e.Data); };
        // Stdout is read and dropped so rigctld never blocks on a full output pipe.
        p.OutputDataReceived += (_, _) => { };
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // If rigctld dies before listening, its captured stderr is reported, falling back to
            // the exit code when stderr is empty.
            if (p.HasExited)
            {
                await p.WaitForExitAsync(ct);
                string err;
                lock (_stderr) err = _stderr.ToString().Trim();
                _rigctld = null;
                throw new InvalidOperationException("rigctld exited: " + (err.Length > 0 ? err : "exit code " + p.ExitCode));
            }
            // Each attempt uses a new TcpClient, because a failed connect leaves the old one
            // unusable. The failed client is disposed before the 100 ms pause.
            var client = new TcpClient { NoDelay = true };
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, tcpPort, ct);
                _client = client;
                _stream = client.GetStream();
                _reader = new StreamReader(_stream, Encoding.ASCII);
                break;
            }
            catch (SocketException)
            {
                client.Dispose();
                if (DateTime.UtcNow > deadline)
                {
                    // StopAsync kills the still-starting rigctld before the timeout is reported.
                    await StopAsync();
                    throw new TimeoutException($"rigctld did not start listening: is the radio on {config.SerialPort} powered and at {config.BaudRate} bps?");
                }
                await Task.Delay(100, ct);
            }
        }
        // Opening the port to the radio happens lazily in rigctld; a first read shows a wrong model/port at once.
        await CommandAsync("f", ct);
    }

    /// <summary>
    /// Examples: " High " becomes "ON", "off" becomes "OFF", and "Default" or null becomes null.
    /// </summary>
    private static string? LineState(string? state) => state?.Trim().ToLowerInvariant() switch
    {
        "high" or "on" => "ON",
        "low" or "off" => "OFF",
        _ => null,
    };

    private static int FreeLoopbackPort()
    {
        // Port 0 makes the OS choose a free port. The listener is stopped right away so rigctld
        // can bind that number.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Sends one extended-protocol command; returns its "Key: value" pairs or throws on a non-zero RPRT.</summary>
    private async Task<Dictionary<string, string>> CommandAsync(string command, CancellationToken ct)
    {
        if (_stream is null || _reader is null) throw new InvalidOperationException("Hamlib is not connected.");
        await _lock.WaitAsync(ct);
        try
        {
            // The leading "+" asks rigctld for the extended reply format. For example, "f" is sent
            // as "+f\n".
            await _stream.WriteAsync(Encoding.ASCII.GetBytes("+" + command + "\n"), ct);
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each command gets its own 10 s limit on top of the caller's token. A silent rigctld
            // therefore ends in OperationCanceledException instead of hanging.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            while (true)
            {
                var line = await _reader.ReadLineAsync(timeout.Token) ?? throw new IOException("rigctld closed the connection.");
                if (line.StartsWith("RPRT ", StringComparison.Ordinal))
                {
                    // "RPRT 0" ends the reply and returns the pairs gathered so far. "RPRT -5"
                    // raises an IOException whose text names a timeout. A non-numeric code throws
                    // FormatException from int.Parse.
                    int code = int.Parse(line[5..].Trim(), CultureInfo.InvariantCulture);
                    if (code != 0) throw new IOException($"Hamlib '{command}' failed: {ErrorText(code)} (RPRT {code})");
                    return values;
                }
                int colon = line.IndexOf(':');
                // A line such as "Frequency: 144390000" is stored as Frequency → "144390000". Keys
                // compare case-insensitively, and a repeated key keeps its last value. Lines
                // without a colon after the first character are ignored.
                if (colon > 0) values[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// This maps Hamlib's negative RPRT codes to readable text. Any code not listed becomes
    /// "error".
    /// </summary>
    private static string ErrorText(int code) => code switch
    {
        -1 => "invalid parameter",
        -2 => "invalid configuration",
        -4 => "not implemented",
        -5 => "timeout (radio not answering: check port, baud and CI-V)",
        -6 => "I/O error",
        -8 => "protocol error",
        -9 => "command rejected by the radio",
        -11 => "function not available",
        _ => "error",
    };

    public async Task<HamlibRigStatus> ReadStatusAsync(CancellationToken ct = default)
    {
        try
        {
            var f = await CommandAsync("f", ct);
            var m = await CommandAsync("m", ct);
            // The frequency is parsed as a double and truncated, so "144390000.000000" becomes
            // 144390000. A missing key gives 0.
            long hz = (long)double.Parse(f.GetValueOrDefault("Frequency", "0"), CultureInfo.InvariantCulture);
            return new HamlibRigStatus(true, hz, m.GetValueOrDefault("Mode", ""), "OK");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or OperationCanceledException or FormatException)
        {
            return new HamlibRigStatus(false, 0, "", ex.Message);
        }
    }

    public async Task SetFrequencyAsync(long hz, CancellationToken ct = default)
        => await CommandAsync("F " + hz.ToString(CultureInfo.InvariantCulture), ct);

    public async Task SetPttAsync(bool on, CancellationToken ct = default)
    {
        // Any pending timer is cancelled first. A new key-up therefore restarts the countdown, and
        // an unkey stops it.
        _pttWatchdog?.Cancel();
        _pttWatchdog = null;
        await CommandAsync(on ? "T 1" : "T 0", ct);
        // The timer starts only after rigctld has confirmed "T 1". A zero or negative timeout arms
        // nothing. Errors from the timed "T 0" are swallowed.
        if (on && _pttTimeout > TimeSpan.Zero)
        {
            var cts = _pttWatchdog = new CancellationTokenSource();
            _ = Task.Delay(_pttTimeout, cts.Token).ContinueWith(async t =>
            {
                if (!t.IsCanceled) try { await CommandAsync("T 0", CancellationToken.None); } catch { }
            }, TaskScheduler.Default);
        }
    }

    public async Task<bool> GetPttAsync(CancellationToken ct = default)
        => (await CommandAsync("t", ct)).GetValueOrDefault("PTT", "0") != "0";

    /// <summary>Unkeys if keyed, closes the connection and ends rigctld.</summary>
    public async Task StopAsync()
    {
        // The unkey must be sent before the client is disposed, because it needs the socket.
        if (_pttWatchdog is not null)
        {
            _pttWatchdog.Cancel();
            _pttWatchdog = null;
            try { await CommandAsync("T 0", CancellationToken.None); } catch { }
        }
        _client?.Dispose();
        _client = null;
        _stream = null;
        _reader = null;
        // The process is detached from the field before it is killed, so IsConnected turns false
        // at once. A second StopAsync then finds nothing to stop.
        var p = _rigctld;
        _rigctld = null;
        if (p is null) return;
        try
        {
            if (!p.HasExited)
            {
                p.Kill();
                // The wait for exit is capped at 5 s. Errors from Kill or from the wait are
                // ignored, and the process is always disposed.
                await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception) { }
        p.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
