using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AprsControl.Core.Aprs;
using AprsControl.Data;
using AprsControl.Data.Repositories;
using AprsControl.Services;

namespace AprsControl.Tests.Services;

/// <summary>A python3 stand-in from stubs/ with its stdout lines collected and stdin open.</summary>
internal sealed class Stub : IDisposable
{
    private readonly Process _p;
    public ConcurrentQueue<string> Lines { get; } = new();

    public Stub(string script, string args)
    {
        _p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(Hubs.RepoRoot(), "stubs", script)}\" {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _p.OutputDataReceived += (_, e) => { if (e.Data != null) Lines.Enqueue(e.Data); };
        _p.BeginOutputReadLine();
    }

    public bool Saw(string text) => Lines.Any(l => l.Contains(text));

    public async Task<string> WaitLineAsync(string start)
    {
        await Hubs.Until(() => Lines.Any(l => l.StartsWith(start)));
        return Lines.First(l => l.StartsWith(start));
    }

    public void Type(string line) => _p.StandardInput.WriteLine(line);

    public void Dispose()
    {
        if (!_p.HasExited) _p.Kill();
        _p.Dispose();
    }

    /// <summary>Air stand-ins by KISS port, so a starting hub can wait until the air hears it.</summary>
    public static readonly ConcurrentDictionary<int, Stub> Airs = new();

    /// <summary>stubs/air: returns the stub and its KISS port.</summary>
    public static async Task<(Stub, int)> AirAsync()
    {
        var air = new Stub("air/air.py", "--kiss 0 --agw 0");
        var line = await air.WaitLineAsync("# air kiss=");
        var port = int.Parse(line.Split(' ')[2]["kiss=".Length..]);
        Airs[port] = air;
        return (air, port);
    }

    public static async Task<(Stub, int)> AprsIsAsync()
    {
        var s = new Stub("aprs-is/aprs_is.py", "0");
        var line = await s.WaitLineAsync("listening on ");
        return (s, int.Parse(line[(line.LastIndexOf(':') + 1)..]));
    }
}

internal static class Hubs
{
    /// <summary>A hub on a fresh database (XDG_CONFIG_HOME in a temp folder), radio on the air's KISS port.</summary>
    public static StationHub Create(int kissPort, params (string Key, string Value)[] settings)
    {
        Prepare(kissPort, settings);
        return new StationHub();
    }

    /// <summary>Settings of <see cref="Create"/> in a fresh database, for code that builds its own hub.</summary>
    public static void Prepare(int kissPort, params (string Key, string Value)[] settings)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("aprs-hub-").FullName);
        var s = new SettingsRepository(new AppDatabase());
        s.Set("station.call", "N0HUB");
        s.Set("station.lat", "49.058333");
        s.Set("station.lon", "-72.029167");
        s.Set("tnc.type", "direwolf-kiss");
        s.Set("tnc.host", "127.0.0.1");
        s.Set("aprsis.server", "127.0.0.1");
        s.Set("tnc.port", kissPort.ToString());
        foreach (var (k, v) in settings) s.Set(k, v);
    }

    public static async Task<StationHub> StartAsync(int kissPort, params (string, string)[] settings)
    {
        var hub = Create(kissPort, settings);
        await hub.StartAsync();
        await Until(() => hub.RadioConnected);
        // The air has taken the link once it relays the hub's first frame (its presence beacon);
        // lines typed before that would miss the hub.
        if (Stub.Airs.TryGetValue(kissPort, out var air)) await Until(() => air.Lines.Any(l => l.StartsWith(hub.MyCall + ">")));
        return hub;
    }

    public static string RepoRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AprsControl.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs) Assert.Fail("condition not reached in time");
            await Task.Delay(100);
        }
    }
}

[Collection("StationHub")]
public sealed class StationHubTests
{
    [Fact]
    public async Task HeardPosition_BecomesHeardStation_WithTrackAndRoute()
    {
        var (air, port) = await Stub.AirAsync();
        using var _ = air;
        await using var hub = await Hubs.StartAsync(port);
        var logged = new ConcurrentQueue<string>();
        hub.LogLine += logged.Enqueue;
        air.Type("N0XYZ-9>APRS,N0DIG*,WIDE2-1:!4903.50N/07201.75W>moving");
        air.Type("N0XYZ-9>APRS,N0DIG*,WIDE2-1:!4904.00N/07202.00W>moving on");
        await Hubs.Until(() => hub.Tracks.GetTrack("N0XYZ-9").Count == 2);

        var row = hub.Heard.Get("N0XYZ-9")!;
        Assert.Equal((49.067, -72.033), (Math.Round(row.Lat!.Value, 3), Math.Round(row.Lon!.Value, 3)));
        Assert.Equal(("/", ">", "moving on", "RF", "N0DIG", false), (row.SymbolTable, row.SymbolCode, row.Comment, row.Source, row.Path, row.HeardDirect));
        Assert.Equal("N0DIG", hub.Routes.Get("N0XYZ-9")!.Path);
        Assert.Contains(logged, l => l == "RX RF: N0XYZ-9>APRS,N0DIG*,WIDE2-1:!4904.00N/07202.00W>moving on");
    }

    [Fact]
    public async Task PositionBeacon_TakesTheGpsPosition_WithPathSymbolAndComment()
    {
        var (air, port) = await Stub.AirAsync();
        using var _ = air;
        using var gps = AprsControl.Tests.Hardware.StandIn.Pty(null, out var gpsPort);
        await using var hub = await Hubs.StartAsync(port, ("station.lat", ""), ("station.lon", ""), ("gps.enabled", "1"),
            ("gps.port", gpsPort), ("beacon.position_enabled", "1"), ("beacon.path", "WIDE1-1,WIDE2-1"),
            ("beacon.symbol_table", "/"), ("beacon.symbol_code", ">"), ("beacon.comment", "hub test"));
        var rmc = NmeaParser.WithChecksum("GPRMC,123520,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W") + "\r\n";
        var polls = 0;
        // No fixed position is set: the beacon waits for the GPS fix and carries its course/speed.
        await Hubs.Until(() =>
        {
            if (polls++ % 5 == 0) File.AppendAllText(gps.Link, rmc);
            return air.Saw("N0HUB>APZMSG,WIDE1-1,WIDE2-1:=4807.04N/01131.00E>084/022hub test");
        });
    }

    [Fact]
    public async Task Unattended_RunsTheHubAndPrintsItsLog_UntilCancelled()
    {
        var (air, port) = await Stub.AirAsync();
        using var _ = air;
        Hubs.Prepare(port);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            using var cts = new CancellationTokenSource();
            var run = UnattendedHost.RunAsync(["--unattended"], cts.Token);
            var polls = 0;
            await Hubs.Until(() =>
            {
                if (polls++ % 10 == 0) air.Type("N0XYZ>APRS:>unattended");
                return output.ToString().Contains("RX RF: N0XYZ>APRS:>unattended");
            });
            cts.Cancel();
            await run.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public async Task Sos_RaisesTheAlertOnThePeer_LeavingSosSendsTheKill()
    {
        var (air, port) = await Stub.AirAsync();
        using var _ = air;
        await using var a = await Hubs.StartAsync(port, ("station.call", "N0AAA"));
        await using var b = await Hubs.StartAsync(port, ("station.call", "N0BBB"));
        var alerts = new ConcurrentQueue<EmergencyAlert>();
        b.EmergencyAlertReceived += alerts.Enqueue;
        await a.StartEmergencyAsync("trapped");
        await Hubs.Until(() => !alerts.IsEmpty);
        Assert.Equal("N0AAA", alerts.First().Callsign);
        Assert.Contains("trapped", alerts.First().Text);

        await a.StopEmergencyAsync();
        Assert.False(a.EmergencyActive);
        // The object is sent again as killed ('_' after its 9-character name).
        await Hubs.Until(() => air.Lines.Any(l => l.StartsWith("N0AAA>") && l.Contains(":;") && l[l.IndexOf(":;") + 11] == '_'));
    }

    [Theory]
    [InlineData("WIDE2-2", false, "N0XYZ>APRS,N0HUB*,WIDE2-1:>net")]
    [InlineData("WIDE2-2", true, null)]
    [InlineData("WIDE1-1", true, "N0XYZ>APRS,N0HUB*:>net")]
    public async Task Digipeater_RepeatsOnce_AsTheRulesSay(string path, bool fillIn, string? expected)
    {
        var (air, port) = await Stub.AirAsync();
        using var _ = air;
        await using var hub = await Hubs.StartAsync(port, ("digi.enabled", "1"), ("digi.fill_in", fillIn ? "1" : "0"));
        air.Type($"N0XYZ>APRS,{path}:>net");
        air.Type($"N0XYZ>APRS,{path}:>net");
        air.Type("N0XYZ>APRS:>marker");
        await Hubs.Until(() => hub.Heard.Get("N0XYZ")?.LastPacket?.EndsWith(">marker") == true
                               && (expected is null || air.Saw(expected)));
        await Task.Delay(1500);
        var repeats = air.Lines.Where(l => l.StartsWith("N0XYZ>APRS,N0HUB*")).ToList();
        if (expected is null) Assert.Empty(repeats);
        else Assert.Equal(expected, Assert.Single(repeats));
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public async Task RfMessage_RelayedToAprsIs_OnlyWhenRelaySettingsAllow(bool enabled, bool rfToIs, bool relayed)
    {
        var (air, port) = await Stub.AirAsync();
        var (isStub, isPort) = await Stub.AprsIsAsync();
        using var _ = air;
        using var __ = isStub;
        await using var hub = await Hubs.StartAsync(port, ("aprsis.enabled", "1"), ("aprsis.server", "127.0.0.1"),
            ("aprsis.port", isPort.ToString()), ("aprsis.passcode", AprsPasscode.Compute("N0HUB").ToString()),
            ("message_relay.enabled", enabled ? "1" : "0"), ("message_relay.rf_to_is", rfToIs ? "1" : "0"));
        await Hubs.Until(() => hub.AprsIsVerified);
        air.Type("N0XYZ>APZMSG,WIDE1-1*::N0ABC    :hello{12");
        await Hubs.Until(() => hub.Heard.Get("N0XYZ") != null);
        if (relayed)
            await Hubs.Until(() => isStub.Saw("<N0HUB> N0XYZ>APZMSG,WIDE1-1*,qAR,N0HUB::N0ABC    :hello{12"));
        else
        {
            await Task.Delay(2000);
            Assert.False(isStub.Saw(":N0ABC    :hello{12"));
        }
    }

    [Fact]
    public async Task IsMessage_GatedToRf_OnlyForStationHeardOnRf()
    {
        var (air, port) = await Stub.AirAsync();
        var (isStub, isPort) = await Stub.AprsIsAsync();
        using var _ = air;
        using var __ = isStub;
        await using var hub = await Hubs.StartAsync(port, ("aprsis.enabled", "1"), ("aprsis.server", "127.0.0.1"),
            ("aprsis.port", isPort.ToString()), ("message_relay.enabled", "1"), ("message_relay.is_to_rf", "1"),
            ("message_relay.tx_path", "WIDE1-1"));
        await Hubs.Until(() => hub.AprsIsConnected);
        air.Type("N0ABC>APRS:>on rf");
        await Hubs.Until(() => hub.Heard.Get("N0ABC") != null);
        isStub.Type("K1ABC>APRS,TCPIP*,qAC,T2TEST::N0QQQ    :not here{6");
        isStub.Type("K1ABC>APRS,TCPIP*,qAC,T2TEST::N0ABC    :hi{5");
        await Hubs.Until(() => air.Saw("N0HUB>APZMSG,WIDE1-1:}K1ABC>APRS,TCPIP,N0HUB*::N0ABC    :hi{5"));
        var c = hub.MessageRelay!.GetCounters();
        Assert.Equal((1, 1, "N0QQQ not heard on RF"), (c.IsToRfSent, c.Dropped, c.LastDrop));
        Assert.False(air.Saw(":N0QQQ    :"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AprsIsLogin_VerifiedOnlyWithTheCallsignsPasscode(bool rightPasscode)
    {
        var (isStub, isPort) = await Stub.AprsIsAsync();
        using var _ = isStub;
        var passcode = AprsPasscode.Compute("N0HUB") + (rightPasscode ? 0 : 1);
        await using var hub = Hubs.Create(1, ("tnc.type", "none"), ("aprsis.enabled", "1"), ("aprsis.server", "127.0.0.1"),
            ("aprsis.port", isPort.ToString()), ("aprsis.passcode", passcode.ToString()));
        await hub.StartAsync();
        await isStub.WaitLineAsync("login N0HUB");
        Assert.StartsWith($"login N0HUB {(rightPasscode ? "verified" : "unverified")}: user N0HUB pass {passcode} vers AprsControl ",
            isStub.Lines.First(l => l.StartsWith("login")));
        await Hubs.Until(() => hub.AprsIsConnected && hub.AprsIsVerified == rightPasscode);
        Assert.Equal(rightPasscode ? EgressPath.AprsIs : EgressPath.None, hub.CurrentEgress);
    }

    [Fact]
    public async Task RadioProfileSwitch_MovesTheLinkToTheOtherRadio()
    {
        var (airA, portA) = await Stub.AirAsync();
        var (airB, portB) = await Stub.AirAsync();
        using var _ = airA;
        using var __ = airB;
        await using var hub = Hubs.Create(portA);
        var store = new RadioProfileStore(hub.Settings);
        var a = store.Create("Radio A");
        hub.Settings.Set("tnc.port", portB.ToString());
        var b = store.Create("Radio B");
        await hub.StartAsync();
        await Hubs.Until(() => hub.RadioConnected);
        Assert.Equal($"KISS 127.0.0.1:{portB}", hub.RadioStatus.ShortDescription);

        Assert.True(await hub.SwitchRadioProfileAsync(a.Id));
        await Hubs.Until(() => hub.RadioConnected && hub.RadioStatus.ShortDescription == $"KISS 127.0.0.1:{portA}");
        var polls = 0;
        await Hubs.Until(() =>
        {
            if (polls++ % 10 == 0) airA.Type("N0AAA>APRS:>on radio A");
            return hub.Heard.Get("N0AAA") != null;
        });
        Assert.Equal((a.Id, portA.ToString()), (store.ActiveId, hub.Settings.Get("tnc.port")));
        Assert.NotEqual(b.Id, store.ActiveId);
    }

    [Fact]
    public async Task HamlibCat_TunesTheRig_KeysDireWolfAndTestPttThroughRigctld()
    {
        var kissPort = AprsControl.Tests.Hardware.StandIn.FreePort();
        await using var hub = Hubs.Create(0, ("tnc.type", "soundcard"), ("soundcard.audio", "null"), ("soundcard.ptt", "HAMLIB"),
            ("soundcard.kiss_port", kissPort.ToString()), ("hamlib.enabled", "1"), ("hamlib.model_id", "1"),
            ("hamlib.model_confirmed", "1"), ("hamlib.tune_enabled", "1"), ("tnc.freq_hz", "145825000"));
        var logged = new ConcurrentQueue<string>();
        hub.LogLine += logged.Enqueue;
        await hub.StartAsync();
        await Hubs.Until(() => hub.RadioConnected && hub.CatConnected);
        var line = logged.First(l => l.StartsWith("CAT connected: Hamlib model 1"));
        var rig = line[(line.LastIndexOf(':') + 1)..^1];
        string Rigctl(string cmd) => Process.Start(new ProcessStartInfo("rigctl", $"-m 2 -r 127.0.0.1:{rig} {cmd}")
            { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd().Trim();

        Assert.Equal("145825000", Rigctl("f"));
        Assert.Contains($"PTT RIG 2 127.0.0.1:{rig}\n", File.ReadAllText(Path.Combine(Path.GetTempPath(), $"aprscontrol-direwolf-{kissPort}.conf")));
        await using (await hub.HoldCatPttAsync())
            Assert.Equal("1", Rigctl("t"));
        Assert.Equal("0", Rigctl("t"));
    }

    [Theory]
    [InlineData("TM-D700", false, "TC 1\rTNC 2\rDTB 0\rTC 0\rKISS ON\rRESTART\r")]
    [InlineData("TH-D74", true, "TN 2,1\r")]
    public async Task Kenwood_SendsTheModelsKissSequence_BeforeItsFirstFrame(string model, bool use9600, string sequence)
    {
        var radio = new TcpListener(IPAddress.Loopback, 0);
        radio.Start();
        using var pty = AprsControl.Tests.Hardware.StandIn.Pty(((IPEndPoint)radio.LocalEndpoint).Port, out _);
        using var wire = await radio.AcceptTcpClientAsync();
        await using var hub = await Hubs.StartAsync(0, ("tnc.type", "kenwood"), ("tnc.serial", pty.Link),
            ("tnc.kenwood_model", model), ("tnc.kenwood_9600", use9600 ? "1" : "0"));
        var got = new List<byte>();
        var buf = new byte[4096];
        using var cts = new CancellationTokenSource(30000);
        while (!Encoding.Latin1.GetString(got.ToArray()).Contains("\xC0\x00"))
            got.AddRange(buf[..await wire.GetStream().ReadAsync(buf, cts.Token)]);
        // Leaves an earlier session's KISS, types the sequence, then speaks KISS.
        Assert.StartsWith("\xC0\xFF\xC0\xC0\xFF\xC0" + sequence + "\xC0\x00", Encoding.Latin1.GetString(got.ToArray()));
    }

    [Fact]
    public async Task Kenwood_ALinkThatDrops_ConnectsAgainOnceThePortIsBack()
    {
        var (air, port) = await Stub.AirAsync();
        using var airRun = air;
        var pty = AprsControl.Tests.Hardware.StandIn.Pty(port, out _);
        var hub = Hubs.Create(port, ("tnc.type", "kenwood"), ("tnc.serial", pty.Link), ("tnc.kenwood_model", "TM-D700"));
        var log = new ConcurrentQueue<string>();
        hub.LogLine += log.Enqueue;
        await hub.StartAsync();
        await Hubs.Until(() => hub.RadioConnected);
        pty.Dispose(); // the USB cable is pulled
        await Hubs.Until(() => log.Any(l => l.StartsWith("Radio link lost")));
        using var back = AprsControl.Tests.Hardware.StandIn.Pty(port, out _, pty.Link);
        await Hubs.Until(() => log.Count(l => l.StartsWith("Radio connected")) == 2);
        await hub.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(15)); // throws when the disposal hangs
    }

    [Fact]
    public async Task WxInject_SendsTheWeatherFrameOverTheRadio()
    {
        var (air, port) = await Stub.AirAsync();
        using var _ = air;
        await using var hub = await Hubs.StartAsync(port, ("wx.temp_f", "72"), ("wx.wind_dir", "180"), ("wx.wind_spd", "5"));
        await hub.Wx.InjectAsync(toIs: false);
        await Hubs.Until(() => air.Lines.Any(l => l.StartsWith("N0HUB>APZMSG,WIDE1-1,WIDE2-2:") && l.Contains("_180/005") && l.Contains("t072")));
    }
}

public sealed class ConnectedChatSessionTests
{
    private sealed class FakeLink : IConnectedChatTransport
    {
        public List<string> Calls { get; } = new();
        public bool IsConnected { get; private set; }
        public Task ConnectAsync(string peer, string route, CancellationToken ct) { Calls.Add($"connect {peer} via {route}"); IsConnected = true; return Task.CompletedTask; }
        public bool FailSends { get; set; }
        public Task SendHumanTextAsync(string text, CancellationToken ct) { Calls.Add("send " + text); return FailSends ? Task.FromException(new IOException("frame rejected")) : Task.CompletedTask; }
        public Task DisconnectAsync(CancellationToken ct) { Calls.Add("disconnect"); IsConnected = false; return Task.CompletedTask; }
    }

    [Fact]
    public async Task ConnectsOnSend_DisconnectsAfterIdleTimeout()
    {
        var link = new FakeLink();
        await using var session = new ConnectedChatSession("N0BBB", "N0DIG", link, idleTimeout: TimeSpan.FromSeconds(2));
        await session.SendHumanTextAsync("hi");
        await session.SendHumanTextAsync("again");
        Assert.Equal(ConnectedChatSessionState.Connected, session.State);
        await Hubs.Until(() => session.State == ConnectedChatSessionState.IdleDisconnected);
        // A send that fails on the fresh connection still leaves the link to the idle timeout.
        link.FailSends = true;
        await Assert.ThrowsAsync<IOException>(() => session.SendHumanTextAsync("lost"));
        await Hubs.Until(() => session.State == ConnectedChatSessionState.IdleDisconnected);
        Assert.Equal(["connect N0BBB via N0DIG", "send hi", "send again", "disconnect",
            "connect N0BBB via N0DIG", "send lost", "disconnect"], link.Calls);
    }
}
