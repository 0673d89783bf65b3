/*
 * Packs a tactical form into a small in-memory zip and reads it back. Pack writes a manifest
 * naming the payload kind, the form CSV as radiogram.csv or payload.csv, and at most one
 * size-checked attachment under att/. Unpack reverses this: it takes the kind from the manifest's
 * second line, finds the CSV by a fixed lookup order, then sorts the remaining entries into photos
 * and documents by extension. The kind helpers map raw payload kinds such as ics213 to the pack
 * kinds that label a whole file.
 */
using System.IO.Compression;
using System.Text;

namespace AprsControl.Core.Docs;

/// <summary>
/// tactical Pack for form transport.
/// manifest.txt  -> "v1\n&lt;payload-kind&gt;\n&lt;photo-count&gt;\n"
/// payload.csv   -> one CSV data row (kv kind: radiogram / ics213)
/// att/&lt;name&gt;    -> optional file attachment
/// </summary>
public static class TacticalBundle
{
    /// <summary>
    /// Pack kinds label the whole zip when it is sent as a file, while the raw payload kinds
    /// "radiogram" and "ics213" are what Pack writes into the manifest.
    /// </summary>
    public const string RadiogramKind = "rgpack";
    public const string IcsKind = "icspack";
    public const string ListKind = "listpack";
    /// <summary>Backward-compatible alias for radiogram packs.</summary>
    public const string Kind = RadiogramKind;

    public const int MaxPhotos = 0;
    /// <summary>One file attachment per message.</summary>
    public const int MaxDocuments = 1;

    /// <summary>
    /// Cap file attachments so FILE DOC stays under ~2 min at 1200 baud with retries.
    /// </summary>
    public const int MaxAttachmentBytes = 3 * 1024;

    public const string ManifestName = "manifest.txt";
    public const string PayloadName = "payload.csv";
    public const string RadiogramName = "radiogram.csv";
    public const string AttachmentFolder = "att/";

    /// <summary>
    /// The comparison ignores case and accepts only the three pack kinds, so raw names like
    /// "ics213" return false.
    /// </summary>
    public static bool IsPackKind(string kind) =>
        kind.Equals(RadiogramKind, StringComparison.OrdinalIgnoreCase)
        || kind.Equals(IcsKind, StringComparison.OrdinalIgnoreCase)
        || kind.Equals(ListKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts both pack kinds and raw payload kinds for ICS-213 and radiogram, in any case; the
    /// list pack kind returns false.
    /// </summary>
    public static bool IsMailboxKind(string kind) =>
        kind.Equals(IcsKind, StringComparison.OrdinalIgnoreCase)
        || kind.Equals("ics213", StringComparison.OrdinalIgnoreCase)
        || kind.Equals(RadiogramKind, StringComparison.OrdinalIgnoreCase)
        || kind.Equals("radiogram", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The comparison is exact and case-sensitive: only "ics213" maps to icspack, so "ICS213",
    /// "list" or any other value yields rgpack.
    /// </summary>
    public static string FileKindFor(string payloadKind) =>
        payloadKind == "ics213" ? IcsKind : RadiogramKind;

    public static byte[] Pack(string radiogramCsv, IReadOnlyList<byte[]> jpegs) =>
        Pack("radiogram", radiogramCsv, jpegs);

    public static byte[] Pack(string payloadKind, string csv, IReadOnlyList<byte[]> jpegs) =>
        Pack(payloadKind, csv, jpegs, null);

    public static byte[] Pack(
        string payloadKind,
        string csv,
        IReadOnlyList<byte[]> jpegs,
        TacticalBundleAttachment? attachment)
    {
        // Any photo aborts the pack before the zip is started, so the manifest's count line, taken
        // from jpegs.Count, is written as 0.
        if (jpegs.Count > 0)
            throw new InvalidOperationException("Photos are no longer sent over APRS.");

        // Validating first means an oversize or unnamed document throws before any zip bytes are
        // produced.
        if (attachment is not null)
            EnsureDocumentFits(attachment);

        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. Disposal at the end of this
        // block writes the zip's central directory, so the ToArray below must come after it.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Three newline-terminated lines hold the format tag, the payload kind and the photo
            // count; ReadPayloadKind reads only the second.
            var manifest = $"v1\n{payloadKind}\n{jpegs.Count}\n";
            WriteEntry(zip, ManifestName, Encoding.UTF8.GetBytes(manifest));
            // Radiogram payloads keep the name radiogram.csv, and every other kind, e.g. "ics213",
            // uses payload.csv; ReadCsv tries both names.
            var csvEntry = payloadKind.Equals("radiogram", StringComparison.OrdinalIgnoreCase)
                ? RadiogramName
                : PayloadName;
            WriteEntry(zip, csvEntry, Encoding.UTF8.GetBytes(csv));
            for (var i = 0; i < jpegs.Count; i++)
                WriteEntry(zip, $"p{i}.jpg", jpegs[i]);
            // The name is reduced before use, e.g. "forms/plan.pdf" is stored as att/plan.pdf.
            if (attachment is not null)
                WriteEntry(zip, AttachmentFolder + SafeFileName(attachment.FileName), attachment.Content);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Checks run in the order name, empty, size. The limit is inclusive, so 3072 bytes passes and
    /// 3073 throws.
    /// </summary>
    public static void EnsureDocumentFits(TacticalBundleAttachment attachment)
    {
        if (string.IsNullOrWhiteSpace(attachment.FileName))
            throw new InvalidOperationException("Document is missing a file name.");

        if (attachment.Content.Length == 0)
            throw new InvalidOperationException("Document is empty.");

        if (attachment.Content.Length > MaxAttachmentBytes)
            throw new InvalidOperationException(
                $"Document is {attachment.Content.Length} bytes. Maximum is {MaxAttachmentBytes} bytes " +
                "(3 KB) so the FILE session stays under ~2 minutes at 1200 baud.");
    }

    /// <summary>
    /// Throws if no CSV is present; a missing manifest is tolerated and the kind falls back to
    /// radiogram.
    /// </summary>
    public static TacticalBundleContents Unpack(byte[] zipBytes)
    {
        using var ms = new MemoryStream(zipBytes);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read, leaveOpen: false);
        var kind = ReadPayloadKind(zip);
        var csv = ReadCsv(zip)
            ?? throw new InvalidOperationException("Emergency pack is missing a CSV payload.");

        var photos = new List<TacticalBundlePhoto>();
        var attachments = new List<TacticalBundleAttachment>();
        // Sorting by full name, ignoring case, makes the order of photos and documents independent
        // of how the entries were stored.
        foreach (var entry in zip.Entries.OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase))
        {
            // Skips the manifest, every CSV (including the payload already read) and zero-length
            // entries such as folders. entry.Name is only the last path segment, so att/x.csv is
            // skipped too.
            if (entry.Name.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
                entry.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ||
                entry.Length == 0)
                continue;

            using var stream = entry.Open();
            using var buf = new MemoryStream();
            stream.CopyTo(buf);
            var bytes = buf.ToArray();
            // Anything not ending in .jpg or .jpeg, whatever its folder, becomes a document named
            // by its last path segment.
            if (entry.Name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                entry.Name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                photos.Add(new TacticalBundlePhoto(entry.Name, bytes));
                continue;
            }

            attachments.Add(new TacticalBundleAttachment(Path.GetFileName(entry.Name), bytes));
        }

        return new TacticalBundleContents(kind, csv, photos, attachments);
    }

    /// <summary>
    /// Keeps only the last path segment, replaces '|' with '_' and truncates to 24 characters; a
    /// blank result becomes document.bin. A 30-character name keeps its first 24 characters, which
    /// can cut off the extension.
    /// </summary>
    private static string SafeFileName(string fileName)
    {
        var name = Path.GetFileName(fileName).Replace('|', '_');
        if (string.IsNullOrWhiteSpace(name))
            name = "document.bin";
        if (name.Length > 24)
            name = name[..24];
        return name;
    }

    /// <summary>
    /// Example: "v1\nics213\n0\n" splits into v1, ics213 and 0, so the result is ics213; fewer than
    /// two non-blank lines give radiogram.
    /// </summary>
    private static string ReadPayloadKind(ZipArchive zip)
    {
        var manifest = ReadText(zip, ManifestName);
        if (string.IsNullOrEmpty(manifest))
            return "radiogram";
        var lines = manifest.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.Length >= 2 ? lines[1] : "radiogram";
    }

    /// <summary>
    /// Lookup order is payload.csv, then radiogram.csv, then the first other .csv entry in archive
    /// order; the result is null only when no CSV exists.
    /// </summary>
    private static string? ReadCsv(ZipArchive zip) =>
        ReadText(zip, PayloadName)
        ?? ReadText(zip, RadiogramName)
        ?? zip.Entries
            .Where(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            .Select(e => ReadText(zip, e.FullName))
            .FirstOrDefault(t => t is not null);

    /// <summary>
    /// SmallestSize spends extra CPU to save bytes on a pack sent over 1200-baud radio.
    /// </summary>
    private static void WriteEntry(ZipArchive zip, string name, byte[] data)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.SmallestSize);
        using var stream = entry.Open();
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Returns null for a missing entry so callers can chain fallbacks with ??; the name must match
    /// the entry's full path.
    /// </summary>
    private static string? ReadText(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

/// <summary>A JPEG photo extracted from a <see cref="TacticalBundle"/> zip.</summary>
public sealed record TacticalBundlePhoto(string FileName, byte[] Jpeg);

/// <summary>A non-image file carried in a <see cref="TacticalBundle"/> zip.</summary>
public sealed record TacticalBundleAttachment(string FileName, byte[] Content);

/// <summary>
/// Unpacked Emergency zip: structured CSV plus optional JPEG photos and
/// non-image files (PDF, DOCX, …).
/// </summary>
public sealed record TacticalBundleContents(
    string PayloadKind,
    string Csv,
    IReadOnlyList<TacticalBundlePhoto> Photos,
    IReadOnlyList<TacticalBundleAttachment> Documents)
{
    /// <summary>Backward-compatible alias for <see cref="Csv"/>.</summary>
    public string RadiogramCsv => Csv;
}
