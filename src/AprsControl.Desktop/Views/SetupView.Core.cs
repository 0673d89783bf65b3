/*
 * Backs the setup screen: it copies stored settings into the controls, saves theme, language,
 * density and transmit-level changes, and runs or tears down the PTT and transmit-level test plus
 * the Hamlib tune and rig-list load. The constructor wires the input meter, the audio device
 * pickers and a one-second timer that refreshes offline-map, DCD and GPS status while the view is
 * in the visual tree. Reload raises the `_loading*` flags around programmatic selections so the
 * change handlers skip those writes. `StopTestPttAsync` runs its steps in a fixed order: snapshot
 * the level, dispose the test hardware, persist the level, then reset the button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AprsControl.Data;
using AprsControl.Hardware.Audio;
using AprsControl.Hardware.Ptt;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class SetupView : UserControl
{
  private static string Tr(string key) => App.Tr(key);

  /// <summary>
  /// Formats with the current UI culture, so a value such as 144.39 MHz uses the user's decimal
  /// separator.
  /// </summary>
  private static string TrFmt(string key, params object[] args) =>
    string.Format(System.Globalization.CultureInfo.CurrentUICulture, App.Tr(key), args);

  /// <summary>
  /// Input level meter; it is stopped whenever the audio device changes and when the view is
  /// detached.
  /// </summary>
  private readonly AudioInputMeter _meter = new();
  /// <summary>
  /// Serial line keyer that `DisposeCalibrationAsync` always unkeys, whether or not a test keyed
  /// it.
  /// </summary>
  private readonly SerialPttKeyer _serialKeyer = new();
  /// <summary>
  /// Empty until `LoadHamlibCatalogAsync` succeeds; if that load throws, it stays empty.
  /// </summary>
  private IReadOnlyList<AprsControl.Hardware.Cat.HamlibRigModel> _hamlibModels = Array.Empty<AprsControl.Hardware.Cat.HamlibRigModel>();
  /// <summary>
  /// Runs only between attach and detach, so status polling stops while the view is not shown.
  /// </summary>
  private readonly DispatcherTimer _offlineTimer = new() { Interval = TimeSpan.FromSeconds(1) };

  public SetupView()
  {
    InitializeComponent();
    _meter.Level += OnMeterLevel;
    _meter.Failed += OnMeterFailed;
    AudioInBox.SelectionChanged += (_, _) => OnAudioDeviceChanged();
    AudioOutBox.SelectionChanged += (_, _) => OnAudioDeviceChanged();
    // Every tick refreshes all three status readouts together.
    _offlineTimer.Tick += (_, _) =>
    {
      RefreshOfflineStatus();
      RefreshDcdStatus();
      RefreshGpsStatus();
    };
    AttachedToVisualTree += (_, _) => _offlineTimer.Start();
    // Leaving the view stops the meter and timer and releases any keyed test PTT
    // (fire-and-forget), so a test transmission does not outlive the screen.
    DetachedFromVisualTree += (_, _) =>
    {
      _meter.Stop();
      _offlineTimer.Stop();
      _ = StopTestPttAsync(Tr("Setup.Radio.PttReleased"));
    };
    // Fills the controls from settings at construction, before the view is first shown.
    Reload();
  }

  private void OnAudioDeviceChanged()
  {
    // `_loadingAudio` is raised while device lists or the tone slider are set from code, so those
    // changes leave the meter and volumes alone.
    if (_loadingAudio)
      return;

    // A running meter is stopped and its button and bar reset before volumes are reloaded for the
    // newly selected device.
    if (_meter.IsRunning)
    {
      _meter.Stop();
      MeterButton.Content = Tr("Setup.AudioTests.Test");
      MeterBar.Value = 0;
    }

    LoadDeviceVolumes();
  }

  /// <summary>
  /// Re-reads every setting into the controls; each `_loading*` flag is raised only around its own
  /// selection so that handler does not write the value straight back.
  /// </summary>
  public void Reload()
  {
    var s = App.Services.Hub.Settings;
    _loadingTheme = true;
    SelectByTag(ThemeBox, UiThemePreference.Normalize(s.Get("ui.theme")));
    _loadingTheme = false;
    _loadingLanguage = true;
    SelectByTag(LanguageBox, AprsControl.Desktop.Localization.UiLanguagePreference.Normalize(s.Get("ui.language", "auto")));
    _loadingLanguage = false;
    _loadingDensity = true;
    SelectByTag(DensityBox, UiDensityPreference.Normalize(s.Get("ui.density", "auto")));
    _loadingDensity = false;
    CallText.Text = s.Get("station.call", "NOCALL");
    // Uses the non-short-circuit `&` so both parses always run and assign their out values; the
    // location text is shown only if both latitude and longitude parse.
    var locOk = AprsControl.Core.Aprs.GeoFormat.TryParseValue(s.Get("station.lat", ""), out var llat)
      & AprsControl.Core.Aprs.GeoFormat.TryParseValue(s.Get("station.lon", ""), out var llon);
    LocText.Text = locOk
      ? TrFmt("Setup.Station.Location", AprsControl.Core.Aprs.GeoFormat.Pair(llat, llon), s.Get("station.name", "APRS Messenger"))
      : Tr("Setup.Station.LocationMissing");
    // Input and output devices fall back to the shared `soundcard.audio` key, then to "default".
    PopulateAudioDevices(
      s.Get("soundcard.audio_in", s.Get("soundcard.audio", "default")),
      s.Get("soundcard.audio_out", s.Get("soundcard.audio", "default")));
    PopulatePttMethod(s.Get("soundcard.ptt", "-"));
    PopulateSoundInterface(s.Get("soundcard.interface_preset", "custom"));
    PopulateComPorts(SerialBox, s.Get("tnc.serial", "COM3"), addCatalogDefaults: false);
    FillOptions(BaudBox, BaudRates, s.Get("tnc.baud", "9600"));
    SelectByTag(KenwoodModelBox, s.Get("tnc.kenwood_model", "TM-D700"), required: false);
    SelectByTag(KenwoodFreqBox, s.Get("tnc.freq_hz", "144390000"));
    Kenwood9600Box.IsChecked = s.GetBool("tnc.kenwood_9600", false);
    SelectByTag(RfBaudBox, s.Get("rf.baud", "1200"));
    ApplyPlatformTncOptions();
    if (RadioProfileHelp != null && !OperatingSystem.IsWindows())
      RadioProfileHelp.Text = Tr("Setup.RadioProfile.Help.Unix");
    var tncType = s.Get("tnc.type", "none");
    // VARA types are shown as "none" on an OS without VARA support; this adjusted value only feeds
    // the Radtel baud and VARA profile, while `TncTypeBox` below is still selected from the raw
    // setting.
    if (AprsControl.Core.Tnc.VaraModem.IsVaraType(tncType) && !AprsControl.Core.Tnc.VaraModem.IsSupportedOnThisOs)
      tncType = "none";
    var radtelBaud = 115200.ToString();
    PopulateComPorts(RadtelSerialBox, s.Get("tnc.serial", "COM3"), addCatalogDefaults: true);
    var radtelLink = s.Get("tnc.link", "serial");
    // The BLE link is kept only on Windows; elsewhere a stored "ble" is shown as "serial".
    if (!OperatingSystem.IsWindows() && radtelLink.Equals("ble", StringComparison.OrdinalIgnoreCase))
      radtelLink = "serial";
    SelectByTag(RadtelLinkBox, radtelLink);
    RadtelBleAddressBox.Text = s.Get("tnc.ble_address", "");
    // The stored `tnc.baud` is used only when the current type is Radtel serial KISS; for any
    // other type the box shows 115200, so a baud saved for a different TNC is not carried over.
    FillOptions(RadtelBaudBox, BaudRates, AprsControl.Core.Tnc.TncKindParser.Parse(tncType) == AprsControl.Core.Tnc.TncKind.RadtelSerialKiss
      ? s.Get("tnc.baud", radtelBaud)
      : radtelBaud);
    FillOptions(NetKissPortBox, KissPorts, s.Get("tnc.port", "8001"));
    if (AgwHostBox != null)
      AgwHostBox.Text = s.Get("tnc.host", "127.0.0.1");
    if (AgwPortBox != null)
      FillOptions(AgwPortBox, AgwPorts, s.Get("tnc.agw_port", "8000"));
    VaraHostBox.Text = s.Get("vara.host", "127.0.0.1");
    FillOptions(VaraKissPortBox, VaraKissPorts, s.Get("vara.kiss_port", 8100.ToString()));
    VaraManagedBox.IsChecked = s.GetBool("vara.managed", true);
    VaraExeBox.Text = s.Get("vara.exe", "");
    PopulateVaraProfile(AprsControl.Core.Tnc.TncKindParser.Parse(tncType), s.Get("vara.profile", ""));
    PopulateComPorts(SerialKissPortBox, s.Get("tnc.serial", "COM3"), addCatalogDefaults: false);
    FillOptions(SerialKissBaudBox, BaudRates, s.Get("tnc.baud", "9600"));
    SelectByTag(KantronicsModelBox, s.Get("tnc.kantronics_model", "kpc3plus"));
    SelectByTag(KantronicsPortBox, s.Get("tnc.kantronics_port", "0"));
    KantronicsHbaudBox.Text = s.Get("tnc.kantronics_hbaud", "");
    KissTxDelayBox.Text = s.Get("tnc.kiss_txdelay", "");
    KissPersistBox.Text = s.Get("tnc.kiss_persist", "");
    KissSlotTimeBox.Text = s.Get("tnc.kiss_slottime", "");
    KissTxTailBox.Text = s.Get("tnc.kiss_txtail", "");
    KissFullDuplexBox.IsChecked = s.GetBool("tnc.kiss_fullduplex", false);
    ScKissTxDelayBox.Text = s.Get("soundcard.kiss_txdelay", "");
    ScKissPersistBox.Text = s.Get("soundcard.kiss_persist", "");
    ScKissSlotTimeBox.Text = s.Get("soundcard.kiss_slottime", "");
    ScKissTxTailBox.Text = s.Get("soundcard.kiss_txtail", "");
    ScKissFullDuplexBox.IsChecked = s.GetBool("soundcard.kiss_fullduplex", false);
    BeaconPosBox.IsChecked = s.GetBool("beacon.position_enabled", false);
    if (GpsEnableBox != null)
      GpsEnableBox.IsChecked = s.GetBool("gps.enabled", false);
    if (GpsPortBox != null)
      PopulateGpsPorts(GpsPortBox, s.Get("gps.port", ""));
    if (GpsBaudBox != null)
      FillOptions(GpsBaudBox, GpsBaudRates, s.Get("gps.baud", 4800.ToString()));
    if (TrackerModeBox != null)
      SelectByTag(TrackerModeBox, AprsControl.Core.Aprs.TrackerModeParser.ToSetting(
        AprsControl.Core.Aprs.TrackerModeParser.Parse(s.Get("beacon.tracker_mode", "off"))));
    UpdateGpsPanelEnabled();
    RefreshGpsStatus();
    SelectByTag(PresenceIntervalBox, s.Get("beacon.interval_min", "3"));
    SelectByTag(BeaconIntervalBox, s.Get("beacon.position_interval_min", "10"));
    BeaconCommentBox.Text = s.Get("beacon.comment", "APRS Messenger");
    PopulateSymbolBox(s.Get("beacon.symbol_table", "/"), s.Get("beacon.symbol_code", "I"));
    SelectByTag(
      TacticalTimeoutBox,
      App.Services.Hub.StationPersistenceMinutes.ToString());
    // The four offline-map selections are made under one flag; the estimate and status are then
    // computed once from the final values.
    _loadingOffline = true;
    SelectByTag(OfflineModeBox, s.Get("map.offline_mode", "auto"));
    SelectByTag(OfflineRadiusBox, s.Get("map.offline_radius_km", "50"));
    SelectByTag(OfflineMinZoomBox, s.Get("map.offline_min_zoom", "8"));
    SelectByTag(OfflineMaxZoomBox, s.Get("map.offline_max_zoom", "15"));
    _loadingOffline = false;
    UpdateOfflineEstimate();
    RefreshOfflineStatus();
    ChatSoundBox.IsChecked = s.GetBool("chat.sound_enabled", true);
    IsEnabledBox.IsChecked = s.GetBool("aprsis.enabled", false);
    FillOptions(IsServerBox, IsServers, s.Get("aprsis.server", "rotate.aprs2.net"));
    IsPortBox.Text = s.Get("aprsis.port", "14580");
    IsPasscodeBox.Text = s.Get("aprsis.passcode", "");
    SelectByTag(IsReceiveScopeBox, s.Get("aprsis.filter_scope", "city"));
    RefreshIsFilterPreview();
    RelayEnabledBox.IsChecked = s.GetBool("message_relay.enabled", false);
    RelayRfToIsBox.IsChecked = s.GetBool("message_relay.rf_to_is", false);
    RelayIsToRfBox.IsChecked = s.GetBool("message_relay.is_to_rf", false);
    RelayWindowBox.Text = s.Get("message_relay.recent_rf_minutes", "30");
    RelayPathBox.Text = s.Get("message_relay.tx_path", "WIDE1-1");
    // The parse result is discarded; whatever prefixes come out are formatted back into the box.
    AprsControl.Core.Aprs.CallsignPrefixFilter.TryParse(s.Get("message_relay.allow_prefixes", ""), out var prefixes, out _);
    RelayPrefixBox.Text = AprsControl.Core.Aprs.CallsignPrefixFilter.Format(prefixes);
    // Relay hops default to 3, while message hops below use the parser's own default.
    HopCountBox.Fill(RelayHopsBox, AprsControl.Core.Ax25.NewNHopPath.Parse(s.Get("message_relay.is_to_rf_hops"), defaultHops: 3));
    BeaconPathBox.Text = s.Get("beacon.path", "WIDE1-1,WIDE2-2");
    HopCountBox.Fill(MsgHopsBox, AprsControl.Core.Ax25.NewNHopPath.Parse(s.Get("msg.hops")));
    DigiEnabledBox.IsChecked = s.GetBool("digi.enabled", false);
    DigiFillInBox.IsChecked = s.GetBool("digi.fill_in", false);
    SelectByTag(DigiMaxNBox, s.Get("digi.max_n", "3"));
    // The TNC type is selected after all type-specific controls are filled, and `UpdatePanels`
    // then runs with every panel already populated.
    SelectByTag(TncTypeBox, s.Get("tnc.type", "none"));
    UpdatePanels();
    LoadRadioProfileCombo();
    UpdateAdvancedStatus();
    LoadDeviceVolumes();
    SelectByTag(HamlibFreqBox, s.Get("tnc.freq_hz", "144390000"));
    // CAT serial falls back to the TNC serial port when no Hamlib port is stored.
    var catalogSerial = s.Get("hamlib.serial", "");
    if (string.IsNullOrWhiteSpace(catalogSerial))
      catalogSerial = s.Get("tnc.serial", "COM3");
    PopulateComPorts(CatSerialBox, catalogSerial, addCatalogDefaults: false);
    FillOptions(CatBaudBox, BaudRates, s.Get("hamlib.baud", "9600"));
    FillTaggedOptions(CatDtrBox,
      new[] { (Tr("Setup.Common.Default"), "Default"), (Tr("Setup.Common.High"), "High"), (Tr("Setup.Common.Low"), "Low") },
      s.Get("hamlib.dtr_state", "Default"));
    FillTaggedOptions(CatRtsBox,
      new[] { (Tr("Setup.Common.Default"), "Default"), (Tr("Setup.Common.High"), "High"), (Tr("Setup.Common.Low"), "Low") },
      s.Get("hamlib.rts_state", "Default"));
    CatCivBox.Text = s.Get("hamlib.civ_address", "");
    HamlibTuneAllowedBox.IsChecked = s.GetBool("hamlib.tune_enabled", false);
    // The tone level falls back to the `cal.tx_power` key, then to 50.
    LoadTxToneLevel(s.Get("soundcard.tx_tone_level", s.Get("cal.tx_power", "50")));
    // Fire-and-forget; `LoadHamlibCatalogAsync` catches its own errors and reports them in the
    // status text.
    _ = LoadHamlibCatalogAsync();
  }

  private void Theme_Changed(object? sender, SelectionChangedEventArgs e)
  {
    if (_loadingTheme || ThemeBox == null)
      return;
    // The value returned by `Apply`, not the raw tag, is what gets stored.
    var applied = UiThemeManager.Apply(TagOf(ThemeBox));
    App.Services.Hub.Settings.Set("ui.theme", applied);
  }

  private void Language_Changed(object? sender, SelectionChangedEventArgs e)
  {
    if (_loadingLanguage || LanguageBox == null)
      return;
    // The language change is followed by a full `Reload` so every translated string is rebuilt;
    // `Reload` raises `_loadingLanguage` while it reselects, so this handler does not fire again.
    App.Services.Localizer.SetLanguage(TagOf(LanguageBox) ?? "auto");
    Reload();
  }

  private void Density_Changed(object? sender, SelectionChangedEventArgs e)
  {
    if (_loadingDensity || DensityBox == null)
      return;
    var normalized = UiDensityPreference.Normalize(TagOf(DensityBox));
    App.Services.Hub.Settings.Set("ui.density", normalized);
    MainWindow.Current?.ApplyUiDensity();
  }

  private void PttMethod_Checked(object? sender, RoutedEventArgs e)
  {
    if (PttPortBox == null)
      return;
    // A keyed test is released before the method changes, so the line keyed under the old method
    // is dropped.
    if (_pttKeyed)
      _ = StopTestPttAsync(Tr("Setup.Radio.PttReleased"));
    var m = CurrentPttMethod();
    // Only the DTR and RTS methods use a serial port, so the port picker is enabled just for those
    // two.
    PttPortBox.IsEnabled = m is "DTR" or "RTS";
    ResetTestButtons();
  }

  private string CurrentPttMethod()
  {
    var layout = CurrentInterfaceLayout();
    // When the interface layout hides the global PTT choice, the method comes from the
    // sound-interface preset: VOX if no preset matches, the DTR/RTS pick if the layout offers one,
    // otherwise the preset's default PTT.
    if (layout.HideGlobalPttType)
    {
      var preset = AprsControl.Hardware.Soundmodem.SoundInterfaceCatalog.Find(TagOf(SoundInterfaceBox));
      if (preset == null)
        return "VOX";
      if (layout.ShowInterfacePttLinePick)
      {
        var line = InterfacePttDtr?.IsChecked == true ? AprsControl.Hardware.Soundmodem.SoundInterfacePttKind.Dtr :
          AprsControl.Hardware.Soundmodem.SoundInterfacePttKind.Rts;
        return line == AprsControl.Hardware.Soundmodem.SoundInterfacePttKind.Dtr ? "DTR" : "RTS";
      }
      return AprsControl.Hardware.Soundmodem.SoundInterfaceCatalog.UiPttMethod(preset.DefaultPtt);
    }
    // Otherwise the radio buttons are checked in the order CAT, DTR, RTS, and VOX applies when
    // none is checked.
    if (PttCat?.IsChecked == true)
      return "CAT";
    if (PttDtr?.IsChecked == true)
      return "DTR";
    if (PttRts?.IsChecked == true)
      return "RTS";
    return "VOX";
  }

  /// <summary>
  /// A matching preset builds its own spec from the interface port (falling back to the global
  /// port) and an optional line; without a preset, port "COM5" with DTR gives "COM5 DTR", a missing
  /// port gives "-", and CAT gives "HAMLIB".
  /// </summary>
  private string BuildPttSpec()
  {
    var preset = AprsControl.Hardware.Soundmodem.SoundInterfaceCatalog.Find(TagOf(SoundInterfaceBox));
    if (preset != null)
    {
      AprsControl.Hardware.Soundmodem.SoundInterfacePttKind? line = null;
      if (AprsControl.Hardware.Soundmodem.SoundInterfaceCatalog.AllowsPttLinePick(preset))
        line = InterfacePttDtr?.IsChecked == true
          ? AprsControl.Hardware.Soundmodem.SoundInterfacePttKind.Dtr
          : AprsControl.Hardware.Soundmodem.SoundInterfacePttKind.Rts;
      var iface = TagOf(InterfacePttPortBox) ?? TagOf(PttPortBox);
      return AprsControl.Hardware.Soundmodem.SoundInterfaceCatalog.BuildPttSpec(preset, iface, line);
    }
    var pttPort = TagOf(PttPortBox);
    return CurrentPttMethod() switch
    {
      "CAT" => "HAMLIB",
      "DTR" => string.IsNullOrEmpty(pttPort) ? "-" : pttPort + " DTR",
      "RTS" => string.IsNullOrEmpty(pttPort) ? "-" : pttPort + " RTS",
      _ => "-",
    };
  }

  /// <summary>
  /// The layout depends on both the TNC type and the chosen sound interface.
  /// </summary>
  private AprsControl.Hardware.Soundmodem.SoundInterfaceSetupLayout CurrentInterfaceLayout() =>
    AprsControl.Hardware.Soundmodem.SoundInterfaceCatalog.LayoutFor(
      TagOf(TncTypeBox), TagOf(SoundInterfaceBox));

  private void SetPttStatus(string msg)
  {
    if (SoundcardPttStatusText != null)
      SoundcardPttStatusText.Text = msg;
    // The Hamlib status line repeats the message only while the radio panel is visible.
    if (HamlibStatusText != null && RadioPanel?.IsVisible == true)
      HamlibStatusText.Text = msg;
  }

  private async Task StopTestPttAsync(string msg)
  {
    // Snapshot the live slider level BEFORE disposing the calibration session —
    // once `_txCal` is gone, `CurrentTxToneLevel()` would read the slider too,
    // but capturing the snapshot up front makes the intent unambiguous.
    var level = _txCal?.Level ?? CurrentTxToneLevel();
    // Hardware is released before the level is saved and the button reset, so the UI shows
    // "released" only after unkeying has been attempted.
    await DisposeCalibrationAsync();
    PersistTxToneLevel(level);
    FinishCalibrationUi();
    SetPttStatus(msg);
  }

  private void FinishCalibrationUi()
  {
    _pttKeyed = false;
    TestPttButton?.ClearValue(BackgroundProperty);
    TestPttButton?.ClearValue(ForegroundProperty);
    if (TestPttButton != null)
      TestPttButton.Content = Tr("Setup.Radio.TestPtt");
  }

  /// <summary>
  /// Each release step has its own try/catch, so a failure in one still lets the rest run; Hamlib
  /// PTT is dropped before that controller is disposed, the serial keyer is unkeyed in every case,
  /// and `_pttKeyed` ends false even if no test was active.
  /// </summary>
  private async Task DisposeCalibrationAsync()
  {
    if (_txCal != null)
    {
      try { await _txCal.DisposeAsync(); } catch { }
      _txCal = null;
    }
    if (_testHamlib != null)
    {
      try { await _testHamlib.SetPttAsync(false); } catch { }
      try { await ((IAsyncDisposable)_testHamlib).DisposeAsync(); } catch { }
      _testHamlib = null;
    }
    try { _serialKeyer.Unkey(); } catch { }
    await ReleaseTestPttTxPauseAsync();
    _pttKeyed = false;
  }

  private async Task ReleaseTestPttTxPauseAsync()
  {
    // No-op when no transmit pause is held.
    if (_testPttTxPause == null)
      return;
    try { await _testPttTxPause.DisposeAsync(); } catch { }
    _testPttTxPause = null;
  }

  private void LoadTxToneLevel(string? raw)
  {
    // The raw text is passed through `FromPercent` and back through `ToPercent`, so the stored
    // value is normalised before it is shown.
    var pct = TxPowerCalibrator.ToPercent(TxPowerCalibrator.FromPercent(raw));
    if (TxToneLevelSlider == null)
      return;
    // The previous flag value is restored instead of cleared, so a call made while audio loading
    // is already flagged keeps the flag raised.
    var wasLoading = _loadingAudio;
    _loadingAudio = true;
    TxToneLevelSlider.Value = pct;
    // Assumes the text block exists whenever the slider does.
    TxToneLevelText!.Text = $"{pct}%";
    _loadingAudio = wasLoading;
  }

  private double CurrentTxToneLevel() =>
    TxToneLevelSlider != null ? TxToneLevelSlider.Value / 100.0 : 0.5;

  private void PersistTxToneLevel(double level)
  {
    // Both the new key and the `cal.tx_power` key get the same percentage text, so readers of
    // either key agree.
    var pct = AprsControl.Hardware.Audio.TxPowerCalibrator.ToPercent(level);
    var text = pct.ToString(System.Globalization.CultureInfo.InvariantCulture);
    var s = App.Services.Hub.Settings;
    s.Set("soundcard.tx_tone_level", text);
    s.Set("cal.tx_power", text);
    LoadTxToneLevel(text);
    // Output volume is not changed while audio controls are being loaded from settings.
    if (!_loadingAudio)
      EndpointVolume.SetVolume(TagOf(AudioOutBox) ?? "default", muted: false, level: level);
  }

  private void TxToneLevel_Changed(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
  {
    if (_loadingAudio || TxToneLevelText == null)
      return;
    // The label truncates, so 73.6 shows "73%", while 0.736 goes to the live calibration session
    // and the endpoint volume; the value is persisted only later, by `StopTestPttAsync`.
    TxToneLevelText.Text = $"{(int)e.NewValue}%";
    var level = e.NewValue / 100.0;
    _txCal?.SetLevel(level);
    EndpointVolume.SetVolume(TagOf(AudioOutBox) ?? "default", muted: false, level: level);
  }

  private void ResetTestButtons()
  {
    TestCatButton?.ClearValue(BackgroundProperty);
    TestCatButton?.ClearValue(ForegroundProperty);
    // While PTT is keyed, the test button keeps its highlight.
    if (!_pttKeyed)
    {
      TestPttButton?.ClearValue(BackgroundProperty);
      TestPttButton?.ClearValue(ForegroundProperty);
    }
  }

  /// <summary>
  /// Text colour is always set to `OnColorText`, whatever brush is passed.
  /// </summary>
  private static void PaintButton(Button b, IBrush brush)
  {
    b.Background = brush;
    b.Foreground = OnColorText;
  }

  private async void HamlibTune_Click(object? sender, RoutedEventArgs e)
  {
    // Tuning is refused unless the user has explicitly allowed it.
    if (HamlibTuneAllowedBox.IsChecked != true)
    {
      HamlibStatusText.Text = Tr("Setup.Radio.TuneBlocked");
      return;
    }
    try
    {
      // An unparsable frequency tag falls back to 144390000 Hz, which is reported as 144.39 MHz.
      var hz = long.TryParse(TagOf(HamlibFreqBox), out var f) ? f : 144_390_000;
      // A fresh controller is connected for each tune and disposed when the method leaves, even
      // when it fails.
      await using var rig = new AprsControl.Hardware.Cat.HamlibRigController();
      await rig.ConnectAsync(BuildHamlibConfig());
      await rig.SetFrequencyAsync(hz);
      HamlibStatusText.Text = TrFmt("Setup.Radio.Tuned", hz / 1e6);
    }
    catch (Exception ex)
    {
      HamlibStatusText.Text = TrFmt("Setup.Radio.TuneFailed", ex.Message);
    }
  }

  private async System.Threading.Tasks.Task LoadHamlibCatalogAsync()
  {
    try
    {
      HamlibStatusText.Text = Tr("Setup.Radio.LoadingList");
      var svc = new AprsControl.Hardware.Cat.HamlibCatalogService();
      // The rig box is filled only after the list has arrived; on failure the previous list stays
      // and the error appears in the status text.
      _hamlibModels = await svc.GetCatalogAsync();
      PopulateRadioBox();
      HamlibStatusText.Text = Tr("Setup.Radio.SelectTestHint");
    }
    catch (Exception ex)
    {
      HamlibStatusText.Text = TrFmt("Setup.Radio.LoadListFailed", ex.Message);
    }
  }
}
