/*
 * Runs the station hub without a UI, echoing its log lines to the console, until cancellation.
 */
using AprsControl.Core.Util;

namespace AprsControl.Services;

public static class UnattendedHost
{
    public static async Task RunAsync(string[] args, CancellationToken ct = default)
    {
        AppLogger.Info("Unattended", "Starting headless station hub");
        await using var hub = new StationHub();
        hub.LogLine += s => Console.WriteLine(s);
        await hub.StartAsync(ct);
        try
        {
            // Ends only on cancellation; swallowing the exception lets StopAsync run before
            // disposal.
            await Task.Delay(Timeout.Infinite, ct);
        }
        catch (OperationCanceledException)
        {
        }

        await hub.StopAsync();
    }
}
