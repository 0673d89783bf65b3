/*
 * Keeps one peer's connected chat alive only while people are talking. Sends, inbound-text
 * notices, idle-timer callbacks and disposal all take a single semaphore, so transport calls and
 * state changes never interleave. A human send connects on demand, and each piece of human text
 * records the time and re-arms the idle timer. When the timer fires, the callback measures the
 * real idle time and either re-arms for the remainder or disconnects. The system timer wrapper
 * runs as a one-shot timer and drops a firing that overlaps a callback still running.
 */
namespace AprsControl.Services;

/// <summary>The per-peer connected-chat lifecycle, advanced by <see cref="ConnectedChatSession"/>.</summary>
public enum ConnectedChatSessionState
{
    /// <summary>No human activity pending; nothing connected.</summary>
    IdleDisconnected,

    /// <summary>The session is connected and has recent human activity.</summary>
    Connected,

    /// <summary>A human send is re-establishing the connection.</summary>
    Reconnecting,
}

/// <summary>
/// A connected chat with one peer. A human send connects when needed; the
/// connection is dropped once no human text has passed for the idle timeout.
/// </summary>
public sealed class ConnectedChatSession : IAsyncDisposable
{
    public static readonly TimeSpan DefaultHumanIdleTimeout = TimeSpan.FromMinutes(5);

    private readonly string _peer;
    private readonly string _route;
    private readonly IConnectedChatTransport _transport;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _idleTimeout;
    private readonly IConnectedChatIdleTimer _timer;
    /// <summary>
    /// Non-reentrant, single-holder gate, so nothing that already holds it may wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled by DisposeAsync and linked into every wait, so pending callers and a waiting timer
    /// callback stop with OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Null until the first human activity and again after an idle disconnect; while null, the
    /// timer callback never disconnects.
    /// </summary>
    private DateTimeOffset? _lastHumanActivity;
    private bool _disposed;
    private int _disposeStarted;

    /// <summary>
    /// Raised from SetState, which always runs under the gate, so a handler must not await another
    /// method of this session or it waits on itself.
    /// </summary>
    public event Action<ConnectedChatSessionState>? StateChanged;

    public ConnectedChatSessionState State { get; private set; } = ConnectedChatSessionState.IdleDisconnected;

    public ConnectedChatSession(
        string peer,
        string route,
        IConnectedChatTransport transport,
        IConnectedChatIdleTimerFactory? timerFactory = null,
        TimeProvider? clock = null,
        TimeSpan? idleTimeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(peer);
        _peer = peer;
        _route = route;
        _transport = transport;
        _clock = clock ?? TimeProvider.System;
        _idleTimeout = idleTimeout ?? DefaultHumanIdleTimeout;
        if (_idleTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(idleTimeout));
        // The timer is created disarmed; it starts counting only when NoteHumanActivity first arms
        // it.
        _timer = (timerFactory ?? new SystemConnectedChatIdleTimerFactory()).Create(OnTimerElapsedAsync);
    }

    /// <summary>Sends human text, connecting first when the transport is not connected.</summary>
    public async Task SendHumanTextAsync(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(text))
            throw new ArgumentException("Human chat text cannot be empty.", nameof(text));

        // Either the caller's token or disposal cancels both the gate wait and the transport
        // calls.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        await _gate.WaitAsync(linked.Token);
        try
        {
            ThrowIfDisposed();
            if (!_transport.IsConnected)
            {
                // On a failed connect the state falls back to IdleDisconnected and the exception
                // is rethrown without arming the timer.
                SetState(ConnectedChatSessionState.Reconnecting);
                try
                {
                    await _transport.ConnectAsync(_peer, _route, linked.Token);
                }
                catch
                {
                    SetState(ConnectedChatSessionState.IdleDisconnected);
                    throw;
                }

                // The fresh connection starts the idle timeout, so a send that fails next still
                // leaves it to be dropped when idle.
                NoteHumanActivity();
                SetState(ConnectedChatSessionState.Connected);
            }

            // If this send throws after a fresh connect, the state stays Connected and the timer
            // keeps the due time set at connect.
            await _transport.SendHumanTextAsync(text, linked.Token);
            NoteHumanActivity();
            SetState(ConnectedChatSessionState.Connected);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Records human text received from the peer over the established session.</summary>
    public async Task NotifyInboundHumanTextAsync(CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _shutdown.Token);
        await _gate.WaitAsync(linked.Token);
        try
        {
            ThrowIfDisposed();
            // Inbound text cannot revive a dropped link; it only extends an open one.
            if (!_transport.IsConnected)
                throw new InvalidOperationException("Inbound human text requires an established connected session.");

            NoteHumanActivity();
            SetState(ConnectedChatSessionState.Connected);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Protocol traffic does not count as human activity and leaves the idle timer alone.</summary>
    public void NotifyProtocolActivity()
    {
        // Only the disposed check is applied; the timestamp and the timer are deliberately
        // untouched.
        ThrowIfDisposed();
    }

    private void NoteHumanActivity()
    {
        _lastHumanActivity = _clock.GetUtcNow();
        // Re-arming replaces any earlier due time, so only the latest human activity counts.
        _timer.Arm(_idleTimeout);
    }

    private async Task OnTimerElapsedAsync()
    {
        try
        {
            await _gate.WaitAsync(_shutdown.Token);
            try
            {
                // Nothing to do if disposal won the gate, the link is already down, or no activity
                // is recorded.
                if (_disposed || !_transport.IsConnected || _lastHumanActivity is not { } lastActivity)
                    return;

                // The timer runs on the system clock while idle time is measured with _clock, so
                // they can disagree; with a 5-minute timeout and activity 4 minutes ago, remaining
                // is 1 minute and the timer is re-armed for that.
                var idle = _clock.GetUtcNow() - lastActivity;
                var remaining = _idleTimeout - idle;
                if (remaining > TimeSpan.Zero)
                {
                    _timer.Arm(remaining);
                    return;
                }

                // The timestamp is cleared after disconnecting, so a late firing returns at the
                // null check.
                _timer.Cancel();
                await _transport.DisconnectAsync(_shutdown.Token);
                _lastHumanActivity = null;
                SetState(ConnectedChatSessionState.IdleDisconnected);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    private void SetState(ConnectedChatSessionState state)
    {
        // Repeated states are skipped, so listeners see only real transitions.
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller goes on, so a second one never touches the token or gate that
        // the first disposes.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0) return;

        // Cancelling first releases anything waiting on the gate before disposal waits for it
        // without a token, letting an operation in progress finish.
        _shutdown.Cancel();
        await _timer.DisposeAsync();
        await _gate.WaitAsync();
        try
        {
            // Set under the gate, where the other methods read the flag.
            if (_disposed) return;
            _disposed = true;
            if (_transport.IsConnected)
                await _transport.DisconnectAsync(CancellationToken.None);
            _lastHumanActivity = null;
            SetState(ConnectedChatSessionState.IdleDisconnected);
        }
        finally
        {
            _gate.Release();
            // Both are disposed only after the release, once this disposal no longer needs them.
            _shutdown.Dispose();
            _gate.Dispose();
        }
    }
}

/// <summary>
/// Used when the session is given no factory.
/// </summary>
internal sealed class SystemConnectedChatIdleTimerFactory : IConnectedChatIdleTimerFactory
{
    public IConnectedChatIdleTimer Create(Func<Task> elapsed) => new SystemConnectedChatIdleTimer(elapsed);
}

internal sealed class SystemConnectedChatIdleTimer : IConnectedChatIdleTimer, IAsyncDisposable
{
    private readonly Func<Task> _elapsed;
    private readonly ITimer _timer;
    private int _callbackRunning;

    public SystemConnectedChatIdleTimer(Func<Task> elapsed)
    {
        _elapsed = elapsed;
        // Created disarmed, with infinite due time and period.
        _timer = TimeProvider.System.CreateTimer(OnElapsed, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Arm(TimeSpan dueTime)
    {
        // An infinite period makes each Arm produce at most one firing.
        _timer.Change(dueTime, Timeout.InfiniteTimeSpan);
    }

    public void Cancel()
    {
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    private void OnElapsed(object? state)
    {
        // A firing that overlaps a running callback is dropped; the flag is cleared in
        // RunCallbackAsync's finally.
        if (Interlocked.Exchange(ref _callbackRunning, 1) != 0) return;
        // The task is discarded so the timer thread never blocks on the session's gate.
        _ = RunCallbackAsync();
    }

    private async Task RunCallbackAsync()
    {
        try
        {
            await _elapsed();
        }
        finally
        {
            Volatile.Write(ref _callbackRunning, 0);
        }
    }

    public ValueTask DisposeAsync()
    {
        _timer.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>The AX.25 connected-mode link a <see cref="ConnectedChatSession"/> drives.</summary>
public interface IConnectedChatTransport
{
    bool IsConnected { get; }
    Task ConnectAsync(string peer, string route, CancellationToken cancellationToken);
    Task SendHumanTextAsync(string text, CancellationToken cancellationToken);
    Task DisconnectAsync(CancellationToken cancellationToken);
}

public interface IConnectedChatIdleTimer : IAsyncDisposable
{
    void Arm(TimeSpan dueTime);
    void Cancel();
}

public interface IConnectedChatIdleTimerFactory
{
    IConnectedChatIdleTimer Create(Func<Task> elapsed);
}
