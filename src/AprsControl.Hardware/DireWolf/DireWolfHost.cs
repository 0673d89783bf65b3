/*
 * Renders Dire Wolf settings as direwolf.conf text and runs the program with that file.
 * DireWolfHost writes the config to a temp file named after the KISS port and starts direwolf with
 * it. It forwards every output line through an event while keeping the last eight lines for error
 * messages. Startup counts as finished only once the KISS TCP port accepts a connection.
 * FindTool's search is shared with the Hamlib code for rigctl and rigctld, and StopProcessAsync
 * ends a helper together with its child processes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace AprsControl.Hardware.DireWolf;

/// <summary>Settings for a managed Dire Wolf soundmodem; written out as a direwolf.conf.</summary>
public sealed class DireWolfConfig
{
    public string AudioIn { get; set; } = "default";
    public string AudioOut { get; set; } = "default";
    /// <summary>soundcard.ptt spec: "&lt;port&gt; DTR|RTS", "GPIO n", "RIG model port"; "-", "" or HAMLIB/OMNIRIG = no PTT line in Dire Wolf.</summary>
    public string Ptt { get; set; } = "";
    public string Callsign { get; set; } = "NOCALL";
    /// <summary>
    /// The KISS port also names the temp config file and is the port probed to decide that Dire
    /// Wolf is ready.
    /// </summary>
    public int KissPort { get; set; } = 18501;
    public int Baud { get; set; } = 1200;
    /// <summary>
    /// A null value leaves out the matching TXDELAY, PERSIST, SLOTTIME or TXTAIL line, so Dire Wolf
    /// keeps its own setting.
    /// </summary>
    public int? TxDelay { get; set; }
    public int? Persist { get; set; }
    public int? SlotTime { get; set; }
    public int? TxTail { get; set; }
    public bool FullDuplex { get; set; }

    /// <summary>The direwolf.conf text for these settings.</summary>
    public string ToConfigText()
    {
        var sb = new StringBuilder();
        void Line(string s) => sb.Append(s).Append('\n');
        // Equal input and output devices give one ADEVICE argument, and different ones give two.
        Line(AudioIn == AudioOut ? $"ADEVICE {AudioIn}" : $"ADEVICE {AudioIn} {AudioOut}");
        Line("ACHANNELS 1");
        Line("CHANNEL 0");
        // The callsign is trimmed and upper-cased. A blank value writes NOCALL.
        Line("MYCALL " + (string.IsNullOrWhiteSpace(Callsign) ? "NOCALL" : Callsign.Trim().ToUpperInvariant()));
        Line("MODEM " + Baud.ToString(CultureInfo.InvariantCulture));
        var ptt = (Ptt ?? "").Trim();
        // Only a real line spec produces a PTT line: "/dev/ttyUSB0 RTS" becomes "PTT /dev/ttyUSB0
        // RTS". An empty value, "-", VOX or anything starting with HAMLIB or OMNIRIG writes none.
        if (ptt.Length > 0 && ptt != "-" && !ptt.Equals("VOX", StringComparison.OrdinalIgnoreCase)
            && !ptt.StartsWith("HAMLIB", StringComparison.OrdinalIgnoreCase) && !ptt.StartsWith("OMNIRIG", StringComparison.OrdinalIgnoreCase))
            Line("PTT " + ptt);
        if (TxDelay is int d) Line($"TXDELAY {d}");
        if (Persist is int p) Line($"PERSIST {p}");
        if (SlotTime is int s) Line($"SLOTTIME {s}");
        if (TxTail is int t) Line($"TXTAIL {t}");
        if (FullDuplex) Line("FULLDUP ON");
        Line($"KISSPORT {KissPort}");
        Line("AGWPORT 0"); // AGW port off: the program talks KISS to its own Dire Wolf
        return sb.ToString();
    }
}

/// <summary>Finds, configures, starts and stops the Dire Wolf program.</summary>
public sealed class DireWolfHost : IAsyncDisposable
{
    private readonly DireWolfConfig _config;
    private Process? _process;
    /// <summary>
    /// Holds the most recent output lines, at most eight, for the exit message in StartAsync.
    /// </summary>
    private readonly Queue<string> _recent = new();

    public DireWolfHost(DireWolfConfig config) => _config = config;

    /// <summary>Every line Dire Wolf prints (stdout and stderr).</summary>
    public event Action<string>? OutputLine;

    public bool IsRunning => _process is { HasExited: false };

    /// <summary>Path of the direwolf program; when none is found, the bundled location it was expected at.</summary>
    public string ResolveBinaryPath() => FindTool("direwolf") ?? Path.Combine(AppContext.BaseDirectory, "Tools", "direwolf", ExeName("direwolf"));

    /// <summary>Path of Dire Wolf's atest decoder, or null.</summary>
    public string? ResolveAtestPath() => FindTool("atest");

    private static string ExeName(string name) => OperatingSystem.IsWindows() ? name + ".exe" : name;

    /// <summary>
    /// The search order is the bundled Tools/direwolf folder, the application folder, each PATH
    /// entry, then fixed platform folders. The first existing file wins, and the result is null
    /// when none exists.
    /// </summary>
    internal static string? FindTool(string name)
    {
        var exe = ExeName(name);
        var dirs = new List<string> { Path.Combine(AppContext.BaseDirectory, "Tools", "direwolf"), AppContext.BaseDirectory };
        dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        if (OperatingSystem.IsWindows())
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "direwolf"));
        else
            dirs.AddRange(["/usr/local/bin", "/usr/bin", "/opt/homebrew/bin", "/opt/local/bin"]);
        return dirs.Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);
    }

    /// <summary>Writes the config, starts Dire Wolf and waits until its KISS TCP port accepts a connection.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        await StopAsync();
        var exe = ResolveBinaryPath();
        if (!File.Exists(exe)) throw new FileNotFoundException("Dire Wolf program not found.", exe);
        // The file is named per KISS port, so each start overwrites the previous config for that
        // port.
        var conf = Path.Combine(Path.GetTempPath(), $"aprscontrol-direwolf-{_config.KissPort}.conf");
        await File.WriteAllTextAsync(conf, _config.ToConfigText(), ct);

        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        foreach (var a in new[] { "-c", conf, "-t", "0" }) psi.ArgumentList.Add(a);
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => OnLine(e.Data);
        process.ErrorDataReceived += (_, e) => OnLine(e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The process is stored before the readiness wait, so the timeout path's StopAsync can
        // kill it.
        _process = process;

        // Readiness is polled every 200 ms for up to 15 s, and each probe itself waits up to 1 s.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            if (process.HasExited)
                throw new InvalidOperationException("Dire Wolf exited: " + string.Join(" | ", SnapshotRecent()));
            if (await PortAcceptsAsync("127.0.0.1", _config.KissPort, ct)) return;
            if (DateTime.UtcNow > deadline)
            {
                await StopAsync();
                throw new TimeoutException($"Dire Wolf did not open KISS port {_config.KissPort}.");
            }
            await Task.Delay(200, ct);
        }
    }

    private void OnLine(string? line)
    {
        // A null line marks the end of a redirected stream and is dropped.
        if (line is null) return;
        lock (_recent)
        {
            _recent.Enqueue(line);
            while (_recent.Count > 8) _recent.Dequeue();
        }
        // The event is raised on the process reader thread, outside the lock.
        OutputLine?.Invoke(line);
    }

    private string[] SnapshotRecent()
    {
        // A copy is taken under the lock because the output threads keep adding lines.
        lock (_recent) return _recent.Where(l => l.Length > 0).ToArray();
    }

    /// <summary>
    /// Returns true as soon as a connection succeeds, and the probe connection is disposed
    /// immediately. A refusal or this method's own timeout gives false. Cancellation of the
    /// caller's token is rethrown.
    /// </summary>
    internal static async Task<bool> PortAcceptsAsync(string host, int port, CancellationToken ct, int timeoutMs = 1000)
    {
        using var client = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        try
        {
            await client.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task StopAsync()
    {
        var p = _process;
        // The field is cleared before stopping, so IsRunning turns false at once and a repeated
        // call does nothing.
        _process = null;
        if (p is not null) await StopProcessAsync(p);
    }

    /// <summary>Kills a helper process (and its children) and waits up to 5 s for it to exit.</summary>
    internal static async Task StopProcessAsync(Process p)
    {
        try
        {
            if (!p.HasExited)
            {
                // Killing the entire tree also ends any child processes the helper started.
                p.Kill(entireProcessTree: true);
                await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception) { }
        p.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
