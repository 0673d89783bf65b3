namespace AprsControl.Core.Kenwood;

/// <summary>
/// The lines that take a Kenwood radio's built-in TNC into KISS, per model tag as Setup stores it in
/// tnc.kenwood_model (the sequences of Setup.Kenwood.KissHint).
/// </summary>
public static class KenwoodKissSequence
{
    /// <summary>TAPR KISS entry of the TNC-2 style TNCs.</summary>
    private static readonly string[] TaprKiss = ["KISS ON", "RESTART"];

    /// <summary>
    /// Commands for <paramref name="model"/> (TM-D700 when unknown). With <paramref name="use9600"/> the
    /// speed step PACKET12/KISS12 (TN 2,0) becomes PACKET96/KISS96 (TN 2,1); models without a speed
    /// step send the same lines either way.
    /// </summary>
    public static IReadOnlyList<string> For(string? model, bool use9600)
    {
        var speedStep = use9600 ? "TN 2,1" : "TN 2,0";
        return (model ?? "").Trim().ToUpperInvariant() switch
        {
            "TM-D710" => ["TC 1", "TN 2,0", "TC 0", .. TaprKiss],
            "TS-2000" => ["TC0;", .. TaprKiss],
            "TH-D72" => [speedStep, "TC 0", .. TaprKiss],
            "TH-D74" or "TH-D75" => [speedStep],
            _ => ["TC 1", "TNC 2", "DTB 0", "TC 0", .. TaprKiss],
        };
    }
}
