using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using AprsControl.Services;

namespace AprsControl.Desktop;

public static class Program
{
    /// <summary>
    /// Starts the desktop program, or with --unattended the headless station hub, which runs
    /// until Ctrl+C.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Any(a => string.Equals(a, "--unattended", StringComparison.OrdinalIgnoreCase)))
        {
            using var cts = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                cts.Cancel();
            };
            // SIGTERM (service managers, kill) stops the hub the same way.
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
            {
                ctx.Cancel = true;
                cts.Cancel();
            });
            UnattendedHost.RunAsync(args, cts.Token).GetAwaiter().GetResult();
            return 0;
        }

        // SIGTERM asks the desktop lifetime to shut down, which runs the window's graceful
        // sequence (App: ShutdownRequested -> RequestGracefulShutdown).
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
        {
            ctx.Cancel = true;
            Dispatcher.UIThread.Post(() =>
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown());
        });
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
