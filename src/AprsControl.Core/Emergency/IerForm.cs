using AprsControl.Core.Docs;

namespace AprsControl.Core.Emergency;

/// <summary>ICS emergency-record form kinds: the forms that carry the key,value protocol CSV plus one document.</summary>
public static class IerForm
{
    public const string Ics213Kind = "ics213";

    public static bool IsKind(string? kind) =>
        kind is not null
        && (kind.Trim().Equals(Ics213Kind, StringComparison.OrdinalIgnoreCase)
            || kind.Trim().Equals(TacticalBundle.IcsKind, StringComparison.OrdinalIgnoreCase));
}

/// <summary>An ICS record read back from the protocol CSV (<see cref="Ics213Form.ExportCsv"/>).</summary>
public sealed class IerDocument
{
    private IerDocument(string kind, Ics213Form form)
    {
        Kind = kind;
        Form = form;
    }

    public string Kind { get; }
    public Ics213Form Form { get; }

    /// <summary>Null when the CSV carries no ICS form row.</summary>
    public static IerDocument? FromProtocolCsv(string? csv)
    {
        if (string.IsNullOrWhiteSpace(csv)) return null;
        var kind = Ics213Form.ParseKeyValueCsv(csv).GetValueOrDefault("form") ?? "";
        return IerForm.IsKind(kind) ? new IerDocument(kind.Trim().ToLowerInvariant(), Ics213Form.ImportCsv(csv)) : null;
    }
}

public static class Ics213CsvBuilder
{
    /// <summary>Short label of a form kind for send-status lines.</summary>
    public static string RouteLabelFor(string? kind)
    {
        var k = (kind ?? "").Trim();
        if (IerForm.IsKind(k)) return "ICS-213";
        if (k.Equals("radiogram", StringComparison.OrdinalIgnoreCase)
            || k.Equals(TacticalBundle.RadiogramKind, StringComparison.OrdinalIgnoreCase))
            return "Radiogram";
        if (k.Equals(TacticalBundle.ListKind, StringComparison.OrdinalIgnoreCase)) return "List";
        return k.Length == 0 ? "FILE" : k.ToUpperInvariant();
    }
}
