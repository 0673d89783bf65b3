/*
 * Models a general message form that is exchanged as plain text, key,value CSV or JSON, and that
 * can be derived from a radiogram. Codes are six random uppercase hex characters. EnsureCode,
 * CreateReply, CreateForward and CreateResend assign them, and each derived form gets the current
 * UTC time from the property default. ImportMailboxCsv checks for the radiogram "form" row to
 * route such CSV through ArrlRadiogram.ImportCsv and FromArrl, and reads everything else with
 * ImportCsv. CsvEscape, ParseKeyValueCsv and JsonOptions are shared with ArrlRadiogram.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AprsControl.Core.Emergency;

/// <summary>ICS-213 General Message.</summary>
public sealed class Ics213Form
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string Code { get; set; } = "";
    /// <summary>Form kind on the wire (the "form" row of <see cref="ExportCsv"/>).</summary>
    public string Kind => "ics213";
    public string IncidentName { get; set; } = "";
    public string To { get; set; } = "";
    public string From { get; set; } = "";
    public string Subject { get; set; } = "";
    /// <summary>
    /// A new form starts at the current UTC time; ImportCsv falls back to the same when datetime is
    /// missing or unreadable.
    /// </summary>
    public DateTime DateTimeUtc { get; set; } = DateTime.UtcNow;
    public string Message { get; set; } = "";
    public string ApprovedBy { get; set; } = "";
    public string Reply { get; set; } = "";

    public static string NewCode() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(4))[..6];

    public string EnsureCode()
    {
        if (string.IsNullOrWhiteSpace(Code))
            Code = NewCode();
        // This also runs when a code already exists, so " ab12 " becomes "AB12"; NewCode output is
        // already uppercase hex.
        Code = Code.Trim().ToUpperInvariant();
        return Code;
    }

    public FormValidation Validate()
    {
        var e = new List<string>();
        if (string.IsNullOrWhiteSpace(To)) e.Add("To is required.");
        if (string.IsNullOrWhiteSpace(From)) e.Add("From is required.");
        if (string.IsNullOrWhiteSpace(Message)) e.Add("Message is required.");
        return new FormValidation(e.Count == 0, e);
    }

    public string ExportPlainText() =>
        $"ICS-213 GENERAL MESSAGE\r\n" +
        $"Code: {Code}\r\n" +
        $"Incident: {IncidentName}\r\n" +
        $"To: {To}\r\n" +
        $"From: {From}\r\n" +
        $"Subject: {Subject}\r\n" +
        $"Date/Time (UTC): {DateTimeUtc:yyyy-MM-dd HH:mm}\r\n\r\n" +
        $"Message:\r\n{Message}\r\n\r\n" +
        $"Approved by: {ApprovedBy}\r\n" +
        $"Reply:\r\n{Reply}";

    /// <summary>Create an ICS-213 from an ARRL Radiogram.</summary>
    public static Ics213Form FromArrl(ArrlRadiogram radiogram)
    {
        // Number "18" with Precedence "ROUTINE" gives the subject "NR 18 ROUTINE"; a blank number
        // leaves just the precedence.
        var subject = string.IsNullOrWhiteSpace(radiogram.Number)
            ? radiogram.Precedence
            : ("NR " + radiogram.Number + " " + radiogram.Precedence).Trim();
        // Code keeps the radiogram number as written, without uppercasing. Handling, check, place,
        // time and date have no field here and are dropped, and DateTimeUtc is the conversion
        // time.
        return new Ics213Form
        {
            Code = radiogram.Number,
            To = radiogram.Address,
            From = radiogram.StationOfOrigin,
            Subject = subject,
            Message = radiogram.Text,
            ApprovedBy = radiogram.Signature,
        };
    }

    public string ExportCsv()
    {
        var sb = new StringBuilder();
        void Row(string key, string value) => sb.Append(key).Append(',').Append(CsvEscape(value)).AppendLine();
        sb.AppendLine("key,value");
        Row("form", "ics213");
        Row("code", Code);
        Row("incident", IncidentName);
        Row("to", To);
        Row("from", From);
        Row("subject", Subject);
        // The round-trip "o" format keeps the UTC marker, so ImportCsv can bring the value back to
        // UTC.
        Row("datetime", DateTimeUtc.ToString("o"));
        Row("message", Message.Replace("\r\n", "\n").Replace("\n", "\\n"));
        Row("approved", ApprovedBy);
        Row("reply", Reply);
        return sb.ToString();
    }

    public static Ics213Form ImportCsv(string csv)
    {
        var map = ParseKeyValueCsv(csv);
        // A value ending in "Z" parses to local time, which ToUniversalTime turns back into UTC. A
        // missing or unparsable value leaves default(DateTime), which selects UtcNow below.
        DateTime.TryParse(map.GetValueOrDefault("datetime"), out var dt);
        return new Ics213Form
        {
            Code = (map.GetValueOrDefault("code") ?? "").Trim().ToUpperInvariant(),
            IncidentName = map.GetValueOrDefault("incident") ?? "",
            To = map.GetValueOrDefault("to") ?? "",
            From = map.GetValueOrDefault("from") ?? "",
            Subject = map.GetValueOrDefault("subject") ?? "",
            DateTimeUtc = dt == default ? DateTime.UtcNow : dt.ToUniversalTime(),
            Message = (map.GetValueOrDefault("message") ?? "").Replace("\\n", "\n"),
            ApprovedBy = map.GetValueOrDefault("approved") ?? "",
            Reply = map.GetValueOrDefault("reply") ?? "",
        };
    }

    public string ExportPortableJson() =>
        JsonSerializer.Serialize(this, JsonOptions);

    public static Ics213Form ImportPortableJson(string value) =>
        JsonSerializer.Deserialize<Ics213Form>(value, JsonOptions)
        ?? throw new FormatException("Invalid ICS-213 data.");

    /// <summary>CSV produced by Export CSV or mailbox ICS save (key,value rows).</summary>
    public static bool LooksLikeIcsCsv(string csv) =>
        csv.Contains("form,ics213", StringComparison.OrdinalIgnoreCase);

    public static bool LooksLikeRadiogramCsv(string csv) =>
        csv.Contains("form,radiogram", StringComparison.OrdinalIgnoreCase);

    /// <summary>Mailbox .csv entries may be stored as ICS-213 or ARRL radiogram; normalize to ICS-213.</summary>
    public static Ics213Form ImportMailboxCsv(string csv)
    {
        // The radiogram test comes first; anything else, including CSV with neither marker, is
        // read as ICS-213 with missing keys left empty.
        if (LooksLikeRadiogramCsv(csv))
            return FromArrl(ArrlRadiogram.ImportCsv(csv));
        return ImportCsv(csv);
    }

    /// <summary>Blank ICS reply for the station that received this message; To = sender; quoted text below.</summary>
    public Ics213Form CreateReply(string ownStation, string? rfPeer = null)
    {
        // The reply goes to the original sender, or to rfPeer when From is blank; otherwise To
        // stays empty.
        var to = FirstNonEmpty(From, rfPeer);
        return new Ics213Form
        {
            Code = NewCode(),
            IncidentName = IncidentName,
            To = to,
            From = ownStation.Trim(),
            Subject = PrefixSubject("Re", Subject),
            Message = QuoteOriginalMessage(),
            Reply = "",
            ApprovedBy = "",
        };
    }

    /// <summary>Forward: keep body, clear recipient, new code.</summary>
    public Ics213Form CreateForward(string ownStation)
    {
        // Unlike CreateResend, From becomes the own station and the subject gets "Fw:".
        return new Ics213Form
        {
            Code = NewCode(),
            IncidentName = IncidentName,
            To = "",
            From = ownStation.Trim(),
            Subject = PrefixSubject("Fw", Subject),
            Message = Message,
            Reply = Reply,
            ApprovedBy = ApprovedBy,
        };
    }

    /// <summary>Duplicate with a new code (same content, recipient cleared).</summary>
    public Ics213Form CreateResend()
    {
        // Keeps the original From, unlike CreateForward, and changes only the code and the
        // recipient.
        return new Ics213Form
        {
            Code = NewCode(),
            IncidentName = IncidentName,
            To = "",
            From = From,
            Subject = Subject,
            Message = Message,
            Reply = Reply,
            ApprovedBy = ApprovedBy,
        };
    }

    internal static string PrefixSubject(string prefix, string subject)
    {
        // Trailing colons are normalized, so "Re" and "Re:" both give "Re:". A subject such as
        // "re: Water" that already carries the prefix is returned unchanged, and a blank subject
        // yields just "Re:".
        var p = prefix.TrimEnd(':') + ":";
        var s = (subject ?? "").Trim();
        if (s.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            return s;
        return string.IsNullOrEmpty(s) ? p : (p + " " + s);
    }

    private string QuoteOriginalMessage()
    {
        var original = (Message ?? "").Replace("\r\n", "\n").TrimEnd();
        if (original.Length == 0)
            return "";

        // Each line gets "> ", so "Need water\nAt school" becomes "> Need water\n> At school".
        var quoted = string.Join(
            '\n',
            original.Split('\n').Select(line => "> " + line));

        var who = string.IsNullOrWhiteSpace(From) ? "" : From.Trim() + " ";
        // Two leading newlines leave blank lines above the quote for the new text; the header
        // names the sender, if any, and the original form's time.
        return $"\n\n--- {who}{DateTimeUtc:yyyy-MM-dd HH:mm} UTC ---\n{quoted}";
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        return "";
    }

    internal static string CsvEscape(string s)
    {
        // Unlike DocumentTable's escaping, '\r' also forces quotes here.
        if (s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    internal static Dictionary<string, string> ParseKeyValueCsv(string csv)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = csv.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // A quoted value may hold line breaks, so lines are joined until its quotes close.
            while (line.Count(c => c == '"') % 2 == 1 && i + 1 < lines.Length)
                line += "\n" + lines[++i];
            line = line.Trim();
            if (line.Length == 0) continue;
            var comma = line.IndexOf(',');
            // Lines with no comma or an empty key are skipped, as is the "key,value" header line.
            if (comma <= 0) continue;
            var key = line[..comma].Trim();
            if (key.Equals("key", StringComparison.OrdinalIgnoreCase)) continue;
            var val = line[(comma + 1)..];
            // Only values wrapped in quotes are unquoted and have "" collapsed. A later row with
            // the same key overwrites the earlier one.
            if (val.StartsWith('"') && val.EndsWith('"') && val.Length >= 2)
                val = val[1..^1].Replace("\"\"", "\"");
            dict[key] = val;
        }
        return dict;
    }
}
