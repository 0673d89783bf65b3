/*
 * Handles the device, path and offline-map parts of the setup view. It checks relay, beacon and
 * hop settings, then writes them through App.Services.Hub.Settings. It fills the audio,
 * sound-interface, PTT, serial and GPS pickers and keeps the two sets of PTT controls (global and
 * interface panel) in step. It also shows GPS status and plans, downloads and clears offline tile
 * packs. The _loadingAudio, _loadingInterface and _loadingOffline flags are set while lists are
 * rebuilt or toggles are set in code, so the change handlers ignore events the code causes itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Core.Maps;
using AprsControl.Core.Tnc;
using AprsControl.Core.Util;
using AprsControl.Data.Repositories;
using AprsControl.Desktop.Windows;
using AprsControl.Hardware.Gps;
using AprsControl.Hardware.Soundmodem;
using AprsControl.Hardware.Tnc;
using AprsControl.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AprsControl.Desktop.Views;

public partial class SetupView : UserControl
{
    /// <summary>
    /// Nothing is written until the prefix text parses. On failure the message goes to both status
    /// labels and false is returned. On success the prefix list is stored in its formatted form and
    /// echoed back into the box, so the user sees exactly what was saved.
    /// </summary>
    private bool TryWriteRelayGatewaySettings()
    {
        var s = App.Services.Hub.Settings;
        if (!CallsignPrefixFilter.TryParse(RelayPrefixBox.Text, out var prefixes, out _))
        {
            string invalidText = Tr("Setup.Relay.PrefixesInvalid");
            RelayStatus.Text = invalidText;
            if (RelayGatewayStatus != null) RelayGatewayStatus.Text = invalidText;
            return false;
        }

        s.Set("message_relay.allow_prefixes", CallsignPrefixFilter.Format(prefixes));
        // The TNC type is the selected combo tag, or the saved "tnc.type" when nothing is
        // selected. For types where ForcesDirectRfPath is true, the hop setting is not written and
        // the earlier stored value stays. The invariant culture keeps the number text the same in
        // every locale.
        if (!VaraModem.ForcesDirectRfPath(TagOf(TncTypeBox) ?? s.Get("tnc.type")))
            s.Set("message_relay.is_to_rf_hops", HopCountBox.Selected(RelayHopsBox).ToString(System.Globalization.CultureInfo.InvariantCulture));
        RelayPrefixBox.Text = CallsignPrefixFilter.Format(prefixes);
        return true;
    }


    /// <summary>
    /// The beacon path is checked first, and an ArgumentException from normalization means nothing
    /// is saved. The direct-RF check comes before any Set call. So with such a TNC type, neither
    /// the beacon path nor the hop count is stored, even when both are valid.
    /// </summary>
    private void SavePaths_Click(object? sender, RoutedEventArgs e)
    {
        string beaconPath;
        try
        {
            beaconPath = DirectMessageRoute.NormalizeManualPath(BeaconPathBox.Text);
        }
        catch (ArgumentException)
        {
            PathsStatus.Text = Tr("Setup.Paths.BeaconInvalid");
            return;
        }

        int hops = HopCountBox.Selected(MsgHopsBox);
        var s = App.Services.Hub.Settings;
        if (VaraModem.ForcesDirectRfPath(TagOf(TncTypeBox) ?? s.Get("tnc.type")))
        {
            PathsStatus.Text = Tr("Setup.Paths.VaraHf");
            return;
        }

        s.Set("beacon.path", beaconPath);
        s.Set("msg.hops", hops.ToString());
        // The normalized path and hop count are written back, so the controls show the stored
        // values and not the raw input.
        BeaconPathBox.Text = beaconPath;
        HopCountBox.Fill(MsgHopsBox, hops);
        PathsStatus.Text = Tr("Setup.Common.Saved");
    }

    private void IsReceiveScope_Changed(object? sender, SelectionChangedEventArgs e)
        => RefreshIsFilterPreview();

    /// <summary>
    /// The preview is built from the chosen scope (or "city" when no tag is selected), the own QTH,
    /// and the station call (or NOCALL). A missing QTH passes null latitude and longitude to
    /// Compose.
    /// </summary>
    private void RefreshIsFilterPreview()
    {
        if (IsFilterPreviewText is null) return;
        var scope = AprsIsScopeFilter.Parse(TagOf(IsReceiveScopeBox) ?? "city");
        var qth = App.Services.Hub.GetOwnQth();
        string call = App.Services.Hub.Settings.Get("station.call", "NOCALL");
        string filter = AprsIsScopeFilter.Compose(scope, qth?.Lat, qth?.Lon, call);
        IsFilterPreviewText.Text = TrFmt("Setup.Internet.FilterPreview", filter);
    }

    /// <summary>
    /// Failures are logged and, if the Hamlib status label exists, shown there. They are not
    /// rethrown, so the caller's save flow goes on after a failed live apply.
    /// </summary>
    private async Task ApplyLiveSettingsAfterSaveAsync()
    {
        try
        {
            await App.Services.Hub.ApplyLiveSettingsAsync();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Setup.Apply", ex);
            if (HamlibStatusText is not null)
                HamlibStatusText.Text = TrFmt("Setup.Apply.Failed", ex.Message);
        }
    }

    /// <summary>
    /// _loadingAudio stays true while both lists are rebuilt, so MaybeHintAudioDevices does not
    /// change the selections halfway through. Each list starts with a "default" entry for the
    /// system device, and the saved value is selected with SelectByTag's add flag set.
    /// </summary>
    private void PopulateAudioDevices(string? selectedIn, string? selectedOut)
    {
        _loadingAudio = true;
        AudioInBox.Items.Clear();
        AudioInBox.Items.Add(NewItem(Tr("Setup.Common.SystemDefault"), "default"));
        foreach (var d in AudioDeviceEnumerator.ListInputDevices())
            AudioInBox.Items.Add(NewItem(d.DisplayLabel, d.SettingValue));
        SelectByTag(AudioInBox, selectedIn, true);

        AudioOutBox.Items.Clear();
        AudioOutBox.Items.Add(NewItem(Tr("Setup.Common.SystemDefault"), "default"));
        foreach (var d in AudioDeviceEnumerator.ListOutputDevices())
            AudioOutBox.Items.Add(NewItem(d.DisplayLabel, d.SettingValue));
        SelectByTag(AudioOutBox, selectedOut, true);
        _loadingAudio = false;
    }

    /// <summary>
    /// The "custom" entry always comes first, followed by each catalog preset with its translated
    /// label. The saved id is normalized before it is selected. The finally block clears the guard
    /// even if filling throws, so later user changes still reach SoundInterface_Changed.
    /// </summary>
    private void PopulateSoundInterface(string? presetId)
    {
        if (SoundInterfaceBox is null) return;

        _loadingInterface = true;
        try
        {
            SoundInterfaceBox.Items.Clear();
            SoundInterfaceBox.Items.Add(NewItem(Tr("Setup.Sound.Interface.Custom"), "custom"));
            foreach (var p in SoundInterfaceCatalog.All)
                SoundInterfaceBox.Items.Add(NewItem(Tr(p.DisplayKey), p.Id));

            SelectByTag(SoundInterfaceBox, SoundInterfaceCatalog.NormalizePresetId(presetId), true);
            // This runs inside the guard, so help text and panel layout match the restored preset
            // without any PTT or audio defaults being applied.
            UpdateSoundInterfaceHelp();
        }
        finally
        {
            _loadingInterface = false;
        }
    }

    /// <summary>
    /// Help and layout refresh on every user change. PTT and audio defaults are applied only when
    /// Find yields a preset, so choosing an entry without one leaves the current PTT and device
    /// picks alone.
    /// </summary>
    private void SoundInterface_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingInterface || SoundInterfaceBox is null) return;
        UpdateSoundInterfaceHelp();

        var preset = SoundInterfaceCatalog.Find(TagOf(SoundInterfaceBox));
        if (preset == null) return;

        ApplyPttFromPreset(preset);
        MaybeHintAudioDevices(preset);
    }

    /// <summary>
    /// CAT is always cleared. DTR, RTS or VOX is checked to match the preset's DefaultPtt, and any
    /// other kind leaves all four unchecked. The port pickers are enabled only when the preset
    /// needs a COM port.
    /// </summary>
    private void ApplyPttFromPreset(SoundInterfacePreset preset)
    {
        if (PttVox == null) return;

        PttCat!.IsChecked = false;
        PttDtr!.IsChecked = preset.DefaultPtt == SoundInterfacePttKind.Dtr;
        PttRts!.IsChecked = preset.DefaultPtt == SoundInterfacePttKind.Rts;
        PttVox.IsChecked = preset.DefaultPtt == SoundInterfacePttKind.Vox;

        if (PttPortBox != null)
            PttPortBox.IsEnabled = preset.RequiresComPort;
        if (InterfacePttPortBox != null)
            InterfacePttPortBox.IsEnabled = preset.RequiresComPort;

        // The guard stops InterfacePttLine_Checked from treating these code-set toggles as user
        // input. The earlier flag value is restored, not simply cleared. In the interface panel
        // RTS is checked for every non-DTR default, so a VOX preset shows RTS there.
        bool wasLoading = _loadingInterface;
        _loadingInterface = true;
        if (InterfacePttDtr != null)
            InterfacePttDtr.IsChecked = preset.DefaultPtt == SoundInterfacePttKind.Dtr;
        if (InterfacePttRts != null)
            InterfacePttRts.IsChecked = preset.DefaultPtt != SoundInterfacePttKind.Dtr;
        _loadingInterface = wasLoading;

        ResetTestButtons();
    }

    /// <summary>
    /// A user pick of the DTR/RTS line in the interface panel is mirrored onto the global PTT
    /// options. DTR wins if its box is checked, otherwise RTS is used, and CAT and VOX are cleared.
    /// A PTT left keyed by a test is released first, and both port pickers are enabled because
    /// either line needs a serial port.
    /// </summary>
    private void InterfacePttLine_Checked(object? sender, RoutedEventArgs e)
    {
        if (_loadingInterface || InterfacePttRts == null) return;
        if (_pttKeyed)
            StopTestPttAsync(Tr("Setup.Radio.PttReleased"));

        bool dtr = InterfacePttDtr?.IsChecked == true;
        if (PttCat != null) PttCat.IsChecked = false;
        if (PttVox != null) PttVox.IsChecked = false;
        if (PttDtr != null) PttDtr.IsChecked = dtr;
        if (PttRts != null) PttRts.IsChecked = !dtr;
        if (PttPortBox != null) PttPortBox.IsEnabled = true;
        if (InterfacePttPortBox != null) InterfacePttPortBox.IsEnabled = true;

        ResetTestButtons();
    }

    /// <summary>
    /// Nothing is hinted while the audio lists are being rebuilt, or when the preset lists no
    /// device-name hints.
    /// </summary>
    private void MaybeHintAudioDevices(SoundInterfacePreset preset)
    {
        if (_loadingAudio || AudioInBox == null || AudioOutBox == null) return;
        if (preset.AudioNameHints.Count == 0) return;

        HintAudioBox(AudioInBox, preset);
        HintAudioBox(AudioOutBox, preset);
    }

    /// <summary>
    /// The selection moves only when the box has no tag or is on "default". Any specific device is
    /// kept, whether or not it matches the hints, since the second check also returns for every
    /// non-default value. With "default" selected, the first item whose tag matches a hint is
    /// chosen. If none match, the selection stays as it was.
    /// </summary>
    private void HintAudioBox(ComboBox box, SoundInterfacePreset preset)
    {
        string? cur = TagOf(box);
        if (!string.IsNullOrWhiteSpace(cur) && !cur!.Equals("default", StringComparison.OrdinalIgnoreCase)
            && SoundInterfaceCatalog.MatchesAudioName(preset, cur))
            return;
        if (!string.IsNullOrWhiteSpace(cur) && !cur!.Equals("default", StringComparison.OrdinalIgnoreCase))
            return;

        foreach (var o in box.Items)
        {
            if (o is not ComboBoxItem it) continue;
            if (SoundInterfaceCatalog.MatchesAudioName(preset, it.Tag?.ToString()))
            {
                box.SelectedItem = it;
                return;
            }
        }
    }

    /// <summary>
    /// With no matching preset, the custom help key is used. Then the panel layout is refreshed,
    /// because visibility depends on the preset.
    /// </summary>
    private void UpdateSoundInterfaceHelp()
    {
        var preset = SoundInterfaceCatalog.Find(TagOf(SoundInterfaceBox));
        if (SoundInterfaceHelpText != null)
            SoundInterfaceHelpText.Text = Tr(preset?.HelpKey ?? "Setup.Sound.Interface.Help.Custom");
        UpdateInterfaceLayout();
    }

    /// <summary>
    /// The radio panel, the interface setup panel and the global PTT note show only when the TNC
    /// type is a soundcard TNC, and also depend on the layout flags. The SignaLink hint, COM panel
    /// and line-pick panel follow the layout flags alone.
    /// </summary>
    private void UpdateInterfaceLayout()
    {
        var layout = CurrentInterfaceLayout();
        bool soundcard = SoundInterfaceCatalog.IsSoundcardTnc(TagOf(TncTypeBox));

        if (RadioPanel != null)
            RadioPanel.IsVisible = soundcard && !layout.HideRadioCat;
        if (InterfaceSetupPanel != null)
            InterfaceSetupPanel.IsVisible = soundcard && layout.ShowInterfacePanel;
        if (SignaLinkHintText != null)
            SignaLinkHintText.IsVisible = layout.ShowSignaLinkHint;
        if (InterfaceComPanel != null)
            InterfaceComPanel.IsVisible = layout.ShowInterfaceComPort;
        if (InterfacePttLinePanel != null)
            InterfacePttLinePanel.IsVisible = layout.ShowInterfacePttLinePick;
        if (SoundPttBelowText != null)
            SoundPttBelowText.IsVisible = soundcard && !layout.HideGlobalPttType;
        if (InterfacePttPortHelpText != null)
            InterfacePttPortHelpText.Text = Tr(layout.ShowInterfacePttLinePick
                ? "Setup.Sound.Interface.PttPortHelp.Generic"
                : "Setup.Sound.Interface.PttPortHelp");
    }

    /// <summary>
    /// The PTT spec string is decoded into a mode and an optional port, without regard to case. A
    /// spec starting with HAMLIB or OMNIRIG means CAT with no port. "COM3 DTR" means DTR on "COM3",
    /// because [..^4] drops the four characters " DTR"; " RTS" works the same way. Anything else,
    /// including an empty string, means VOX.
    /// </summary>
    private void PopulatePttMethod(string spec)
    {
        var ports = SerialPortEnumerator.List(false);
        FillPttPortBox(PttPortBox, ports);
        FillPttPortBox(InterfacePttPortBox, ports);

        string mode;
        string? port = null;
        if (spec.StartsWith("HAMLIB", StringComparison.OrdinalIgnoreCase)
            || spec.StartsWith("OMNIRIG", StringComparison.OrdinalIgnoreCase))
            mode = "CAT";
        else if (spec.EndsWith(" DTR", StringComparison.OrdinalIgnoreCase))
        {
            mode = "DTR";
            port = spec[..^4];
        }
        else if (spec.EndsWith(" RTS", StringComparison.OrdinalIgnoreCase))
        {
            mode = "RTS";
            port = spec[..^4];
        }
        else
            mode = "VOX";

        // With no port in the spec, both pickers fall back to their first entry. That entry may be
        // the "no COM ports" placeholder with an empty tag.
        if (!string.IsNullOrWhiteSpace(port))
        {
            string p = port!.Trim();
            SelectByTag(PttPortBox, p, true);
            if (InterfacePttPortBox != null)
                SelectByTag(InterfacePttPortBox, p, true);
        }
        else
        {
            if (PttPortBox.ItemCount > 0) PttPortBox.SelectedIndex = 0;
            if (InterfacePttPortBox is { ItemCount: > 0 }) InterfacePttPortBox.SelectedIndex = 0;
        }

        // These four checks are set directly, and PttPortBox is used without a null test here,
        // unlike the interface-panel controls.
        PttVox!.IsChecked = mode == "VOX";
        PttCat!.IsChecked = mode == "CAT";
        PttDtr!.IsChecked = mode == "DTR";
        PttRts!.IsChecked = mode == "RTS";
        PttPortBox.IsEnabled = mode is "DTR" or "RTS";
        if (InterfacePttPortBox != null)
            InterfacePttPortBox.IsEnabled = mode is "DTR" or "RTS";
        // The same guard-and-restore pattern as ApplyPttFromPreset keeps InterfacePttLine_Checked
        // from overwriting the mode just decoded. Every mode except DTR shows RTS in the interface
        // panel.
        bool wasLoading = _loadingInterface;
        _loadingInterface = true;
        if (InterfacePttDtr != null)
            InterfacePttDtr.IsChecked = mode == "DTR";
        if (InterfacePttRts != null)
            InterfacePttRts.IsChecked = mode != "DTR";
        _loadingInterface = wasLoading;
    }

    /// <summary>
    /// An empty port list gives one placeholder entry with an empty tag, so the box is never blank.
    /// </summary>
    private void FillPttPortBox(ComboBox? box, IReadOnlyList<string> ports)
    {
        if (box == null) return;
        box.Items.Clear();
        if (ports.Count == 0)
            box.Items.Add(NewItem(Tr("Setup.Common.NoComPorts"), ""));
        foreach (var p in ports)
            box.Items.Add(NewItem(p, p));
    }

    private void PopulateComPorts(ComboBox box, string? selected, bool addCatalogDefaults = false)
    {
        box.Items.Clear();
        IReadOnlyList<string> ports = SerialPortEnumerator.List(addCatalogDefaults);
        // When no ports are found, the placeholder carries the saved value as its tag, so that
        // value stays selectable and is kept on save.
        if (ports.Count == 0) box.Items.Add(NewItem(Tr("Setup.Common.NoPorts"), selected));
        foreach (var p in ports) box.Items.Add(NewItem(p, p));
        // The saved port is usually cu.*: prefer the matching cu.* in the list
        SelectByTag(box, SerialPortEnumerator.PreferCalloutDevice(selected), true);
    }

    private void PopulateGpsPorts(ComboBox box, string? selected)
    {
        box.Items.Clear();
        // The leading entry has an empty tag, which stands for no GPS port. RefreshGpsStatus then
        // reports Off.
        box.Items.Add(NewItem(Tr("Setup.Gps.PortNone"), ""));
        foreach (var p in SerialPortEnumerator.List(includeBluetooth: false))
            box.Items.Add(NewItem(p, p));
        SelectByTag(box, SerialPortEnumerator.PreferCalloutDevice(selected), true);
    }

    private void GpsEnable_Changed(object? sender, RoutedEventArgs e)
    {
        UpdateGpsPanelEnabled();
        RefreshGpsStatus();
    }

    private void UpdateGpsPanelEnabled()
    {
        bool on = GpsEnableBox?.IsChecked == true;
        if (GpsPortBox is not null) GpsPortBox.IsEnabled = on;
        if (GpsBaudBox is not null) GpsBaudBox.IsEnabled = on;
    }

    /// <summary>
    /// Status is decided in this order: an unchecked enable box gives Off. With no reader, the
    /// status is Off if no port is chosen, otherwise Disconnected. A running reader is then
    /// described by its state. The port shown is the reader's own port, falling back to the
    /// selected tag.
    /// </summary>
    private void RefreshGpsStatus()
    {
        if (GpsStatusText is null) return;
        if (GpsEnableBox?.IsChecked != true)
        {
            GpsStatusText.Text = Tr("Setup.Gps.Status.Off");
            return;
        }

        var reader = App.Services.Hub.Gps;
        string port = reader?.PortName ?? (TagOf(GpsPortBox) ?? "");
        if (reader is null)
        {
            GpsStatusText.Text = string.IsNullOrWhiteSpace(port)
                ? Tr("Setup.Gps.Status.Off") : TrFmt("Setup.Gps.Status.Disconnected", port);
            return;
        }

        // The guarded Open arm must come before the plain Open arm, so that a fix is shown with
        // position. Position uses five decimals, speed one decimal, and a dash when the satellite
        // count is null. The invariant culture keeps a dot as the decimal mark.
        GpsStatusText.Text = reader.State switch
        {
            GpsReaderState.Connecting => TrFmt("Setup.Gps.Status.Connecting", port),
            GpsReaderState.Open when reader.Latest is { HasFix: true } f =>
                TrFmt("Setup.Gps.Status.Fix",
                    f.Latitude.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture),
                    f.Longitude.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture),
                    f.SpeedKmh.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                    f.Satellites?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"),
            GpsReaderState.Open or GpsReaderState.Connected => TrFmt("Setup.Gps.Status.NoFix", port),
            GpsReaderState.Failed => TrFmt("Setup.Gps.Status.Disconnected", port),
            _ => Tr("Setup.Gps.Status.Off")
        };
    }

    /// <summary>
    /// Each entry's label and tag are the same string.
    /// </summary>
    private static void FillOptions(ComboBox box, IEnumerable<string> values, string? selected)
    {
        box.Items.Clear();
        foreach (var v in values) box.Items.Add(NewItem(v, v));
        SelectByTag(box, selected, add: true);
    }

    /// Like <see cref="FillOptions"/>, but with a plain-text label per entry (Tag = technical value).
    private static void FillTaggedOptions(
        ComboBox box, IEnumerable<(string Text, string Value)> values, string? selected)
    {
        box.Items.Clear();
        foreach (var (text, value) in values) box.Items.Add(NewItem(text, value));
        SelectByTag(box, selected, add: true);
    }

    /// <summary>
    /// The mode is applied to the map service at once, without a Save step, with "auto" as the
    /// fallback. The estimate is redone because the download button is disabled when the mode is
    /// Off.
    /// </summary>
    private void OfflineMode_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingOffline || OfflineModeBox is null) return;
        App.Services.Maps.Mode = MapOfflineModeParser.Parse(TagOf(OfflineModeBox) ?? "auto");
        UpdateOfflineEstimate();
    }

    private void OfflinePackParams_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingOffline || OfflineEstimateText is null) return;
        UpdateOfflineEstimate();
    }

    /// <summary>
    /// Station coordinates are required. Without them the download button is disabled. The radius
    /// defaults to 50 km and the zooms to the TileMath pack defaults when a box has no usable tag.
    /// The button is enabled only if the plan is within the safety cap, no pack is running and the
    /// mode is not Off.
    /// </summary>
    private void UpdateOfflineEstimate()
    {
        if (OfflineEstimateText is null) return;
        double lat, lon;
        var pos = StationLatLon();
        if (pos is { } p) { lat = p.Lat; lon = p.Lon; }
        else
        {
            OfflineEstimateText.Text = Tr("Setup.Offline.SetCoordinates");
            if (OfflineDownloadButton is not null) OfflineDownloadButton.IsEnabled = false;
            return;
        }
        int rKm = ParseTagInt(OfflineRadiusBox, 50);
        int zmin = ParseTagInt(OfflineMinZoomBox, TileMath.DefaultPackMinZoom);
        int zmax = ParseTagInt(OfflineMaxZoomBox, TileMath.DefaultPackMaxZoom);
        var plan = TileMath.PlanRadius(lat, lon, rKm, zmin, zmax, TileMath.SafetyTileCap);
        string size = FormatBytes(plan.EstimatedBytes);
        string centerText = lat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + ", " +
                            lon.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        if (plan.ExceedsSafetyCap)
            OfflineEstimateText.Text = TrFmt("Setup.Offline.TooLarge", plan.TileCount, size, centerText, plan.SafetyCap);
        else
            OfflineEstimateText.Text = TrFmt("Setup.Offline.AboutTiles", plan.TileCount, size, centerText);
        if (OfflineDownloadButton is not null)
            OfflineDownloadButton.IsEnabled =
                !plan.ExceedsSafetyCap && !App.Services.Maps.IsPackRunning && App.Services.Maps.Mode != MapOfflineMode.Off;
    }

    /// <summary>
    /// The plan is rebuilt from the current boxes and checked against the cap again, rather than
    /// relying on the button's enabled state.
    /// </summary>
    private async void OfflineDownload_Click(object? sender, RoutedEventArgs e)
    {
        if (OfflinePackStatusText is null) return;
        double lat, lon;
        var pos = StationLatLon();
        if (pos is { } p) { lat = p.Lat; lon = p.Lon; }
        else
        {
            OfflinePackStatusText.Text = Tr("Setup.Offline.SetCoordinates");
            return;
        }

        int rKm = ParseTagInt(OfflineRadiusBox, 50);
        int zmin = ParseTagInt(OfflineMinZoomBox, TileMath.DefaultPackMinZoom);
        int zmax = ParseTagInt(OfflineMaxZoomBox, TileMath.DefaultPackMaxZoom);
        var plan = TileMath.PlanRadius(lat, lon, rKm, zmin, zmax, TileMath.SafetyTileCap);
        if (plan.ExceedsSafetyCap)
        {
            OfflinePackStatusText.Text = TrFmt("Setup.Offline.TooLarge2", plan.TileCount, plan.SafetyCap);
            return;
        }

        // Without a hosting Window, the URL stays empty and the method returns. The same happens
        // when the dialog returns an empty or blank choice.
        var owner = TopLevel.GetTopLevel(this) as Window;
        string url = "";
        if (owner is not null)
        {
            var sources = MapTiles.ListProviders();
            url = await ChoiceDialog.ShowAsync(owner,
                      Tr("Setup.Offline.DialogTitle"),
                      TrFmt("Setup.Offline.DialogText", plan.TileCount, FormatBytes(plan.EstimatedBytes)),
                      sources.Select(s => s.Url).ToList());
        }
        if (string.IsNullOrWhiteSpace(url)) return;
        MapTiles.SetBackdrop(url);

        OfflinePackStatusText.Text = TrFmt("Setup.Offline.DownloadStarting", plan.TileCount);
        // Progress<T> posts reports to the synchronization context captured when it is built.
        // Since it is created here on the UI thread, ApplyPackProgress can update the controls
        // directly.
        await App.Services.Maps.PackRegionAsync(lat, lon, rKm, zmin, zmax,
            urlTemplate: url,
            progress: new Progress<PackProgress>(ApplyPackProgress));
        RefreshOfflineStatus();
    }

    private void OfflineCancel_Click(object? sender, RoutedEventArgs e)
        => App.Services.Maps.CancelPack();


    /// <summary>
    /// The disk cache is cleared before the in-memory tiles. If either throws, the exception
    /// message is shown instead. Status and estimate are refreshed in both cases so the size and
    /// buttons match the new cache.
    /// </summary>
    private void OfflineClear_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            App.Services.Maps.ClearCache();
            MapTiles.ClearMemory();
            OfflinePackStatusText.Text = Tr("Setup.Offline.CacheCleared");
            OfflinePackBar.Value = 0;
        }
        catch (Exception ex)
        {
            OfflinePackStatusText.Text = ex.Message;
        }
        RefreshOfflineStatus();
        UpdateOfflineEstimate();
    }

    /// <summary>
    /// Shows the cache size and root, then replays the last pack's progress so the bar survives the
    /// view being reloaded. Cancel is enabled only while a pack runs and Clear only when none does.
    /// The download rule must match UpdateOfflineEstimate.
    /// </summary>
    private void RefreshOfflineStatus()
    {
        if (OfflineCacheSizeText is null) return;
        var maps = App.Services.Maps;
        OfflineCacheSizeText.Text = TrFmt("Setup.Offline.CacheSize", FormatBytes(maps.CacheBytes()), maps.Cache.Root);
        ApplyPackProgress(maps.LastPack);
        bool run = maps.IsPackRunning;
        OfflineCancelButton.IsEnabled = run;
        OfflineClearButton.IsEnabled = !run;
        double lat, lon;
        var pos = StationLatLon();
        if (pos is { } p) { lat = p.Lat; lon = p.Lon; }
        else { OfflineDownloadButton.IsEnabled = false; return; }
        var plan = TileMath.PlanRadius(lat, lon,
            ParseTagInt(OfflineRadiusBox, 50),
            ParseTagInt(OfflineMinZoomBox, TileMath.DefaultPackMinZoom),
            ParseTagInt(OfflineMaxZoomBox, TileMath.DefaultPackMaxZoom),
            TileMath.SafetyTileCap);
        OfflineDownloadButton.IsEnabled = !run && !plan.ExceedsSafetyCap && maps.Mode != MapOfflineMode.Off;
    }

    private void ApplyPackProgress(PackProgress p)
    {
        if (OfflinePackBar is null) return;
        // A floor of 1 keeps the bar's Maximum above zero when a pack has no tiles.
        OfflinePackBar.Maximum = Math.Max(1, p.Total);
        OfflinePackBar.Value = p.Done;
        // A pristine idle report resets only the bar and leaves the status text unchanged.
        if (p.Status == "idle" && p.Total == 0 && string.IsNullOrEmpty(p.Message)) return;
        // For example, Done 250 of Total 1000 gives 25.0 percent. A Total of 0 gives 0, so there
        // is no division by zero.
        double pct = p.Total > 0 ? 100.0 * p.Done / p.Total : 0;
        // "running" always uses the formatted progress line and ignores Message. For end states a
        // service Message takes priority over the translated default. An unknown status with no
        // Message keeps the current text.
        OfflinePackStatusText.Text = p.Status switch
        {
            "running" => TrFmt("Setup.Offline.Progress", p.Done, p.Total, pct, p.SkippedCached, p.Failed),
            "complete" => p.Message ?? Tr("Setup.Offline.Complete"),
            "cancelled" => p.Message ?? Tr("Setup.Offline.Cancelled"),
            "failed" => p.Message ?? Tr("Setup.Offline.Failed"),
            "refused" => p.Message ?? Tr("Setup.Offline.Refused"),
            "blocked" => p.Message ?? Tr("Setup.Offline.Blocked"),
            "interrupted" => p.Message ?? Tr("Setup.Offline.Interrupted"),
            _ => p.Message ?? OfflinePackStatusText.Text
        };
    }

    /// <summary>
    /// Both saved coordinates must parse, and an empty setting counts as missing. If either fails,
    /// the result is null, and callers treat that as "set coordinates first".
    /// </summary>
    private (double Lat, double Lon)? StationLatLon()
    {
        var s = App.Services.Hub.Settings;
        if (GeoFormat.TryParseValue(s.Get("station.lat", ""), out var lat)
            && GeoFormat.TryParseValue(s.Get("station.lon", ""), out var lon))
            return (lat, lon);
        return null;
    }
}
