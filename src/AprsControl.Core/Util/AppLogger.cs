using System.Diagnostics;
using System.Globalization;

namespace AprsControl.Core.Util;

/// <summary>
/// Program log: each line goes to the trace listeners and is appended to aprscontrol.log in the
/// data folder. Logging never throws.
/// </summary>
public static class AppLogger
{
    private static readonly object Lock = new();

    public static void Info(string area, string message) => Write("INFO", area, message);

    public static void Warn(string area, string message) => Write("WARN", area, message);

    public static void Error(string area, Exception ex) => Write("ERROR", area, ex.ToString());

    private static void Write(string level, string area, string message)
    {
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff}Z {level} [{area}] {message}");
        Trace.WriteLine(line);
        try
        {
            lock (Lock)
                File.AppendAllText(AppDataPaths.Combine("aprscontrol.log"), line + Environment.NewLine);
        }
        catch (Exception)
        {
            // A read-only or missing data folder must not break the caller.
        }
    }
}
