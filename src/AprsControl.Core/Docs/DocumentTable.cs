/*
 * Holds a table of string cells under a header row, which defaults to eight missing-person
 * columns, and converts it to and from CSV text. DocCodec sends this CSV over the air and rebuilds
 * the table with FromCsv. ToCsv pads each row to the column count and quotes cells that need it.
 * FromCsv takes its columns from the first line and rejoins physical lines that split inside
 * quoted cells. ToRecords maps each row to a MissingPersonRecord by looking columns up by name.
 */
using System.Security.Cryptography;
using System.Text;

namespace AprsControl.Core.Docs;

/// <summary>Missing-persons board (table of Nombre, Edad, Sexo, UltimaVista, Familiar, Telefono, Notas, Estado).</summary>
public sealed class DocumentTable
{
    public string Title { get; set; } = "Missing persons";
    public string DocId { get; set; } = "";
    public List<string> Columns { get; } = new() { "Nombre", "Edad", "Sexo", "UltimaVista", "Familiar", "Telefono", "Notas", "Estado" };
    public List<List<string>> Rows { get; } = new();

    public static DocumentTable CreateEmpty(string? title = null) =>
        new() { Title = title ?? "Missing persons", DocId = GenerateDocId() };

    /// <summary>
    /// Four random bytes give eight hex characters, of which the first six are kept.
    /// </summary>
    public static string GenerateDocId() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(4))[..6];

    public string ToCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(',', Columns.Select(EscapeCsv)));
        foreach (var row in Rows)
        {
            // Short rows are padded with empty cells and cells past the last column are dropped,
            // so every line has Columns.Count fields.
            var cells = new string[Columns.Count];
            for (var i = 0; i < Columns.Count; i++)
                cells[i] = EscapeCsv(i < row.Count ? row[i] : "");
            sb.AppendLine(string.Join(',', cells));
        }
        return sb.ToString();
    }

    public static DocumentTable FromCsv(string csv, string? title = null, string? docId = null)
    {
        var t = new DocumentTable { Title = title ?? "Missing persons", DocId = docId ?? GenerateDocId() };
        // The default columns are cleared so the header line alone defines them; empty input gives
        // a table with no columns and no rows.
        t.Columns.Clear();
        // A line that leaves a quoted cell open goes on in the next one, so a cell holding line
        // breaks stays in its row.
        var lines = new List<string>();
        foreach (var line in csv.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            if (lines.Count > 0 && lines[^1].Count(c => c == '"') % 2 == 1) lines[^1] += "\n" + line;
            else if (line.Length > 0) lines.Add(line);
        if (lines.Count == 0) return t;
        t.Columns.AddRange(ParseCsvLine(lines[0]));
        for (var i = 1; i < lines.Count; i++)
            t.Rows.Add(ParseCsvLine(lines[i]));
        return t;
    }

    private static string EscapeCsv(string s)
    {
        // A comma, quote or '\n' triggers quoting, and each quote is doubled: he said "hi" becomes
        // "he said ""hi""".
        if (s.Contains(',') || s.Contains('"') || s.Contains('\n'))
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }

    /// <summary>
    /// A single-pass state machine. Inside quotes, "" yields one quote and a lone quote closes the
    /// cell; outside quotes, a comma ends the field. The last field is added after the loop, so
    /// "a,,b" gives three fields and an empty line gives one empty field.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            else if (c == '"')
            {
                inQuotes = true;
            }
            else if (c == ',')
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }
        fields.Add(sb.ToString());
        return fields;
    }

    public IEnumerable<MissingPersonRecord> ToRecords()
    {
        foreach (var row in Rows)
        {
            // Column names are compared case-insensitively; a missing column or a short row gives
            // "".
            string Get(string name)
            {
                var idx = Columns.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
                return idx >= 0 && idx < row.Count ? row[idx] : "";
            }

            // Get returns "" for an absent column, so Estado becomes "" instead of its "SEARCHING"
            // default when the table has no Estado column. Lat and Lon stay empty unless the
            // header has them. Records are produced lazily as the sequence is enumerated.
            yield return new MissingPersonRecord
            {
                Nombre = Get("Nombre"),
                Edad = Get("Edad"),
                Sexo = Get("Sexo"),
                UltimaVista = Get("UltimaVista"),
                Lat = Get("Lat"),
                Lon = Get("Lon"),
                Familiar = Get("Familiar"),
                Telefono = Get("Telefono"),
                Notas = Get("Notas"),
                Estado = Get("Estado"),
            };
        }
    }

}

public sealed class MissingPersonRecord
{
    /// <summary>Listing revision (larger = newer).</summary>
    public int Rev { get; set; }
    /// <summary>Listing identity.</summary>
    public string RowId { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Edad { get; set; } = "";
    public string Sexo { get; set; } = "";
    public string UltimaVista { get; set; } = "";
    public string Lat { get; set; } = "";
    public string Lon { get; set; } = "";
    public string Notas { get; set; } = "";
    /// <summary>
    /// "SEARCHING" applies only to records built without setting Estado.
    /// </summary>
    public string Estado { get; set; } = "SEARCHING";
    public string Familiar { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string PhotoPath { get; set; } = "";
    /// <summary>Extra CSV values keyed by header.</summary>
    public Dictionary<string, string> Extra { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Local send state of this row.</summary>
    public string SendState { get; set; } = "";
}
