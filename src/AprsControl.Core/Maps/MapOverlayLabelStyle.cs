namespace AprsControl.Core.Maps;

/// <summary>
/// Shared readability rules for WebView map labels. The callsign is always part of the dark-glass pill;
/// unread state gets a desaturated accent glow rather than replacing the whole label with a solid amber pill.
/// </summary>
public static class MapOverlayLabelStyle
{
    /// <summary>~88% opaque deep navy — stays fully legible over bright satellite imagery.</summary>
    public const string PillBackgroundHex = "#E00C1320";

    /// <summary>Near-white callsign text (contrast well above 85% on <see cref="PillBackgroundHex"/>).</summary>
    public const string CallsignForegroundHex = "#F8FAFC";

    /// <summary>Dark 1px ring behind emoji/symbol glyphs so they never vanish on bright tiles.</summary>
    public const string GlyphHaloHex = "#04101A";

    /// <summary>
    /// Every flag combination currently returns the same colour, so unread, peer and contact state
    /// never change the text colour.
    /// </summary>
    public static string CallsignForeground(bool unread = false, bool messengerPeer = false, bool isContact = false) =>
        CallsignForegroundHex;

    /// <summary>Relative luminance 0..1 using sRGB coefficients (WCAG-style).</summary>
    public static double RelativeLuminance(string hex)
    {
        var (r, g, b) = ParseRgb(hex);
        static double Linearize(int channel)
        {
            var u = channel / 255.0;
            // The sRGB transfer curve: channels at or below 0.04045 are linear, the rest go
            // through the 2.4 power curve.
            return u <= 0.04045 ? u / 12.92 : Math.Pow((u + 0.055) / 1.055, 2.4);
        }

        // Green dominates the weighting, so pure white gives 1.0 and pure green about 0.72.
        return 0.2126 * Linearize(r) + 0.7152 * Linearize(g) + 0.0722 * Linearize(b);
    }

    /// <summary>True when the foreground has a relative luminance of at least 0.85.</summary>
    public static bool IsHighContrastOnDarkPill(string foregroundHex) =>
        RelativeLuminance(foregroundHex) >= 0.85;

    private static (int r, int g, int b) ParseRgb(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            throw new ArgumentException("Color hex is required.", nameof(hex));
        var value = hex.Trim();
        // value[0] is safe here because whitespace-only input was rejected above.
        if (value[0] == '#') value = value[1..];
        // With eight digits the first two are alpha and are dropped, so "#E00C1320" is read as
        // 0C1320.
        if (value.Length == 8) value = value[2..];
        if (value.Length != 6)
            throw new ArgumentException($"Expected #RRGGBB or #AARRGGBB, got '{hex}'.", nameof(hex));
        return (
            Convert.ToInt32(value[..2], 16),
            Convert.ToInt32(value[2..4], 16),
            Convert.ToInt32(value[4..6], 16));
    }
}
