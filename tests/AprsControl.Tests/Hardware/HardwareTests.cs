/*
 * Drives the hardware layer against real processes and devices: frames over KISS TCP, KISS serial
 * and AGW links through the StandIn air helper, a managed Dire Wolf process, a Hamlib rig
 * controller using the dummy model, a GPS reader fed NMEA through a pseudo-terminal, and a serial
 * PTT keyer. It also checks helpers that need no device, for Hamlib catalog parsing, port-conflict
 * checks, sound-interface presets and TX tone level. Frames are built from TNC2 text and compared
 * back as TNC2, so payloads are checked in readable form.
 */
using System.Collections.Concurrent;
using System.Text;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Core.Kiss;
using AprsControl.Hardware.Agw;
using AprsControl.Hardware.Audio;
using AprsControl.Hardware.Cat;
using AprsControl.Hardware.DireWolf;
using AprsControl.Hardware.Gps;
using AprsControl.Hardware.Kiss;
using AprsControl.Hardware.Ptt;
using AprsControl.Hardware.Soundmodem;

namespace AprsControl.Tests.Hardware;

public class HardwareTests
{
    /// <summary>
    /// Parses TNC2 text into an AX.25 frame and encodes it, failing the test if the text does not
    /// parse.
    /// </summary>
    private static byte[] Frame(string tnc2)
    {
        Assert.True(Ax25Frame.TryParseTnc2(tnc2, out var f));
        return f!.Encode();
    }

    /// <summary>
    /// Decodes frame bytes back to TNC2 text so received frames can be compared as strings.
    /// </summary>
    private static string Tnc2(byte[] frame) => Ax25Frame.Decode(frame).ToTnc2();

    [Theory]
    [InlineData("kiss-tcp")]
    [InlineData("kiss-serial")]
    [InlineData("agw")]
    public async Task Frame_goes_both_ways_through_the_air(string link)
    {
        using var air = StandIn.Air();
        // For kiss-serial, a pseudo-terminal tied to the air's KISS port gives the serial
        // transport a device path.
        using var pty = link == "kiss-serial" ? StandIn.Pty(air.KissPort, out _) : null;
        // Received frames go into a blocking collection so the test can wait on them with a
        // timeout.
        var heard = new BlockingCollection<string>();
        Func<byte[], Task> send;
        IAsyncDisposable owner;
        // AGW has its own client and raw AX.25 events, while both KISS links share
        // IFrameTransport, so one send delegate and one disposable owner serve all three links.
        if (link == "agw")
        {
            var agw = new AgwClient("127.0.0.1", air.AgwPort);
            agw.RawAx25Received += f => heard.Add(Tnc2(f));
            await agw.ConnectAsync();
            (send, owner) = (f => agw.SendRawAx25Async(f), agw);
        }
        else
        {
            // The TCP link gets explicit KissParameters and the serial link gets the ExitKiss
            // leave kind; the test only checks that frames still pass both ways with them set.
            IFrameTransport t = link == "kiss-tcp"
                ? new KissTcpTransport("127.0.0.1", air.KissPort) { Parameters = new KissParameters(30, 63, 10, 3, false) }
                : new KissSerialTransport(pty!.Link, 9600) { LeaveKind = KissLeaveKind.ExitKiss };
            t.FrameReceived += f => heard.Add(Tnc2(f));
            await t.ConnectAsync();
            Assert.True(t.IsConnected);
            (send, owner) = (f => t.SendFrameAsync(f), t);
        }
        await using (owner)
        {
            await Task.Delay(300); // AGW 'k' registration reaches the air first
            await send(Frame("N0CALL-7>APRS,WIDE1-1:>from the app"));
            // The sent frame must reach the air unchanged, including its path.
            Assert.Equal("N0CALL-7>APRS,WIDE1-1:>from the app", air.Next());
            air.Send("W1AW>APRS,WIDE2-1*:!4903.50N/07201.75W-on air");
            // A frame injected on the air must arrive within 15 s, with the asterisk on the used
            // hop kept.
            Assert.True(heard.TryTake(out var got, 15000));
            Assert.Equal("W1AW>APRS,WIDE2-1*:!4903.50N/07201.75W-on air", got);
        }
    }

    [Fact]
    public async Task Managed_direwolf_opens_its_kiss_port_and_transmits_frames()
    {
        // Null audio devices and a free port let the managed process run without sound hardware,
        // and both its binary and its atest tool must resolve.
        var config = new DireWolfConfig { AudioIn = "null", AudioOut = "null", Callsign = "N0CALL", KissPort = StandIn.FreePort() };
        await using var host = new DireWolfHost(config);
        Assert.True(File.Exists(host.ResolveBinaryPath()));
        Assert.NotNull(host.ResolveAtestPath());
        var output = new BlockingCollection<string>();
        host.OutputLine += output.Add;
        await host.StartAsync();
        Assert.True(host.IsRunning);
        await using (var kiss = new KissTcpTransport("127.0.0.1", config.KissPort))
        {
            await kiss.ConnectAsync();
            await kiss.SendFrameAsync(Frame("N0CALL>APRS:>via direwolf"));
            // The process writes transmitted frames to its output, so the test waits up to 20 s
            // for the frame text there.
            Assert.Contains(output.GetConsumingEnumerable(new CancellationTokenSource(20000).Token),
                l => l.Contains("N0CALL>APRS:>via direwolf"));
        }
        // StopAsync must end the process before the host is disposed.
        await host.StopAsync();
        Assert.False(host.IsRunning);
    }

    [Fact]
    public async Task Hamlib_dummy_rig_reads_sets_frequency_and_keys_with_safety_timeout()
    {
        await using var rig = new HamlibRigController();
        // Model 1 is the dummy rig, as the catalog test confirms, and the 2 s PTT safety timeout
        // is what the last check relies on.
        await rig.ConnectAsync(new HamlibRigConfig { ModelId = 1, PttSafetyTimeout = TimeSpan.FromSeconds(2) });
        await rig.SetFrequencyAsync(144_390_000);
        var status = await rig.ReadStatusAsync();
        Assert.True(status.Connected, status.Message);
        Assert.Equal(144_390_000, status.FrequencyHz);
        Assert.False(string.IsNullOrEmpty(status.Mode));

        // TX calibration: PTT keyed while the tone plays, released on dispose.
        await using (var tone = await TxToneSession.StartAsync("null", new CatPtt(rig), 0.5, TimeSpan.Zero))
        {
            // Starting the tone session asserts PTT through CatPtt, so the rig reports keyed while
            // the session lives and unkeyed after it is disposed.
            Assert.True(await rig.GetPttAsync());
            tone.SetLevel(0.8);
            Assert.Equal(0.8, tone.Level);
        }
        Assert.False(await rig.GetPttAsync());

        // PTT keyed directly and never released must be dropped by the safety timeout; the 4 s
        // wait leaves margin over the 2 s limit.
        await rig.SetPttAsync(true);
        await Task.Delay(4000);
        Assert.False(await rig.GetPttAsync()); // safety timeout dropped PTT
    }

    [Fact]
    public async Task Hamlib_reports_why_rigctld_could_not_start()
    {
        await using var rig = new HamlibRigController();
        // An unknown model id makes ConnectAsync throw, with the rig process's reason in the
        // message.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.ConnectAsync(new HamlibRigConfig { ModelId = 999999 }));
        Assert.Contains("Unknown rig", ex.Message);
    }

    /// <summary>
    /// Adapts the rig controller to the calibration PTT interface, updating IsAsserted only after
    /// the rig call completes.
    /// </summary>
    private sealed class CatPtt(IHamlibRigController rig) : ICalibrationPtt
    {
        public bool IsAsserted { get; private set; }
        public async Task AssertAsync(CancellationToken ct = default) { await rig.SetPttAsync(true, ct); IsAsserted = true; }
        public async Task ReleaseAsync(CancellationToken ct = default) { await rig.SetPttAsync(false, ct); IsAsserted = false; }
    }

    [Fact]
    public async Task Gps_reader_takes_a_fix_from_nmea_on_a_serial_port()
    {
        using var pty = StandIn.Pty(null, out var gpsEnd);
        // The reader opens one end of a pseudo-terminal at 4800 baud, and the test appends NMEA
        // text to the link path.
        await using var gps = new GpsReader(gpsEnd, 4800);
        var fixes = new BlockingCollection<GpsFix>();
        gps.FixReceived += fixes.Add;
        gps.Start();
        // WithChecksum appends the NMEA checksum. GGA carries position and satellite count, and
        // RMC adds speed in knots.
        var lines = NmeaParser.WithChecksum("GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,")
                    + "\r\n" + NmeaParser.WithChecksum("GPRMC,123520,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W") + "\r\n";
        // Written again until the reader has the port open and an RMC fix follows its GGA.
        GpsFix? fix = null;
        // Runs at most 40 rounds, stopping once a fix with speed arrives; each round drains fixes,
        // waiting up to 500 ms for each and keeping the last.
        for (var i = 0; i < 40 && fix is not { SpeedKmh: > 0 }; i++)
        {
            await File.AppendAllTextAsync(pty.Link, lines, Encoding.ASCII);
            while (fixes.TryTake(out var f, 500)) fix = f;
        }
        var got = fix!.Value;
        // 4807.038 N is 48 degrees plus 7.038 minutes, 48 + 7.038/60 = 48.1173, and 01131.000 E
        // gives 11 + 31/60 = 11.5167; 22.4 knots times 1.852 gives km/h.
        Assert.Equal(48.1173, got.Latitude, 4);
        Assert.Equal(11.5167, got.Longitude, 4);
        Assert.Equal(8, got.Satellites); // kept from GGA when RMC follows
        Assert.Equal(22.4 * 1.852, got.SpeedKmh, 3);
        Assert.Equal(GpsReaderState.Open, gps.State);
    }

    [Fact]
    public void Serial_ptt_keyer_reports_failures_instead_of_claiming_keyed()
    {
        using var pty = StandIn.Pty(null, out _);
        var keyer = new SerialPttKeyer();
        // A pty link, a missing device, VOX and an empty spec must each fail with a message and
        // leave IsKeyed false; Unkey is still called afterwards.
        foreach (var spec in new[] { pty.Link + " RTS", "/dev/aprs-no-such-port DTR", "VOX", "" })
        {
            var (ok, error) = keyer.Key(spec);
            Assert.False(ok); // a pty has no modem lines
            Assert.False(string.IsNullOrEmpty(error));
            Assert.False(keyer.IsKeyed);
        }
        keyer.Unkey();
    }

    /// <summary>
    /// A range yields its top value, a single value is used as is, and an empty description falls
    /// back to 9600.
    /// </summary>
    [Theory]
    [InlineData("4800..38400 bauds, 8N2 CTS/RTS", 38400)]
    [InlineData("57600 bauds", 57600)]
    [InlineData("", 9600)]
    public void Hamlib_default_baud_is_the_top_of_the_model_range(string? description, int baud)
        => Assert.Equal(baud, HamlibCatalogService.ParseDefaultBaud(description));

    [Fact]
    public async Task Hamlib_catalog_lists_models_with_recommended_first()
    {
        // Reads the installed Hamlib model list. Model 1035 must be flagged recommended with a
        // 38400 default baud, and OrderForPicker must put every recommended model before the rest.
        var models = await new HamlibCatalogService().GetCatalogAsync();
        var ordered = HamlibCatalogService.OrderForPicker(models);
        var ft991 = Assert.Single(models, m => m.ModelId == 1035);
        Assert.True(ft991.Recommended);
        Assert.Equal(38400, HamlibCatalogService.ParseDefaultBaud(ft991.SerialDescription));
        Assert.Equal("Hamlib Dummy", HamlibCatalogService.DisplayName(models.Single(m => m.ModelId == 1)));
        Assert.True(ordered.TakeWhile(m => m.Recommended).Count() == models.Count(m => m.Recommended));
        Assert.True(HamlibCatalogService.RequiresCivAddress(models.First(m => m.Manufacturer == "Icom")));
    }

    /// <summary>
    /// In these rows a conflict appears only when CAT PTT is on, the type uses a serial data port
    /// and both port names match with case ignored; the sound-card type and different ports do not
    /// conflict.
    /// </summary>
    [Theory]
    [InlineData(true, "/dev/ttyUSB0", "kiss-serial", "/dev/ttyUSB0", true)]
    [InlineData(true, "COM3", "kenwood", "com3", true)]
    [InlineData(false, "/dev/ttyUSB0", "kantronics", "/dev/ttyUSB0", false)]
    [InlineData(true, "/dev/ttyUSB0", "soundcard", "/dev/ttyUSB0", false)]
    [InlineData(true, "/dev/ttyUSB0", "radtel-rt950", "/dev/ttyUSB1", false)]
    public void Cat_port_may_not_be_a_serial_tnc_data_port(bool catPtt, string cat, string type, string data, bool conflict)
        => Assert.Equal(conflict, HamlibConfigurationValidator.ValidatePortConflict(catPtt, cat, type, data) is not null);

    /// <summary>
    /// A preset with a fixed line ignores the requested one, a generic serial preset uses the
    /// requested line, an empty port or a preset without serial PTT gives "-", and a GPIO preset
    /// needs no port.
    /// </summary>
    [Theory]
    [InlineData("DigirigMobile", "/dev/ttyUSB0", null, "/dev/ttyUSB0 RTS")]
    [InlineData("DigirigMobile", "/dev/ttyUSB0", SoundInterfacePttKind.Dtr, "/dev/ttyUSB0 RTS")] // no line pick
    [InlineData("GenericSerial", "COM4", SoundInterfacePttKind.Dtr, "COM4 DTR")]
    [InlineData("GenericSerial", "", SoundInterfacePttKind.Dtr, "-")]
    [InlineData("SignaLinkUsb", "COM4", null, "-")]
    [InlineData("RaspberryPiGpio", null, null, "GPIO 12")]
    public void Sound_interface_preset_builds_the_ptt_spec(string id, string? port, SoundInterfacePttKind? line, string spec)
        => Assert.Equal(spec, SoundInterfaceCatalog.BuildPttSpec(SoundInterfaceCatalog.Find(id)!, port, line));

    [Fact]
    public void Sound_interface_layout_and_ids_follow_the_preset()
    {
        // Unknown ids become custom and known ids match with case ignored. A KISS serial type or
        // the custom preset gets the default layout, while other presets show or hide setup
        // fields, and audio device names are matched against the preset.
        Assert.Equal("custom", SoundInterfaceCatalog.NormalizePresetId("nonsense"));
        Assert.Equal("DigirigLite", SoundInterfaceCatalog.NormalizePresetId("digiriglite"));
        Assert.Equal(new SoundInterfaceSetupLayout(), SoundInterfaceCatalog.LayoutFor("kiss-serial", "DigirigMobile"));
        Assert.Equal(new SoundInterfaceSetupLayout(), SoundInterfaceCatalog.LayoutFor("soundcard", "custom"));
        var sl = SoundInterfaceCatalog.LayoutFor("direwolf", "SignaLinkUsb");
        Assert.True(sl.ShowSignaLinkHint && sl.HideGlobalPttType && sl.HideRadioCat && !sl.ShowInterfaceComPort);
        var gs = SoundInterfaceCatalog.LayoutFor("soundcard", "GenericSerial");
        Assert.True(gs.ShowInterfaceComPort && gs.ShowInterfacePttLinePick && !gs.ShowSignaLinkHint);
        Assert.True(SoundInterfaceCatalog.MatchesAudioName(SoundInterfaceCatalog.Find("SignaLinkUsb")!, "plughw:CARD=CODEC USB Audio CODEC"));
    }

    /// <summary>
    /// The percent round trip clamps to 0..100, and unparsable text falls back to 50.
    /// </summary>
    [Theory]
    [InlineData("75", 75)]
    [InlineData("150", 100)]
    [InlineData("-3", 0)]
    [InlineData("abc", 50)]
    public void Tx_tone_level_setting_round_trips_as_percent(string? raw, int pct)
        => Assert.Equal(pct, TxPowerCalibrator.ToPercent(TxPowerCalibrator.FromPercent(raw)));
}
