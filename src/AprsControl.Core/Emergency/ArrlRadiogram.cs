/*
 * Holds the fields of a radiogram form and moves them between plain text, key,value CSV and
 * indented JSON. It reuses the CSV escaping, CSV parsing and JSON options of Ics213Form, so both
 * forms share one file layout. Validate requires origin, address and text and checks CHECK against
 * a whitespace word count of the text. ImportCsv reverses ExportCsv, and Ics213Form.FromArrl turns
 * a radiogram into an ICS-213.
 */
using System.Text.Json;

namespace AprsControl.Core.Emergency;

/// <summary>Simplified ARRL Radiogram format.</summary>
public sealed class ArrlRadiogram
{
    public string Number { get; set; } = "";           // NR 18 or 18
    public string Precedence { get; set; } = "ROUTINE";
    public string HandlingInstructions { get; set; } = "";
    public string StationOfOrigin { get; set; } = "";
    public int Check { get; set; }                     // word or group count
    public string PlaceOfOrigin { get; set; } = "";
    public string TimeFiled { get; set; } = "";
    public string DateFiled { get; set; } = "";
    public string Address { get; set; } = "";          // TO:
    public string Text { get; set; } = "";
    public string Signature { get; set; } = "";

    /// <summary>
    /// A null separator splits on any whitespace and empty entries are dropped, so "SEND  WATER
    /// NOW" counts 3 despite the doubled space.
    /// </summary>
    public int CalculateCheck() =>
        Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    public FormValidation Validate()
    {
        var e = new List<string>();
        if (string.IsNullOrWhiteSpace(StationOfOrigin)) e.Add("Station of origin is required.");
        if (string.IsNullOrWhiteSpace(Address)) e.Add("Address is required.");
        if (string.IsNullOrWhiteSpace(Text)) e.Add("Text is required.");
        // Both numbers are reported, e.g. a Check of 4 against a three-word text.
        if (Check != CalculateCheck())
            e.Add($"CHECK is {Check}; calculated word/group count is {CalculateCheck()}.");
        return new FormValidation(e.Count == 0, e);
    }

    public string ExportPlainText() =>
        $"ARRL RADIOGRAM\r\n" +
        $"NR {Number} {Precedence} {HandlingInstructions} {StationOfOrigin} {Check} {PlaceOfOrigin} {TimeFiled} {DateFiled}\r\n" +
        $"TO: {Address}\r\n\r\n{Text}\r\n\r\nSIGNATURE: {Signature}";

    public string ExportCsv()
    {
        var sb = new System.Text.StringBuilder();
        // Keys are written as they are; only values go through CsvEscape.
        void Row(string key, string value) => sb.Append(key).Append(',').Append(Ics213Form.CsvEscape(value)).AppendLine();
        sb.AppendLine("key,value");
        Row("form", "radiogram");
        Row("number", Number);
        Row("precedence", Precedence);
        Row("hx", HandlingInstructions);
        Row("origin", StationOfOrigin);
        Row("check", Check.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Row("place", PlaceOfOrigin);
        Row("time", TimeFiled);
        Row("date", DateFiled);
        Row("address", Address);
        // Line breaks are stored as the two characters backslash and n so the text stays on one
        // CSV line; ImportCsv turns them back into '\n', not "\r\n".
        Row("text", Text.Replace("\r\n", "\n").Replace("\n", "\\n"));
        Row("signature", Signature);
        return sb.ToString();
    }

    public static ArrlRadiogram ImportCsv(string csv)
    {
        var m = Ics213Form.ParseKeyValueCsv(csv);
        // A missing or non-numeric check leaves Check at 0.
        int.TryParse(m.GetValueOrDefault("check"), out var check);
        return new ArrlRadiogram
        {
            Number = m.GetValueOrDefault("number") ?? "",
            Precedence = m.GetValueOrDefault("precedence") ?? "ROUTINE",
            HandlingInstructions = m.GetValueOrDefault("hx") ?? "",
            StationOfOrigin = m.GetValueOrDefault("origin") ?? "",
            Check = check,
            PlaceOfOrigin = m.GetValueOrDefault("place") ?? "",
            TimeFiled = m.GetValueOrDefault("time") ?? "",
            DateFiled = m.GetValueOrDefault("date") ?? "",
            Address = m.GetValueOrDefault("address") ?? "",
            Text = (m.GetValueOrDefault("text") ?? "").Replace("\\n", "\n"),
            Signature = m.GetValueOrDefault("signature") ?? "",
        };
    }

    public string ExportPortableJson() =>
        JsonSerializer.Serialize(this, Ics213Form.JsonOptions);

    /// <summary>
    /// JSON "null" deserializes to null and becomes a FormatException.
    /// </summary>
    public static ArrlRadiogram ImportPortableJson(string value) =>
        JsonSerializer.Deserialize<ArrlRadiogram>(value, Ics213Form.JsonOptions)
        ?? throw new FormatException("Invalid radiogram data.");
}
