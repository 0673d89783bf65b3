namespace AprsControl.Core.Aprs;

/// <summary>
/// Canonical APRS symbol-table glyphs. An APRS symbol is a (table, code) pair:
///   '/' (primary table)   — stations, vehicles, objects
///   '\' (alternate table) — overlaid / alternate symbols (emergency is '\\','!')
/// Unknown pairs resolve to a generic station marker.
/// </summary>
public static class AprsSymbols
{
  /// <summary>Last-resort marker for a symbol we can't classify (old firmware, unknown).</summary>
  public static readonly SymbolInfo Fallback = new('/', '.', "Station", "●", "#2BD576");

  /// <summary>The common, well-defined symbols (primary table '/').</summary>
  public static readonly SymbolInfo[] Common =
  [
    new('/', '-', "House (QTH)", "🏠", "#F0B429"),
    new('/', '>', "Car", "🚗", "#E5484D"),
    new('/', '$', "Phone", "📱", "#38C7D9"),
    new('/', '[', "Handheld / person (jogger)", "🚶", "#00D4FF"),
    new('/', '#', "Digipeater", "📡", "#2BD576"),
    new('/', '&', "Gateway / IGate", "🌐", "#5AC8FA"),
    new('/', '_', "Weather station", "⛅", "#5AC8FA"),
    new('/', '!', "Police / emergency", "🚨", "#E5484D"),
    new('/', 'l', "Computer / laptop", "💻", "#B07CE8"),
    new('/', 'k', "Truck", "🚚", "#F0B429"),
    new('/', 'b', "Bicycle", "🚴", "#2BD576"),
    new('/', 'U', "Bus", "🚌", "#F0B429"),
    new('/', 'Y', "Yacht / boat", "⛵", "#5AC8FA"),
    new('/', 'O', "Balloon", "🎈", "#FF7AD9"),
    new('/', 'y', "Antenna site", "📶", "#9BB0C9"),
  ];

  /// <summary>Emergency / alert (alternate table '\\', code '!') — distress.</summary>
  public static readonly SymbolInfo Emergency = new('\\', '!', "EMERGENCY", "🆘", "#E5484D");

  /// <summary>Resolve a (table, code) symbol pair from radio to its canonical glyph.</summary>
  public static SymbolInfo Resolve(string? table, string? code)
  {
    // Only the first character of each string is used, so "/>x" resolves like "/>"; an empty or
    // null part cannot form a pair and falls back.
    if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(code)) return Fallback;
    return Resolve(table[0], code[0]);
  }

  /// <summary>
  /// Emergency is checked before the common list; a pair that is in neither yields Fallback, never
  /// null.
  /// </summary>
  public static SymbolInfo Resolve(char table, char code)
  {
    // The primary '/','!' entry in Common is a different symbol, so only the alternate-table pair
    // reaches Emergency.
    if (Emergency.Table == table && Emergency.Code == code) return Emergency;
    foreach (var s in Common)
      if (s.Table == table && s.Code == code) return s;
    return Fallback;
  }

  /// <summary>Resolve from a merged 2-char tag ('/' + code → primary; '\' + code → alternate).</summary>
  public static SymbolInfo? ByTag(string? tag)
  {
    // Unlike Resolve, a tag that is too short returns null rather than Fallback, so callers can
    // tell "no tag" from "unknown symbol".
    if (string.IsNullOrEmpty(tag) || tag.Length < 2) return null;
    return Resolve(tag[0], tag[1]);
  }

  /// <summary>
  /// Table and Code together identify a symbol; Name, Glyph and ColorHex are display data only.
  /// </summary>
  public sealed record SymbolInfo(char Table, char Code, string Name, string Glyph, string ColorHex)
  {
    /// <summary>
    /// Two characters, table first, so ByTag(info.Tag) resolves back to the same entry.
    /// </summary>
    public string Tag => $"{Table}{Code}";
  }
}
