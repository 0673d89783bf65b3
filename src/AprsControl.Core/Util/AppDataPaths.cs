namespace AprsControl.Core.Util;

/// <summary>Per-user data folder of the program (database, tile cache, log).</summary>
public static class AppDataPaths
{
    public const string FolderName = "AprsControl";

    /// <summary>
    /// The folder under the per-user application data folder (on Linux this follows
    /// XDG_CONFIG_HOME, read on every call); it is created when missing.
    /// </summary>
    public static string Root
    {
        get
        {
            var baseDir = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            if (string.IsNullOrEmpty(baseDir)) baseDir = AppContext.BaseDirectory;
            var root = Path.Combine(baseDir, FolderName);
            Directory.CreateDirectory(root);
            return root;
        }
    }

    /// <summary>A path under <see cref="Root"/>, e.g. "aprscontrol.db" or "tiles".</summary>
    public static string Combine(string relative) => Path.Combine(Root, relative);
}
