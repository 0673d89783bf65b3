using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AprsControl.Hardware.Audio;
using AprsControl.Hardware.Cat;

namespace AprsControl.Desktop.Views;

/// <summary>
/// Combo helpers, load flags and the transmit test (Test PTT) shared by the other SetupView parts.
/// </summary>
public partial class SetupView
{
    // Set while code fills a control, so its change handler does not write the value straight back.
    private bool _loadingAudio, _loadingDensity, _loadingHamlib, _loadingInterface, _loadingLanguage,
        _loadingOffline, _loadingProfiles, _loadingTheme;
    private bool _platformTncTrimmed;
    private bool _pttKeyed;
    private double _meterSmooth;

    // Transmit test: the tone session, the CAT rig it keys and the paused RF transmit queue.
    private TxToneSession? _txCal;
    private IHamlibRigController? _testHamlib;
    private IAsyncDisposable? _testPttTxPause;

    /// <summary>Auto-release of a test transmission, as the Radio status text promises.</summary>
    private static readonly TimeSpan TestPttLimit = TimeSpan.FromSeconds(20);

    private static string? TagOf(ComboBox? box) => (box?.SelectedItem as ComboBoxItem)?.Tag?.ToString();

    private static ComboBoxItem NewItem(string text, string? tag) => new() { Content = text, Tag = tag };

    private static int ParseTagInt(ComboBox? box, int fallback) =>
        int.TryParse(TagOf(box), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Selects the item whose tag matches (case-insensitive). A value that is not listed is added
    /// as its own item when <paramref name="add"/> is set; otherwise the first item is selected,
    /// or none when the value is not <paramref name="required"/>.
    /// </summary>
    private static void SelectByTag(ComboBox? box, string? tag, bool add = false, bool required = true)
    {
        if (box == null) return;
        foreach (var o in box.Items)
        {
            if (o is ComboBoxItem it && string.Equals(it.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                // Selecting the current item again refreshes the shown text after a language change.
                if (box.SelectedItem == it) box.SelectedItem = null;
                box.SelectedItem = it;
                return;
            }
        }
        if (add && !string.IsNullOrEmpty(tag))
        {
            var item = NewItem(tag, tag);
            box.Items.Add(item);
            box.SelectedItem = item;
            return;
        }
        box.SelectedIndex = required && box.ItemCount > 0 ? 0 : -1;
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1)
        {
            v /= 1024;
            i++;
        }
        return i == 0
            ? bytes.ToString(CultureInfo.CurrentUICulture) + " B"
            : v.ToString("0.0", CultureInfo.CurrentUICulture) + " " + units[i];
    }

    /// <summary>
    /// Test PTT: the first click keys the radio with the chosen PTT method and plays the
    /// calibration tone on the transmit card; the next click (or the 20 s limit) releases it and
    /// saves the tone level reached.
    /// </summary>
    private async void TestPtt_Click(object? sender, RoutedEventArgs e)
    {
        if (_pttKeyed)
        {
            await StopTestPttAsync(Tr("Setup.Radio.PttReleasedSaved"));
            return;
        }

        var method = CurrentPttMethod();
        _pttKeyed = true;
        PaintButton(TestPttButton, RedBrush);
        TestPttButton.Content = Tr("Setup.Radio.ReleasePtt");
        if (_meter.IsRunning)
        {
            _meter.Stop();
            MeterButton.Content = Tr("Setup.AudioTests.Test");
            MeterBar.Value = 0;
            MeterHint.Text = Tr("Setup.AudioTests.DisabledDuringTx");
        }
        // Disabled while keying, so a second click cannot release before the session exists.
        TestPttButton.IsEnabled = false;
        try
        {
            SetPttStatus(Tr("Setup.Radio.PausingRf"));
            try
            {
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                _testPttTxPause = await App.Services.Hub.PauseRfTransmitAsync(wait.Token);
            }
            catch (Exception ex)
            {
                await StopTestPttAsync(TrFmt("Setup.Radio.PauseFailed", ex.Message));
                return;
            }
            SetPttStatus(Tr("Setup.Radio.KeyingPtt"));
            ICalibrationPtt ptt;
            try
            {
                // The hub's running CAT link already holds the serial port: Test PTT keys through it.
                if (method == "CAT" && App.Services.Hub.CatConnected)
                    ptt = new ActiveHamlibCalibrationPtt(App.Services.Hub.HoldCatPttAsync);
                else if (method == "CAT")
                {
                    var rig = new HamlibRigController();
                    _testHamlib = rig;
                    await rig.ConnectAsync(BuildHamlibConfig());
                    ptt = new HamlibCalibrationPtt(rig);
                }
                else if (method is "DTR" or "RTS")
                    ptt = new SerialCalibrationPtt(_serialKeyer, BuildPttSpec());
                else
                    ptt = new VoxCalibrationPtt();
            }
            catch (Exception ex)
            {
                await StopTestPttAsync(TrFmt("Setup.Radio.HamlibPttFailed", ex.Message));
                return;
            }

            try
            {
                _txCal = await TxToneSession.StartAsync(TagOf(AudioOutBox) ?? "default", ptt, CurrentTxToneLevel(), TestPttLimit);
            }
            catch (Exception ex)
            {
                await StopTestPttAsync(TrFmt(method == "CAT" ? "Setup.Radio.HamlibPttFailed" : "Setup.Radio.TxCalFailed", ex.Message));
                return;
            }
        }
        finally
        {
            TestPttButton.IsEnabled = true;
        }
        // The session's watchdog releases PTT after the limit; the level reached is kept and saved.
        _txCal.AutoReleased += () =>
        {
            PostCalibrationAbort();
            PostPttStatus(Tr("Setup.Radio.PttReleasedSaved"));
        };
        SetPttStatus(method == "VOX" ? Tr("Setup.Radio.VoxToneHint") : Tr("Setup.Radio.StatusInitial"));
    }
}
