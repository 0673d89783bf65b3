using System.Globalization;

namespace AprsControl.Hardware.Audio;

/// <summary>Keys the radio for a TX level calibration (CAT, serial line, or VOX).</summary>
public interface ICalibrationPtt
{
    bool IsAsserted { get; }
    Task AssertAsync(CancellationToken cancellationToken = default);
    Task ReleaseAsync(CancellationToken cancellationToken = default);
}

/// <summary>TX tone level as stored (soundcard.tx_tone_level, percent text) and used (0..1).</summary>
public static class TxPowerCalibrator
{
    public const double DefaultLevel = 0.5;

    /// <summary>"0".."100" to 0..1, clamped; blank or unreadable text gives 0.5.</summary>
    public static double FromPercent(string? raw) =>
        double.TryParse(raw?.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) && double.IsFinite(pct)
            ? Math.Clamp(pct, 0, 100) / 100.0
            : DefaultLevel;

    public static int ToPercent(double level) => (int)Math.Round(Math.Clamp(double.IsFinite(level) ? level : DefaultLevel, 0, 1) * 100);
}
