namespace AprsControl.Core.Tnc;

/// <summary>The radio link chosen in setting tnc.type (one value per stored type).</summary>
public enum TncKind
{
    None,
    Soundcard,
    DireWolf,
    DireWolfKiss,
    DireWolfAgw,
    Kenwood,
    RadtelSerialKiss,
    KissSerial,
    Kantronics,
    VaraFM,
    VaraHF,
}

public static class TncKindParser
{
    /// <summary>Maps a tnc.type value (case and surrounding blanks ignored); unknown or blank is None.</summary>
    public static TncKind Parse(string? tncType) => (tncType ?? "").Trim().ToLowerInvariant() switch
    {
        "soundcard" => TncKind.Soundcard,
        "direwolf" => TncKind.DireWolf,
        "direwolf-kiss" => TncKind.DireWolfKiss,
        "direwolf-agw" => TncKind.DireWolfAgw,
        "kenwood" => TncKind.Kenwood,
        "radtel-rt950" => TncKind.RadtelSerialKiss,
        "kiss-serial" => TncKind.KissSerial,
        "kantronics" => TncKind.Kantronics,
        "vara-fm" => TncKind.VaraFM,
        "vara-hf" => TncKind.VaraHF,
        _ => TncKind.None,
    };

    /// <summary>The tnc.type value stored for a kind.</summary>
    public static string ToSetting(TncKind kind) => kind switch
    {
        TncKind.Soundcard => "soundcard",
        TncKind.DireWolf => "direwolf",
        TncKind.DireWolfKiss => "direwolf-kiss",
        TncKind.DireWolfAgw => "direwolf-agw",
        TncKind.Kenwood => "kenwood",
        TncKind.RadtelSerialKiss => "radtel-rt950",
        TncKind.KissSerial => "kiss-serial",
        TncKind.Kantronics => "kantronics",
        TncKind.VaraFM => "vara-fm",
        TncKind.VaraHF => "vara-hf",
        _ => "none",
    };

    public static bool IsVara(TncKind kind) => kind is TncKind.VaraFM or TncKind.VaraHF;
}
