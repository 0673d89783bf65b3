/*
 * Decides when an APRS station should send a position beacon, and keeps a short per-station trail
 * of GPS positions. TrackerModeParser turns a stored setting string into a TrackerMode and back.
 * SmartBeaconing.ShouldBeacon takes the mode, the latest Sample and the caller's State, and sends
 * each mode to its own timing rule; it only reads State and never updates it. StationTrackStore is
 * a separate, lock-guarded store of trails keyed by callsign, ignoring case. It trims each trail
 * to a time window whenever a point is added or a trail is read.
 */
namespace AprsControl.Core.Aprs;

/// <summary>Sendable RF capacity result.</summary>
public sealed record RfCapacityResult(
    int BaudRate,
    int Digipeaters,
    int PayloadBytes,
    int AckPayloadBytes,
    int TotalFrameBytes,
    double TxDelaySeconds,
    double SingleTransmissionSeconds,
    double OneWayDeliverySeconds,
    double RetryMargin,
    double ConfirmedExchangeSeconds,
    double AppBudgetSeconds,
    int MaxSafeFanoutMembers);

public static class TrackerModeParser
{
    public const string Off = "off";
    public const string Fixed = "fixed";
    public const string Smart = "smart";

    public static TrackerMode Parse(string? raw)
    {
        // Null becomes "", which matches no case and falls through to Off; matching ignores case
        // and surrounding spaces.
        var s = (raw ?? "").Trim().ToLowerInvariant();
        if (s is "manual" or Off) return TrackerMode.Off;
        if (s == Fixed) return TrackerMode.Fixed;
        if (s == Smart) return TrackerMode.Smart;
        // Enum.TryParse also accepts numeric strings, so a number can parse to a mode; any other
        // text falls back to Off.
        return Enum.TryParse<TrackerMode>(s, ignoreCase: true, out var m) ? m : TrackerMode.Off;
    }

    /// <summary>
    /// Returns the same strings Parse reads, so a mode written with this parses back unchanged.
    /// </summary>
    public static string ToSetting(TrackerMode mode) => mode switch
    {
        TrackerMode.Fixed => Fixed,
        TrackerMode.Smart => Smart,
        _ => Off,
    };

    /// <summary>
    /// Manual beacons are allowed only when neither automatic mode is running.
    /// </summary>
    public static bool AllowsManualBeacon(TrackerMode mode) => mode == TrackerMode.Off;
}

/// <summary>Smart Beaconing timing math. Testable without radio or timers.</summary>
public static class SmartBeaconing
{
    public readonly record struct Sample(double SpeedKmh, double? CourseDeg, DateTimeOffset At);

    /// <summary>
    /// LastBeacon null means nothing has been sent yet, and both rules then beacon at once.
    /// </summary>
    public readonly record struct State(DateTimeOffset? LastBeacon = null, double? LastBeaconCourse = null);

    public const double LowSpeedKmh = 5;
    public const double HighSpeedKmh = 70;
    public const double SlowRateSeconds = 1800;
    public const double FastRateSeconds = 120;
    public const double TurnAngleDeg = 28;
    public const double TurnSlope = 26;
    public const double TurnTimeSeconds = 15;
    public const double MinIntervalSeconds = 15;
    public const int DefaultFixedMinutes = 10;

    /// <summary>Fixed Mode choices shown in settings (minutes).</summary>
    public static readonly IReadOnlyList<int> FixedChoicesMinutes = new[] { 1, 2, 5, 10, 15, 30 };

    /// <summary>
    /// Snaps any value to the nearest entry of FixedChoicesMinutes, comparing with strict less-than
    /// so the earlier choice is kept when two are equally close. For example, 0 becomes 1, 20
    /// becomes 15 and 100 becomes 30.
    /// </summary>
    public static int NormalizeFixedMinutes(int minutes)
    {
        var best = DefaultFixedMinutes;
        var bestDelta = int.MaxValue;
        foreach (var choice in FixedChoicesMinutes)
        {
            var delta = Math.Abs(choice - minutes);
            if (delta < bestDelta)
            {
                bestDelta = delta;
                best = choice;
            }
        }
        return best;
    }

    /// <summary>Classic SmartBeaconing rate: slow at 5 km/h, fast at 70 km/h, linear in between.</summary>
    public static double IntervalSeconds(double speedKmh)
    {
        // Negative speeds are treated as stopped, so they get the slow rate.
        var v = Math.Max(0, speedKmh);
        if (v <= LowSpeedKmh) return SlowRateSeconds;
        if (v >= HighSpeedKmh) return FastRateSeconds;
        // The span equals HighSpeedKmh minus LowSpeedKmh. Example: at 37.5 km/h, frac = 32.5/65 =
        // 0.5, giving 120 + 1680 × 0.5 = 960 s.
        const double span = 65;
        var frac = (HighSpeedKmh - v) / span; // 0 at high speed → fast rate; 1 at low → slow
        return FastRateSeconds + (SlowRateSeconds - FastRateSeconds) * frac;
    }

    /// <summary>Trip-reset turn threshold (degrees) for the given speed.</summary>
    public static double TurnThresholdDeg(double speedKmh)
    {
        // Speed is floored at 1 km/h to avoid dividing by zero. The threshold is 54° at 1 km/h and
        // shrinks toward 28° as speed rises, so slow movement needs a sharper turn.
        var v = Math.Max(speedKmh, 1);
        return TurnAngleDeg + TurnSlope / v;
    }

    public static double HeadingDelta(double from, double to)
    {
        // Returns the shortest angle between two headings, 0 to 180. Example: from 350 to 10 gives
        // |−340| % 360 = 340, which folds to 20.
        var d = Math.Abs(to - from) % 360;
        return d > 180 ? 360 - d : d;
    }

    public static bool ShouldBeacon(
        TrackerMode mode,
        int fixedMinutes,
        DateTimeOffset now,
        Sample sample,
        State state)
        => mode switch
        {
            TrackerMode.Off => false,
            TrackerMode.Fixed => ShouldFixedBeacon(fixedMinutes, now, state),
            TrackerMode.Smart => ShouldSmartBeacon(now, sample, state),
            _ => false,
        };

    /// <summary>Fixed Mode: owns the clock, independent of speed.</summary>
    private static bool ShouldFixedBeacon(int fixedMinutes, DateTimeOffset now, State state)
    {
        if (state.LastBeacon is null) return true;
        // Normalized intervals are at least 60 s, so with the current choices the 15 s floor never
        // binds.
        var intervalSec = NormalizeFixedMinutes(fixedMinutes) * 60d;
        // Safety floor: never beacon faster than MinIntervalSeconds to avoid RF spam.
        return SecondsSince(state.LastBeacon.Value, now) >= Math.Max(intervalSec, MinIntervalSeconds);
    }

    private static bool ShouldSmartBeacon(DateTimeOffset now, Sample sample, State state)
    {
        if (state.LastBeacon is null) return true;
        // The elapsed time is measured from the caller's now, not from the sample's own timestamp.
        var elapsed = SecondsSince(state.LastBeacon.Value, now);
        if (elapsed < MinIntervalSeconds) return false;

        // The speed-based rate is checked first. For example, at 37.5 km/h a beacon is due after
        // 960 s whatever the heading.
        var rate = IntervalSeconds(sample.SpeedKmh);
        if (elapsed >= rate) return true;

        // Below 5 km/h, course readings are ignored and only the 1800 s rate applies.
        if (sample.SpeedKmh < LowSpeedKmh) return false; // nothing to turn at crawl speed
        // A turn can only be detected when both the current course and the course at the last
        // beacon are known.
        if (sample.CourseDeg is not { } course || state.LastBeaconCourse is not { } lastCourse) return false;
        if (elapsed < MinIntervalSeconds) return false;

        // Example: at 37.5 km/h the threshold is 28 + 26/37.5 ≈ 28.7°, so a 30° change 20 s after
        // the last beacon triggers one.
        return HeadingDelta(lastCourse, course) >= TurnThresholdDeg(sample.SpeedKmh);
    }

    private static double SecondsSince(DateTimeOffset earlier, DateTimeOffset now)
        => (now - earlier).TotalSeconds;
}

/// <summary>One GPS fix in a station track.</summary>
public sealed record TrackPoint(double Lat, double Lon, DateTime Utc);

/// <summary>
/// Bounded per-station GPS trails. Consecutive duplicate fixes are skipped; points older than
/// <see cref="Window"/> prune away on read.
/// </summary>
public sealed class StationTrackStore
{
    /// <summary>
    /// Keys ignore case, so "ab1c" and "AB1C" share one trail; every read and write of this map
    /// happens under _lock.
    /// </summary>
    private readonly Dictionary<string, List<TrackPoint>> _tracks =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();
    private string? _excludedCallsign;

    /// <summary>Rolling retention window. Older fixes are pruned lazily on read.</summary>
    public TimeSpan Window { get; set; } = TimeSpan.FromMinutes(60);

    /// <summary>Drop and refuse trail points for this callsign.</summary>
    public string? ExcludedCallsign
    {
        get { lock (_lock) return _excludedCallsign; }
        set
        {
            lock (_lock)
            {
                // Blank values clear the exclusion. A non-blank value also deletes any trail
                // already stored under that callsign.
                _excludedCallsign = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (_excludedCallsign is not null)
                    _tracks.Remove(_excludedCallsign);
            }
        }
    }

    /// <summary>Append a point. Consecutive identical fixes are skipped.</summary>
    public void AppendPosition(string callsign, double lat, double lon, DateTime utc)
    {
        lock (_lock)
        {
            if (_excludedCallsign is not null &&
                string.Equals(callsign, _excludedCallsign, StringComparison.OrdinalIgnoreCase))
            {
                _tracks.Remove(callsign);
                return;
            }
            if (!_tracks.TryGetValue(callsign, out var list))
            {
                list = [];
                _tracks[callsign] = list;
            }
            if (list.Count > 0)
            {
                var last = list[^1];
                // A fix counts as unchanged only when both latitude and longitude moved less than
                // MinMoveDegrees.
                if (Math.Abs(last.Lat - lat) < MinMoveDegrees && Math.Abs(last.Lon - lon) < MinMoveDegrees)
                {
                    // Same fix — still refresh the timestamp so the tail tracks "now".
                    if (utc > last.Utc)
                        list[^1] = last with { Utc = utc };
                    // Trimming uses the incoming fix's time, not the wall clock, so fixes with old
                    // timestamps trim against their own time.
                    Prune(list, utc);
                    return;
                }
            }
            list.Add(new TrackPoint(lat, lon, utc));
            Prune(list, utc);
        }
    }

    private void Prune(List<TrackPoint> list, DateTime nowUtc)
    {
        // Points exactly at the cutoff are kept; only those strictly older are removed.
        var cutoff = nowUtc - Window;
        list.RemoveAll(p => p.Utc < cutoff);
    }

    public IReadOnlyList<TrackPoint> GetTrack(string callsign)
    {
        lock (_lock)
        {
            if (!_tracks.TryGetValue(callsign, out var list))
                return Array.Empty<TrackPoint>();
            Prune(list, DateTime.UtcNow);
            // Returns a copy, so callers can iterate it without holding the lock while appends
            // continue.
            return [.. list];
        }
    }

    public void Remove(string callsign)
    {
        lock (_lock) _tracks.Remove(callsign);
    }

    /// <summary>All callsigns currently holding a track (already pruned on read).</summary>
    public IReadOnlyCollection<string> Callsigns
    {
        // Returns a snapshot of the keys, which may include callsigns whose trails are now empty.
        get { lock (_lock) return [.. _tracks.Keys]; }
    }

    private const double MinMoveDegrees = 0.00005; // ~5 m — skip jitter / repeated fixes
}
