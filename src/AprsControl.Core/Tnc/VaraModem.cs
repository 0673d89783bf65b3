namespace AprsControl.Core.Tnc;

/// <summary>
/// VARA FM/HF reached as a KISS TCP modem: channel profiles, their effective bit rates (used for
/// TX spacing and capacity math) and the direct-only RF path of VARA HF.
/// </summary>
public static class VaraModem
{
    public const string FmNarrow = "fm-narrow";
    public const string FmWide = "fm-wide";
    public const string Hf500 = "hf-500";
    public const string Hf2300 = "hf-2300";
    public const string Hf2750 = "hf-2750";

    /// <summary>VARA is a Windows program.</summary>
    public static bool IsSupportedOnThisOs => OperatingSystem.IsWindows();

    public static bool IsVaraType(string? tncType) => TncKindParser.IsVara(TncKindParser.Parse(tncType));

    /// <summary>A profile valid for the kind; anything else gives the kind's default (fm-wide, hf-2300).</summary>
    public static string NormalizeProfile(TncKind kind, string? profile)
    {
        var p = (profile ?? "").Trim().ToLowerInvariant();
        return kind == TncKind.VaraHF
            ? p is Hf500 or Hf2300 or Hf2750 ? p : Hf2300
            : p is FmNarrow or FmWide ? p : FmWide;
    }

    /// <summary>Equivalent bit rate of a profile (after <see cref="NormalizeProfile"/>).</summary>
    public static int EffectiveBps(TncKind kind, string profile) => NormalizeProfile(kind, profile) switch
    {
        FmNarrow => 6000,
        FmWide => 12000,
        Hf500 => 1000,
        Hf2750 => 5500,
        _ => 4000,
    };

    /// <summary>False when the type is not VARA; then <paramref name="bps"/> is 0.</summary>
    public static bool TryGetEffectiveBps(string? tncType, string? profile, out int bps)
    {
        var kind = TncKindParser.Parse(tncType);
        bps = TncKindParser.IsVara(kind) ? EffectiveBps(kind, profile ?? "") : 0;
        return bps > 0;
    }

    /// <summary>VARA HF links only the two stations: no digipeater path is used.</summary>
    public static bool ForcesDirectRfPath(string? tncType) => TncKindParser.Parse(tncType) == TncKind.VaraHF;

    /// <summary>The hops of a stored comma-separated path, or none when the type forces a direct path.</summary>
    public static IEnumerable<string> StoredRfPathHops(string? tncType, string path)
    {
        if (ForcesDirectRfPath(tncType)) return Array.Empty<string>();
        return (path ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
