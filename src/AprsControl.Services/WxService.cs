/*
 * Builds an APRS weather report from settings and sends it to up to three places: an RF transport
 * as an AX.25 frame, the station's APRS-IS link, and CWOP over a new TCP session. ReadFromSettings
 * turns each stored value into a nullable integer. InjectAsync encodes the report once with the
 * station position and sends it to each requested destination. The transport and APRS-IS link are
 * fetched through delegates at send time, so each injection uses whatever is current then.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Core.Tnc;
using AprsControl.Core.Util;
using AprsControl.Data.Repositories;
using AprsControl.Hardware.Kiss;

namespace AprsControl.Services;

/// <summary>
/// Reads weather readings from settings and injects APRS weather packets.
/// </summary>
public sealed class WxService
{
    private readonly SettingsRepository _settings;
    private readonly Func<Task<IFrameTransport>> _getTransport;
    private readonly Func<IAprsIsLink> _getIs;

    /// <summary>
    /// The client is captured in a lambda, so the link never changes; a null client makes every
    /// APRS-IS send be skipped.
    /// </summary>
    public WxService(SettingsRepository settings, Func<Task<IFrameTransport>> getTransport,
        AprsIsClient? isClient = null)
        : this(settings, getTransport, () => isClient)
    {
    }

    public WxService(SettingsRepository settings, Func<Task<IFrameTransport>> getTransport,
        Func<IAprsIsLink> getIs)
    {
        _settings = settings;
        _getTransport = getTransport;
        _getIs = getIs;
    }

    public AprsWeather ReadFromSettings() => new()
    {
        WindDirection = ParseInt("wx.wind_dir"),
        WindSpeedMph = ParseInt("wx.wind_spd"),
        GustMph = ParseInt("wx.gust"),
        TempF = ParseInt("wx.temp_f"),
        Rain1hHundredths = ParseInt("wx.rain_1h"),
        Rain24hHundredths = ParseInt("wx.rain_24h"),
        RainSinceMidnightHundredths = ParseInt("wx.rain_mid"),
        HumidityPercent = ParseInt("wx.humidity"),
        PressureTenthsMb = ParseInt("wx.pressure_tmb"),
    };

    /// <summary>
    /// A missing or non-integer value gives null, e.g. "72" gives 72 but "72.5" or "" gives null.
    /// </summary>
    private int? ParseInt(string key) => int.TryParse(_settings.Get(key), out var v) ? v : null;

    /// <summary>Inject weather to RF TNC and/or the station's APRS-IS link.</summary>
    public async Task InjectAsync(AprsWeather? weather = null,
        bool toRf = true, bool toIs = true, bool toCwop = false,
        CancellationToken ct = default)
    {
        weather ??= ReadFromSettings();
        // If the station call does not parse, the whole injection stops quietly before any
        // destination is tried.
        if (!Ax25Address.TryParse(_settings.Get("station.call", "NOCALL"), out var src)) return;
        var lat = _settings.GetDouble("station.lat", 0);
        var lon = _settings.GetDouble("station.lon", 0);
        var info = weather.EncodePositioned(lat, lon, '/', '_');
        var path = _settings.Get("wx.path", "WIDE1-1,WIDE2-2");

        var frame = new Ax25Frame { Source = src, Destination = AprsToCall.CreateAddress(), Info = Encoding.ASCII.GetBytes(info) };
        // Hops come from the stored path as filtered for the configured TNC type; a hop that fails
        // to parse is dropped and the rest are kept.
        foreach (var hop in VaraModem.StoredRfPathHops(_settings.Get("tnc.type"), path))
            if (Ax25Address.TryParse(hop, out var a)) frame.Digipeaters.Add(a);

        if (toRf)
        {
            var t = await _getTransport();
            // A null transport skips RF without an error.
            if (t != null) await t.SendFrameAsync(frame.Encode(), ct);
        }

        var aprsIs = _getIs();
        // All four conditions must hold, and aprsis.enabled defaults to false, so nothing goes to
        // APRS-IS unless that setting is on.
        if (toIs && aprsIs != null && aprsIs.IsConnected && _settings.GetBool("aprsis.enabled", false))
        {
            var pkt = AprsToCall.FormatIsPacket(src.ToCallSsid(), info);
            await aprsIs.SendPacketAsync(pkt, ct);
        }

        // Uses the same position as the RF and APRS-IS packets; SendCwopAsync encodes the report
        // again.
        if (toCwop)
            await SendCwopAsync(weather, lat, lon, ct);
    }

    /// <summary>Send weather directly to CWOP via APRS-IS port 14580.</summary>
    public async Task SendCwopAsync(AprsWeather weather, double lat, double lon,
        CancellationToken ct = default)
    {
        var cwopId = _settings.Get("wx.cwop_id", "");
        // A blank id only logs a warning; no connection is opened.
        if (string.IsNullOrWhiteSpace(cwopId))
        {
            AppLogger.Warn("Wx", "CWOP id not set (wx.cwop_id)");
            return;
        }

        using var client = new TcpClient();
        await client.ConnectAsync("cwop.aprs.net", 14580, ct);
        await using var stream = client.GetStream();

        // Login: cwop-id acts as a CWOP sender with pass -1.
        var login = $"user {cwopId} pass -1 vers APRSControl 1.0\r\n";
        var auth = Encoding.ASCII.GetBytes(login);
        await stream.WriteAsync(auth, ct);
        // Waits a fixed three seconds; nothing from the server is read.
        await Task.Delay(3000, ct);

        var info = weather.EncodePositioned(lat, lon, '/', '_');
        var packet = AprsToCall.FormatIsPacket(cwopId, info) + "\r\n";
        var pdata = Encoding.ASCII.GetBytes(packet);
        await stream.WriteAsync(pdata, ct);
        // The wait comes before the stream and client are disposed, which closes the connection;
        // cancelling ct throws out of either wait.
        await Task.Delay(3000, ct);

        AppLogger.Info("Wx", $"CWOP sent for {cwopId}");
    }
}
