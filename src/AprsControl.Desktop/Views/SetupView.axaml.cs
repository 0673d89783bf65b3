using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace AprsControl.Desktop.Views;

/// <summary>
/// The Setup page — radio channel, CAT control, audio, beacon, network and relay settings.
/// Split across partial files by concern; this file keeps the shared option lists, the status
/// colors and the UI-thread hand-offs used by background work.
/// </summary>
public partial class SetupView : UserControl
{
    // ---- stats / status colors (match the desktop theme) ----
    private static readonly IBrush GreenBrush = new SolidColorBrush(Color.Parse("#16A34A"));
    /// <summary>
    /// Brushes are static and shared by every SetupView instance, so they are created once rather
    /// than per status update.
    /// </summary>
    private static readonly IBrush RedBrush = new SolidColorBrush(Color.Parse("#DC2626"));
    /// <summary>
    /// Dark text for labels drawn on top of the green or red status fills.
    /// </summary>
    private static readonly IBrush OnColorText = new SolidColorBrush(Color.Parse("#0A0F16"));

    /// <summary>Baud options — shared by the Hamlib CAT baud and the Kenwood serial-CAT baud.</summary>
    private static readonly string[] BaudRates =
        { "1200", "9600", "19200", "38400", "57600", "115200" };

    /// <summary>GPS NMEA baud options.</summary>
    private static readonly string[] GpsBaudRates =
        { "4800", "9600", "19200", "38400", "57600", "115200" };

    /// <summary>KISS TCP port options.</summary>
    private static readonly string[] KissPorts = { "8001", "8100", "8000" };

    /// <summary>AGWPE port options.</summary>
    private static readonly string[] AgwPorts = { "8000", "8001", "8100" };

    /// <summary>VARA KISS port options.</summary>
    private static readonly string[] VaraKissPorts = { "8100", "8150", "8200" };

    /// <summary>APRS-IS core servers — a few well-known rotating hosts for the dropdown.</summary>
    private static readonly string[] IsServers =
        { "rotate.aprs2.net", "noam.aprs2.net", "soam.aprs2.net", "euro.aprs2.net", "asia.aprs2.net", "aunz.aprs2.net" };

    // Shows a PTT status message on the UI thread.
    private void PostPttStatus(string msg) => Dispatcher.UIThread.Post(() => SetPttStatus(msg));

    // After the PTT watchdog trips: keep the level calibration had reached (or the current
    // slider level), tear the calibration down, persist that level and reset the calibration UI.
    private void PostCalibrationAbort() => Dispatcher.UIThread.Post(async () =>
    {
        // The level is read before the calibration is disposed, since disposal clears the session;
        // with no session running it falls back to the slider level.
        double level = _txCal?.Level ?? CurrentTxToneLevel();
        // Awaited so the calibration tone and device are released before the level is saved and
        // the controls are reset.
        await DisposeCalibrationAsync();
        PersistTxToneLevel(level);
        FinishCalibrationUi();
    });

    // Shows offline map pack download progress on the UI thread.
    private void PostPackProgress(AprsControl.Services.PackProgress p) => Dispatcher.UIThread.Post(() => ApplyPackProgress(p));
}
