/*
 * Drives ALSA through its command-line tools. AlsaPcm starts arecord or aplay on raw 16-bit mono
 * 22050 Hz PCM. AudioInputMeter reads arecord's output in 50 ms blocks and reports each block's
 * peak. EndpointVolume reads or sets mixer levels with amixer, trying a fixed list of controls in
 * order.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using AprsControl.Hardware.Soundmodem;

namespace AprsControl.Hardware.Audio;

/// <summary>Raw 16-bit mono PCM through arecord/aplay (alsa-utils).</summary>
internal static class AlsaPcm
{
    public const int SampleRate = 22050;

    public static Process Start(string tool, string device)
    {
        // Stdin is redirected for aplay and stdout for arecord, so only the PCM pipe each tool
        // uses is open. Stderr is always redirected for error text.
        var psi = new ProcessStartInfo(tool)
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardInput = tool == "aplay",
            RedirectStandardOutput = tool == "arecord",
        };
        foreach (var a in new[] { "-q", "-D", string.IsNullOrWhiteSpace(device) ? "default" : device, "-t", "raw", "-f", "S16_LE", "-r", SampleRate.ToString(), "-c", "1" })
            psi.ArgumentList.Add(a);
        return Process.Start(psi) ?? throw new InvalidOperationException(tool + " did not start.");
    }

    public static void Kill(Process? p)
    {
        if (p is null) return;
        // Exceptions are ignored because the process can exit between the check and Kill. The
        // handle is disposed either way.
        try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
        p.Dispose();
    }
}

/// <summary>Receive level meter: peak of the capture device every 50 ms.</summary>
public sealed class AudioInputMeter
{
    private Process? _process;

    /// <summary>Peak 0..1, raised off the UI thread.</summary>
    public event Action<double>? Level;
    public event Action<string>? Failed;

    public bool IsRunning => _process is not null;

    public void Start(string device)
    {
        // Only one arecord runs per meter. A start failure is reported through Failed and leaves
        // the meter stopped.
        Stop();
        Process p;
        try { p = AlsaPcm.Start("arecord", device); }
        catch (Exception ex) { Failed?.Invoke("Cannot start arecord: " + ex.Message); return; }
        _process = p;
        _ = Task.Run(async () =>
        {
            // Stderr is read alongside the PCM data, so its text is ready for the failure message.
            var stderr = p.StandardError.ReadToEndAsync();
            // 22050 / 20 = 1102 samples, which is 2204 bytes, or about 50 ms per block.
            var buf = new byte[AlsaPcm.SampleRate / 20 * 2];
            var stream = p.StandardOutput.BaseStream;
            try
            {
                while (true)
                {
                    int n = await stream.ReadAtLeastAsync(buf, buf.Length, throwOnEndOfStream: false);
                    if (n < 2) break;
                    int peak = 0;
                    for (int i = 0; i + 1 < n; i += 2)
                        peak = Math.Max(peak, Math.Abs((int)(short)(buf[i] | buf[i + 1] << 8)));
                    Level?.Invoke(peak / 32768.0);
                }
            }
            catch (Exception) { }
            // A run already replaced by Stop or a new Start stays silent. Only the current run
            // reports its stderr text and kills its process.
            if (ReferenceEquals(_process, p))
            {
                _process = null;
                var err = (await stderr).Trim();
                Failed?.Invoke(err.Length > 0 ? err : "Audio input stopped.");
                AlsaPcm.Kill(p);
            }
        });
    }

    public void Stop()
    {
        var p = _process;
        _process = null;
        AlsaPcm.Kill(p);
    }
}

/// <summary>Mixer level of the card behind an ALSA device (amixer).</summary>
public static class EndpointVolume
{
    private static readonly string[] CaptureControls = ["Capture", "Mic"];
    private static readonly string[] PlaybackControls = ["Master", "PCM", "Speaker", "Headphone"];

    /// <summary>amixer arguments selecting the card of "hw:1,0", "plughw:CARD=X,DEV=0", ...; null for devices without a mixer.</summary>
    private static string[]? CardArgs(string device)
    {
        device = (device ?? "").Trim();
        if (device is "" or "default") return [];
        // "plughw:CARD=X,DEV=0" matches the first alternative and gives card "X". "hw:1,0" matches
        // the second and gives "1".
        var m = Regex.Match(device, @"CARD=([^,]+)|^\w*hw:(\w+)");
        if (!m.Success) return null;
        return ["-c", m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value];
    }

    public static (bool ok, double level) GetVolume(string device, bool capture)
    {
        if (CardArgs(device) is not { } card) return (false, 0);
        foreach (var ctl in capture ? CaptureControls : PlaybackControls)
        {
            var (ok, output) = AlsaTool.RunChecked("amixer", [.. card, "sget", ctl]);
            var m = Regex.Match(output, @"\[(\d+)%\]");
            // The first "[NN%]" in the output is used, so "[75%]" gives 0.75.
            if (ok && m.Success) return (true, int.Parse(m.Groups[1].Value) / 100.0);
        }
        return (false, 0);
    }

    public static void SetVolume(string device, bool capture = false, double level = 1.0, bool muted = false)
    {
        if (CardArgs(device) is not { } card) return;
        var pct = TxPowerCalibrator.ToPercent(level) + "%";
        var sw = capture ? (muted ? "nocap" : "cap") : (muted ? "mute" : "unmute");
        foreach (var ctl in capture ? CaptureControls : PlaybackControls)
            if (AlsaTool.RunChecked("amixer", [.. card, "-q", "sset", ctl, pct, sw]).Ok) return;
    }
}
