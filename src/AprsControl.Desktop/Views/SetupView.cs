/*
 * Turns the radio-profile controls and save buttons of the setup screen into writes to the hub's
 * settings store. PersistRadioSettings is the shared first step. It checks for port conflicts and,
 * only when there are none, writes the TNC, soundcard, VARA and CAT keys. Profile switching,
 * save-as, update and the main Save all call it first and stop if it returns a message. Profile
 * changes then go through RadioProfileStore and notify the hub that the list changed. Saves finish
 * with ApplyLiveSettingsAfterSaveAsync so the running services pick up the new values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AprsControl.Core.Aprs;
using AprsControl.Core.Kenwood;
using AprsControl.Core.Maps;
using AprsControl.Core.Tnc;
using AprsControl.Hardware.Tnc;
using AprsControl.Hardware.Cat;
using AprsControl.Hardware.Soundmodem;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class SetupView : UserControl
{

    private void SetProfileStatus(string text)
    {
        // The status control may be null, and in that case the message is simply dropped.
        if (RadioProfileStatus is not null) RadioProfileStatus.Text = text;
    }

    /// <summary>
    /// Writes the current form to settings before switching, so edits made under the old profile
    /// are stored first. A port conflict cancels the switch.
    /// </summary>
    private async void RadioProfile_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Selection events raised while the combo is being filled are ignored here.
        if (_loadingProfiles) return;
        var newId = TagOf(RadioProfileBox);
        if (string.IsNullOrWhiteSpace(newId)) return;

        var store = Profiles();
        // Picking the already active profile (ids compared case-insensitively) is treated as no
        // change.
        if (string.Equals(newId, store.ActiveId, StringComparison.OrdinalIgnoreCase))
            return; // list reload - not a real change

        var conflict = PersistRadioSettings();
        if (conflict is not null)
        {
            ShowRadioConflict(conflict);
            // The combo is rebuilt from the store after the refused switch.
            LoadRadioProfileCombo();
            return;
        }

        var target = store.Get(newId);
        // The selected id may no longer exist in the store, and then the combo is rebuilt without
        // switching.
        if (target is null)
        {
            LoadRadioProfileCombo();
            return;
        }

        // The status is shown before the await. Reload runs whether or not the switch succeeded,
        // and a false result replaces the status with the busy message.
        SetProfileStatus(TrFmt("Setup.RadioProfile.Switched", target.Name));
        var ok = await App.Services.Hub.SwitchRadioProfileAsync(newId);
        Reload();
        if (!ok)
            SetProfileStatus(Tr("Setup.RadioProfile.Busy"));
    }

    /// <summary>
    /// Persists the form first so the new profile is created from the current values. The limit of
    /// 12 profiles is checked before the name prompt opens.
    /// </summary>
    private async void RadioProfileSaveAs_Click(object? sender, RoutedEventArgs e)
    {
        var conflict = PersistRadioSettings();
        if (conflict is not null)
        {
            ShowRadioConflict(conflict);
            return;
        }

        var store = Profiles();
        if (store.List().Count >= 12)
        {
            SetProfileStatus(TrFmt("Setup.RadioProfile.Max", 12));
            return;
        }

        // The name dialog needs an owning Window, so nothing happens if this view is not hosted in
        // one.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var suggested = RadioProfileStore.SuggestName(App.Services.Hub.Settings);
        var name = await PromptProfileNameAsync(owner, suggested);
        // A null name means the dialog was closed without Save. A blank name means Save was
        // pressed with an empty field.
        if (name == null) return;
        if (string.IsNullOrWhiteSpace(name))
        {
            SetProfileStatus(Tr("Setup.RadioProfile.NeedName"));
            return;
        }

        try
        {
            // Any InvalidOperationException from Create has its message shown as the status
            // instead of propagating.
            var created = store.Create(name);
            LoadRadioProfileCombo();
            App.Services.Hub.NotifyRadioProfilesChanged();
            SetProfileStatus(TrFmt("Setup.RadioProfile.Saved", created.Name));
        }
        catch (InvalidOperationException ex)
        {
            SetProfileStatus(ex.Message);
        }
    }

    /// <summary>
    /// Overwrites the active profile with the current form. It requires an active profile and
    /// refuses on a port conflict, just as the other profile actions do.
    /// </summary>
    private async void RadioProfileUpdate_Click(object? sender, RoutedEventArgs e)
    {
        var store = Profiles();
        if (store.ActiveId is null)
        {
            SetProfileStatus(Tr("Setup.RadioProfile.NeedProfile"));
            return;
        }

        var conflict = PersistRadioSettings();
        if (conflict is not null)
        {
            ShowRadioConflict(conflict);
            return;
        }

        try
        {
            var updated = store.Update(store.ActiveId);
            LoadRadioProfileCombo();
            App.Services.Hub.NotifyRadioProfilesChanged();
            SetProfileStatus(TrFmt("Setup.RadioProfile.Updated", updated.Name));
            // This is awaited inside the try, so an InvalidOperationException raised while
            // applying live settings is also shown as status.
            await ApplyLiveSettingsAfterSaveAsync();
        }
        catch (InvalidOperationException ex)
        {
            SetProfileStatus(ex.Message);
        }
    }

    /// <summary>
    /// Deletes the profile selected in the combo, which may differ from the active one. It does not
    /// persist the form first.
    /// </summary>
    private async void RadioProfileDelete_Click(object? sender, RoutedEventArgs e)
    {
        var id = TagOf(RadioProfileBox);
        var store = Profiles();
        var profile = store.Get(id);
        if (profile is null)
        {
            SetProfileStatus(Tr("Setup.RadioProfile.NeedProfile"));
            return;
        }

        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // Deletion happens only when the user confirms with the Delete button.
        if (!await ConfirmAsync(owner, TrFmt("Setup.RadioProfile.DeleteConfirm", profile.Name)))
            return;

        store.Delete(profile.Id);
        LoadRadioProfileCombo();
        App.Services.Hub.NotifyRadioProfilesChanged();
        SetProfileStatus(TrFmt("Setup.RadioProfile.Deleted", profile.Name));
    }

    /// <summary>
    /// Returns null when the dialog is closed by Cancel or the window frame. On Save it returns the
    /// trimmed text, which may be empty.
    /// </summary>
    private static async Task<string?> PromptProfileNameAsync(Window owner, string suggested)
    {
        string? result = null;

        var box = new TextBox
        {
            Text = suggested,
            Watermark = App.Tr(OperatingSystem.IsWindows()
                ? "Setup.RadioProfile.NameWatermark"
                : "Setup.RadioProfile.NameWatermark.Unix")
        };
        var dialog = new Window
        {
            Title = App.Tr("Setup.RadioProfile.NameTitle"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        ShellDialog.LimitToWorkArea(dialog);
        var cancel = new Button { Content = App.Tr("Common.Cancel") };
        cancel.Click += (_, _) => dialog.Close();
        var ok = new Button { Classes = { "primary" }, Content = App.Tr("Common.Save") };
        ok.Click += (_, _) =>
        {
            // The result is written by the closure before Close, so it is already set when
            // ShowDialog completes.
            result = box.Text?.Trim() ?? "";
            dialog.Close();
        };

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = App.Tr("Setup.RadioProfile.NameLabel"), Classes = { "label" } },
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 14, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, ok },
                },
            },
        };
        // Awaiting ShowDialog blocks this method until the dialog closes. The captured result is
        // read only after that.
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Returns true only when the Delete button was clicked. Closing the window any other way
    /// returns false.
    /// </summary>
    private static async Task<bool> ConfirmAsync(Window owner, string body)
    {
        var ok = false;
        var dialog = new Window
        {
            Title = App.Tr("Setup.RadioProfile.Delete"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        ShellDialog.LimitToWorkArea(dialog);
        var cancel = new Button { Content = App.Tr("Common.Cancel") };
        cancel.Click += (_, _) => dialog.Close();
        var yes = new Button { Classes = { "primary" }, Content = App.Tr("Setup.RadioProfile.Delete") };
        yes.Click += (_, _) =>
        {
            ok = true;
            dialog.Close();
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 14, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, yes },
                },
            },
        };
        await dialog.ShowDialog(owner);
        return ok;
    }

    /// <summary>
    /// Writes the active form to settings. Returns a message on a port conflict,
    /// otherwise null.
    /// </summary>
    private string? PersistRadioSettings()
    {
        var s = App.Services.Hub.Settings;
        // With no TNC type selected, "none" is written, so none of the type-specific cases below
        // run.
        var type = TagOf(TncTypeBox) ?? "none";

        // The cross-profile check runs before anything is written. Any conflict therefore leaves
        // the settings exactly as they were.
        var conflictProfiles = AprsControl.Services.RadioProfileStore.ConflictsWithOtherProfile(
            s, type,
            TagOf(SerialKissPortBox), TagOf(KenwoodModelBox), TagOf(SerialBox),
            TagOf(RadtelSerialBox), TagOf(CatSerialBox));
        if (conflictProfiles is not null) return conflictProfiles;

        // The CAT serial port is compared with the port the chosen TNC type uses. That is the
        // Kenwood port for kenwood, the Radtel port for radtel-rt950, and the serial KISS port for
        // every other type.
        var catConflict = AprsControl.Hardware.Cat.HamlibConfigurationValidator.ValidatePortConflict(
            CurrentPttMethod() == "CAT",
            TagOf(CatSerialBox), type,
            type == "kenwood" ? TagOf(SerialBox)
            : type == "radtel-rt950" ? TagOf(RadtelSerialBox)
            : TagOf(SerialKissPortBox));
        if (catConflict is not null) return catConflict;

        s.Set("tnc.type", type);
        var audioIn = TagOf(AudioInBox) ?? "default";
        var audioOut = TagOf(AudioOutBox) ?? "default";
        s.Set("soundcard.audio_in", audioIn);
        s.Set("soundcard.audio_out", audioOut);
        // The legacy single audio key mirrors the output device.
        s.Set("soundcard.audio", audioOut);
        s.Set("soundcard.ptt", BuildPttSpec());
        s.Set("soundcard.interface_preset", AprsControl.Hardware.Soundmodem.SoundInterfaceCatalog.NormalizePresetId(
            TagOf(SoundInterfaceBox)));
        s.Set("soundcard.kiss_port", "18501"); // internal KISS port - the user does not change it
        // The embedded soundmodem is always marked as managed.
        s.SetBool("soundcard.managed", true);
        // KISS timing values are stored as trimmed text with no numeric check here, so an empty
        // field stores an empty string.
        s.Set("soundcard.kiss_txdelay", (ScKissTxDelayBox.Text ?? "").Trim());
        s.Set("soundcard.kiss_persist", (ScKissPersistBox.Text ?? "").Trim());
        s.Set("soundcard.kiss_slottime", (ScKissSlotTimeBox.Text ?? "").Trim());
        s.Set("soundcard.kiss_txtail", (ScKissTxTailBox.Text ?? "").Trim());
        s.SetBool("soundcard.kiss_fullduplex", ScKissFullDuplexBox.IsChecked == true);

        var kenwoodModel = TagOf(KenwoodModelBox);
        // A blank Kenwood model leaves the previously stored model in place.
        if (!string.IsNullOrWhiteSpace(kenwoodModel))
            s.Set("tnc.kenwood_model", kenwoodModel);

        // RF: for VARA, the baud rate is derived from the profile below.
        if (!VaraModem.IsVaraType(type))
            s.Set("rf.baud", TagOf(RfBaudBox) ?? "1200");
        // Only the keys of the selected type are written. Keys belonging to other types keep their
        // earlier values.
        switch (type)
        {
            case "kenwood":
                s.Set("tnc.serial", SerialPortEnumerator.PreferCalloutDevice(TagOf(SerialBox) ?? "COM3"));
                s.Set("tnc.baud", TagOf(BaudBox) ?? "9600");
                s.Set("tnc.freq_hz", TagOf(KenwoodFreqBox) ?? "144390000");
                s.SetBool("tnc.kenwood_9600", Kenwood9600Box.IsChecked == true);
                break;
            case "radtel-rt950":
                s.Set("tnc.serial", TagOf(RadtelSerialBox) ?? "COM3");
                s.Set("tnc.baud", TagOf(RadtelBaudBox) ?? 115200.ToString());
                s.Set("tnc.link", TagOf(RadtelLinkBox) ?? "serial");
                s.Set("tnc.ble_address", RadtelBleAddressBox.Text?.Trim() ?? "");
                break;
            case "direwolf-agw":
                var agwHost = (AgwHostBox?.Text ?? "").Trim();
                // A blank AGW host falls back to the loopback address.
                if (string.IsNullOrWhiteSpace(agwHost)) agwHost = "127.0.0.1";
                s.Set("tnc.host", agwHost);
                s.Set("tnc.agw_port", TagOf(AgwPortBox) ?? "8000");
                break;
            case "soundcard":
            case "direwolf":
                // Fixed TCP port (18501); the user does not change it.
                s.Set("tnc.host", "127.0.0.1");
                s.Set("tnc.port", 18501.ToString());
                break;
            case "direwolf-kiss":
                s.Set("tnc.host", "127.0.0.1");
                s.Set("tnc.port", TagOf(NetKissPortBox) ?? "8001");
                break;
            case "vara-fm":
            case "vara-hf":
                // A blank VARA host falls back to loopback. The profile is normalized for the
                // chosen VARA kind before use.
                var varaHost = (VaraHostBox.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(varaHost)) varaHost = "127.0.0.1";
                var varaKissPort = TagOf(VaraKissPortBox) ?? 8100.ToString();
                var varaTnc = AprsControl.Core.Tnc.TncKindParser.Parse(type);
                var varaProfile = AprsControl.Core.Tnc.VaraModem.NormalizeProfile(varaTnc, TagOf(VaraProfileBox));
                s.Set("vara.host", varaHost);
                s.Set("vara.kiss_port", varaKissPort);
                s.SetBool("vara.managed", VaraManagedBox.IsChecked == true);
                s.Set("vara.exe", (VaraExeBox.Text ?? "").Trim());
                s.Set("vara.profile", varaProfile);
                // rf.baud comes from the effective bit rate of the VARA profile and is formatted
                // with invariant culture, replacing the RF baud field that was skipped above.
                s.Set("rf.baud", AprsControl.Core.Tnc.VaraModem
                    .EffectiveBps(varaTnc, varaProfile).ToString(CultureInfo.InvariantCulture));
                // tnc.host and tnc.port repeat the VARA host and KISS port, so the TNC connection
                // targets VARA's KISS endpoint.
                s.Set("tnc.host", varaHost);
                s.Set("tnc.port", varaKissPort);
                break;
            case "kantronics":
            case "kiss-serial":
                s.Set("tnc.serial", TagOf(SerialKissPortBox) ?? "COM3");
                s.Set("tnc.baud", TagOf(SerialKissBaudBox) ?? "9600");
                s.Set("tnc.kantronics_model", TagOf(KantronicsModelBox) ?? "kpc3plus");
                s.Set("tnc.kantronics_port", TagOf(KantronicsPortBox) ?? "0");
                // The Kantronics port selection is written both as the Kantronics port and as the
                // KISS channel, with "0" when nothing is selected.
                s.Set("tnc.kiss_channel", TagOf(KantronicsPortBox) ?? "0");
                s.Set("tnc.kantronics_hbaud", (KantronicsHbaudBox.Text ?? "").Trim());
                s.Set("tnc.kiss_txdelay", (KissTxDelayBox.Text ?? "").Trim());
                s.Set("tnc.kiss_persist", (KissPersistBox.Text ?? "").Trim());
                s.Set("tnc.kiss_slottime", (KissSlotTimeBox.Text ?? "").Trim());
                s.Set("tnc.kiss_txtail", (KissTxTailBox.Text ?? "").Trim());
                s.SetBool("tnc.kiss_fullduplex", KissFullDuplexBox.IsChecked == true);
                break;
        }

        // CAT transmitter, independent of the TNC type (active if PTT = CAT).
        var hamlibModel = SelectedHamlibModel();
        var setupLayout = CurrentInterfaceLayout();
        // CAT is enabled only when the interface layout shows radio CAT and PTT is set to CAT. The
        // remaining hamlib fields are written either way.
        s.SetBool("hamlib.enabled", !setupLayout.HideRadioCat && CurrentPttMethod() == "CAT");
        s.Set("hamlib.serial", TagOf(CatSerialBox) ?? "");
        s.Set("hamlib.baud", TagOf(CatBaudBox) ?? "9600");
        s.Set("hamlib.civ_address", (CatCivBox.Text ?? "").Trim());
        s.Set("hamlib.dtr_state", TagOf(CatDtrBox) ?? "Default");
        s.Set("hamlib.rts_state", TagOf(CatRtsBox) ?? "Default");
        s.SetBool("hamlib.tune_enabled", HamlibTuneAllowedBox.IsChecked == true);
        PersistTxToneLevel(CurrentTxToneLevel());
        // model_confirmed mirrors whether a Hamlib model is currently selected.
        if (hamlibModel is not null)
        {
            s.Set("hamlib.model_id", hamlibModel.ModelId.ToString());
            s.Set("hamlib.model_name", $"{hamlibModel.Manufacturer} {hamlibModel.Model}");
            s.SetBool("hamlib.model_confirmed", true);
        }
        else
        {
            s.SetBool("hamlib.model_confirmed", false);
        }
        // Embedded soundmodem: frequency taken from the transmitter column field.
        if (type == "soundcard" || type == "direwolf")
            s.Set("tnc.freq_hz", TagOf(HamlibFreqBox) ?? "144390000");
        // A null result tells callers that everything was written without conflict.
        return null;
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // On a radio conflict the message appears in the CAT status and the test button turns red.
        // Nothing else from this form is saved.
        var radioConflict = PersistRadioSettings();
        if (radioConflict is not null)
        {
            HamlibStatusText.Text = radioConflict;
            PaintButton(TestCatButton, RedBrush);
            return;
        }

        SyncActiveRadioProfile();

        var s = App.Services.Hub.Settings;
        var type = TagOf(TncTypeBox) ?? "none";
        s.SetBool("beacon.position_enabled", BeaconPosBox.IsChecked == true);

        // Station/GPS tracking.
        s.SetBool("gps.enabled", GpsEnableBox?.IsChecked == true);
        // GPS fields are written only when their controls exist.
        if (GpsPortBox is not null) s.Set("gps.port", SerialPortEnumerator.PreferCalloutDevice(TagOf(GpsPortBox) ?? ""));
        if (GpsBaudBox is not null) s.Set("gps.baud", TagOf(GpsBaudBox) ?? 4800.ToString());
        if (TrackerModeBox is not null) s.Set("beacon.tracker_mode", TagOf(TrackerModeBox) ?? "off");
        s.Set("beacon.interval_min", TagOf(PresenceIntervalBox) ?? 3.ToString());
        s.Set("beacon.position_interval_min", TagOf(BeaconIntervalBox) ?? 10.ToString());
        // A blank comment leaves the stored beacon comment unchanged, so it cannot be cleared from
        // here.
        if (!string.IsNullOrWhiteSpace(BeaconCommentBox.Text))
            s.Set("beacon.comment", BeaconCommentBox.Text.Trim());

        // Beacon: APRS symbol (table + code) from the grid.
        var symbol = AprsSymbols.ByTag(TagOf(SymbolBox)) ?? AprsSymbols.Fallback;
        s.Set("beacon.symbol_table", symbol.Table.ToString());
        s.Set("beacon.symbol_code", symbol.Code.ToString());

        // Station persistence: minutes before removal.
        App.Services.Hub.StationPersistenceMinutes = int.TryParse(TagOf(TacticalTimeoutBox), out var persistMinutes) ? persistMinutes : 60;

        // Offline map mode: applied live (from the next requested tile).
        var offlineMode = TagOf(OfflineModeBox) ?? "auto";
        s.Set("map.offline_mode", offlineMode);
        s.Set("map.offline_radius_km", TagOf(OfflineRadiusBox) ?? 50.ToString());
        s.Set("map.offline_min_zoom", TagOf(OfflineMinZoomBox) ?? TileMath.DefaultPackMinZoom.ToString());
        s.Set("map.offline_max_zoom", TagOf(OfflineMaxZoomBox) ?? TileMath.DefaultPackMaxZoom.ToString());
        // The map service mode is updated directly as well as stored.
        App.Services.Maps.Mode = AprsControl.Core.Maps.MapOfflineModeParser.Parse(offlineMode);

        // Chat: arrival sound.
        s.SetBool("chat.sound_enabled", ChatSoundBox.IsChecked == true);

        // Worldwide APRS-IS network: enabled + server + port + passcode.
        var aprsIsEnabled = IsEnabledBox.IsChecked == true;
        s.SetBool("aprsis.enabled", aprsIsEnabled);
        s.Set("aprsis.filter_scope", TagOf(IsReceiveScopeBox) ?? "city");
        s.Set("aprsis.server", TagOf(IsServerBox) ?? "rotate.aprs2.net");
        var isPortText = (IsPortBox.Text ?? "").Trim();
        // The port must parse and fall within 1–65535. For example, "70000" or "abc" both store
        // 14580.
        s.Set("aprsis.port", int.TryParse(isPortText, out var isPort) && isPort is > 0 and <= 65535
            ? isPort.ToString(CultureInfo.InvariantCulture) : 14580.ToString());
        // Passcode: manual field, otherwise computed from the callsign.
        if (int.TryParse((IsPasscodeBox.Text ?? "").Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var manualPasscode))
        {
            s.Set("aprsis.passcode", manualPasscode.ToString(CultureInfo.InvariantCulture));
            IsPasscodeBox.Text = manualPasscode.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            // Without a manual passcode, one is computed from the callsign. An empty callsign or
            // NOCALL deletes the stored passcode instead.
            var call = s.Get("station.call", "");
            if (!string.IsNullOrEmpty(call) && !call.Equals("NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                var passcode = AprsControl.Core.Aprs.AprsPasscode
                    .Compute(call).ToString(CultureInfo.InvariantCulture);
                s.Set("aprsis.passcode", passcode);
                IsPasscodeBox.Text = passcode;
            }
            else
            {
                s.Delete("aprsis.passcode");
            }
        }
        RefreshIsFilterPreview();

        // Transparent digipeating: only for radios that support it.
        var digiAllowed = StationHub.SupportsTransparentDigipeating(type, TagOf(KenwoodModelBox));
        // VARA: no transparent digipeating (path = direct destination).
        if (!VaraModem.ForcesDirectRfPath(type))
        {
            // For types that force a direct RF path, none of the digi keys are written, so their
            // previous values remain.
            s.SetBool("digi.enabled", digiAllowed && DigiEnabledBox.IsChecked == true);
            s.SetBool("digi.fill_in", DigiFillInBox.IsChecked == true);
            s.Set("digi.max_n", TagOf(DigiMaxNBox) ?? "3");
        }

        // Not awaited, so the click handler returns before the live settings have been applied.
        _ = ApplyLiveSettingsAfterSaveAsync();
    }

    /// <summary>
    /// The relay window must be an integer from 1 to 180 minutes. Otherwise nothing is written.
    /// </summary>
    private void SaveRelay_Click(object? sender, RoutedEventArgs e)
    {
        // ── validation BEFORE anything is written ──
        if (!int.TryParse(RelayWindowBox.Text, out var window) || window is < 1 or > 180)
        {
            RelayStatus.Text = Tr("Setup.Relay.WindowInvalid");
            return;
        }

        // Transmit path: every hop must be a valid AX.25 address, with no alias
        // reserved for APRS-IS (NOGATE, RFONLY, TCPIP, TCPXX, q-construct).
        var path = (RelayPathBox.Text ?? "").Trim().ToUpperInvariant();
        AprsControl.Core.Ax25.Ax25Address addr = default;
        // An empty path produces no hops and passes validation. The trailing "*" that marks a used
        // hop is removed before parsing.
        foreach (var hop in path.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var call = hop.TrimEnd('*');
            var invalidHop = !AprsControl.Core.Ax25.Ax25Address.TryParse(call, out addr)
                || call is "NOGATE" or "RFONLY" or "TCPIP" or "TCPXX"
                || (call.Length == 3 && call.StartsWith('Q'));
            if (invalidHop)
            {
                RelayStatus.Text = Tr("Setup.Relay.PathInvalid");
                return;
            }
        }

        // Gateway settings shared with the dedicated dialog.
        if (!TryWriteRelayGatewaySettings()) return;
        var set = App.Services.Hub.Settings;
        set.SetBool("message_relay.enabled", RelayEnabledBox.IsChecked == true);
        set.SetBool("message_relay.rf_to_is", RelayRfToIsBox.IsChecked == true);
        set.SetBool("message_relay.is_to_rf", RelayIsToRfBox.IsChecked == true);
        set.Set("message_relay.recent_rf_minutes", window.ToString(CultureInfo.InvariantCulture));
        // The TNC type comes from the combo, or from settings when nothing is selected. VARA types
        // skip storing the transmit path.
        if (!VaraModem.ForcesDirectRfPath(TagOf(TncTypeBox) ?? set.Get("tnc.type")))
            set.Set("message_relay.tx_path", path);
        // The status warns when IS-to-RF is on but APRS-IS itself is disabled.
        RelayStatus.Text = RelayIsToRfBox.IsChecked == true && !set.GetBool("aprsis.enabled")
            ? Tr("Setup.Relay.SavedEnableIs") : Tr("Setup.Relay.SavedApplied");
        _ = ApplyLiveSettingsAfterSaveAsync();
    }

    private void SaveRelayGateway_Click(object? sender, RoutedEventArgs e)
    {
        if (!TryWriteRelayGatewaySettings()) return;
        // The status depends on whether any prefixes were entered: with none, the gateway relays
        // only heard stations.
        RelayGatewayStatus.Text = string.IsNullOrWhiteSpace(RelayPrefixBox.Text)
            ? Tr("Setup.Relay.GatewaySavedHeardOnly")
            : Tr("Setup.Relay.GatewaySavedPrefixes");
        _ = ApplyLiveSettingsAfterSaveAsync();
    }
}
