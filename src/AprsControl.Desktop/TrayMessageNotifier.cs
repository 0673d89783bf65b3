/*
 * Raises desktop notifications for incoming messages and hands a click back to the caller as the
 * message key. The factory uses a notify-send notifier on non-Windows systems where notify-send is
 * on PATH, and a do-nothing one otherwise. Each notification runs its own notify-send process with
 * --wait. A background task reads the chosen action from that process's output and calls the
 * callback, while _open tracks the live processes so that Dispose can end them.
 */
using System.Diagnostics;

namespace AprsControl.Desktop;

/// <summary>Desktop notifications for incoming traffic; clicking one hands its key back.</summary>
public interface ITrayMessageNotifier : IDisposable
{
    void SetUnreadCount(int count);

    /// <summary>key: a chat thread, "ics213:"+pack id or "rfl:"+record id.</summary>
    void ShowIncomingMessage(string key, string title, string preview);
}

public sealed class NoOpTrayMessageNotifier : ITrayMessageNotifier
{
    public void SetUnreadCount(int count)
    {
    }

    public void ShowIncomingMessage(string key, string title, string preview)
    {
    }

    public void Dispose()
    {
    }
}

public static class TrayMessageNotifierFactory
{
    /// <summary>notify-send (libnotify) where it is installed; otherwise no notifications.</summary>
    public static ITrayMessageNotifier Create(Action<string> onActivated)
    {
        if (!OperatingSystem.IsWindows() && NotifySendNotifier.FindNotifySend() is { } path)
            return new NotifySendNotifier(path, onActivated);
        return new NoOpTrayMessageNotifier();
    }
}

/// <summary>
/// Shows each message with notify-send and waits in the background for its "Open" action,
/// which calls back with the message key.
/// </summary>
internal sealed class NotifySendNotifier : ITrayMessageNotifier
{
    private readonly string _path;
    private readonly Action<string> _onActivated;
    /// <summary>
    /// Processes still waiting for a click. The list is locked because the background tasks remove
    /// entries while Dispose walks it.
    /// </summary>
    private readonly List<Process> _open = new();
    private bool _disposed;

    public NotifySendNotifier(string path, Action<string> onActivated)
    {
        _path = path;
        _onActivated = onActivated;
    }

    /// <summary>
    /// Returns the first PATH directory entry that holds a file named notify-send; with PATH unset
    /// or empty the result is null.
    /// </summary>
    internal static string? FindNotifySend() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(dir => Path.Combine(dir, "notify-send"))
            .FirstOrDefault(File.Exists);

    public void SetUnreadCount(int count)
    {
        // The count is in the window title; notify-send has no persistent badge.
    }

    public void ShowIncomingMessage(string key, string title, string preview)
    {
        if (_disposed)
            return;
        var psi = new ProcessStartInfo(_path)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Each item goes in as one argument, so spaces or quotes in the title and preview need no
        // escaping. With --action, notify-send prints the id open when that action is clicked.
        foreach (var a in new[] { "--app-name=APRS Messenger", "--action=open=Open", "--wait", title, preview })
            psi.ArgumentList.Add(a);
        Process? p;
        try
        {
            p = Process.Start(psi);
        }
        catch (Exception)
        {
            // A failed start drops the notification silently, and nothing is added to _open.
            return;
        }
        if (p is null)
            return;
        lock (_open)
            _open.Add(p);
        // The callback runs on a thread-pool thread, not on the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                // Output is read to the end before waiting for exit, so a full pipe cannot stall
                // the process. Any output other than open, including none, gives no callback.
                var chosen = (await p.StandardOutput.ReadToEndAsync()).Trim();
                await p.WaitForExitAsync();
                // _disposed is checked again here, since Dispose may have run while the
                // notification was waiting.
                if (chosen == "open" && !_disposed)
                    _onActivated(key);
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (_open)
                    _open.Remove(p);
                p.Dispose();
            }
        });
    }

    public void Dispose()
    {
        // Killing a waiting process ends its task's read, and the task's finally then removes and
        // disposes the process. The flag set first keeps such a late result from calling back.
        _disposed = true;
        lock (_open)
        {
            foreach (var p in _open)
            {
                try
                {
                    if (!p.HasExited)
                        p.Kill();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
