using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace AprsControl.Core.Rfl;

/// <summary>
/// Reunion (RFL, "Reencuentro") records: field normalisation for the registry and the one-line
/// wire form <c>RFL|v1|id|event|S/F|age|gender|name|location</c> that fits one APRS message body.
/// </summary>
public static class RflCodec
{
    public const string Prefix = "RFL|v1|";
    public const string DefaultEventId = "DFLT";
    public const int MaxBody = 67;
    private const string IdAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static bool IsRflMessage(string? text) =>
        !string.IsNullOrEmpty(text) && text.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Upper-case letters and digits, at most 8; blank gives DFLT.</summary>
    public static string NormalizeEventId(string? eventId)
    {
        var id = KeepAlnum(eventId, 8);
        return id.Length == 0 ? DefaultEventId : id;
    }

    /// <summary>
    /// The id an event name gives: its letters and digits (accents dropped, upper case) when they fit
    /// in 8, else the first 4 and 4 characters of a hash of them all, so names alike share an id and
    /// different names do not.
    /// </summary>
    public static string EventIdFromName(string? name)
    {
        var key = KeepAlnum(NormalizeName(name), int.MaxValue);
        if (key.Length <= 8) return NormalizeEventId(key);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return key[..4] + new string(hash[..4].Select(b => IdAlphabet[b % IdAlphabet.Length]).ToArray());
    }

    /// <summary>A random 8-character record id.</summary>
    public static string NewRecordId()
    {
        var chars = new char[8];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = IdAlphabet[RandomNumberGenerator.GetInt32(IdAlphabet.Length)];
        return new string(chars);
    }

    public static string NormalizeId(string id) => KeepAlnum(id, 12);

    /// <summary>Trimmed text without control characters; '|' (the wire separator) becomes '/'.</summary>
    public static string SanitizeField(string? value)
    {
        var sb = new StringBuilder();
        foreach (var c in value ?? "")
            if (!char.IsControl(c)) sb.Append(c == '|' ? '/' : c);
        return sb.ToString().Trim();
    }

    /// <summary>"M" or "F" by the first letter, anything else "X".</summary>
    public static string NormalizeGender(string? gender) =>
        (gender ?? "").Trim().ToUpperInvariant() is { Length: > 0 } g && g[0] is 'M' or 'F' ? g[..1] : "X";

    public static bool IsFound(string? status) =>
        string.Equals((status ?? "").Trim(), "FOUND", StringComparison.OrdinalIgnoreCase);

    /// <summary>Match key: accents dropped, upper case, letters and digits separated by single spaces.</summary>
    public static string NormalizeName(string? name)
    {
        var sb = new StringBuilder();
        foreach (var c in (name ?? "").Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    /// <summary>Upper-case callsign characters (letters, digits, '-'), at most 9.</summary>
    public static string SanitizeCall(string? call)
    {
        var s = new string((call ?? "").Trim().ToUpperInvariant()
            .Where(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-').ToArray());
        return s.Length <= 9 ? s : s[..9];
    }

    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy"];

    /// <summary>A recognised date as yyyy-MM-dd; other text is kept (sanitised); blank stays "".</summary>
    public static string NormalizeEventDate(string? date)
    {
        var s = SanitizeField(date);
        if (s.Length == 0) return "";
        return DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : s;
    }

    /// <summary>A stored yyyy-MM-dd date in the user's short date form; other text unchanged.</summary>
    public static string FormatEventDate(string date) =>
        DateTime.TryParseExact(date ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("d", CultureInfo.CurrentCulture)
            : date ?? "";

    /// <summary>The wire form of a record; location, then name, are shortened to fit <see cref="MaxBody"/>.</summary>
    public static string Encode(RflRegistry row)
    {
        var head = string.Create(CultureInfo.InvariantCulture,
            $"{Prefix}{NormalizeId(row.RecordId)}|{NormalizeEventId(row.EventId)}|{(IsFound(row.Status) ? 'F' : 'S')}|{row.Age}|{NormalizeGender(row.Gender)}|");
        var name = SanitizeField(row.FullName);
        var loc = SanitizeField(row.LocationName);
        var room = MaxBody - head.Length - 1;
        if (name.Length > room) name = name[..Math.Max(0, room)];
        if (loc.Length > room - name.Length) loc = loc[..Math.Max(0, room - name.Length)];
        return head + name + "|" + loc;
    }

    /// <summary>Parses the wire form; the owner callsign and IsLocal are left for the caller.</summary>
    public static bool TryParse(string? text, out RflRegistry? row)
    {
        row = null;
        if (!IsRflMessage(text)) return false;
        var p = text![Prefix.Length..].Split('|');
        if (p.Length < 7 || p[2] is not ("F" or "S") || NormalizeId(p[0]).Length == 0) return false;
        int? age = null;
        if (p[3].Length > 0)
        {
            if (!int.TryParse(p[3], NumberStyles.None, CultureInfo.InvariantCulture, out var a)) return false;
            age = a;
        }
        row = new RflRegistry
        {
            RecordId = NormalizeId(p[0]),
            EventId = NormalizeEventId(p[1]),
            Status = p[2] == "F" ? "FOUND" : "SEEK",
            Age = age,
            Gender = NormalizeGender(p[4]),
            FullName = SanitizeField(p[5]),
            LocationName = SanitizeField(p[6]),
            Timestamp = DateTime.UtcNow,
        };
        return true;
    }

    private static string KeepAlnum(string? s, int max)
    {
        var r = new string((s ?? "").Trim().ToUpperInvariant()
            .Where(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9')).ToArray());
        return r.Length <= max ? r : r[..max];
    }
}
