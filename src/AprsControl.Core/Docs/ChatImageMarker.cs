/*
 * Builds and reads the short chat text "IMG|v1|<name>" that points to a JPEG kept in an inbox
 * folder. Encoding, parsing and resolving all strip any directory part, so only a bare file name
 * travels and is later joined to the inbox path.
 */
using System.IO;

namespace AprsControl.Core.Docs;

/// <summary>
/// Compact APRS message text that references a JPEG in mailbox/inbox (JPEG never goes on air).
/// </summary>
public static class ChatImageMarker
{
    public const string Prefix = "IMG|v1|";
    public const string FileKind = "chatjpg";

    public static string Encode(string fileName)
        => Prefix + BaseName(fileName);

    public static bool TryParse(string body, out string fileName)
    {
        fileName = "";
        if (string.IsNullOrEmpty(body) || !body.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        fileName = BaseName(body[Prefix.Length..].Trim());
        return fileName.Length > 0;
    }

    private static string BaseName(string path)
    {
        // Both separators count, so "a/b\\c.jpg" yields "c.jpg" whichever platform wrote the path.
        var slash = path.LastIndexOfAny(new[] { '/', '\\' });
        return slash >= 0 ? path[(slash + 1)..] : path;
    }

    public static string Resolve(string inboxDir, string fileName)
        => Path.Combine(inboxDir, BaseName(fileName));
}
