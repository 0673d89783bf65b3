/*
 * Runs the station. StartAsync starts a beacon loop, and ApplyParts starts one supervised loop
 * each for the radio, APRS-IS and GPS, restarting a loop only when a fingerprint of its settings
 * changes. Each received frame or APRS-IS line becomes an InboundPacket. HandleInboundAsync files
 * it in the heard, route and track stores, checks it for emergencies, passes it to the relay and
 * answers messages with acks or completes pending sends. Outgoing traffic goes through
 * SendAprsAsync, which sends a UI frame over RF under a shared transmit gate and a TNC2 line over
 * APRS-IS. StopAsync cancels the loops and clears the fingerprints.
 */
using System.Globalization;
using System.Text;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Core.Kenwood;
using AprsControl.Core.Kiss;
using AprsControl.Core.Tnc;
using AprsControl.Core.Util;
using AprsControl.Data;
using AprsControl.Data.Repositories;
using AprsControl.Hardware.Agw;
using AprsControl.Hardware.Cat;
using AprsControl.Hardware.DireWolf;
using AprsControl.Hardware.Gps;
using AprsControl.Hardware.Kiss;
using AprsControl.Hardware.Vara;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AprsControl.Tests")]

namespace AprsControl.Services;

/// <summary>One decoded inbound packet from RF or APRS-IS; Path entries carry '*' once repeated.</summary>
public sealed record InboundPacket(string Source, string Destination, IReadOnlyList<string> Path, string Info,
    bool ViaInternet, DateTime ReceivedUtc);

/// <summary>An APRS message to this station, a bulletin or a joined group (not an ack/rej).</summary>
public sealed record InboundMessage(string From, string Addressee, string Text, string? MsgId,
    IReadOnlyList<string> Path, bool ViaInternet, DateTime ReceivedUtc);

/// <summary>
/// Result of SendMessageAsync. Acked and Rejected mean the addressee answered. NoAck means the
/// message left but got no answer, which is every result for a send without a msgId. NotSent means
/// the first attempt left on no link.
/// </summary>
public enum MessageSendResult { Acked, Rejected, NoAck, NotSent }

/// <summary>
/// The station engine: owns the database, the radio link named by <c>tnc.type</c>, the APRS-IS
/// connection, GPS, beacons, digipeater and message relay, and feeds every heard packet into the
/// heard-station, track and route stores.
/// </summary>
public sealed partial class StationHub : IAsyncDisposable
{
    /// <summary>A messenger peer not heard for this long shows OFFLINE.</summary>
    private static readonly TimeSpan PresenceStaleAfter = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Minimum gap between SOS objects while the emergency is active. BeaconTickAsync checks it
    /// once a second.
    /// </summary>
    private static readonly TimeSpan SosInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Pause between reconnect attempts in both the radio and APRS-IS loops, whether the last pass
    /// failed or the link dropped.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

    private readonly PacketLogRepository _packetLog;
    private readonly GroupRepository _groups;
    /// <summary>
    /// Checks each non-own inbound packet and yields an alert for EmergencyAlertReceived.
    /// </summary>
    private readonly EmergencyDetector _emergency = new();
    /// <summary>
    /// Tracks channel activity from decoded frames and, on serial links, from the RS-232 carrier
    /// line. SendAprsAsync waits on it for a clear channel before transmitting.
    /// </summary>
    private readonly RfChannelActivityDetector _dcd = new();
    private readonly RadioProfileStore _profiles;
    /// <summary>
    /// Guards _pendingAcks, which maps PendingKey(addressee, msgId) to the completion source of the
    /// send waiting for that ack.
    /// </summary>
    private readonly object _pendingLock = new();
    /// <summary>
    /// Keys compare case-insensitively, so an ack from a lower-case sender still finds its pending
    /// entry.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<MessageSendResult>> _pendingAcks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises ApplyParts between live settings changes, which wait their turn, and profile
    /// switches, which give up if the gate is busy.
    /// </summary>
    private readonly SemaphoreSlim _switchGate = new(1, 1);
    /// <summary>
    /// Lets one RF frame at a time reach the transport. PauseRfTransmitAsync can hold it to block
    /// every RF send, digipeats included.
    /// </summary>
    private readonly SemaphoreSlim _rfTxGate = new(1, 1);

    /// <summary>
    /// Lives from StartAsync to StopAsync. The radio and APRS-IS sources are linked to it, so
    /// cancelling it ends both loops.
    /// </summary>
    private CancellationTokenSource? _runCts;
    /// <summary>
    /// Replaced on each radio restart; cancelling it ends only the current radio loop.
    /// </summary>
    private CancellationTokenSource? _radioCts;
    private CancellationTokenSource? _isCts;
    /// <summary>
    /// Current loop tasks. Each replacement radio or APRS-IS loop first awaits the previous one, so
    /// two loops never drive the same link at once.
    /// </summary>
    private Task _radioTask = Task.CompletedTask;
    private Task _isTask = Task.CompletedTask;
    private Task _beaconTask = Task.CompletedTask;
    /// <summary>
    /// Set by OpenRadioAsync and cleared by CloseRadioAsync. Senders read it once into a local and
    /// check IsConnected before use.
    /// </summary>
    private IFrameTransport? _transport;
    private AgwClient? _agw;
    private DireWolfHost? _direWolf;
    private VaraHost? _vara;
    private HamlibRigController? _cat;
    private AprsIsClient? _aprsIs;
    /// <summary>
    /// Rebuilt on every ApplyParts call; null when digipeating is off or the link cannot carry
    /// whole frames.
    /// </summary>
    private DigipeaterEngine? _digi;
    /// <summary>
    /// Settings fingerprints of the running radio, APRS-IS and GPS parts. A non-forced ApplyParts
    /// restarts only a part whose newly computed key differs from the one stored here.
    /// </summary>
    private string _radioKey = "", _isKey = "", _gpsKey = "";
    /// <summary>
    /// Holds a status already normalized by EmsgPresence.NormalizeStatus, so comparing with a new
    /// normalized value detects real changes.
    /// </summary>
    private string _presence = EmsgPresence.StatusOnline;
    /// <summary>
    /// Free text set by StartEmergencyAsync and carried in each SOS object, the final kill object
    /// included.
    /// </summary>
    private string _sosComment = "";
    /// <summary>
    /// Times of the last successful position, presence and SOS sends. Null makes that beacon due at
    /// the next tick.
    /// </summary>
    private DateTimeOffset? _lastPosition, _lastPresence, _lastSos;
    /// <summary>
    /// Course of the last sent position, passed back to SmartBeaconing as part of its prior state.
    /// </summary>
    private double? _lastPositionCourse;

    /// <summary>
    /// Builds every store over one AppDatabase. The partial initializers run last, after Db and
    /// Settings exist, because the reliable-group service is built from both.
    /// </summary>
    public StationHub()
    {
        Db = new AppDatabase();
        Settings = new SettingsRepository(Db);
        Heard = new HeardStationRepository(Db);
        Routes = new RouteRepository(Db);
        _packetLog = new PacketLogRepository(Db);
        _groups = new GroupRepository(Db);
        _profiles = new RadioProfileStore(Settings);
        // The track window comes from map.persistence_min, and our own call is excluded from
        // tracks. ApplyParts, ApplyLiveSettingsAsync and the persistence setter refresh these
        // values later.
        Tracks = new StationTrackStore { ExcludedCallsign = MyCall, Window = TimeSpan.FromMinutes(StationPersistenceMinutes) };
        // The lambdas read the current transport and APRS-IS client at call time, so WxService
        // follows link restarts without being rebuilt.
        Wx = new WxService(Settings, () => Task.FromResult(_transport!), () => _aprsIs!);
        RadioStatus = new RadioConnectionStatus(RadioConnectionState.NotStarted, "No radio", "The station hub is not started.");
        InitChatServices();
        InitEmergencyServices();
    }

    partial void InitChatServices();
    partial void InitEmergencyServices();

    // ---- parts ----------------------------------------------------------------------------

    internal AppDatabase Db { get; }
    public SettingsRepository Settings { get; }
    public HeardStationRepository Heard { get; }
    public RouteRepository Routes { get; }
    public StationTrackStore Tracks { get; }
    public GpsReader? Gps { get; private set; }
    public MessageRelayService? MessageRelay { get; private set; }
    public WxService Wx { get; }

    // ---- events ---------------------------------------------------------------------------

    public event Action<string>? LogLine;
    public event Action? StationsChanged;
    public event Action? RadioProfilesChanged;
    public event Action? EgressChanged;
    public event Action? EmergencyStateChanged;
    public event Action<EmergencyAlert>? EmergencyAlertReceived;
    public event Action<RadioConnectionStatus>? RadioStatusChanged;
    internal event Action<InboundPacket>? PacketReceived;
    internal event Action<InboundMessage>? MessageReceived;

    // ---- state ----------------------------------------------------------------------------

    public string MyCall
    {
        get
        {
            // Read from settings on every access, trimmed and upper-cased. A missing or
            // whitespace-only value gives NOCALL.
            var call = (Settings.Get("station.call") ?? "").Trim().ToUpperInvariant();
            return call.Length == 0 ? "NOCALL" : call;
        }
    }

    public bool IsRunning { get; private set; }
    public RadioConnectionStatus RadioStatus { get; private set; }
    /// <summary>
    /// False when no transport exists, for example between reconnect attempts or before the radio
    /// loop has opened one.
    /// </summary>
    public bool RadioConnected => _transport?.IsConnected == true;
    /// <summary>Whether the Hamlib CAT link (hamlib.enabled) is running.</summary>
    public bool CatConnected => _cat?.IsConnected == true;
    public bool AprsIsEnabled => Settings.GetBool("aprsis.enabled", false);
    public bool AprsIsConnected => _aprsIs?.IsConnected == true;
    /// <summary>
    /// Requires both a live connection and server verification. An unverified login does not count
    /// as an APRS-IS egress path.
    /// </summary>
    public bool AprsIsVerified => _aprsIs is { IsConnected: true, IsVerified: true };

    /// <summary>
    /// Derived on each read from the radio and verified APRS-IS states. EgressChanged fires
    /// whenever either of them may have changed.
    /// </summary>
    public EgressPath CurrentEgress => EgressCapacity.From(RadioConnected, AprsIsVerified);

    public TimeSpan MessageRetryInterval { get; internal set; } = TimeSpan.FromSeconds(30);
    public TimeSpan RouteMaxAge => TimeSpan.FromMinutes(RouteDiscovery.DefaultMaxAgeMinutes);
    public string RfDcdStatus => _dcd.Status;

    /// <summary>Minutes a heard station (and its track) stays on the map; setting map.persistence_min.</summary>
    public int StationPersistenceMinutes
    {
        // A missing, non-numeric, zero or negative setting falls back to 60 minutes.
        get => int.TryParse(Settings.Get("map.persistence_min"), out var m) && m > 0 ? m : 60;
        set
        {
            Settings.Set("map.persistence_min", value.ToString(CultureInfo.InvariantCulture));
            // Reads the window back through the getter, so storing 0 or a negative value leaves
            // tracks at 60 minutes while the setting holds the raw value.
            Tracks.Window = TimeSpan.FromMinutes(StationPersistenceMinutes);
        }
    }

    /// <summary>Own chat presence (ONLINE/BUSY/OFFLINE) sent in the presence beacon.</summary>
    public string PresenceStatus
    {
        get => _presence;
        set
        {
            // Setting the same status again, in any spelling that normalizes to the current one,
            // sends nothing.
            var status = EmsgPresence.NormalizeStatus(value);
            if (status == _presence) return;
            _presence = status;
            // A change is beaconed at once while running, outside the regular presence interval.
            // Guard logs a failed send.
            if (IsRunning) _ = Guard(SendPresenceAsync(CancellationToken.None), "presence");
        }
    }

    /// <summary>
    /// Set by StartEmergencyAsync and cleared by StopEmergencyAsync. While true, BeaconTickAsync
    /// sends SOS objects instead of presence beacons.
    /// </summary>
    public bool EmergencyActive { get; private set; }

    public FixedQth? GetOwnQth()
    {
        // Missing or unparsable coordinates read as NaN, which returns null.
        var lat = Settings.GetDouble("station.lat", double.NaN);
        var lon = Settings.GetDouble("station.lon", double.NaN);
        // The point 0,0 is also treated as unset, so a station placed exactly there has no QTH.
        if (double.IsNaN(lat) || double.IsNaN(lon) || (lat == 0 && lon == 0)) return null;
        return new FixedQth(MyCall, lat, lon);
    }

    /// <summary>Presence of a heard station: null for non-messenger stations, OFFLINE once stale.</summary>
    public string? EffectivePeerStatus(string? comment, DateTime lastHeardUtc)
    {
        // The order matters. An SOS comment wins even for non-messenger stations, and staleness is
        // checked before the advertised status. For example, a messenger peer last heard 11
        // minutes ago shows OFFLINE whatever it sent.
        if (string.IsNullOrEmpty(comment)) return null;
        if (comment.TrimStart().StartsWith(EmergencyDistress.CommentPrefix, StringComparison.OrdinalIgnoreCase)) return "SOS";
        if (!EmsgPresence.IsMessengerPeer(comment)) return null;
        if (DateTime.UtcNow - lastHeardUtc > PresenceStaleAfter) return EmsgPresence.StatusOffline;
        return EmsgPresence.GetStatus(comment);
    }

    /// <summary>Whether the link can carry another station's complete AX.25 frame (digipeating).</summary>
    public static bool SupportsTransparentDigipeating(string tncType, string? kenwoodModel)
        => (tncType ?? "").Trim().ToLowerInvariant() is "soundcard" or "direwolf" or "direwolf-kiss" or "direwolf-agw"
            or "kiss-serial" or "kantronics" or "radtel-rt950" or "kenwood";

    /// <summary>
    /// Every line reaches LogLine. Only packet lines, such as "RX RF: …" with a space at index 2
    /// and a colon at index 5, also go to packet_log.
    /// </summary>
    internal void Log(string line)
    {
        // "RX RF: tnc2" / "TX IS: tnc2" lines are packets and also go to packet_log.
        if (line.Length > 7 && line[2] == ' ' && line[5] == ':' && (line.StartsWith("RX ") || line.StartsWith("TX ")))
        {
            try
            {
                // Splits the line into the direction (chars 0–1), the TNC2 text from char 7, and
                // the link (chars 3–4). For example, "TX IS: A>B:x" becomes tx, "A>B:x", is.
                _packetLog.Add(line[..2].ToLowerInvariant(), line[7..], line.Substring(3, 2).ToLowerInvariant());
            }
            catch (Exception ex)
            {
                // A packet_log failure is only written to AppLogger, so the line still reaches
                // LogLine subscribers.
                AppLogger.Error("Hub.Log", ex);
            }
        }
        LogLine?.Invoke(line);
    }

    // ---- life cycle -----------------------------------------------------------------------

    public Task StartAsync(CancellationToken ct = default)
    {
        // Calling it again while running does nothing. The method returns at once, and the links
        // come up in the background.
        if (IsRunning) return Task.CompletedTask;
        // Linked to the caller's token, so cancelling that token also stops every loop the hub
        // starts.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        IsRunning = true;
        Log($"Station hub starting as {MyCall}");
        // force: true starts every part whatever fingerprints remain from an earlier run.
        ApplyParts(force: true);
        var token = _runCts.Token;
        // The beacon loop uses the run token and ends when StopAsync cancels it.
        _beaconTask = Task.Run(() => BeaconLoopAsync(token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (!IsRunning) return;
        // The emergency is stopped first, while the links are still up, so the kill object for the
        // SOS can still be sent.
        if (EmergencyActive) await StopEmergencyAsync();
        IsRunning = false;
        // Cancelling the run token also cancels the linked radio and APRS-IS sources.
        _runCts?.Cancel();
        await StopRadioAsync();
        await StopAprsIsAsync();
        await StopGpsAsync();
        await Quiet(_beaconTask);
        MessageRelay = null;
        // Clearing the fingerprints and the relay means a later start rebuilds every part from
        // current settings.
        _radioKey = _isKey = _gpsKey = "";
        SetRadioStatus(RadioConnectionState.NotStarted, "No radio", "The station hub is stopped.");
        Log("Station hub stopped");
    }

    /// <summary>Re-reads the settings; links whose settings changed are restarted.</summary>
    public async Task ApplyLiveSettingsAsync()
    {
        // Runs even when stopped, so a callsign change stops our own station appearing in tracks
        // at once.
        Tracks.ExcludedCallsign = MyCall;
        if (!IsRunning) return;
        // Waits for a profile switch that is in progress, so both never run ApplyParts
        // concurrently.
        await _switchGate.WaitAsync();
        try
        {
            ApplyParts(force: false);
        }
        finally
        {
            _switchGate.Release();
        }
    }

    public void NotifyRadioProfilesChanged() => RadioProfilesChanged?.Invoke();

    /// <summary>Loads a saved radio profile and reconnects the radio; false while another switch runs.</summary>
    public async Task<bool> SwitchRadioProfileAsync(string profileId)
    {
        // WaitAsync(0) returns false at once if the gate is held, so a second switch is refused
        // instead of queued.
        if (!await _switchGate.WaitAsync(0)) return false;
        try
        {
            var profile = _profiles.Get(profileId);
            if (profile is null) return false;
            _profiles.Activate(profile);
            Log($"Radio profile: {profile.Name}");
            // When running, ApplyParts compares fingerprints, so only links whose settings the
            // profile changed are restarted.
            if (IsRunning) ApplyParts(force: false);
        }
        finally
        {
            _switchGate.Release();
        }
        // Raised after the gate is released and only when a profile was found.
        RadioProfilesChanged?.Invoke();
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // StopAsync does nothing if the hub was never started, so disposal without a start only
        // disposes the gate.
        await StopAsync();
        _switchGate.Dispose();
    }

    /// <summary>Starts, restarts or stops each part whose settings fingerprint changed.</summary>
    private void ApplyParts(bool force)
    {
        // Requires _runCts from StartAsync; both callers invoke this only while IsRunning.
        var token = _runCts!.Token;
        Tracks.ExcludedCallsign = MyCall;
        // The digipeater runs only when digi.enabled is set, the link type does not force a direct
        // RF path, and the TNC carries complete AX.25 frames.
        var digiOn = Settings.GetBool("digi.enabled", false) && !VaraModem.ForcesDirectRfPath(Settings.Get("tnc.type"))
                     && SupportsTransparentDigipeating(Settings.Get("tnc.type", "none"), Settings.Get("tnc.kenwood_model"));
        // A fresh engine is built on every apply, so digi settings take effect without reopening
        // the radio. A non-numeric digi.max_n gives 3, and an unparsable MyCall gives NOCALL.
        _digi = !digiOn ? null : new DigipeaterEngine(new DigipeaterConfig
        {
            MyCall = Ax25Address.TryParse(MyCall, out var me) ? me! : new Ax25Address("NOCALL"),
            MaxN = int.TryParse(Settings.Get("digi.max_n"), out var n) ? n : 3,
            FillInOnly = Settings.GetBool("digi.fill_in", false),
        });
        // An existing relay instance is kept across applies while the relay stays enabled, and
        // dropped when it is disabled.
        MessageRelay = Settings.GetBool("message_relay.enabled", false) ? MessageRelay ?? new MessageRelayService(this) : null;

        var radioKey = RadioKey();
        if (force || radioKey != _radioKey)
        {
            _radioKey = radioKey;
            var old = _radioTask;
            // Cancels the old loop, while the new linked source keeps the new loop tied to the
            // hub's run token.
            _radioCts?.Cancel();
            _radioCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var rt = _radioCts.Token;
            // The new loop first awaits the old one, including its CloseRadioAsync, so the new
            // transport never overlaps the old.
            _radioTask = Task.Run(async () => { await Quiet(old); await RadioLoopAsync(rt); });
        }

        var isKey = IsKey();
        if (force || isKey != _isKey)
        {
            _isKey = isKey;
            var old = _isTask;
            _isCts?.Cancel();
            _isCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var it = _isCts.Token;
            // The task is replaced even when the key now says disabled. That ends the old
            // connection, and the new task returns at once without connecting.
            _isTask = Task.Run(async () => { await Quiet(old); if (AprsIsEnabled) await AprsIsLoopAsync(it); });
        }

        // Empty when GPS is off, so switching GPS off changes the key and stops the reader.
        // Otherwise the key is port|baud, for example "COM5|4800".
        var gpsKey = Settings.GetBool("gps.enabled", false) ? Settings.Get("gps.port", "") + "|" + Settings.Get("gps.baud", "4800") : "";
        if (force || gpsKey != _gpsKey)
        {
            _gpsKey = gpsKey;
            // Runs detached; Guard logs a failure instead of letting it escape.
            _ = Guard(RestartGpsAsync(gpsKey), "GPS");
        }
    }

    /// <summary>
    /// Concatenates the helper-process settings captured by OwnedHelperSettings with the listed
    /// link and KISS settings, joined by '|'. A change in any of them reopens the radio.
    /// </summary>
    private string RadioKey()
        => OwnedHelperSettings.Capture(Settings) + string.Join("|", new[]
        {
            "tnc.agw_port", "tnc.kiss_channel", "tnc.kiss_txdelay", "tnc.kiss_persist", "tnc.kiss_slottime",
            "tnc.kiss_txtail", "tnc.kiss_fullduplex", "tnc.link", "tnc.kenwood_model", "tnc.kenwood_9600",
        }.Select(k => Settings.Get(k, "")));

    /// <summary>
    /// Includes the composed filter, so a change in our position, joined groups, scope or relay
    /// settings also reconnects APRS-IS with the new filter.
    /// </summary>
    private string IsKey()
        => string.Join("|", AprsIsEnabled, Settings.Get("aprsis.server", "rotate.aprs2.net"), Settings.Get("aprsis.port", "14580"),
            Settings.Get("aprsis.passcode", ""), MyCall, ComposeFilter());

    /// <summary>
    /// Builds the server-side filter from the scope setting, our QTH, our call and the names of
    /// joined groups.
    /// </summary>
    private string ComposeFilter()
    {
        var qth = GetOwnQth();
        // Global messages and relay prefixes are requested only when both message relay and
        // IS-to-RF relay are enabled.
        var isToRf = Settings.GetBool("message_relay.enabled", false) && Settings.GetBool("message_relay.is_to_rf", false);
        CallsignPrefixFilter.TryParse(Settings.Get(CallsignPrefixFilter.SettingKey, ""), out var prefixes, out _);
        return AprsIsScopeFilter.Compose(AprsIsScopeFilter.Parse(Settings.Get(AprsIsScopeFilter.SettingKey)),
            qth?.Lat, qth?.Lon, MyCall, globalMessages: isToRf, relayPrefixes: isToRf ? prefixes : null,
            joinedGroups: _groups.List().Select(g => g.Name).ToList());
    }

    // ---- radio link -----------------------------------------------------------------------

    private async Task RadioLoopAsync(CancellationToken ct)
    {
        // The link type is read once per loop. A type change reaches this loop only through a
        // restart by ApplyParts.
        var type = Settings.Get("tnc.type", "none").Trim().ToLowerInvariant();
        // With no radio, or a VARA type on an OS without VARA support, the loop ends at once with
        // NotStarted and makes no reconnect attempts.
        if (type == "none" || (VaraModem.IsVaraType(type) && !VaraModem.IsSupportedOnThisOs))
        {
            SetRadioStatus(RadioConnectionState.NotStarted, "No radio", $"No radio link (tnc.type={type}).");
            return;
        }
        // Distinguishes the first Starting status from the later Reconnecting ones.
        var first = true;
        while (!ct.IsCancellationRequested)
        {
            var name = type;
            try
            {
                SetRadioStatus(first ? RadioConnectionState.Starting : RadioConnectionState.Reconnecting, Describe(type), $"Connecting {Describe(type)}…");
                name = Describe(type);
                await OpenRadioAsync(type, ct);
                SetRadioStatus(RadioConnectionState.Connected, name, $"{name} connected.");
                Log($"Radio connected: {name}");
                EgressChanged?.Invoke();
                // Polls every 500 ms. The loop leaves when cancelled or when the transport reports
                // it is no longer connected.
                while (!ct.IsCancellationRequested && _transport?.IsConnected == true)
                    await Task.Delay(500, ct);
                if (!ct.IsCancellationRequested) Log($"Radio link lost: {name}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any failure in CAT, helper start-up or connect lands here. The loop then closes
                // everything and retries after ReconnectDelay.
                SetRadioStatus(RadioConnectionState.Error, name, $"{name}: {ex.Message}", ex.Message);
                Log($"Radio error: {name}: {ex.Message}");
            }
            // Each pass disposes what OpenRadioAsync created, including CAT and any started Dire
            // Wolf or VARA process, before the next attempt.
            await CloseRadioAsync();
            EgressChanged?.Invoke();
            first = false;
            // Quiet swallows the cancelled delay, so the loop ends through its while condition
            // instead of an exception.
            await Quiet(Task.Delay(ReconnectDelay, ct));
        }
    }

    /// <summary>
    /// Builds the status label for a link type. A managed sound card shows Dire Wolf, while an
    /// unmanaged one shows the KISS host and port it is pointed at.
    /// </summary>
    private string Describe(string type) => type switch
    {
        "soundcard" or "direwolf" => Settings.GetBool("soundcard.managed", true) ? "Dire Wolf (sound card)" : $"KISS {Settings.Get("tnc.host", "127.0.0.1")}:{Settings.Get("tnc.port", "18501")}",
        "direwolf-kiss" => $"KISS {Settings.Get("tnc.host", "127.0.0.1")}:{Settings.Get("tnc.port", "8001")}",
        "direwolf-agw" => $"AGW {Settings.Get("tnc.host", "127.0.0.1")}:{Settings.Get("tnc.agw_port", "8000")}",
        "vara-fm" or "vara-hf" => $"{(type == "vara-hf" ? "VARA HF" : "VARA FM")} {Settings.Get("vara.host", "127.0.0.1")}:{Settings.Get("vara.kiss_port", "8100")}",
        "kenwood" => $"{Settings.Get("tnc.kenwood_model", "Kenwood")} {Settings.Get("tnc.serial", "")}",
        "radtel-rt950" => $"Radtel RT-950 {Settings.Get("tnc.serial", "")}",
        "kantronics" => $"Kantronics {Settings.Get("tnc.serial", "")}",
        _ => $"Serial KISS {Settings.Get("tnc.serial", "")}",
    };

    private async Task OpenRadioAsync(string type, CancellationToken ct)
    {
        // A blank tnc.host falls back to loopback for the TCP link types.
        var host = NonBlank(Settings.Get("tnc.host"), "127.0.0.1");
        // CAT opens first, so a managed Dire Wolf with HAMLIB PTT can be given the port of the
        // running rigctld. CAT needs Hamlib enabled, the model confirmed and a numeric model id.
        if (Settings.GetBool("hamlib.enabled", false) && Settings.GetBool("hamlib.model_confirmed", false)
            && int.TryParse(Settings.Get("hamlib.model_id"), out var modelId))
            await OpenCatAsync(modelId, ct);
        IFrameTransport transport;
        switch (type)
        {
            case "soundcard":
            case "direwolf":
                var kissPort = Int("soundcard.kiss_port", 18501);
                // In managed mode Dire Wolf is started here and reached on loopback. In unmanaged
                // mode the hub connects to tnc.host with the sound-card KISS parameters.
                if (Settings.GetBool("soundcard.managed", true))
                {
                    // CAT PTT: Dire Wolf keys through the hub's rigctld (Hamlib model 2 = NET rigctl).
                    var ptt = Settings.Get("soundcard.ptt", "-");
                    // Without a running CAT link, a HAMLIB PTT value is passed to Dire Wolf
                    // unchanged.
                    if (ptt.StartsWith("HAMLIB", StringComparison.OrdinalIgnoreCase) && _cat != null) ptt = $"RIG 2 127.0.0.1:{_cat.TcpPort}";
                    // Each audio device falls back to soundcard.audio and then to "default". The
                    // KISS timing values stay null when their settings are missing or non-numeric.
                    _direWolf = new DireWolfHost(new DireWolfConfig
                    {
                        AudioIn = Settings.Get("soundcard.audio_in", Settings.Get("soundcard.audio", "default")),
                        AudioOut = Settings.Get("soundcard.audio_out", Settings.Get("soundcard.audio", "default")),
                        Ptt = ptt,
                        Callsign = MyCall,
                        KissPort = kissPort,
                        Baud = Int("rf.baud", 1200),
                        TxDelay = IntOrNull("soundcard.kiss_txdelay"),
                        Persist = IntOrNull("soundcard.kiss_persist"),
                        SlotTime = IntOrNull("soundcard.kiss_slottime"),
                        TxTail = IntOrNull("soundcard.kiss_txtail"),
                        FullDuplex = Settings.GetBool("soundcard.kiss_fullduplex", false),
                    });
                    _direWolf.OutputLine += line => Log("direwolf: " + line);
                    await _direWolf.StartAsync(ct);
                    // Connects to the same port that Dire Wolf was just told to serve.
                    transport = new KissTcpTransport("127.0.0.1", kissPort);
                }
                else
                    transport = new KissTcpTransport(host, Int("tnc.port", kissPort)) { Parameters = KissParams("soundcard.") };
                break;
            case "direwolf-kiss":
                transport = new KissTcpTransport(host, Int("tnc.port", 8001)) { Parameters = KissParams("soundcard.") };
                break;
            case "direwolf-agw":
                _agw = new AgwClient(host, Int("tnc.agw_port", 8000));
                await _agw.ConnectAsync(ct);
                // The AGW client connects before it is wrapped, so a refused connection fails
                // here, before any transport is published.
                transport = new AgwTransportAdapter(_agw);
                break;
            case "vara-fm":
            case "vara-hf":
                var varaHost = NonBlank(Settings.Get("vara.host"), "127.0.0.1");
                var varaPort = Int("vara.kiss_port", 8100);
                // A managed VARA is started only when nothing already answers on its KISS port, so
                // an already running modem is used as is.
                if (Settings.GetBool("vara.managed", true) && !await VaraHost.IsKissPortOpenAsync(varaHost, varaPort))
                {
                    _vara = new VaraHost(new VaraConfig
                    {
                        Kind = TncKindParser.Parse(type),
                        ExePath = Settings.Get("vara.exe", ""),
                        Managed = true,
                        Host = varaHost,
                        KissPort = varaPort,
                        Profile = Settings.Get("vara.profile", "fm-wide"),
                    });
                    await _vara.StartAsync(ct);
                }
                transport = new KissTcpTransport(varaHost, varaPort);
                break;
            // This arm matches before the default, so an RT-950 set to BLE fails every attempt and
            // the loop keeps retrying.
            case "radtel-rt950" when Settings.Get("tnc.link", "serial") == "ble":
                throw new NotSupportedException("Bluetooth LE link is not available on this system.");
            default: // kenwood, radtel-rt950, kiss-serial, kantronics
                var kantronics = type == "kantronics";
                var kenwood = type == "kenwood";
                // Defaults are COM3, with 115200 baud for the RT-950 and 9600 for the other serial
                // types. KISS parameters and a channel apply only to kiss-serial and Kantronics.
                // Kenwood gets the model's enter-KISS commands, and each type gets its own leave
                // kind.
                transport = new KissSerialTransport(Settings.Get("tnc.serial", "COM3"), Int("tnc.baud", type == "radtel-rt950" ? 115200 : 9600))
                {
                    Parameters = type is "kiss-serial" or "kantronics" ? KissParams("tnc.") : null,
                    Channel = type is "kiss-serial" or "kantronics" ? Int("tnc.kiss_channel", 0) : 0,
                    EnterKantronicsKiss = kantronics,
                    EnterKissCommands = kenwood ? KenwoodKissSequence.For(Settings.Get("tnc.kenwood_model", "TM-D700"), Settings.GetBool("tnc.kenwood_9600", false)) : null,
                    LeaveKind = kantronics ? KissLeaveKind.KantronicsTerminal : kenwood ? KissLeaveKind.ExitKiss : KissLeaveKind.None,
                    Hbaud = kantronics && int.TryParse(Settings.Get("tnc.kantronics_hbaud", ""), out var hb) ? hb : null,
                };
                var serial = (KissSerialTransport)transport;
                serial.LogLine += Log;
                // Serial links also feed the carrier-detect line into the channel-activity
                // detector. CloseRadioAsync removes this probe.
                _dcd.SetHardwareCarrierProbe(() => serial.CarrierDetect, "RS-232 CD");
                break;
        }
        // The transport is published and its handler attached before ConnectAsync. If connecting
        // throws, RadioLoopAsync's CloseRadioAsync still finds and disposes it.
        _transport = transport;
        transport.FrameReceived += OnFrame;
        _dcd.SetActivitySource(Describe(type));
        await transport.ConnectAsync(ct);
    }

    /// <summary>Starts rigctld for the hamlib.* settings and, with hamlib.tune_enabled, tunes to tnc.freq_hz.</summary>
    private async Task OpenCatAsync(int modelId, CancellationToken ct)
    {
        // Assigned before connecting, so a failed connect still leaves _cat for CloseRadioAsync to
        // dispose.
        _cat = new HamlibRigController();
        await _cat.ConnectAsync(new HamlibRigConfig
        {
            ModelId = modelId,
            SerialPort = Settings.Get("hamlib.serial", ""),
            BaudRate = Int("hamlib.baud", 9600),
            CivAddress = IntOrNull("hamlib.civ_address"),
            DtrState = Settings.Get("hamlib.dtr_state", "Default"),
            RtsState = Settings.Get("hamlib.rts_state", "Default"),
        }, ct);
        Log($"CAT connected: Hamlib model {modelId} {Settings.Get("hamlib.serial", "")}".TrimEnd() + $" (rigctld 127.0.0.1:{_cat.TcpPort})");
        if (!Settings.GetBool("hamlib.tune_enabled", false)) return;
        // A missing or non-numeric tnc.freq_hz falls back to a fixed default.
        var hz = long.TryParse(Settings.Get("tnc.freq_hz"), out var f) ? f : 144_390_000;
        await _cat.SetFrequencyAsync(hz, ct);
        Log($"CAT tuned to {hz} Hz");
    }

    /// <summary>Keys PTT through the running CAT link until the returned handle is disposed (Setup's Test PTT).</summary>
    public async Task<IAsyncDisposable> HoldCatPttAsync(CancellationToken ct = default)
    {
        // Throws unless a CAT link exists and reports connected.
        var cat = _cat is { IsConnected: true } c ? c : throw new InvalidOperationException("The CAT link is not running.");
        // PTT is keyed before the handle is returned. If keying throws, no handle exists and
        // nothing unkeys.
        await cat.SetPttAsync(true, ct);
        return new CatPttHold(cat);
    }

    /// <summary>
    /// Unkeys once however many times it is disposed; Interlocked makes concurrent disposals safe
    /// to repeat.
    /// </summary>
    private sealed class CatPttHold(HamlibRigController cat) : IAsyncDisposable
    {
        private int _released;

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) await cat.SetPttAsync(false);
        }
    }

    private async Task CloseRadioAsync()
    {
        // The transport is detached and its handler removed first, so frames arriving during
        // disposal are no longer processed.
        var t = _transport;
        _transport = null;
        _dcd.SetHardwareCarrierProbe(null, "");
        if (t != null)
        {
            t.FrameReceived -= OnFrame;
            // Each part is disposed through QuietDispose, so one failing disposal does not leave
            // the others open.
            await QuietDispose(t);
        }
        if (_agw != null) await QuietDispose(_agw);
        _agw = null;
        if (_direWolf != null) await QuietDispose(_direWolf);
        _direWolf = null;
        if (_vara != null) await Quiet(_vara.StopAsync());
        _vara = null;
        if (_cat != null) await QuietDispose(_cat);
        _cat = null;
    }

    /// <summary>
    /// Cancels the loop and waits for it, which closes the radio on the loop's way out. The second
    /// close is a no-op unless something was left open.
    /// </summary>
    private async Task StopRadioAsync()
    {
        _radioCts?.Cancel();
        await Quiet(_radioTask);
        await CloseRadioAsync();
    }

    /// <summary>
    /// Raised synchronously on the calling thread, which is usually a background loop, not the UI
    /// thread.
    /// </summary>
    private void SetRadioStatus(RadioConnectionState state, string shortText, string full, string? error = null)
    {
        RadioStatus = new RadioConnectionStatus(state, shortText, full, error);
        RadioStatusChanged?.Invoke(RadioStatus);
    }

    private void OnFrame(byte[] data)
    {
        Ax25Frame frame;
        try
        {
            // Only ArgumentException from decoding is treated as a bad frame. Its log line starts
            // with "RX RF:", so it is also stored in packet_log.
            frame = Ax25Frame.Decode(data);
        }
        catch (ArgumentException ex)
        {
            Log($"RX RF: undecodable frame ({data.Length} bytes): {ex.Message}");
            return;
        }
        // Every decodable frame counts as channel activity, including non-UI frames that are not
        // processed further.
        _dcd.NoteDecodedFrame(data.Length, "RF");
        Log("RX RF: " + frame.ToTnc2());
        // Only UI frames become packets or are digipeated.
        if (!frame.IsUi) return;
        // A '*' marks hops already repeated, the same convention as TNC2 text.
        var path = frame.Digipeaters.Select(d => d.ToCallSsid() + (d.HasBeenRepeated ? "*" : "")).ToList();
        // Handling runs detached, so the transport's receive path does not wait for database
        // writes or ack sends.
        _ = Guard(HandleInboundAsync(new InboundPacket(frame.Source.ToCallSsid(), frame.Destination.ToCallSsid(), path,
            frame.InfoText, false, DateTime.UtcNow), frame), "RF packet");
        // A repeat needs a digipeater engine and a current transport. It is queued under the RF
        // transmit gate but without waiting for a clear channel.
        if (_digi?.TryDigipeat(frame) is { } repeat && _transport is { } t)
        {
            Log("TX RF: " + repeat.ToTnc2());
            _ = Guard(SendRfFrameAsync(t, repeat.Encode(), default), "digipeat");
        }
    }

    // ---- APRS-IS --------------------------------------------------------------------------

    private async Task AprsIsLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Server, port, passcode and filter are read again on each connection, so a reconnect
            // uses the current settings.
            var server = Settings.Get("aprsis.server", "rotate.aprs2.net");
            var port = Int("aprsis.port", 14580);
            var client = new AprsIsClient(server, port, MyCall, Settings.Get("aprsis.passcode", ""), ComposeFilter());
            client.LineReceived += OnIsLine;
            // Verification happens after connect, so client state changes also refresh the egress
            // state.
            client.StateChanged += () => EgressChanged?.Invoke();
            try
            {
                await client.ConnectAsync(ct);
                // Published only after a successful connect, so SendIsLineAsync never writes to a
                // client that is still connecting.
                _aprsIs = client;
                Log($"APRS-IS connected to {server}:{port}");
                // Queued relay traffic is flushed on every new connection.
                if (MessageRelay != null) _ = Guard(MessageRelay.FlushAsync(), "relay");
                // Waits until the client's session ends or the loop is cancelled.
                await client.Completion.WaitAsync(ct);
                Log("APRS-IS disconnected");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Log($"APRS-IS error: {server}:{port}: {ex.Message}");
            }
            // Cleared before disposal, so senders stop using the client that is closing.
            _aprsIs = null;
            await client.DisposeAsync();
            EgressChanged?.Invoke();
            await Quiet(Task.Delay(ReconnectDelay, ct));
        }
    }

    private async Task StopAprsIsAsync()
    {
        _isCts?.Cancel();
        await Quiet(_isTask);
    }

    private void OnIsLine(string line)
    {
        Log("RX IS: " + line);
        // Server lines starting with '#' are logged above and then dropped.
        if (line.StartsWith('#')) return;
        var sep = line.IndexOf(':');
        var arrow = line.IndexOf('>');
        // Needs "SRC>DEST[,PATH]:INFO" with '>' after the first character and before the first
        // ':'. For example, "A>B,C,D:hi" gives source A, destination B, path [C, D] and info "hi".
        if (sep < 0 || arrow <= 0 || arrow > sep) return;
        var head = line[(arrow + 1)..sep].Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (head.Length == 0) return;
        // A null frame marks the packet as heard via the internet. UpdateStation then skips route
        // discovery and uses the internet path.
        _ = Guard(HandleInboundAsync(new InboundPacket(line[..arrow], head[0], head.Skip(1).ToList(), line[(sep + 1)..], true,
            DateTime.UtcNow), null), "APRS-IS packet");
    }

    /// <summary>Sends one raw TNC2 line to APRS-IS; false when not connected or the write fails.</summary>
    internal async Task<bool> SendIsLineAsync(string line, CancellationToken ct = default)
    {
        // Returns false without throwing when no client exists or it is disconnected.
        if (_aprsIs is not { IsConnected: true } c) return false;
        try
        {
            await c.SendPacketAsync(line, ct);
            Log("TX IS: " + line);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log("APRS-IS send failed: " + ex.Message);
            return false;
        }
    }

    // ---- GPS ------------------------------------------------------------------------------

    private async Task RestartGpsAsync(string key)
    {
        // Always stops the old reader first. It returns with no reader when GPS is off or the hub
        // stopped while this detached task ran.
        await StopGpsAsync();
        if (key.Length == 0 || !IsRunning) return;
        Gps = new GpsReader(Settings.Get("gps.port", ""), Int("gps.baud", 4800));
        Gps.Start();
        Log($"GPS reader on {Gps.PortName}");
    }

    private async Task StopGpsAsync()
    {
        // Cleared before disposal, so OwnFix no longer reads a reader that is closing.
        var g = Gps;
        Gps = null;
        if (g != null) await QuietDispose(g);
    }

    // ---- receive --------------------------------------------------------------------------

    private async Task HandleInboundAsync(InboundPacket p, Ax25Frame? frame)
    {
        var me = MyCall;
        // Packets from MyCall are not filed as heard stations, checked for emergencies, relayed or
        // parsed as messages.
        var own = p.Source.Equals(me, StringComparison.OrdinalIgnoreCase);
        if (!own)
        {
            UpdateStation(p, frame);
            if (_emergency.TryDetect(p.Source, p.Destination, p.Info, me, p.ReceivedUtc, out var alert))
            {
                Log($"EMERGENCY from {alert.Callsign}: {alert.Text}");
                EmergencyAlertReceived?.Invoke(alert);
            }
            StationsChanged?.Invoke();
        }
        // PacketReceived subscribers see every packet, including our own.
        PacketReceived?.Invoke(p);
        if (own) return;

        // The relay sees every non-own packet before message parsing, whether or not it is a
        // message.
        if (MessageRelay != null) await MessageRelay.OnPacketAsync(p);

        if (!AprsMessage.TryParse(p.Info, out var msg)) return;
        var toMe = msg!.Addressee.Equals(me, StringComparison.OrdinalIgnoreCase);
        // Acks and rejects complete a pending send only when addressed to us, and are never raised
        // as messages.
        if (msg.IsAck || msg.IsReject)
        {
            if (toMe) CompletePending(p.Source, msg.MessageId, msg.IsAck ? MessageSendResult.Acked : MessageSendResult.Rejected);
            return;
        }
        // A reply-ack embedded in a new message also completes our earlier send with that id.
        if (toMe && msg.ReplyAckId is { } replyAck)
            CompletePending(p.Source, replyAck, MessageSendResult.Acked);
        if (toMe && msg.MessageId is { } id)
        {
            // The ack goes back on the link the message arrived on, RF for RF and APRS-IS for
            // internet. It uses the new-N hop path and skips the clear-channel wait.
            var ack = new AprsMessage { Addressee = p.Source, IsAck = true, MessageId = id }.Encode();
            await SendAprsAsync(AprsToCall.Callsign, ack, MessageHopsPath(), !p.ViaInternet, p.ViaInternet, waitForClear: false, CancellationToken.None);
        }
        // Raised for messages to us, bulletins and joined groups. Other third-party messages stop
        // here after the relay has seen them.
        if (toMe || msg.IsBulletin || MultipartSplitter.IsBulletinAddressee(msg.Addressee) || _groups.IsJoined(msg.Addressee))
            MessageReceived?.Invoke(new InboundMessage(p.Source, msg.Addressee, msg.Text, msg.MessageId, p.Path, p.ViaInternet, p.ReceivedUtc));
    }

    private void UpdateStation(InboundPacket p, Ax25Frame? frame)
    {
        string call = p.Source;
        double? lat = null, lon = null;
        string? table = null, code = null, comment = null;
        // An object is filed under its own name, not the sender's. A killed object carries no
        // position, so the stored position is kept.
        if (p.Info.StartsWith(';') && AprsObject.TryParse(p.Info, out var obj))
        {
            call = obj.Name.Trim();
            if (obj.IsLive) (lat, lon) = (obj.Latitude, obj.Longitude);
            (table, code, comment) = (obj.SymbolTable.ToString(), obj.SymbolCode.ToString(), obj.Comment);
        }
        else if (EmsgPresence.TryParse(p.Info, out var presence))
        {
            // A presence at 0,0 carries no position, so the stored one is kept.
            if (presence.Latitude != 0 || presence.Longitude != 0) (lat, lon) = (presence.Latitude, presence.Longitude);
            comment = EmsgPresence.HeardComment(presence.Status, presence.Name ?? "");
        }
        else if (AprsPosition.TryParse(p.Info, p.Destination, out var pos))
        {
            (lat, lon) = (pos.Latitude, pos.Longitude);
            (table, code, comment) = (pos.SymbolTable.ToString(), pos.SymbolCode.ToString(), pos.Comment);
        }
        // An object whose name trims to empty is not stored.
        if (call.Length == 0) return;

        var existing = Heard.Get(call);
        if (p.ViaInternet)
        {
            // An igated copy of something just heard on RF keeps the RF entry.
            if (existing is { Source: "RF" } && p.ReceivedUtc - existing.LastHeardUtc < TimeSpan.FromSeconds(30)) return;
            var qth = GetOwnQth();
            // Internet stations outside the configured scope are not stored. The test uses this
            // packet's values and falls back to the stored entry's.
            if (!AprsIsScopeFilter.MatchesHeard(AprsIsScopeFilter.Parse(Settings.Get(AprsIsScopeFilter.SettingKey)), call,
                    lat ?? existing?.Lat, lon ?? existing?.Lon, comment ?? existing?.Comment, call, qth?.Lat, qth?.Lon, MyCall))
                return;
        }

        // RF packets get a path only when route discovery is confident. Internet packets always
        // get the internet path marker.
        string? path;
        var direct = false;
        if (frame != null)
        {
            var route = RouteDiscovery.Discover(frame);
            // Through unnamed aliases only (e.g. WIDE1-1*) the path is unknown, not direct.
            path = route.IsConfident ? RouteDiscovery.PathToString(route.Hops) : null;
            direct = route.HeardDirect;
            // Routes are stored only for the sending station itself, not for objects it announces.
            if (path != null && call == p.Source)
                Routes.Upsert(call, path, route.Hops.Count, "RF");
        }
        else
            path = HeardPathFormatter.InternetPath;

        // New values override the stored ones, and missing ones fall back to the existing entry.
        // The raw field holds the packet rebuilt in TNC2 form.
        Heard.Upsert(new HeardStationRow(call, lat ?? existing?.Lat, lon ?? existing?.Lon,
            table ?? existing?.SymbolTable, code ?? existing?.SymbolCode, comment ?? existing?.Comment ?? "",
            p.ReceivedUtc, $"{p.Source}>{p.Destination}{string.Concat(p.Path.Select(h => "," + h))}:{p.Info}",
            p.ViaInternet ? "IS" : "RF", path, direct));
        // A track point is added only when this packet itself carried a position.
        if (lat is { } la && lon is { } lo)
            Tracks.AppendPosition(call, la, lo, p.ReceivedUtc);
    }

    // ---- transmit -------------------------------------------------------------------------

    /// <summary>Sends MyCall>destination,path:info on RF and/or APRS-IS; true when it left on at least one.</summary>
    internal Task<bool> SendAprsAsync(string destination, string info, IReadOnlyList<string>? rfPath,
        bool toRf, bool toAprsIs, CancellationToken ct = default)
        => SendAprsAsync(destination, info, rfPath, toRf, toAprsIs, waitForClear: true, ct);

    /// <summary>
    /// waitForClear false skips the channel-activity hold: an ack answers the frame just decoded,
    /// whose own hold would otherwise delay it (the TNC still applies its CSMA).
    /// </summary>
    private async Task<bool> SendAprsAsync(string destination, string info, IReadOnlyList<string>? rfPath,
        bool toRf, bool toAprsIs, bool waitForClear, CancellationToken ct)
    {
        var sent = false;
        // RF is tried only with a connected transport and parseable source and destination calls.
        // Otherwise the send continues to APRS-IS alone.
        if (toRf && _transport is { IsConnected: true } t && Ax25Address.TryParse(MyCall, out var src)
            && Ax25Address.TryParse(destination, out var dst))
        {
            // A null rfPath uses beacon.path, defaulting to WIDE1-1,WIDE2-2. Empty entries are
            // dropped.
            var hops = string.Join(",", rfPath ?? Settings.Get("beacon.path", "WIDE1-1,WIDE2-2").Split(',', StringSplitOptions.RemoveEmptyEntries));
            var path = new List<Ax25Address>();
            // Hops pass through VaraModem.StoredRfPathHops for the current tnc.type, and each hop
            // that fails to parse is left out.
            foreach (var hop in VaraModem.StoredRfPathHops(Settings.Get("tnc.type"), hops))
                if (Ax25Address.TryParse(hop.Trim(), out var a)) path.Add(a!);
            // Encoding.ASCII turns any non-ASCII character into '?'.
            var frame = Ax25Frame.CreateUi(src!, dst!, path, Encoding.ASCII.GetBytes(info));
            try
            {
                if (waitForClear) await _dcd.WaitForClearAsync(ct);
                await SendRfFrameAsync(t, frame.Encode(), ct);
                Log("TX RF: " + frame.ToTnc2());
                sent = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // An RF failure is only logged, and APRS-IS is still tried.
                Log("Radio send failed: " + ex.Message);
            }
        }
        // The APRS-IS copy uses the TCPIP* path and is attempted whatever happened on RF.
        if (toAprsIs && await SendIsLineAsync($"{MyCall}>{destination},TCPIP*:{info}", ct))
            sent = true;
        return sent;
    }

    /// <summary>
    /// Sends an APRS message; with a msgId it is repeated every retryInterval until the addressee's
    /// ack or rej arrives or maxAttempts is reached.
    /// </summary>
    internal async Task<MessageSendResult> SendMessageAsync(string addressee, string text, string? msgId,
        IReadOnlyList<string>? rfPath, bool toRf, bool toAprsIs, int maxAttempts, TimeSpan retryInterval,
        Action<int>? onAttempt = null, CancellationToken ct = default)
    {
        var info = new AprsMessage { Addressee = addressee, Text = text, MessageId = msgId }.Encode();
        // Without a msgId no ack can come back, so the message is sent once and a successful send
        // reports NoAck.
        if (string.IsNullOrEmpty(msgId))
        {
            onAttempt?.Invoke(1);
            return await SendAprsAsync(AprsToCall.Callsign, info, rfPath, toRf, toAprsIs, ct)
                ? MessageSendResult.NoAck : MessageSendResult.NotSent;
        }
        // Registered before the first send, so a very fast ack is not missed. A concurrent send
        // with the same addressee and id replaces this entry.
        var key = PendingKey(addressee, msgId);
        var tcs = new TaskCompletionSource<MessageSendResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pendingLock) _pendingAcks[key] = tcs;
        try
        {
            // maxAttempts below 1 counts as 1. With 3 attempts at a 30 s interval, an unanswered
            // message is sent three times and returns NoAck about 90 s after the first send.
            for (var attempt = 1; attempt <= Math.Max(1, maxAttempts); attempt++)
            {
                // An answer that arrived while the previous wait ended is returned before another
                // copy is sent.
                if (tcs.Task.IsCompleted) return tcs.Task.Result;
                onAttempt?.Invoke(attempt);
                var sent = await SendAprsAsync(AprsToCall.Callsign, info, rfPath, toRf, toAprsIs, ct);
                // Only a first attempt that leaves on no link returns NotSent. Later failed sends
                // still wait out the interval.
                if (!sent && attempt == 1) return MessageSendResult.NotSent;
                // WhenAny does not throw when the delay is cancelled, so the next line turns
                // cancellation into an exception.
                if (await Task.WhenAny(tcs.Task, Task.Delay(retryInterval, ct)) == tcs.Task)
                    return tcs.Task.Result;
                ct.ThrowIfCancellationRequested();
            }
            return MessageSendResult.NoAck;
        }
        finally
        {
            // Removes the entry only if it is still ours, so a later send that replaced it keeps
            // its registration.
            lock (_pendingLock)
                if (_pendingAcks.TryGetValue(key, out var cur) && cur == tcs) _pendingAcks.Remove(key);
        }
    }

    /// <summary>
    /// Trims and upper-cases the call, for example " ab-1 " with id 7 gives "AB-1|7", so answers
    /// match whatever case the sender used.
    /// </summary>
    private static string PendingKey(string call, string? id) => call.Trim().ToUpperInvariant() + "|" + id;

    private void CompletePending(string from, string? msgId, MessageSendResult result)
    {
        TaskCompletionSource<MessageSendResult>? tcs;
        // An answer with no pending send is ignored. TrySetResult lets the first answer win.
        lock (_pendingLock) _pendingAcks.TryGetValue(PendingKey(from, msgId), out tcs);
        tcs?.TrySetResult(result);
    }

    /// <summary>
    /// Hop path for acks, taken from the new-N hop count setting.
    /// </summary>
    private IReadOnlyList<string> MessageHopsPath() => NewNHopPath.ForHopCount(NewNHopPath.Parse(Settings.Get(NewNHopPath.SettingKey)));

    // ---- beacons --------------------------------------------------------------------------

    private async Task BeaconLoopAsync(CancellationToken ct)
    {
        // A short pause lets the radio and APRS-IS links come up before the first beacon.
        await Quiet(Task.Delay(TimeSpan.FromSeconds(2), ct));
        // Ticks about once a second. A failing tick is logged and the loop continues.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await BeaconTickAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log("Beacon error: " + ex.Message);
            }
            await Quiet(Task.Delay(TimeSpan.FromSeconds(1), ct));
        }
    }

    private async Task BeaconTickAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // SOS repeats every SosInterval. _lastSos advances only on a successful send, so a failure
        // is retried on the next tick.
        if (EmergencyActive && (_lastSos is null || now - _lastSos >= SosInterval))
        {
            if (await SendSosAsync(live: true, ct)) _lastSos = now;
        }
        // The presence interval is at least one minute, and presence beacons pause during an
        // emergency.
        var presenceEvery = TimeSpan.FromMinutes(Math.Max(1, Int("beacon.interval_min", 3)));
        if (!EmergencyActive && (_lastPresence is null || now - _lastPresence >= presenceEvery))
        {
            if (await SendPresenceAsync(ct)) _lastPresence = now;
        }
        // Position beacons are opt-in; presence and SOS above do not depend on this setting.
        if (!Settings.GetBool("beacon.position_enabled", false)) return;

        // No GPS fix and no stored QTH means no position beacon.
        var fix = OwnFix();
        if (fix is null) return;
        var minutes = Math.Max(1, Int("beacon.position_interval_min", 10));
        var mode = TrackerModeParser.Parse(Settings.Get("beacon.tracker_mode", "off"));
        // With the tracker off a fixed interval applies. Otherwise SmartBeaconing decides from the
        // current speed and course and from the time and course of the last beacon.
        var due = mode == TrackerMode.Off
            ? _lastPosition is null || now - _lastPosition >= TimeSpan.FromMinutes(minutes)
            : SmartBeaconing.ShouldBeacon(mode, minutes, now, new SmartBeaconing.Sample(fix.Value.SpeedKmh, fix.Value.CourseDeg, now),
                new SmartBeaconing.State(_lastPosition, _lastPositionCourse));
        if (!due) return;
        // The timestamp and course advance only when the position left on some link, so a failed
        // beacon is retried on the next tick.
        if (await SendAprsAsync(AprsToCall.Callsign, PositionInfo(fix.Value), null, toRf: true, toAprsIs: true, ct))
        {
            _lastPosition = now;
            _lastPositionCourse = fix.Value.CourseDeg;
        }
    }

    /// <summary>GPS position when gps.enabled and fixed, else station.lat/lon; null when neither is set.</summary>
    private GpsFix? OwnFix()
    {
        // A GPS fix is used only with GPS enabled and a current fix. Otherwise the stored QTH is
        // used.
        if (Settings.GetBool("gps.enabled", false) && Gps?.Latest is { HasFix: true } gps) return gps;
        // The stored QTH becomes a fix with speed 0 and no course, so PositionInfo adds no
        // course/speed extension.
        return GetOwnQth() is { } q ? new GpsFix(true, q.Lat, q.Lon, 0, null, null, null, DateTimeOffset.UtcNow) : null;
    }

    private string PositionInfo(GpsFix fix)
    {
        // Only the first character of each symbol setting is used. Blank settings give '/' and
        // 'I'.
        var table = NonBlank(Settings.Get("beacon.symbol_table"), "/")[0];
        var code = NonBlank(Settings.Get("beacon.symbol_code"), "I")[0];
        // Course/speed is sent as CCC/SSS only when moving with a known course; speed is km/h
        // divided by NmeaParser.KnotsToKmh. For example, a course of 359.6 rounds to 360 and wraps
        // to "000".
        var ext = fix.CourseDeg is { } c && fix.SpeedKmh > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{(int)Math.Round(c) % 360:000}/{(int)Math.Round(fix.SpeedKmh / NmeaParser.KnotsToKmh):000}")
            : "";
        return new AprsPosition
        {
            Latitude = fix.Latitude, Longitude = fix.Longitude, SymbolTable = table, SymbolCode = code,
            Comment = ext + Settings.Get("beacon.comment", "APRS Messenger"), MessagingCapable = true,
        }.Encode();
    }

    private async Task<bool> SendPresenceAsync(CancellationToken ct)
    {
        var qth = OwnFix();
        // Without a fix the presence carries 0,0, which receivers treat as no position.
        var info = EmsgPresence.Encode(_presence, qth?.Latitude ?? 0, qth?.Longitude ?? 0, Settings.Get("station.name", ""));
        return await SendAprsAsync(EmsgPresence.DestCall, info, null, toRf: true, toAprsIs: true, ct);
    }

    public async Task StartEmergencyAsync(string comment)
    {
        // Clears the last SOS time, so a failed first send below is retried on the next beacon
        // tick.
        _sosComment = comment ?? "";
        EmergencyActive = true;
        _lastSos = null;
        Log("SOS started");
        EmergencyStateChanged?.Invoke();
        if (await SendSosAsync(live: true, CancellationToken.None)) _lastSos = DateTimeOffset.UtcNow;
    }

    public async Task StopEmergencyAsync()
    {
        // Repeated stops do nothing, so the kill object is sent once per emergency.
        if (!EmergencyActive) return;
        EmergencyActive = false;
        // The final object is not live, which kills the SOS object on receiving stations. A
        // failure is not retried.
        await SendSosAsync(live: false, CancellationToken.None);
        Log("SOS stopped");
        // Clearing the last presence time makes presence beacons resume on the next tick.
        _lastPresence = null;
        EmergencyStateChanged?.Invoke();
    }

    /// <summary>The SOS object (emergency symbol, EMERGENCY comment) at our position; killed when not live.</summary>
    private Task<bool> SendSosAsync(bool live, CancellationToken ct)
    {
        var fix = OwnFix();
        // With no fix the SOS object is placed at 0,0.
        var o = EmergencyDistress.BuildSosObject(MyCall, fix?.Latitude ?? 0, fix?.Longitude ?? 0, _sosComment, DateTime.UtcNow, live);
        return SendAprsAsync(AprsToCall.Callsign, o.Encode(), null, toRf: true, toAprsIs: true, ct);
    }

    // ---- helpers --------------------------------------------------------------------------

    private int Int(string key, int fallback) => int.TryParse(Settings.Get(key), out var v) ? v : fallback;
    private int? IntOrNull(string key) => int.TryParse(Settings.Get(key), out var v) ? v : null;
    /// <summary>
    /// Also trims the value it returns, so settings with stray spaces still work.
    /// </summary>
    private static string NonBlank(string? s, string fallback) => string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();

    /// <summary>
    /// Reads the five KISS timing settings under the given prefix. Full duplex stays null when its
    /// setting is absent.
    /// </summary>
    private KissParameters? KissParams(string prefix)
    {
        var p = new KissParameters(IntOrNull(prefix + "kiss_txdelay"), IntOrNull(prefix + "kiss_persist"),
            IntOrNull(prefix + "kiss_slottime"), IntOrNull(prefix + "kiss_txtail"),
            Settings.Get(prefix + "kiss_fullduplex") is null ? null : Settings.GetBool(prefix + "kiss_fullduplex"));
        // Returns null when none of the five values is set.
        return p == new KissParameters(null, null, null, null, null) ? null : p;
    }

    /// <summary>Holds every RF send (packets and digipeats) until the returned handle is disposed (Setup's Test PTT).</summary>
    public async Task<IAsyncDisposable> PauseRfTransmitAsync(CancellationToken ct = default)
    {
        // Waits for any frame being sent, then keeps every RF send blocked, digipeats included,
        // until the handle is disposed.
        await _rfTxGate.WaitAsync(ct);
        return new RfTxPause(_rfTxGate);
    }

    /// <summary>
    /// Releases the gate once however many times it is disposed.
    /// </summary>
    private sealed class RfTxPause(SemaphoreSlim gate) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
            return ValueTask.CompletedTask;
        }
    }

    private async Task SendRfFrameAsync(IFrameTransport t, byte[] frame, CancellationToken ct)
    {
        // Every RF frame, including digipeats, passes through this gate, which is what lets
        // PauseRfTransmitAsync stop transmissions.
        await _rfTxGate.WaitAsync(ct);
        try { await t.SendFrameAsync(frame, ct); }
        finally { _rfTxGate.Release(); }
    }

    /// <summary>
    /// Wraps detached tasks so their failures become log lines. Cancellation is not logged and
    /// stays on the discarded task.
    /// </summary>
    private async Task Guard(Task task, string what)
    {
        try
        {
            await task;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log($"{what} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Awaits a task and discards any exception, for loops being stopped and delays being
    /// cancelled.
    /// </summary>
    private static async Task Quiet(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception)
        {
            // Cancellation and faults of a part being stopped are already reported by the part.
        }
    }

    /// <summary>
    /// Logs a failed disposal as a warning instead of throwing, so shutdown of the other parts
    /// continues.
    /// </summary>
    private static async Task QuietDispose(IAsyncDisposable d)
    {
        try
        {
            await d.DisposeAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Hub", "dispose failed: " + ex.Message);
        }
    }
}
