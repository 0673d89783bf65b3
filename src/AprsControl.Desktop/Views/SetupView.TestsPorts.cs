/*
 * Drives the radio, audio, TNC, relay and radio-profile parts of the setup screen: it fills
 * pickers from catalogs and settings, shows or hides panels to match the chosen TNC type, and runs
 * one-shot DireWolf and VARA checks whose results go into text blocks. The fields _loadingHamlib,
 * _loadingAudio and _loadingProfiles are raised while code fills a control, so the matching change
 * handlers can tell programmatic updates from user edits. UpdatePanels is the hub for TNC changes
 * and passes the chosen type on to the RF baud, digipeater and VARA path updates. The level meter
 * reports through callbacks that post their UI work to the UI thread.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AprsControl.Data.Repositories;
using AprsControl.Services;
using AprsControl.Core.Aprs;
using AprsControl.Core.Kiss;
using AprsControl.Core.Tnc;
using AprsControl.Hardware.Audio;
using AprsControl.Hardware.Cat;
using AprsControl.Hardware.DireWolf;
using Avalonia.Media;
using AprsControl.Hardware.Vara;

namespace AprsControl.Desktop.Views;

/// <summary>
/// Radio model picker, receive level meter, DireWolf / VARA checks, TNC panel
/// switching, relay status, onboarding shortcut and radio profiles.
/// </summary>
public partial class SetupView : UserControl
{
    // ---- radio model picker ----

    private void PopulateRadioBox()
    {
        if (HamlibModelBox == null) return;
        // While this flag is set, HamlibModel_Changed ignores the selection events raised by
        // Items.Clear and SelectByTag below, so rebuilding the list doesn't apply defaults or
        // reset the test buttons. The finally block clears it even when a step throws.
        _loadingHamlib = true;
        try
        {
            // The current choice is read before the list is cleared. When no selected model
            // resolves, the stored "hamlib.model_id" setting is used instead, and an empty value
            // means there is nothing to restore.
            var current = SelectedHamlibModel()?.ModelId.ToString()
                          ?? App.Services.Hub.Settings.Get("hamlib.model_id", "");
            HamlibModelBox.Items.Clear();
            // Both groups come from one ordered list, so each group keeps the order that
            // OrderForPicker produced.
            IReadOnlyList<HamlibRigModel> ordered = HamlibCatalogService.OrderForPicker(_hamlibModels);
            var recommended = ordered.Where(m => m.Recommended).ToArray();
            var other = ordered.Where(m => !m.Recommended).ToArray();
            // The group header is a disabled item, so it can't be chosen. It is added only when at
            // least one model is recommended.
            if (recommended.Length > 0)
                HamlibModelBox.Items.Add(new ComboBoxItem
                {
                    Content = Tr("Setup.Radio.GroupRecommended"),
                    IsEnabled = false,
                });
            foreach (HamlibRigModel m in recommended)
                HamlibModelBox.Items.Add(NewItem(HamlibCatalogService.DisplayName(m), m.ModelId.ToString()));
            // The second header appears only when both groups have entries. A list made only of
            // other models gets no header at all.
            if (recommended.Length > 0 && other.Length > 0)
                HamlibModelBox.Items.Add(new ComboBoxItem
                {
                    Content = Tr("Setup.Radio.GroupOther"),
                    IsEnabled = false,
                });
            foreach (HamlibRigModel m in other)
                HamlibModelBox.Items.Add(NewItem(HamlibCatalogService.DisplayName(m), m.ModelId.ToString()));
            if (!string.IsNullOrEmpty(current)) SelectByTag(HamlibModelBox, current, false);
            // False keeps the current baud choice, because refreshing the list is not a user pick.
            UpdateHamlibModelUi(false);
        }
        finally
        {
            _loadingHamlib = false;
        }
    }

    private void HamlibModel_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised while PopulateRadioBox is refilling the list.
        if (_loadingHamlib) return;
        // A real user pick applies the model's default baud and then resets the test buttons.
        UpdateHamlibModelUi(true);
        ResetTestButtons();
    }

    private void UpdateHamlibModelUi(bool applyDefaults)
    {
        HamlibRigModel? m = SelectedHamlibModel();
        if (HamlibModelHelpText != null)
        {
            // With no model the generic help is shown. Otherwise the manufacturer string is
            // matched exactly, and any other maker gets the default help.
            HamlibModelHelpText.Text = m == null
                ? Tr("Setup.Radio.ModelHelp")
                : m.Manufacturer switch
                {
                    "Yaesu" => Tr("Setup.Radio.Help.Yaesu"),
                    "Kenwood" => Tr("Setup.Radio.Help.Kenwood"),
                    "Icom" => Tr("Setup.Radio.Help.Icom"),
                    _ => Tr("Setup.Radio.Help.Default"),
                };
        }

        // The CI-V address panel is shown only when a model is selected and that model needs an
        // address.
        if (CatCivPanel != null)
            CatCivPanel.IsVisible = m != null && HamlibCatalogService.RequiresCivAddress(m);
        // Defaults are applied only on a user change. The baud is parsed from the model's serial
        // description and selected among BaudRates.
        if (applyDefaults && m != null && CatBaudBox != null)
        {
            int baud = HamlibCatalogService.ParseDefaultBaud(m.SerialDescription);
            FillOptions(CatBaudBox, BaudRates, baud.ToString());
        }
    }

    private HamlibRigModel? SelectedHamlibModel()
    {
        // The item tag holds the model id as text. A tag that doesn't parse gives null, and
        // int.TryParse also fails on null.
        if (!int.TryParse(TagOf(HamlibModelBox), out int modelId)) return null;
        // Returns null when the id is not in the loaded catalog.
        return _hamlibModels.FirstOrDefault(m => m.ModelId == modelId);
    }

    /// <summary>
    /// Throws InvalidOperationException with a localized message when the model or the port is
    /// missing, so callers must catch it.
    /// </summary>
    private HamlibRigConfig BuildHamlibConfig()
    {
        HamlibRigModel model = SelectedHamlibModel()
            ?? throw new InvalidOperationException(Tr("Setup.Radio.SelectModelFirst"));
        var port = TagOf(CatSerialBox);
        // Rejects a blank port and any entry whose tag starts with "No ", compared
        // case-insensitively.
        if (string.IsNullOrWhiteSpace(port) || port.StartsWith("No ", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(Tr("Setup.Radio.SelectCatPortFirst"));
        // Fallbacks: the baud becomes 9600 if its tag doesn't parse, and the CI-V address becomes
        // null when the box text isn't an integer (blank included). DTR and RTS become "Default",
        // and the PTT safety timeout is fixed at 25 seconds.
        return new HamlibRigConfig
        {
            ModelId = model.ModelId,
            SerialPort = port,
            BaudRate = int.TryParse(TagOf(CatBaudBox), out int br) ? br : 9600,
            CivAddress = int.TryParse(CatCivBox.Text, out int civ) ? (int?)civ : null,
            DtrState = TagOf(CatDtrBox) ?? "Default",
            RtsState = TagOf(CatRtsBox) ?? "Default",
            PttSafetyTimeout = TimeSpan.FromSeconds(25),
        };
    }

    // ---- receive level meter ----

    private void LoadDeviceVolumes()
    {
        // Setting the slider value below would otherwise fire RxVol_Changed and write the volume
        // straight back to the device.
        _loadingAudio = true;
        // The volume comes back as a fraction, the same scale that RxVol_Changed sends to
        // SetVolume. For example, 0.456 becomes slider 46 and text "46%".
        var (ok, pct) = EndpointVolume.GetVolume(TagOf(AudioInBox) ?? "default", true);
        // If the read fails, the slider is disabled at 0 and the text shows "n/a".
        RxVolSlider.IsEnabled = ok;
        RxVolSlider.Value = ok ? Math.Round(pct * 100) : 0;
        RxVolText.Text = ok ? $"{(int)RxVolSlider.Value}%" : "n/a";
        _loadingAudio = false;
    }

    private void MeterToggle_Click(object? sender, RoutedEventArgs e)
    {
        // The button acts as a toggle. When the meter is running it stops, clears the bar and
        // restores the button label.
        if (_meter.IsRunning)
        {
            _meter.Stop();
            MeterButton.Content = Tr("Setup.AudioTests.Test");
            MeterBar.Value = 0;
            MeterHint.Text = Tr("Setup.AudioTests.Stopped");
            return;
        }
        MeterButton.Content = Tr("Setup.AudioTests.Stop");
        MeterHint.Text = Tr("Setup.AudioTests.Listening");
        // The labels change before Start runs. A start failure comes back through OnMeterFailed.
        _meter.Start(TagOf(AudioInBox) ?? "default");
    }

    private void OnMeterLevel(double peak)
    {
        // The update is posted to the UI thread because it touches controls, and _meterSmooth is
        // changed only inside the posted action.
        Dispatcher.UIThread.Post(() =>
        {
            // A rising peak is taken at once, while a falling one blends 70% old with 30% new. For
            // example, smoothed 0.5 and peak 0.1 give 0.35 + 0.03 = 0.38.
            _meterSmooth = peak > _meterSmooth ? peak : _meterSmooth * 0.7 + peak * 0.3;
            // The value is scaled to percent and clamped. The bar is red above 90, green above 12
            // up to 90, and amber at 12 or below, so 50 shows green.
            double level = Math.Clamp(_meterSmooth * 100, 0, 100);
            MeterBar.Value = level;
            MeterBar.Foreground = new SolidColorBrush(
                Color.Parse(level > 90 ? "#DC2626" : level > 12 ? "#16A34A" : "#B45309"));
        });
    }

    /// <summary>
    /// Restores the button label and bar, and shows the failure reason in place of the hint.
    /// </summary>
    private void OnMeterFailed(string reason)
    {
        Dispatcher.UIThread.Post(() =>
        {
            MeterButton.Content = Tr("Setup.AudioTests.Test");
            MeterBar.Value = 0;
            MeterHint.Text = reason;
        });
    }

    private void RxVol_Changed(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Skips changes made by LoadDeviceVolumes.
        if (_loadingAudio) return;
        RxVolText.Text = $"{(int)e.NewValue}%";
        // The 0–100 slider value is divided by 100 to a fraction, on the same device tag that was
        // read, or "default".
        EndpointVolume.SetVolume(TagOf(AudioInBox) ?? "default", true, e.NewValue / 100);
    }

    private void TncType_Changed(object? sender, SelectionChangedEventArgs e)
    {
        UpdatePanels();
    }

    private void KenwoodModel_Changed(object? sender, SelectionChangedEventArgs e)
    {
        UpdateDigipeaterCapability();
    }

    // ---- tests / dialogs ----

    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// The button is disabled while the checks run, and finally re-enables it whatever happens.
    /// </summary>
    private void DireWolfSelfTest_Click(object? sender, RoutedEventArgs e)
    {
        DireWolfSelfTestButton.IsEnabled = false;
        try
        {
            // A host with a default config is built only to resolve the binary and atest paths.
            var host = new DireWolfHost(new DireWolfConfig());
            var dw = host.ResolveBinaryPath();
            // DireWolf counts as found only if the resolved path exists on disk. A null atest path
            // means atest was not found.
            var found = System.IO.File.Exists(dw);
            var atest = host.ResolveAtestPath();
            KissLoopbackSelfTest.Result loop = KissLoopbackSelfTest.Run();

            var lines = new List<string>
            {
                found ? TrFmt("Setup.DireWolfSelfTest.FoundDireWolf", new object[] { dw })
                      : TrFmt("Setup.DireWolfSelfTest.MissingDireWolf", new object[] { dw }),
                atest != null ? TrFmt("Setup.DireWolfSelfTest.FoundAtest", new object[] { atest! }) : Tr("Setup.DireWolfSelfTest.MissingAtest"),
                (loop.Ok ? "✓ " : "✗ ") + loop.Message,
            };
            // The overall pass needs both the DireWolf binary and the KISS loopback. A missing
            // atest is reported but does not fail the test.
            bool ok = found && loop.Ok;
            PaintButton(DireWolfSelfTestButton, ok ? GreenBrush : RedBrush);
            DireWolfSelfTestText.Text = string.Join("\n", lines) + "\n\n" + Tr("Setup.DireWolfSelfTest.Note");
        }
        catch (Exception ex)
        {
            // Any exception paints the button red and shows the exception message.
            PaintButton(DireWolfSelfTestButton, RedBrush);
            DireWolfSelfTestText.Text = TrFmt("Setup.DireWolfSelfTest.Failed", new object[] { ex.Message });
        }
        finally
        {
            DireWolfSelfTestButton.IsEnabled = true;
        }
    }

    private void PopulateSymbolBox(string table, string code)
    {
        SymbolBox.Items.Clear();
        foreach (var s in AprsSymbols.Common)
            SymbolBox.Items.Add(NewItem(s.Glyph + "  " + s.Name, s.Tag));
        // The tag is built from the first character of the table and of the code, defaulting to
        // '/' and 'I'. For example, table "/" with code "-" gives "/-", and both blank gives "/I".
        var wanted = $"{(string.IsNullOrEmpty(table) ? '/' : table[0])}{(string.IsNullOrEmpty(code) ? 'I' : code[0])}";
        SelectByTag(SymbolBox, wanted, true);
        UpdateSymbolPreview();
    }

    private void Symbol_Changed(object? sender, SelectionChangedEventArgs e) => UpdateSymbolPreview();

    private void UpdateSymbolPreview()
    {
        if (SymbolPreview == null) return;
        // An unknown or missing tag shows the fallback glyph.
        var sym = AprsSymbols.ByTag(TagOf(SymbolBox)) ?? AprsSymbols.Fallback;
        SymbolPreview.Text = sym.Glyph;
    }

    /// <summary>
    /// Off Windows, drops the VARA TNC types and the Radtel BLE link option.
    /// </summary>
    private void ApplyPlatformTncOptions()
    {
        // This runs once. The flag is set before the platform check, so on Windows too the later
        // calls return at once.
        if (_platformTncTrimmed) return;
        _platformTncTrimmed = true;
        if (OperatingSystem.IsWindows()) return;

        RemoveTaggedItems(TncTypeBox, VaraModem.IsVaraType);
        RemoveTaggedItems(
            RadtelLinkBox,
            tag => tag.Equals("ble", StringComparison.OrdinalIgnoreCase));
        if (RadtelBleAddressLabel != null) RadtelBleAddressLabel.IsVisible = false;
        if (RadtelBleAddressBox != null) RadtelBleAddressBox.IsVisible = false;
    }

    private static void RemoveTaggedItems(ComboBox? box, Func<string, bool> match)
    {
        if (box == null) return;
        // The loop runs backwards, so RemoveAt doesn't shift the items still to be visited.
        for (int i = box.Items.Count - 1; i >= 0; i--)
        {
            // Items with no tag are tested as an empty string.
            if (box.Items[i] is ComboBoxItem item
                && match(item.Tag?.ToString() ?? ""))
                box.Items.RemoveAt(i);
        }
    }

    private void UpdatePanels()
    {
        // Nothing is updated until both core panels exist.
        if (SoundcardPanel == null || KenwoodPanel == null) return;
        // No selection is treated as "none".
        var type = (TncTypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "none";
        // The "soundcard" and "direwolf" types share the sound-card panel and the audio tests.
        bool showSoundcard = type is "soundcard" or "direwolf";
        SoundcardPanel.IsVisible = showSoundcard;
        if (AudioTestsPanel != null) AudioTestsPanel.IsVisible = showSoundcard;
        KenwoodPanel.IsVisible = type == "kenwood";
        if (RadtelPanel != null) RadtelPanel.IsVisible = type == "radtel-rt950";
        if (NetKissPanel != null) NetKissPanel.IsVisible = type == "direwolf-kiss";
        if (AgwPanel != null) AgwPanel.IsVisible = type == "direwolf-agw";
        if (VaraPanel != null) VaraPanel.IsVisible = VaraModem.IsVaraType(type);
        // For VARA types, the profile list is rebuilt for the kind, carrying over the current
        // profile tag. The exe hint is refreshed, and the managed and browse controls appear only
        // on Windows.
        if (VaraPanel?.IsVisible == true)
        {
            TncKind kind = TncKindParser.Parse(type);
            PopulateVaraProfile(kind, TagOf(VaraProfileBox) ?? "");
            UpdateVaraExeHint();
            VaraManagedBox!.IsVisible = OperatingSystem.IsWindows();
            VaraBrowseButton!.IsVisible = OperatingSystem.IsWindows();
        }
        if (KantronicsModelPanel != null) KantronicsModelPanel.IsVisible = type == "kantronics";
        // The serial KISS panel is shared by "kiss-serial" and "kantronics".
        if (SerialKissPanel != null)
            SerialKissPanel.IsVisible = type == "kiss-serial" || type == "kantronics";
        if (KantronicsPanel != null) KantronicsPanel.IsVisible = type == "kantronics";
        UpdateInterfaceLayout();
        // The RF baud picker is hidden for kenwood, which uses its 9600 checkbox, for none, and
        // for VARA, whose rate comes from the profile. This mirrors UpdateEffectiveRfBaudText.
        if (RfBaudPanel != null)
            RfBaudPanel.IsVisible = !(type == "kenwood" || type == "none" || VaraModem.IsVaraType(type));
        if (RfBaudSection != null) RfBaudSection.IsVisible = type != "none";
        // These run after the visibility changes and get the type directly, so they don't re-read
        // the combo.
        UpdateEffectiveRfBaudText(type);
        UpdateDigipeaterCapability(type);
        UpdateVaraHfPathUi(type);
    }

    private void UpdateVaraHfPathUi(string tncType)
    {
        // When the TNC type forces a direct RF path, the relay and beacon path controls are
        // disabled and the hints are shown. Otherwise the hints are emptied.
        bool varaHf = VaraModem.ForcesDirectRfPath(tncType);
        if (RelayPathBox != null) RelayPathBox.IsEnabled = !varaHf;
        if (RelayHopsBox != null) RelayHopsBox.IsEnabled = !varaHf;
        if (BeaconPathBox != null) BeaconPathBox.IsEnabled = !varaHf;
        if (MsgHopsBox != null) MsgHopsBox.IsEnabled = !varaHf;
        if (VaraHfRelayHint != null)
            VaraHfRelayHint.Text = varaHf ? Tr("Setup.Relay.VaraHfPath") : "";
        if (VaraHfPathsHint != null)
            VaraHfPathsHint.Text = varaHf ? Tr("Setup.Paths.VaraHf") : "";
    }

    private void UpdateAdvancedStatus()
    {
        SettingsRepository s = App.Services.Hub.Settings;
        // Shows "NOCALL" when no callsign is stored.
        AdvancedStationText.Text = s.Get("station.call", "NOCALL");
        AdvancedHubState.Text = App.Services.Hub.IsRunning
            ? Tr("Setup.Advanced.HubRunning") : Tr("Setup.Advanced.HubConnecting");
        RefreshDcdStatus();
        MessageRelayService? relay = App.Services.Hub.MessageRelay;
        if (relay != null)
        {
            MessageRelayCounters c = relay.GetCounters();
            // The session counters fill the base line. The last drop reason is appended only when
            // it is non-empty, and at most the first 8 heard stations are listed.
            var line = TrFmt("Setup.Relay.Session", new object[] { c.RfToIsSent, c.IsToRfSent, c.Dropped, c.PendingRfToIs });
            if (!string.IsNullOrEmpty(c.LastDrop)) line += " " + TrFmt("Setup.Relay.LastDrop", new object[] { c.LastDrop });
            if (c.HeardRf is { Count: > 0 })
                line += " " + TrFmt("Setup.Relay.Heard", new object[] { string.Join(", ", c.HeardRf.Take(8)) });
            RelayStatus.Text = line;
        }
        else
            RelayStatus.Text = Tr("Setup.Relay.NotRunning");
    }

    private void RefreshDcdStatus()
    {
        if (AdvancedDcdInfo != null) AdvancedDcdInfo.Text = App.Services.Hub.RfDcdStatus;
    }

    private void UpdateDigipeaterCapability(string? tncType = null)
    {
        if (DigipeaterControls == null) return;
        // An explicit type argument takes precedence over the current combo tag, with "none" as
        // the last fallback.
        string type = tncType ?? TagOf(TncTypeBox) ?? "none";
        // A direct-RF VARA path disables the digipeater controls whatever the radio.
        if (VaraModem.ForcesDirectRfPath(type))
        {
            DigipeaterControls.IsEnabled = false;
            DigipeaterCapabilityText.Text = Tr("Setup.Digi.VaraHf");
            return;
        }

        // Otherwise StationHub decides support from the TNC type and the Kenwood model tag.
        bool supported = StationHub.SupportsTransparentDigipeating(type, TagOf(KenwoodModelBox));
        DigipeaterControls.IsEnabled = supported;
        DigipeaterCapabilityText.Text = supported
            ? Tr("Setup.Digi.Supported")
            : Tr("Setup.Digi.Unsupported");
    }

    private void UpdateEffectiveRfBaudText(string? tncType = null)
    {
        if (RfBaudEffectiveText == null) return;
        string type = tncType ?? TagOf(TncTypeBox) ?? "none";
        int bps;
        // Kenwood follows its 9600 checkbox, and VARA types take their profile rate when
        // TryGetEffectiveBps succeeds. All others read RfBaudBox, where only the tag "9600" gives
        // 9600 and anything else gives 1200.
        if (type == "kenwood")
            bps = Kenwood9600Box.IsChecked == true ? 9600 : 1200;
        else if (VaraModem.TryGetEffectiveBps(type, TagOf(VaraProfileBox), out int varaBps))
            bps = varaBps;
        else
            bps = TagOf(RfBaudBox) == "9600" ? 9600 : 1200;
        RfBaudEffectiveText.Text = TrFmt("Setup.RfBaud.Effective", new object[] { bps });
    }

    private void RfBaud_Changed(object? sender, SelectionChangedEventArgs e) =>
        UpdateEffectiveRfBaudText();

    private void Kenwood9600_Changed(object? sender, RoutedEventArgs e) =>
        UpdateEffectiveRfBaudText();

    private void VaraProfile_Changed(object? sender, SelectionChangedEventArgs e) =>
        UpdateEffectiveRfBaudText();

    private void PopulateVaraProfile(TncKind kind, string selected)
    {
        // The HF kind offers three bandwidth profiles, and any other kind offers the two FM
        // profiles.
        if (VaraProfileBox == null) return;
        (string, string)[] options = kind == TncKind.VaraHF
            ? new[]
            {
                (Tr("Setup.Vara.Profile.Hf500"), "hf-500"),
                (Tr("Setup.Vara.Profile.Hf2300"), "hf-2300"),
                (Tr("Setup.Vara.Profile.Hf2750"), "hf-2750"),
            }
            : new[]
            {
                (Tr("Setup.Vara.Profile.FmNarrow"), "fm-narrow"),
                (Tr("Setup.Vara.Profile.FmWide"), "fm-wide"),
            };
        // The previous tag goes through NormalizeProfile for this kind before it is selected.
        FillTaggedOptions(VaraProfileBox, options, VaraModem.NormalizeProfile(kind, selected));
    }

    private void UpdateVaraExeHint()
    {
        if (VaraExeHintText == null) return;
        TncKind kind = TncKindParser.Parse(TagOf(TncTypeBox));
        // Non-VARA types clear the hint.
        if (!TncKindParser.IsVara(kind))
        {
            VaraExeHintText.Text = "";
            return;
        }

        // A temporary unmanaged host is built from the trimmed path text only to resolve the exe
        // path.
        var host = new VaraHost(new VaraConfig
        {
            Kind = kind,
            ExePath = (VaraExeBox.Text ?? "").Trim(),
            Managed = false,
        });
        var resolved = host.ResolveExePath();
        // The exe counts as found only when the resolved path is non-blank and exists.
        VaraExeHintText.Text = !string.IsNullOrWhiteSpace(resolved) && System.IO.File.Exists(resolved)
            ? TrFmt("Setup.Vara.ExeFound", new object[] { resolved })
            : Tr("Setup.Vara.ExeMissing");
    }

    private async void VaraBrowse_Click(object? sender, RoutedEventArgs e)
    {
        TopLevel? top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        IStorageProvider provider = top.StorageProvider;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Tr("Setup.Vara.Browse"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("VARA") { Patterns = new[] { "*.exe" } },
            },
        });
        if (files.Count == 0) return;
        // The local path is preferred, falling back to the URI's local path.
        VaraExeBox.Text = files[0].TryGetLocalPath() ?? files[0].Path.LocalPath;
        UpdateVaraExeHint();
    }

    private async void VaraTest_Click(object? sender, RoutedEventArgs e)
    {
        var host = (VaraHostBox.Text ?? "").Trim();
        if (host.Length == 0) host = "127.0.0.1";
        int port = int.TryParse(TagOf(VaraKissPortBox), out int p) && p > 0 ? p : 8100;
        VaraTestText.Text = Tr("Setup.Vara.Test.Waiting");
        try
        {
            // Any exception from the probe replaces the waiting text with its message.
            bool ok = await VaraHost.IsKissPortOpenAsync(host, port);
            VaraTestText.Text = ok
                ? TrFmt("Setup.Vara.Test.Ok", new object[] { host, port })
                : TrFmt("Setup.Vara.Test.Fail", new object[] { host, port });
        }
        catch (Exception ex)
        {
            VaraTestText.Text = ex.Message;
        }
    }

    private async void EditStation_Click(object? sender, RoutedEventArgs e)
    {
        var window = new OnboardingWindow();
        // Inside a Window, the onboarding dialog is modal and Reload runs after it closes.
        // Otherwise Show returns at once, so Reload runs while the window is still open.
        if (TopLevel.GetTopLevel(this) is Window parent)
            await window.ShowDialog(parent);
        else
            window.Show();
        Reload();
    }

    // ---- radio profiles ----

    private static RadioProfileStore Profiles() => new RadioProfileStore(App.Services.Hub.Settings);

    private void LoadRadioProfileCombo()
    {
        if (RadioProfileBox == null) return;
        // Stops selection handlers from reacting while the combo is rebuilt.
        _loadingProfiles = true;
        try
        {
            RadioProfileStore store = Profiles();
            IReadOnlyList<RadioProfile> profiles = store.List();
            RadioProfileBox.SelectedIndex = -1;
            RadioProfileBox.Items.Clear();
            // With no profiles, a single placeholder with an empty tag is added. It counts as no
            // selection, so Delete stays disabled.
            if (profiles.Count == 0)
            {
                RadioProfileBox.Items.Add(NewItem(Tr("Setup.RadioProfile.None"), ""));
                RadioProfileBox.SelectedIndex = 0;
            }
            else
            {
                foreach (RadioProfile profile in profiles)
                    RadioProfileBox.Items.Add(NewItem(profile.Name, profile.Id));
                if (!string.IsNullOrWhiteSpace(store.ActiveId))
                    SelectByTag(RadioProfileBox, store.ActiveId, false);
            }
            bool hasSelection = !string.IsNullOrWhiteSpace(TagOf(RadioProfileBox));
            // Update depends on the store having a non-null active id, while Delete depends on the
            // selected tag being non-blank.
            if (RadioProfileUpdateButton != null) RadioProfileUpdateButton.IsEnabled = store.ActiveId != null;
            if (RadioProfileDeleteButton != null) RadioProfileDeleteButton.IsEnabled = hasSelection;
        }
        finally
        {
            _loadingProfiles = false;
        }
    }

    private void SyncActiveRadioProfile() => Profiles().UpdateActive();

    /// <summary>
    /// The same conflict text goes to the Hamlib status and the profile status, and the CAT test
    /// button is painted red.
    /// </summary>
    private void ShowRadioConflict(string conflict)
    {
        HamlibStatusText.Text = conflict;
        PaintButton(TestCatButton, RedBrush);
        if (RadioProfileStatus != null) RadioProfileStatus.Text = conflict;
    }
}
