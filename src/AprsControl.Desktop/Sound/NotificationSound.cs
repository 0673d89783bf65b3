/*
 * Plays two fixed alert tones on Linux by writing each tone as a WAV file once and starting aplay
 * on it. Play finds aplay on PATH. The first time a tone name is used, or when its temp file has
 * gone, Play builds the file through BuildWav and keeps its path in Files. Gate serializes these
 * steps and the _playing process, so a request made while the previous aplay is still running is
 * dropped rather than queued.
 */
using System.Diagnostics;

namespace AprsControl.Desktop.Sound;

/// <summary>
/// Short alert tones. On Linux a generated WAV is played through aplay (alsa-utils) when it is
/// installed; elsewhere, or without aplay, nothing is played. A tone still playing is not overlapped.
/// </summary>
public static class NotificationSound
{
    /// <summary>
    /// Gate guards both the Files cache and _playing; every read and write of either happens inside
    /// the one lock in Play.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Files = new();
    private static Process? _playing;

    /// <summary>Two soft rising beeps.</summary>
    public static void PlayIncomingMessage() =>
        Play("incoming", new[] { (880.0, 0.09), (0.0, 0.04), (1175.0, 0.12) }, 0.35);

    /// <summary>Three loud high beeps.</summary>
    public static void PlayEmergencyAlert() =>
        Play("emergency", new[] { (1400.0, 0.18), (0.0, 0.08), (1400.0, 0.18), (0.0, 0.08), (1400.0, 0.18) }, 0.7);

    private static void Play(string name, (double Hz, double Seconds)[] tones, double volume)
    {
        if (!OperatingSystem.IsLinux())
            return;
        try
        {
            lock (Gate)
            {
                // A tone asked for while the last aplay still runs is skipped, not queued. A
                // finished process is disposed before the next one starts.
                if (_playing is { HasExited: false })
                    return;
                _playing?.Dispose();
                _playing = null;
                var aplay = FindAplay();
                if (aplay is null)
                    return;
                // The temp name carries the process id, so two running instances write separate
                // files. A cached file deleted from the temp folder is rebuilt instead of handed
                // to aplay.
                if (!Files.TryGetValue(name, out var path) || !File.Exists(path))
                {
                    path = Path.Combine(Path.GetTempPath(), $"aprscontrol-{name}-{Environment.ProcessId}.wav");
                    File.WriteAllBytes(path, BuildWav(tones, volume));
                    Files[name] = path;
                }
                var psi = new ProcessStartInfo(aplay)
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                psi.ArgumentList.Add("-q");
                psi.ArgumentList.Add(path);
                _playing = Process.Start(psi);
            }
        }
        catch (Exception)
        {
            // A missing sound device must never disturb the program.
        }
    }

    private static string? FindAplay() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, "aplay"))
            .FirstOrDefault(File.Exists);

    /// <summary>16-bit mono 22050 Hz PCM WAV of the tones (0 Hz = silence), with 5 ms fades against clicks.</summary>
    internal static byte[] BuildWav((double Hz, double Seconds)[] tones, double volume)
    {
        const int rate = 22050;
        var samples = new List<short>();
        foreach (var (hz, seconds) in tones)
        {
            // Example: 0.09 s at 22050 Hz gives n = 1984 samples and fade = min(992, 110) = 110,
            // about 5 ms. The envelope rises from 0 at i = 0 to 1 at i = 110 and falls back to 0
            // at the last sample.
            var n = (int)(seconds * rate);
            var fade = Math.Min(n / 2, rate / 200);
            for (var i = 0; i < n; i++)
            {
                // Math.Max(1, fade) keeps the divisor above zero when a tone is 0 or 1 samples
                // long and fade comes out 0.
                var env = Math.Min(1.0, Math.Min(i, n - 1 - i) / (double)Math.Max(1, fade));
                var v = hz <= 0 ? 0 : Math.Sin(2 * Math.PI * hz * i / rate) * volume * env;
                // The amplitude is a fraction of full scale: at volume 0.35 the peak is about 0.35
                // × 32767 ≈ 11468.
                samples.Add((short)(v * short.MaxValue));
            }
        }
        using var ms = new MemoryStream();
        // BinaryWriter writes integers little-endian, which is the byte order the WAV format
        // requires.
        using var w = new BinaryWriter(ms);
        var dataBytes = samples.Count * 2;
        w.Write("RIFF"u8);
        // The RIFF size counts everything after this field: the 4-byte WAVE tag, the 24-byte fmt
        // chunk and the 8-byte data header make 36, plus the sample bytes.
        w.Write(36 + dataBytes);
        w.Write("WAVEfmt "u8);
        w.Write(16);
        // The fmt fields in order are format 1 (PCM), one channel, the sample rate, the byte rate
        // (rate × 2 bytes per mono 16-bit frame), block align 2 and 16 bits per sample.
        w.Write((short)1);
        w.Write((short)1);
        w.Write(rate);
        w.Write(rate * 2);
        w.Write((short)2);
        w.Write((short)16);
        w.Write("data"u8);
        w.Write(dataBytes);
        foreach (var s in samples)
            w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
