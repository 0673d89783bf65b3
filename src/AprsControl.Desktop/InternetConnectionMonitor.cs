/*
 * Probes whether the configured server can be reached and publishes each result. Start launches
 * one background loop that calls CheckNowAsync and then waits the interval, until StopAsync
 * cancels it. The target function is asked for host and port on every probe, so changed settings
 * apply at the next check. ProbeAsync resolves the name, then connects by TCP to the first
 * address, each step under its own timeout linked to the caller's token.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace AprsControl.Desktop;

/// <summary>Internet reachability as the status chip shows it; Checking until the first probe ends.</summary>
public enum InternetConnectionState
{
    Checking,
    Online,
    Limited,
    Offline,
}

/// <summary>Result of one probe; CheckedAt is UTC and null before the first probe.</summary>
public sealed record InternetConnectionStatus(InternetConnectionState State, string Detail, DateTime? CheckedAt);

/// <summary>
/// Periodic reachability probe of the configured APRS-IS server: a DNS lookup and a TCP connect,
/// each with a timeout. DNS failure = Offline, name resolves but the port does not answer =
/// Limited, connect succeeds = Online.
/// </summary>
public sealed class InternetConnectionMonitor : IAsyncDisposable
{
    private readonly Func<(string Host, int Port)> _target;
    private readonly TimeSpan _interval;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Both fields are null while stopped; Start sets them and StopAsync clears them.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public InternetConnectionMonitor(Func<(string Host, int Port)> target, TimeSpan? interval = null, TimeSpan? timeout = null)
    {
        _target = target;
        // The defaults are a 60 s interval and a 5 s timeout per step.
        _interval = interval ?? TimeSpan.FromSeconds(60);
        _timeout = timeout ?? TimeSpan.FromSeconds(5);
    }

    public InternetConnectionStatus Current { get; private set; } = new(InternetConnectionState.Checking, "", null);

    /// <summary>Raised after every probe, from a worker thread.</summary>
    public event Action<InternetConnectionStatus>? StatusChanged;

    public void Start()
    {
        // Calling Start while a loop exists does nothing.
        if (_loop is not null)
            return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _loop = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await CheckNowAsync(ct);
                    // The first probe runs at once, and the wait follows each probe. The cycle is
                    // therefore the interval plus the probe time, for example 60 s plus up to
                    // about 10 s when both steps time out.
                    await Task.Delay(_interval, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
    }

    /// <summary>Runs one probe, stores it as Current and raises StatusChanged.</summary>
    public async Task<InternetConnectionStatus> CheckNowAsync(CancellationToken ct = default)
    {
        var (host, port) = _target();
        var status = await ProbeAsync(host, port, ct);
        Current = status;
        StatusChanged?.Invoke(status);
        return status;
    }

    private async Task<InternetConnectionStatus> ProbeAsync(string host, int port, CancellationToken ct)
    {
        IPAddress[] addresses;
        using (var dnsCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            dnsCts.CancelAfter(_timeout);
            try
            {
                // The exception filter below lets the caller's own cancellation propagate. A
                // timeout from the linked source alone is turned into an Offline result.
                addresses = await Dns.GetHostAddressesAsync(host, dnsCts.Token);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return new(InternetConnectionState.Offline, $"DNS lookup of {host} failed: {Reason(ex)}", DateTime.UtcNow);
            }
        }
        if (addresses.Length == 0)
            return new(InternetConnectionState.Offline, $"DNS lookup of {host} returned no address", DateTime.UtcNow);

        using var tcpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        tcpCts.CancelAfter(_timeout);
        var watch = Stopwatch.StartNew();
        try
        {
            // Only the first resolved address is tried.
            using var client = new TcpClient(addresses[0].AddressFamily);
            await client.ConnectAsync(addresses[0], port, tcpCts.Token);
            return new(InternetConnectionState.Online,
                $"{host}:{port} reachable ({watch.ElapsedMilliseconds} ms)", DateTime.UtcNow);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new(InternetConnectionState.Limited,
                $"{host} resolves, but port {port} does not answer: {Reason(ex)}", DateTime.UtcNow);
        }
    }

    /// <summary>
    /// CancelAfter timeouts surface as OperationCanceledException and are reported as "timed out".
    /// </summary>
    private static string Reason(Exception ex) =>
        ex is OperationCanceledException ? "timed out" : ex.Message;

    public async Task StopAsync()
    {
        // The fields are cleared before awaiting, so a Start called meanwhile can begin a fresh
        // loop.
        var cts = _cts;
        var loop = _loop;
        _cts = null;
        _loop = null;
        if (cts is null)
            return;
        // Cancelling ends the pending delay or probe, and the loop breaks on the resulting
        // OperationCanceledException.
        cts.Cancel();
        try
        {
            if (loop is not null)
                await loop;
        }
        catch (OperationCanceledException)
        {
        }
        cts.Dispose();
    }

    /// <summary>
    /// Disposing is the same as stopping.
    /// </summary>
    public ValueTask DisposeAsync() => new(StopAsync());
}
