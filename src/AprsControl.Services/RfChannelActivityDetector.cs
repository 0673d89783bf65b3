using AprsControl.Core.Util;

namespace AprsControl.Services;

/// <summary>
/// Lightweight channel-activity detector for an open-squelch radio path.
///
/// Any decoded AX.25/APRS frame counts as activity. A short hold keeps the TX path deferred through
/// the tail of a decoded burst and the quiet period between bursts.
/// </summary>
public sealed class RfChannelActivityDetector : IRfChannelBusyDetector
{
    private readonly TimeProvider _timeProvider;
    private readonly object _lock = new();

    /// <summary>
    /// Defaults of 1.8 s hold and 20 s maximum wait; Configure clamps later values to 250 ms–10 s
    /// and 1 s–2 min.
    /// </summary>
    private TimeSpan _rxHold = TimeSpan.FromMilliseconds(1800);
    private TimeSpan _maxWait = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Stored as raw UTC ticks; 0 means no frame hold is active.
    /// </summary>
    private long _busyUntilUtcTicks;
    /// <summary>
    /// Keeps the busy log to one line per busy period; it is reset when a wait finds the channel
    /// clear or the detector is disabled.
    /// </summary>
    private bool _loggedBusy;
    private string _reason = "idle";

    // Hardware carrier detect (CD) as an additional channel witness. It is never the sole
    // authority: a miswired, stuck, or unimplemented pin must degrade to the frame path, not defer
    // forever. Stuck-high is caught at runtime (HardwareBusyLocked).
    private enum HardwareCdState
    {
        None,      // hook not wired
        Observing, // wired, no trust decision yet
        Trusted,   // a CD FALSE has been seen (pin demonstrably ticks) — trust high edges
        Rejected,  // stayed high >window with no CD FALSE and no decoded RF — ignored
    }

    private Func<bool?>? _hardwareCd;
    private HardwareCdState _hardwareState = HardwareCdState.None;
    private DateTimeOffset _hardwareTrueSince;
    private bool _hardwareSawFalse;

    /// <summary>
    /// The CD window after which a PERSISTENT high, with no CD FALSE ever seen and no decoded RF,
    /// degrades to the frame path.
    /// </summary>
    private static readonly TimeSpan HardwareCdWindow = TimeSpan.FromSeconds(3);

    public bool IsEnabled { get; private set; } = true;

    /// <summary> How the radio path reports channel activity; shown in the status text. </summary>
    private string _activitySource = "Activity fallback";

    /// <summary> The hardware CD source once wired; applied only while the detector has decided to trust it. </summary>
    private string _hardwareSource = "RS-232 CD";

    public RfChannelActivityDetector(TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Name the path that feeds this detector. Shown in the connection status ("DCD busy · source: …").
    /// </summary>
    public void SetActivitySource(string source)
    {
        lock (_lock)
            _activitySource = string.IsNullOrWhiteSpace(source) ? "Activity fallback" : source.Trim();
    }

    /// <summary>
    /// Wire a hardware carrier-detect probe. It is consulted, never blindly trusted: a pin that ticks
    /// (CD FALSE arrives) earns trust, and a high edge that persists past <see cref="HardwareCdWindow"/>
    /// with no decoded RF is rejected. Must be cheap and non-throwing.
    /// </summary>
    public void SetHardwareCarrierProbe(Func<bool?>? probe, string sourceWhenLive)
    {
        lock (_lock)
        {
            _hardwareCd = probe;
            _hardwareSource = string.IsNullOrWhiteSpace(sourceWhenLive) ? "RS-232 CD" : sourceWhenLive.Trim();
            // Rewiring restarts the trust decision, so a pin rejected earlier is observed afresh.
            _hardwareState = probe is null ? HardwareCdState.None : HardwareCdState.Observing;
            _hardwareTrueSince = default;
            _hardwareSawFalse = false;
        }
    }

    public bool IsBusy
    {
        get
        {
            lock (_lock)
                return IsBusyLocked(GetUtcNow());
        }
    }

    public string Status
    {
        get
        {
            lock (_lock)
            {
                var now = GetUtcNow();
                if (!IsEnabled)
                    return $"DCD disabled · source: {_activitySource}";

                if (!IsBusyLocked(now))
                    return $"DCD clear · source: {_activitySource}";

                // Only reached when busy. If the hardware CD alone is holding the channel, the
                // tick deadline may already have passed and this figure can be zero or negative.
                var remaining = TimeSpan.FromTicks(_busyUntilUtcTicks - now.Ticks);
                return $"DCD busy · source: {_activitySource} ({_reason}, {remaining.TotalSeconds:0.0}s hold)";
            }
        }
    }

    public void Configure(bool enabled, TimeSpan? rxHold = null, TimeSpan? maxWait = null)
    {
        lock (_lock)
        {
            IsEnabled = enabled;
            if (rxHold is { } hold)
                _rxHold = Clamp(hold, TimeSpan.FromMilliseconds(250), TimeSpan.FromSeconds(10));
            if (maxWait is { } wait)
                _maxWait = Clamp(wait, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(2));

            if (!enabled)
            {
                // Disabling drops any pending hold so re-enabling does not start out busy.
                _busyUntilUtcTicks = 0;
                _reason = "disabled";
                _loggedBusy = false;
            }
        }
    }

    public void NoteDecodedFrame(int bytes, string source)
    {
        // Read outside the lock; a frame arriving while Configure runs may still be counted or
        // skipped.
        if (!IsEnabled) return;

        lock (_lock)
        {
            var until = GetUtcNow() + _rxHold;
            // The deadline only moves forward, so a frame arriving during a longer hold cannot
            // shorten it.
            if (until.Ticks > _busyUntilUtcTicks)
                _busyUntilUtcTicks = until.Ticks;

            _reason = $"{source} RX frame {bytes}B";
            if (!_loggedBusy)
            {
                _loggedBusy = true;
                AppLogger.Info("RfDcd", "busy: " + _reason + "; open-squelch audio is ignored");
            }
        }
    }

    public async Task<RfChannelWaitResult> WaitForClearAsync(CancellationToken ct = default)
    {
        if (!IsEnabled)
            return new RfChannelWaitResult(Waited: false, TimedOut: false, Elapsed: TimeSpan.Zero, Reason: "disabled");

        var start = GetUtcNow();
        var wasBusy = false;

        while (true)
        {
            string reason;
            TimeSpan remainingHold;
            lock (_lock)
            {
                var now = GetUtcNow();
                if (!IsBusyLocked(now))
                {
                    _reason = "idle";
                    _loggedBusy = false;
                    var elapsedClear = now - start;
                    return new RfChannelWaitResult(
                        Waited: wasBusy,
                        TimedOut: false,
                        Elapsed: elapsedClear,
                        Reason: wasBusy ? "decoded RF activity cleared" : "clear");
                }

                // Once any pass sees busy, the result reports Waited even if the channel clears on
                // the next poll.
                wasBusy = true;
                reason = _reason;
                remainingHold = TimeSpan.FromTicks(_busyUntilUtcTicks - now.Ticks);
            }

            var elapsed = GetUtcNow() - start;
            // The elapsed time is measured outside the lock, so the time spent inside the lock is
            // counted against the maximum wait.
            if (elapsed >= _maxWait)
                return new RfChannelWaitResult(Waited: true, TimedOut: true, Elapsed: elapsed, Reason: reason);

            // Polls at most every 100 ms so hardware CD changes are noticed, and never sleeps past
            // the hold or the wait budget. For example, 1.2 s of hold and 15 s of budget give a
            // 100 ms sleep.
            var delay = Min(remainingHold, _maxWait - elapsed, TimeSpan.FromMilliseconds(100));
            // A hold that just expired or a CD-only busy state gives a zero or negative value; 25
            // ms avoids a busy spin.
            if (delay <= TimeSpan.Zero) delay = TimeSpan.FromMilliseconds(25);
            // Task.Delay uses the injected TimeProvider, so tests with a fake clock advance the
            // wait without real sleeping.
            await Task.Delay(delay, _timeProvider, ct);
        }
    }

    private DateTimeOffset GetUtcNow() => _timeProvider.GetUtcNow();

    private bool IsBusyLocked(DateTimeOffset now) =>
        IsEnabled && (HardwareBusyLocked(now) || _busyUntilUtcTicks > now.Ticks);

    /// <summary>
    /// Whether hardware CD indicates carrier right now, applying the trust policy. Must be called
    /// under <c>_lock</c>. Every unproven path returns false, so the frame hold
    /// (<see cref="NoteDecodedFrame"/>) stays in full control.
    /// </summary>
    private bool HardwareBusyLocked(DateTimeOffset now)
    {
        if (_hardwareCd is null || _hardwareState == HardwareCdState.None)
            return false;

        bool? reading;
        try
        {
            reading = _hardwareCd();
        }
        catch
        {
            // Throws and null readings leave the trust state unchanged, so a probe that only
            // faults is never trusted or rejected.
            return false; // never let a status probe fault the transmit path
        }

        if (reading is null)
            return false;

        if (reading == false)
        {
            // Pin ticking: trust from here, and the stuck window is retired.
            _hardwareSawFalse = true;
            _hardwareTrueSince = default;
            if (_hardwareState != HardwareCdState.Trusted)
            {
                _hardwareState = HardwareCdState.Trusted;
                _activitySource = _hardwareSource;
            }
            return false;
        }

        // reading == true: once rejected, stay on the frame path.
        if (_hardwareState == HardwareCdState.Rejected)
            return false;

        // Uses default to mean "not currently high"; it is reset on every FALSE reading.
        if (_hardwareTrueSince == default)
            _hardwareTrueSince = now;

        var frameHolding = _busyUntilUtcTicks > now.Ticks;
        // Rejection needs all three conditions: no FALSE ever seen, no frame hold now, and more
        // than 3 s continuously high. Once a FALSE has been seen the pin can never be rejected.
        if (!_hardwareSawFalse && !frameHolding && now - _hardwareTrueSince > HardwareCdWindow)
        {
            // Stuck or unimplemented: no release ever seen AND zero decoded RF across the window.
            _hardwareState = HardwareCdState.Rejected;
            _activitySource = "Activity fallback — CD stuck/unwired";
            AppLogger.Info("RfDcd", "RS-232 CD stayed asserted with no decoded RF — ignoring pin, using frame activity");
            return false;
        }

        // Normally unreachable, because a FALSE reading already promotes the pin; kept so the
        // state stays consistent if the flag is set some other way.
        if (_hardwareState == HardwareCdState.Observing && _hardwareSawFalse)
        {
            _hardwareState = HardwareCdState.Trusted;
            _activitySource = _hardwareSource;
        }

        _reason = $"{_hardwareSource} asserted";
        return true;
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b, TimeSpan c)
    {
        var min = a < b ? a : b;
        return min < c ? min : c;
    }
}

/// <summary>A channel-busy witness the transmit path waits on.</summary>
public interface IRfChannelBusyDetector
{
    bool IsBusy { get; }
    Task<RfChannelWaitResult> WaitForClearAsync(CancellationToken ct = default);
}

public sealed record RfChannelWaitResult(bool Waited, bool TimedOut, TimeSpan Elapsed, string Reason);
