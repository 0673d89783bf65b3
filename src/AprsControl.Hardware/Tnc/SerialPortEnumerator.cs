using System.IO.Ports;

namespace AprsControl.Hardware.Tnc;

/// <summary>Serial devices for the port pickers.</summary>
public static class SerialPortEnumerator
{
    /// <summary>
    /// The OS serial ports and /dev/tty* links to pseudo terminals, sorted. On macOS the /dev/cu.*
    /// call-out devices are listed; Bluetooth serial devices (macOS *Bluetooth*, Linux /dev/rfcomm*)
    /// only when asked for.
    /// </summary>
    public static IReadOnlyList<string> List(bool includeBluetooth = false)
    {
        var ports = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in SerialPort.GetPortNames())
            ports.Add(OperatingSystem.IsMacOS() ? PreferCalloutDevice(p) : p);
        if (OperatingSystem.IsMacOS())
            foreach (var p in Glob("/dev", "cu.*")) ports.Add(p);
        // Virtual serial ports: /dev/tty* links to a pseudo terminal, such as those socat makes.
        if (OperatingSystem.IsLinux())
            foreach (var p in Glob("/dev", "tty*"))
                if (new FileInfo(p).LinkTarget is { } target && target.Contains("pts", StringComparison.Ordinal)) ports.Add(p);
        if (OperatingSystem.IsLinux() && includeBluetooth)
            foreach (var p in Glob("/dev", "rfcomm*")) ports.Add(p);
        if (!includeBluetooth)
            ports.RemoveWhere(p => p.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) || p.Contains("/dev/rfcomm", StringComparison.Ordinal));
        return ports.ToList();
    }

    private static IEnumerable<string> Glob(string dir, string pattern)
    {
        try { return Directory.GetFiles(dir, pattern); }
        catch (Exception) { return []; }
    }

    /// <summary>
    /// On macOS /dev/tty.X blocks on open until carrier; the matching /dev/cu.X is used instead when
    /// it exists. Other names pass through; null becomes "".
    /// </summary>
    public static string PreferCalloutDevice(string? device)
    {
        if (string.IsNullOrEmpty(device)) return "";
        if (device.StartsWith("/dev/tty.", StringComparison.Ordinal))
        {
            var cu = "/dev/cu." + device["/dev/tty.".Length..];
            if (File.Exists(cu)) return cu;
        }
        return device;
    }
}
