/*
 * Shows the progress of an outgoing ICS file send. Bind resets the window for a new send. Status
 * lines may arrive from any thread; they are moved to the UI thread, appended to a scrolling log
 * and scanned for an "(n/m)" part counter that switches the bar to determinate progress. A "FILE "
 * line reporting delivery, a stop or an error, or a Result line passed to AppendLine, ends the
 * send through MarkComplete. That sets _done, so later lines are still logged but cannot change
 * the outcome.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AprsControl.Core.Emergency;

namespace AprsControl.Desktop.Views;

/// <summary>
/// Status window shown while an ICS file is being sent.
/// </summary>
public partial class IcsSendStatusWindow : Window
{
    private readonly StringBuilder _log = new();
    private bool _done;
    /// <summary>
    /// Matches a part counter such as "(3/10)" anywhere in a line; group 1 is the part and group 2
    /// the total.
    /// </summary>
    private static readonly Regex PartProgress = new(
        @"\((\d+)/(\d+)\)",
        RegexOptions.CultureInvariant);

    public IcsSendStatusWindow()
    {
        InitializeComponent(true);
        ShellDialog.LimitToWorkArea(this);
    }

    public void Bind(string peer, string egressLine, string rfPath, bool internetOnly = false)
    {
        Headline.Text = App.Tr("Lists.Send.StatusSending");
        ToLine.Text = string.Format(CultureInfo.CurrentCulture, App.Tr("Lists.Send.StatusTo"), peer);
        PathLine.Text = egressLine;
        DigisLine.Text = internetOnly
            ? App.Tr("Lists.Send.StatusInternetOnly")
            : string.Format(CultureInfo.CurrentCulture, App.Tr("Lists.Send.StatusDigis"), rfPath);
        ProgressLabel.Text = "";
        _log.Clear();
        LogText.Text = "";
        SendProgress.IsIndeterminate = true;
        SendProgress.Value = 0;
        // Clearing _done lets a reused window detect completion again for the next send.
        _done = false;
    }

    public void AppendStatus(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;

        // Control updates must run on the UI thread, so a call from another thread re-posts itself
        // there and returns.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => AppendStatus(line));
            return;
        }

        if (_log.Length > 0)
            _log.AppendLine();
        _log.Append(line.Trim());
        LogText.Text = _log.ToString();
        LogScroll?.ScrollToEnd();

        var pm = PartProgress.Match(line);
        // A zero total is skipped so the bar never gets a zero maximum; the part is clamped, so
        // "(12/10)" fills a bar of 10 while the label still shows 12 and 10.
        if (pm.Success
            && int.TryParse(pm.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var part)
            && int.TryParse(pm.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var partOf)
            && partOf > 0)
        {
            SendProgress.IsIndeterminate = false;
            SendProgress.Maximum = partOf;
            SendProgress.Value = Math.Clamp(part, 0, partOf);
            ProgressLabel.Text = string.Format(CultureInfo.CurrentCulture,
                App.Tr("Lists.Send.StatusProgress"), part, partOf);
        }

        // After completion, lines are still logged and can move the bar, but they never trigger
        // completion again.
        if (_done)
            return;

        if (line.StartsWith("FILE ", StringComparison.Ordinal)
            && line.Contains(" delivered", StringComparison.Ordinal))
        {
            MarkComplete(true, App.Tr("Lists.Send.StatusDelivered"));
            return;
        }

        if (line.StartsWith("FILE ", StringComparison.Ordinal)
            && (line.Contains(" stopped:", StringComparison.Ordinal)
                || line.StartsWith("FILE error", StringComparison.Ordinal)))
        {
            MarkComplete(false, line);
        }
    }

    /// <summary>Send-path progress line; a Result line ends the send ("[fail] …" as failed).</summary>
    public void AppendLine(SendStatusKind kind, string line)
    {
        AppendStatus(line);
        // A Result line starting "[fail]" counts as failure; the empty message makes MarkComplete
        // choose the translated headline.
        if (kind == SendStatusKind.Result)
            MarkComplete(!line.StartsWith("[fail]", StringComparison.Ordinal), "");
    }

    public void MarkComplete(bool ok, string message)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => MarkComplete(ok, message));
            return;
        }

        _done = true;
        SendProgress.IsIndeterminate = false;
        // A non-positive maximum is raised to 1 so that success can fill the bar; on failure the
        // bar keeps its last value.
        if (SendProgress.Maximum <= 0)
            SendProgress.Maximum = 1;
        SendProgress.Value = ok ? SendProgress.Maximum : SendProgress.Value;

        Headline.Text = ok
            ? (string.IsNullOrWhiteSpace(message) ? App.Tr("Lists.Send.StatusDelivered") : message)
            : (string.IsNullOrWhiteSpace(message) ? App.Tr("Lists.Send.StatusFailed") : message);

        // The message is logged only if it is not already in the log, so a failure line passed in
        // from AppendStatus is not repeated; because _done is already set, this re-entry cannot
        // complete the send a second time.
        if (!string.IsNullOrWhiteSpace(message) && (LogText.Text == null || !LogText.Text.Contains(message, StringComparison.Ordinal)))
            AppendStatus(message);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
