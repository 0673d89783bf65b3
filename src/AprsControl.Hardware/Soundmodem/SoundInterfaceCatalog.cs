namespace AprsControl.Hardware.Soundmodem;

public enum SoundInterfacePttKind
{
    Vox,
    Dtr,
    Rts,
    /// <summary>Raspberry Pi header GPIO keyed by Dire Wolf.</summary>
    Gpio,
}

/// <summary>A commercial sound interface; its texts are the catalog keys Setup.Sound.Interface[.Help].{Id}.</summary>
public sealed record SoundInterfacePreset(string Id, SoundInterfacePttKind DefaultPtt, bool RequiresComPort, IReadOnlyList<string> AudioNameHints)
{
    public string DisplayKey => "Setup.Sound.Interface." + Id;
    public string HelpKey => "Setup.Sound.Interface.Help." + Id;
}

/// <summary>Which parts of the sound-card setup are shown for a TNC type and preset.</summary>
public sealed record SoundInterfaceSetupLayout(
    bool HideRadioCat = false,
    bool ShowInterfacePanel = false,
    bool ShowSignaLinkHint = false,
    bool ShowInterfaceComPort = false,
    bool ShowInterfacePttLinePick = false,
    bool HideGlobalPttType = false);

/// <summary>Sound interface presets (setting soundcard.interface_preset; "custom" = none).</summary>
public static class SoundInterfaceCatalog
{
    /// <summary>BCM pin Dire Wolf keys for the Raspberry Pi preset.</summary>
    public const int RaspberryPiPttGpio = 12;

    public static IReadOnlyList<SoundInterfacePreset> All { get; } =
    [
        new("SignaLinkUsb", SoundInterfacePttKind.Vox, false, ["USB Audio CODEC", "SignaLink"]),
        new("SignaLinkSl1", SoundInterfacePttKind.Vox, false, []),
        new("DigirigMobile", SoundInterfacePttKind.Rts, true, ["Digirig", "USB PnP Sound Device", "C-Media"]),
        new("DigirigLite", SoundInterfacePttKind.Rts, true, ["Digirig", "USB PnP Sound Device", "C-Media"]),
        new("RigBlasterPnp", SoundInterfacePttKind.Rts, true, ["RigBlaster", "USB Audio CODEC"]),
        new("RigBlasterAdvantage", SoundInterfacePttKind.Vox, false, ["RigBlaster", "USB Audio CODEC"]),
        new("RigBlasterBlue", SoundInterfacePttKind.Vox, false, ["RigBlaster Blue"]),
        new("GenericVox", SoundInterfacePttKind.Vox, false, []),
        new("GenericSerial", SoundInterfacePttKind.Rts, true, []),
        new("RaspberryPiGpio", SoundInterfacePttKind.Gpio, false, []),
    ];

    public static SoundInterfacePreset? Find(string? id) =>
        All.FirstOrDefault(p => p.Id.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string NormalizePresetId(string? id) => Find(id)?.Id ?? "custom";

    public static bool MatchesAudioName(SoundInterfacePreset preset, string? deviceName) =>
        !string.IsNullOrWhiteSpace(deviceName)
        && preset.AudioNameHints.Any(h => deviceName.Contains(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>TNC types driven by a sound card modem.</summary>
    public static bool IsSoundcardTnc(string? tncType) => tncType is "soundcard" or "direwolf";

    /// <summary>
    /// A preset owns PTT (no global PTT-type menu, no CAT section); only the generic serial cable
    /// lets the user pick DTR or RTS. Non-sound-card TNC types show none of it.
    /// </summary>
    public static SoundInterfaceSetupLayout LayoutFor(string? tncType, string? presetId)
    {
        var p = Find(presetId);
        if (!IsSoundcardTnc(tncType) || p is null) return new SoundInterfaceSetupLayout();
        return new SoundInterfaceSetupLayout(
            HideRadioCat: true,
            ShowInterfacePanel: true,
            ShowSignaLinkHint: p.Id.StartsWith("SignaLink", StringComparison.Ordinal),
            ShowInterfaceComPort: p.RequiresComPort,
            ShowInterfacePttLinePick: AllowsPttLinePick(p),
            HideGlobalPttType: true);
    }

    /// <summary>The PTT method name the setup screen uses (VOX, DTR, RTS, GPIO).</summary>
    public static string UiPttMethod(SoundInterfacePttKind kind) => kind.ToString().ToUpperInvariant();

    public static bool AllowsPttLinePick(SoundInterfacePreset preset) => preset.Id == "GenericSerial";

    /// <summary>soundcard.ptt for a preset: "-" (VOX or no port), "&lt;port&gt; DTR|RTS", or "GPIO n".</summary>
    public static string BuildPttSpec(SoundInterfacePreset preset, string? port, SoundInterfacePttKind? line)
    {
        var kind = AllowsPttLinePick(preset) && line is { } l ? l : preset.DefaultPtt;
        return kind switch
        {
            SoundInterfacePttKind.Dtr or SoundInterfacePttKind.Rts when !string.IsNullOrWhiteSpace(port)
                => $"{port.Trim()} {UiPttMethod(kind)}",
            SoundInterfacePttKind.Gpio => $"GPIO {RaspberryPiPttGpio}",
            _ => "-",
        };
    }
}
