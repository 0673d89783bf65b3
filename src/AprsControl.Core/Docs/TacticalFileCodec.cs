/*
 * Turns an arbitrary file into a sequence of short APRS message bodies and reassembles it. Encode
 * deflates the content, hashes the compressed bytes, Base64url-encodes them block by block through
 * YappCodec, and cuts the text into DATA chunks with one META chunk before them and one END chunk
 * after. EncodeBody renders each chunk as a pipe-separated FILE|v1| line. On receipt, TryParse
 * turns each line back into a chunk, and Decode checks the collected chunks for completeness and
 * for the truncated SHA-256 before inflating. The airtime helpers size a send against a fixed
 * 1200-baud budget before it starts.
 */
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using AprsControl.Core.Packet;

namespace AprsControl.Core.Docs;

/// <summary>
/// FILE protocol for tactical Emergency zip packs (and any opaque file payload).
/// 1200 baud: ~400 ms pace per chunk; &lt;40 packets preferred; max ~2 min airtime.
/// </summary>
public static class TacticalFileCodec
{
    public const string Prefix = "FILE|v1|";
    public const int MaxAprsBody = 67;

    /// <summary>
    /// Body size for strict TNCs (Kenwood TM-D710A).
    /// </summary>
    public const int KenwoodSafeAprsBody = 56;

    /// <summary>Advisory packet count for attachments.</summary>
    public const int WarnPacketThreshold = 40;

    /// <summary>Air delay between FILE chunks (Direwolf 1200 baud).</summary>
    public const int PaceMilliseconds = 400;

    /// <summary>Air delay between FILE chunks (300 baud mailbox).</summary>
    public const int PaceIsMilliseconds = 50;

    /// <summary>
    /// Estimated on-air time per chunk at 1200 baud AX.25 (frame + preamble + hold).
    /// </summary>
    public const int FrameMilliseconds1200 = 900;

    public const int MaxAirtimeSeconds1200 = 120;

    /// <summary>On-air budget per packet at 1200 baud (with <see cref="PaceMilliseconds"/>).</summary>
    public static int MillisecondsPerPacket1200 => FrameMilliseconds1200 + PaceMilliseconds;

    /// <summary>
    /// With 900 ms of frame plus 400 ms of pace, each packet costs 1300 ms, so 120000 / 1300 rounds
    /// down to 92 packets; Max keeps the result at least 1.
    /// </summary>
    public static int MaxPackets1200 => Math.Max(1, MaxAirtimeSeconds1200 * 1000 / MillisecondsPerPacket1200);

    /// <summary>Chunk count for a file at safe APRS body size (preview before send).</summary>
    public static int CountPackets(byte[] content, string kind, string fileName, string fileId = "ABCDEF") =>
        Encode(content, kind, fileName, fileId).Count;

    /// <summary>Estimated sequential airtime at 1200 baud (each packet ACK’d).</summary>
    public static TimeSpan EstimateAirtime(int packetCount) =>
        TimeSpan.FromMilliseconds(Math.Max(0, packetCount) * MillisecondsPerPacket1200);

    /// <summary>
    /// Exactly MaxPackets1200 packets pass; one more throws with the estimated minutes.
    /// </summary>
    public static void EnsureFits1200(int packetCount)
    {
        if (packetCount <= MaxPackets1200)
            return;
        var time = EstimateAirtime(packetCount);
        throw new InvalidOperationException(
            $"Attachment is {packetCount} APRS packets (~{time.TotalMinutes:0.0} min at 1200 baud). " +
            $"Maximum is {MaxPackets1200} packets (~{MaxAirtimeSeconds1200 / 60} min).");
    }

    public static void EnsureFits1200(byte[] content, string kind, string fileName, string fileId = "ABCDEF") =>
        EnsureFits1200(CountPackets(content, kind, fileName, fileId));

    public static bool IsFileMessage(string text) =>
        !string.IsNullOrEmpty(text) && text.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>APRS chunks for a file (META, DATA, END).</summary>
    public static IReadOnlyList<DocChunk> Encode(byte[] content, string kind, string fileName, string fileId)
    {
        // The hash covers the compressed bytes, not the original, and keeps the first 16 hex
        // digits, i.e. 8 bytes of the digest.
        var deflated = Deflate(content);
        var hashHex = Convert.ToHexString(SHA256.HashData(deflated))[..16];
        // Pipes are replaced because META fields are separated by '|' and Decode reads the name by
        // position.
        var safe = Path.GetFileName(fileName).Replace('|', '_');
        if (safe.Length > 24) safe = safe[..24];
        // Each YappCodec block is encoded on its own without '=' padding and the results are
        // joined. DecodeYappBlockBase64 cuts the text every Base64UrlLength(MaxDataBytes)
        // characters, so every block except the last must hold exactly MaxDataBytes bytes.
        var b64 = string.Concat(YappCodec.SplitDataBlocks(deflated).Select(Base64UrlEncode));
        // With fileId ABCDEF, FILE|v1| (8), the id (6) and '|' (1) make 15, plus 6 reserved for a
        // field like 12/34| gives 21, so chunkSize is 56 - 21 = 35 characters.
        var prefixLen = (Prefix + fileId + "|").Length + 6; // DATA|seq/total|
        // The floor of 8 characters applies when a long id leaves less room.
        var chunkSize = Math.Max(8, KenwoodSafeAprsBody - prefixLen);
        var parts = new List<string>();
        for (var o = 0; o < b64.Length; o += chunkSize)
            parts.Add(b64.Substring(o, Math.Min(chunkSize, b64.Length - o)));

        // The fields are hash, kind, name, original byte length and DATA count, in the order
        // Decode reads them.
        var meta = $"{hashHex}|{kind}|{safe}|{content.Length}|{parts.Count}";
        var list = new List<DocChunk>
        {
            new() { Kind = "META", DocId = fileId, Payload = meta }
        };
        // Seq starts at 1, and every DATA chunk carries the same Total, which Decode compares with
        // the number received.
        for (var i = 0; i < parts.Count; i++)
            list.Add(new DocChunk
            {
                Kind = "DATA",
                DocId = fileId,
                Seq = i + 1,
                Total = parts.Count,
                Payload = parts[i]
            });
        list.Add(new DocChunk { Kind = "END", DocId = fileId });
        return list;
    }

    /// <summary>
    /// A DATA line looks like FILE|v1|ABCDEF|3/10|payload; any kind other than META or END is
    /// written in this form.
    /// </summary>
    public static string EncodeBody(DocChunk chunk) =>
        chunk.Kind switch
        {
            "META" => $"{Prefix}{chunk.DocId}|META|{chunk.Payload}",
            "END" => $"{Prefix}{chunk.DocId}|END",
            _ => $"{Prefix}{chunk.DocId}|{chunk.Seq}/{chunk.Total}|{chunk.Payload}"
        };

    /// <summary>
    /// Example: FILE|v1|ABCDEF|3/10|xyz yields a DATA chunk with Seq 3, Total 10 and Payload xyz.
    /// META and END tags match in any case, and lines that are unknown or malformed return false
    /// with chunk null.
    /// </summary>
    public static bool TryParse(string text, out DocChunk chunk)
    {
        chunk = null!;
        if (!IsFileMessage(text)) return false;
        var parts = text.Split('|');
        if (parts.Length < 4) return false;
        var docId = parts[2];
        if (parts[3].Equals("META", StringComparison.OrdinalIgnoreCase) && parts.Length >= 5)
        {
            // Rejoins everything after the tag so the META payload's own '|' separators survive
            // the split.
            chunk = new DocChunk { Kind = "META", DocId = docId, Payload = string.Join('|', parts.Skip(4)) };
            return true;
        }
        if (parts[3].Equals("END", StringComparison.OrdinalIgnoreCase))
        {
            chunk = new DocChunk { Kind = "END", DocId = docId };
            return true;
        }
        var slash = parts[3].IndexOf('/');
        // slash > 0 requires at least one character before the slash; a META line with fewer than
        // five parts falls through to here and fails.
        if (slash > 0 && parts.Length >= 5 &&
            int.TryParse(parts[3].AsSpan(0, slash), out var seq) &&
            int.TryParse(parts[3].AsSpan(slash + 1), out var total))
        {
            chunk = new DocChunk { Kind = "DATA", DocId = docId, Seq = seq, Total = total, Payload = string.Join('|', parts.Skip(4)) };
            return true;
        }
        return false;
    }

    public static TacticalFile Decode(IReadOnlyList<DocChunk> chunks)
    {
        // Only the first META is used, and DATA chunks are sorted by Seq before joining, so
        // arrival order does not matter.
        var meta = chunks.FirstOrDefault(c => c.Kind == "META")
            ?? throw new InvalidOperationException("FILE missing META");
        var data = chunks.Where(c => c.Kind == "DATA").OrderBy(c => c.Seq).ToList();
        if (data.Count == 0) throw new InvalidOperationException("FILE has no data");
        // Completeness is judged by comparing the count with the first chunk's Total: 9 chunks
        // with Total 10 throw "FILE incomplete 9/10".
        if (data.Count != data[0].Total)
            throw new InvalidOperationException($"FILE incomplete {data.Count}/{data[0].Total}");
        var m = meta.Payload.Split('|');
        var hashHex = m[0];
        // Missing kind or name fields fall back to bin and file.bin.
        var k = m.Length > 1 ? m[1] : "bin";
        var name = m.Length > 2 ? m[2] : "file.bin";
        var concat = string.Concat(data.Select(d => d.Payload));
        var block = DecodeYappBlockBase64(concat);
        var sha = Convert.ToHexString(SHA256.HashData(block))[..16];
        // The hash is compared before Inflate, so data that fails the check is rejected without
        // being decompressed.
        if (!hashHex.Equals(sha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("FILE hash mismatch");
        return new TacticalFile(meta.DocId, k, name, Inflate(block), null);
    }

    private static byte[] Deflate(byte[] input)
    {
        using var ms = new MemoryStream();
        // Disposing the DeflateStream before ToArray flushes its final block, and leaveOpen keeps
        // ms readable.
        using (var df = new DeflateStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            df.Write(input, 0, input.Length);
        return ms.ToArray();
    }

    private static byte[] Inflate(byte[] input)
    {
        using var ms = new MemoryStream(input);
        using var df = new DeflateStream(ms, CompressionMode.Decompress);
        using var output = new MemoryStream();
        df.CopyTo(output);
        return output.ToArray();
    }

    private static byte[] DecodeYappBlockBase64(string concatenated)
    {
        var blockB64Len = Base64UrlLength(YappCodec.MaxDataBytes);
        var blocks = new List<byte[]>();
        for (var o = 0; o < concatenated.Length; o += blockB64Len)
        {
            var len = Math.Min(blockB64Len, concatenated.Length - o);
            blocks.Add(Base64UrlDecode(concatenated.Substring(o, len)));
        }
        return YappCodec.JoinDataBlocks(blocks);
    }

    /// <summary>
    /// Gives the unpadded Base64 length: 4 bytes make 2 groups, or 8 characters, minus 2 padding
    /// characters, which is 6; a multiple of 3 bytes needs no trimming.
    /// </summary>
    private static int Base64UrlLength(int byteCount)
    {
        var groups = (byteCount + 2) / 3;
        var full = 4 * groups;
        var pad = byteCount % 3 == 0 ? 0 : 3 - byteCount % 3;
        return full - pad;
    }

    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Restores the standard alphabet and padding. A length remainder of 1 cannot come from valid
    /// input, and FromBase64String then throws a FormatException.
    /// </summary>
    private static byte[] Base64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
