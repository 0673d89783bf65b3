/*
 * Keeps map tile images on disk under a root folder, one file per provider, zoom, column and row.
 * Reads and writes reject data under MinValidBytes or without a PNG or JPEG signature, and bad
 * files found on read are deleted so they count as missing. Write stages bytes in a temporary file
 * and then moves it into place. Reading, sizing and clearing swallow filesystem errors, while
 * Write lets them propagate.
 */
using AprsControl.Core.Util;

namespace AprsControl.Core.Maps;

/// <summary>
/// On-disk XYZ RGB tile cache. Layout: <c>&lt;provider&gt;/&lt;z&gt;/&lt;x&gt;/&lt;y&gt;.png</c> under
/// the app data <c>tiles/</c> directory. Never stores API keys — <c>provider</c> is a folder name only.
/// </summary>
public sealed class TileDiskCache
{
    /// <summary>Minimum bytes for a plausible cached tile image.</summary>
    public const int MinValidBytes = 64;

    public string Root { get; }

    public static TileDiskCache Default { get; } = new();

    /// <summary>
    /// A null, empty or whitespace root falls back to the tiles folder under the app data path.
    /// </summary>
    public TileDiskCache(string? root = null)
    {
        Root = string.IsNullOrWhiteSpace(root)
            ? AppDataPaths.Combine("tiles")
            : root;
    }

    /// <summary>
    /// For example, PathFor("std", 5, 17, 10) gives Root/std/5/17/10.png, with characters that are
    /// invalid in file names replaced in the provider folder.
    /// </summary>
    public string PathFor(string provider, int z, int x, int y)
        => Path.Combine(Root, Sanitize(provider), z.ToString(), x.ToString(), $"{y}.png");

    public string PathFor(TileRef tile) => PathFor(tile.Provider, tile.Z, tile.X, tile.Y);

    /// <summary>
    /// Reads a cached PNG if present and plausible. Tiny or structureless files are deleted
    /// and reported as missing.
    /// </summary>
    public bool TryRead(string provider, int z, int x, int y, out byte[] bytes)
    {
        // The output is set to empty first, so every false return hands back an empty array rather
        // than null.
        bytes = Array.Empty<byte>();
        var path = PathFor(provider, z, x, y);
        try
        {
            if (!File.Exists(path)) return false;
            var info = new FileInfo(path);
            // The size is checked before the read, so an undersized file is never loaded. It is
            // removed so a later Write can replace it.
            if (info.Length < MinValidBytes)
            {
                TryDelete(path);
                return false;
            }

            bytes = File.ReadAllBytes(path);
            if (!LooksLikeImage(bytes))
            {
                TryDelete(path);
                bytes = Array.Empty<byte>();
                return false;
            }

            return true;
        }
        catch
        {
            // Any IO or access error is reported as a cache miss.
            bytes = Array.Empty<byte>();
            return false;
        }
    }

    public bool Exists(TileRef tile)
    {
        try
        {
            var path = PathFor(tile);
            // Only the size is checked here, not the signature, so a tile reported as existing can
            // still be rejected and deleted by TryRead.
            return File.Exists(path) && new FileInfo(path).Length >= MinValidBytes;
        }
        catch
        {
            return false;
        }
    }

    public void Write(string provider, int z, int x, int y, byte[] bytes)
    {
        // Invalid data is dropped without an error, so callers cannot tell a rejected write from a
        // stored one.
        if (bytes is null || bytes.Length < MinValidBytes || !LooksLikeImage(bytes))
            return;

        var path = PathFor(provider, z, x, y);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The tile path is replaced in one move instead of being filled in gradually.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, overwrite: true);
    }

    public void Write(TileRef tile, byte[] bytes) => Write(tile.Provider, tile.Z, tile.X, tile.Y, bytes);

    public void Delete(string provider, int z, int x, int y)
        => TryDelete(PathFor(provider, z, x, y));

    public long BytesUsed()
    {
        try
        {
            if (!Directory.Exists(Root)) return 0;
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
            {
                // Leftover .tmp files and any .json files are excluded, so the total covers tile
                // files only.
                if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;
                // A file that vanishes or cannot be read during enumeration is skipped.
                try { total += new FileInfo(file).Length; }
                catch { /* ignore */ }
            }

            return total;
        }
        catch
        {
            return 0;
        }
    }

    public void Clear()
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            Directory.Delete(Root, recursive: true);
        }
        catch
        {
            // If the recursive delete fails, files are deleted one by one and the directories are
            // left in place.
            try
            {
                foreach (var file in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories))
                    TryDelete(file);
            }
            catch { /* ignore */ }
        }

        // The root exists again afterward, even when nothing was deleted.
        try { Directory.CreateDirectory(Root); } catch { /* ignore */ }
    }

    public static bool LooksLikeImage(byte[] bytes)
    {
        // At least eight bytes are required, although only the first two or four are compared.
        if (bytes.Length < 8) return false;

        // PNG signature
        if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            return true;

        // JPEG (in case an upstream serves jpeg)
        if (bytes[0] == 0xFF && bytes[1] == 0xD8)
            return true;

        return false;
    }

    private static string Sanitize(string provider)
    {
        // A blank provider maps to the "std" folder.
        if (string.IsNullOrWhiteSpace(provider)) return "std";
        foreach (var c in Path.GetInvalidFileNameChars())
            provider = provider.Replace(c, '_');
        return provider;
    }

    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file)) File.Delete(file);
        }
        catch
        {
            // ignore — another process may hold the file
        }
    }
}
