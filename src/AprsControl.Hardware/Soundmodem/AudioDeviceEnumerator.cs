/*
 * Lists ALSA capture and playback devices by parsing `arecord -L` or `aplay -L` output. AlsaTool
 * starts the tool and returns its stdout when the exit code is 0, otherwise its stderr or the
 * exception message. Off Linux it returns no text.
 */
using System.Diagnostics;

namespace AprsControl.Hardware.Soundmodem;

/// <summary>An audio device: SettingValue is stored in soundcard.audio_in/out and handed to Dire Wolf.</summary>
public sealed record AudioDeviceInfo(string SettingValue, string DisplayLabel);

/// <summary>ALSA PCM devices (`arecord -L` / `aplay -L`); "default" is offered by the caller, not listed here.</summary>
public static class AudioDeviceEnumerator
{
    public static IReadOnlyList<AudioDeviceInfo> ListInputDevices() => List("arecord");

    public static IReadOnlyList<AudioDeviceInfo> ListOutputDevices() => List("aplay");

    private static IReadOnlyList<AudioDeviceInfo> List(string tool)
    {
        var output = AlsaTool.Run(tool, "-L");
        var devices = new List<AudioDeviceInfo>();
        string? name = null;
        foreach (var line in output.Split('\n'))
        {
            if (line.Length == 0) continue;
            // An unindented line names a device, and indented lines below it describe that device.
            // The label is rewritten only while it still equals the bare name, so only the first
            // description line is used. "hw:CARD=X,DEV=0" followed by "    USB Audio" gives the
            // label "USB Audio (hw:CARD=X,DEV=0)". Description lines under "default" are skipped
            // because the last entry is not "default".
            if (!char.IsWhiteSpace(line[0]))
            {
                name = line.Trim();
                if (name != "default") devices.Add(new AudioDeviceInfo(name, name));
            }
            else if (name is not null && devices.Count > 0 && devices[^1].SettingValue == name && devices[^1].DisplayLabel == name)
            {
                devices[^1] = devices[^1] with { DisplayLabel = $"{line.Trim()} ({name})" };
            }
        }
        return devices;
    }
}

/// <summary>Runs one of the alsa-utils programs; empty output when it is missing or fails.</summary>
internal static class AlsaTool
{
    public static string Run(string tool, params string[] args) => RunChecked(tool, args).Output;

    public static (bool Ok, string Output) RunChecked(string tool, params string[] args)
    {
        if (!OperatingSystem.IsLinux()) return (false, "");
        try
        {
            var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Stderr is read in the background while stdout is read to the end, so a full stderr
            // pipe cannot stall the tool before stdout closes.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            return (p.ExitCode == 0, p.ExitCode == 0 ? output : err.Result);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
