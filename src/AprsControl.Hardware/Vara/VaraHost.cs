using System.Diagnostics;
using AprsControl.Core.Tnc;
using AprsControl.Hardware.DireWolf;

namespace AprsControl.Hardware.Vara;

public sealed class VaraConfig
{
    public TncKind Kind { get; set; } = TncKind.VaraFM;
    /// <summary>VARAFM.exe / VARA.exe chosen by the user; blank = look in the usual install folders.</summary>
    public string ExePath { get; set; } = "";
    /// <summary>Start VARA when connecting (Windows only).</summary>
    public bool Managed { get; set; }
    public string Host { get; set; } = "127.0.0.1";
    public int KissPort { get; set; } = 8100;
    public string Profile { get; set; } = "";
}

/// <summary>
/// Finds and (on Windows) starts the VARA FM/HF program; the app then talks to VARA's KISS TCP
/// interface like any network KISS TNC.
/// </summary>
public sealed class VaraHost
{
    private readonly VaraConfig _config;
    private Process? _process;

    public VaraHost(VaraConfig config) => _config = config;

    /// <summary>The VARA program for the configured kind, or null when none is found.</summary>
    public string? ResolveExePath()
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(_config.ExePath)) candidates.Add(_config.ExePath.Trim());
        var (folder, exe) = _config.Kind == TncKind.VaraHF ? ("VARA", "VARA.exe") : ("VARA FM", "VARAFM.exe");
        var roots = new List<string> { @"C:\" };
        foreach (var sf in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var p = Environment.GetFolderPath(sf);
            if (p.Length > 0) roots.Add(p);
        }
        // VARA under Wine on Linux/macOS.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!OperatingSystem.IsWindows() && home.Length > 0) roots.Add(Path.Combine(home, ".wine", "drive_c"));
        candidates.AddRange(roots.Select(r => Path.Combine(r, folder, exe)));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// When managed, starts VARA unless its KISS port already answers, then waits up to 30 s for the
    /// port. Not managed: nothing to do.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (!_config.Managed || await IsKissPortOpenAsync(_config.Host, _config.KissPort)) return;
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("VARA is a Windows program; start it yourself (e.g. under Wine) and turn off managed mode.");
        var exe = ResolveExePath() ?? throw new FileNotFoundException("VARA program not found.", _config.ExePath);
        _process = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!await IsKissPortOpenAsync(_config.Host, _config.KissPort))
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"VARA KISS port {_config.KissPort} did not open.");
            await Task.Delay(500, ct);
        }
    }

    /// <summary>Stops a VARA process this host started.</summary>
    public async Task StopAsync()
    {
        var p = _process;
        _process = null;
        if (p is not null) await DireWolfHost.StopProcessAsync(p);
    }

    /// <summary>True when something accepts a TCP connection on host:port within 3 s.</summary>
    public static Task<bool> IsKissPortOpenAsync(string host, int port)
        => DireWolfHost.PortAcceptsAsync(host, port, CancellationToken.None, 3000);
}
