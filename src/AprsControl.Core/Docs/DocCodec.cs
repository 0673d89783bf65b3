/*
 * Moves a DocumentTable over APRS text messages of at most 67 characters. Encode turns the table
 * into CSV, deflates it, hashes the compressed bytes and splits their base64url text into numbered
 * DATA chunks, framed by one META and one END chunk. Each DocChunk becomes a "DOC|v1|id|..." body
 * through EncodeBody, and TryParse turns received bodies back into chunks. DocAssembler gathers
 * chunks per document id and calls Decode once META, END and every DATA piece are present. Decode
 * orders the pieces, checks the hash and rebuilds the table from the CSV.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AprsControl.Core.Docs;

/// <summary>DOC over APRS chunks (~67 char max).</summary>
public sealed class DocChunk
{
    /// <summary>
    /// Kind is "META", "END" or "DATA"; any other value is encoded like DATA by EncodeBody.
    /// </summary>
    public string Kind { get; init; } = "DATA";
    public string DocId { get; init; } = "";
    public int Seq { get; init; }
    public int Total { get; init; }
    public string Payload { get; init; } = "";

    /// <summary>
    /// Seq and Total appear only in DATA bodies, so parsed META and END chunks keep Seq 0, which is
    /// part of the Kind+Seq key DocAssembler uses to replace repeats.
    /// </summary>
    public string EncodeBody() => Kind switch
    {
        "META" => $"DOC|v1|{DocId}|META|{Payload}",
        "END" => $"DOC|v1|{DocId}|END",
        _ => $"DOC|v1|{DocId}|{Seq}/{Total}|{Payload}",
    };
}

public static class DocCodec
{
    /// <summary>
    /// Upper bound on body length that Encode sizes DATA pieces against.
    /// </summary>
    public const int MaxAprsBody = 67;
    /// <summary>
    /// Encode also uses this as the maximum title length carried in META.
    /// </summary>
    public const int WarnPacketThreshold = 20;

    public static bool IsDocMessage(string text) =>
        !string.IsNullOrEmpty(text) && text.StartsWith("DOC|v1|", StringComparison.Ordinal);

    public static bool TryParse(string text, out DocChunk chunk)
    {
        chunk = null!;
        if (string.IsNullOrEmpty(text) || !text.StartsWith("DOC|v1|", StringComparison.Ordinal))
            return false;
        // Splitting on every '|' also splits pipes inside the payload; they are rejoined with
        // Skip(4), so "DOC|v1|ab12cd|META|sha|3|8|Title" gives the payload "sha|3|8|Title".
        var p = text.Split('|');
        if (p.Length < 4) return false;
        var docId = p[2];
        // A META with no fifth part is not accepted here and, having no slash, is rejected at the
        // end.
        if (p[3].Equals("META", StringComparison.OrdinalIgnoreCase) && p.Length >= 5)
        {
            chunk = new DocChunk { Kind = "META", DocId = docId, Payload = string.Join('|', p.Skip(4)) };
            return true;
        }
        if (p[3].Equals("END", StringComparison.OrdinalIgnoreCase))
        {
            chunk = new DocChunk { Kind = "END", DocId = docId };
            return true;
        }
        // "3/12" gives Seq 3 and Total 12; slash > 0 rejects a leading slash, and both sides must
        // parse as integers.
        var slash = p[3].IndexOf('/');
        if (slash > 0 && p.Length >= 5 &&
            int.TryParse(p[3].AsSpan(0, slash), out var seq) &&
            int.TryParse(p[3].AsSpan(slash + 1), out var total))
        {
            chunk = new DocChunk { Kind = "DATA", DocId = docId, Seq = seq, Total = total, Payload = string.Join('|', p.Skip(4)) };
            return true;
        }
        return false;
    }

    /// <summary>Encode a table for over-the-air transfer. Includes META + DATA + END chunks without csv in meta.</summary>
    public static IReadOnlyList<DocChunk> Encode(DocumentTable table, out string sha16)
    {
        var csv = table.ToCsv();
        var raw = Encoding.UTF8.GetBytes(csv);
        var deflated = Deflate(raw);
        // The hash covers the compressed bytes and keeps its first 16 hex characters (8 bytes);
        // Decode recomputes it the same way.
        sha16 = Convert.ToHexString(SHA256.HashData(deflated))[..16];
        var payload = Base64UrlEncode(deflated);

        // META must be small: DOC|v1|id|META|sha|rows|cols|title
        var title = table.Title.Length > WarnPacketThreshold
            ? table.Title[..WarnPacketThreshold]
            : table.Title;
        // A pipe in the title would shift the META fields that Decode reads by position, so it
        // becomes '/'.
        title = title.Replace('|', '/');
        var metaPayload = $"{sha16}|{table.Rows.Count}|{table.Columns.Count}|{title}";
        // With a 6-character DocId the prefix "DOC|v1|abcdef|" is 14 characters, overhead is 20
        // and maxData = 67 - 20 - 11 = 36, so a 100-character payload splits into 36, 36 and 28.
        // The floor of 8 keeps the loop advancing for very long ids.
        var overhead = ("DOC|v1|" + table.DocId + "|").Length + 6;
        var maxData = Math.Max(8, MaxAprsBody - overhead - 11);
        var pieces = new List<string>();
        for (var i = 0; i < payload.Length; i += maxData)
            pieces.Add(payload.Substring(i, Math.Min(maxData, payload.Length - i)));

        // Chunks come out as META, DATA 1..n, END. ToCsv always writes a header line, so the
        // payload is never empty and there is at least one DATA piece.
        var list = new List<DocChunk>
        {
            new() { Kind = "META", DocId = table.DocId, Payload = metaPayload },
        };
        for (var i = 0; i < pieces.Count; i++)
        {
            list.Add(new DocChunk
            {
                Kind = "DATA",
                DocId = table.DocId,
                Seq = i + 1,
                Total = pieces.Count,
                Payload = pieces[i],
            });
        }
        list.Add(new DocChunk { Kind = "END", DocId = table.DocId });
        return list;
    }

    public static DocumentTable Decode(IReadOnlyList<DocChunk> chunks)
    {
        // Chunks may arrive in any order: the first META is used, and DATA is sorted by Seq before
        // the pieces are joined.
        var meta = chunks.FirstOrDefault(c => c.Kind == "META")
            ?? throw new InvalidOperationException("DOC missing META");
        var data = chunks.Where(c => c.Kind == "DATA").OrderBy(c => c.Seq).ToList();
        if (data.Count == 0) throw new InvalidOperationException("DOC has no data");
        // Completeness is judged by comparing the piece count with the Total of the
        // lowest-numbered piece.
        var total = data[0].Total;
        if (data.Count != total)
            throw new InvalidOperationException($"DOC incomplete {data.Count}/{total}");
        var payload = string.Concat(data.Select(d => d.Payload));
        var deflated = Base64UrlDecode(payload);
        // The META payload is "sha|rows|cols|title". Row and column counts are not read back; the
        // table's shape comes from the CSV.
        var sha = meta.Payload.Split('|')[0];
        var computed = Convert.ToHexString(SHA256.HashData(deflated))[..16];
        if (!sha.Equals(computed, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("DOC hash mismatch");
        var csv = Encoding.UTF8.GetString(Inflate(deflated));
        // A META with fewer than four fields falls back to the default title.
        var title = meta.Payload.Split('|').ElementAtOrDefault(3) ?? "Missing persons";
        return DocumentTable.FromCsv(csv, title, meta.DocId);
    }

    private static byte[] Deflate(byte[] input)
    {
        using var ms = new MemoryStream();
        // The inner using closes the DeflateStream before ToArray, so its final compressed block
        // is flushed into ms. leaveOpen keeps ms readable for that call.
        using (var ds = new DeflateStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            ds.Write(input, 0, input.Length);
        return ms.ToArray();
    }

    private static byte[] Inflate(byte[] input)
    {
        using var ms = new MemoryStream(input);
        using var ds = new DeflateStream(ms, CompressionMode.Decompress);
        using var outMs = new MemoryStream();
        ds.CopyTo(outMs);
        return outMs.ToArray();
    }

    /// <summary>
    /// Swaps '+' and '/' for '-' and '_' and drops the '=' padding; Base64UrlDecode reverses both
    /// steps.
    /// </summary>
    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: a remainder of 2 needs "==", a remainder of 3 needs
        // "=", and 0 needs none.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}

/// <summary>Collects DOC chunks until all pieces arrive.</summary>
public sealed class DocAssembler
{
    /// <summary>
    /// Pending chunks per DocId, matched case-insensitively. An entry is removed once its document
    /// decodes or fails.
    /// </summary>
    private readonly Dictionary<string, List<DocChunk>> _parts = new(StringComparer.OrdinalIgnoreCase);

    public bool HasIncomplete => _parts.Count > 0;

    public DocumentTable? Accept(DocChunk chunk)
    {
        if (!_parts.TryGetValue(chunk.DocId, out var list))
        {
            list = new List<DocChunk>();
            _parts[chunk.DocId] = list;
        }
        // A repeated chunk with the same Kind and Seq replaces the earlier copy, so
        // retransmissions do not inflate the DATA count.
        list.RemoveAll(c => c.Kind == chunk.Kind && c.Seq == chunk.Seq);
        list.Add(chunk);
        // END may overtake a piece that was lost or delayed on RF, so decoding waits until END,
        // META and every DATA piece are in.
        var data = list.Where(c => c.Kind == "DATA").ToList();
        if (!list.Any(c => c.Kind == "END") || !list.Any(c => c.Kind == "META") || data.Count == 0 || data.Count != data[0].Total)
            return null;
        // A Decode failure, such as a hash mismatch or bad base64, drops the stored pieces so a
        // retransmission starts fresh, then propagates to the caller.
        try
        {
            var table = DocCodec.Decode(list);
            _parts.Remove(chunk.DocId);
            return table;
        }
        catch
        {
            _parts.Remove(chunk.DocId);
            throw;
        }
    }
}
