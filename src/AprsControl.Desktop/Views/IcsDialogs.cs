using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using AprsControl.Core.Emergency;

namespace AprsControl.Desktop.Views;

/// <summary>Confirmation before an ICS form kind that may only travel over a direct RF link is sent.</summary>
public static class IcsDirectRfGate
{
    /// <summary>
    /// Asks the operator modally and returns true when the send over local RF is confirmed. Blocks
    /// the caller (the UI keeps running in a nested loop) until the dialog closes.
    /// </summary>
    public static bool TryPrompt(Control owner, string contact, Func<string, string> tr)
    {
        if (TopLevel.GetTopLevel(owner) is not Window window)
            return false;

        var confirmed = false;
        var dialog = new Window
        {
            Title = tr("Lists.Forms.DirectRf.Title"),
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        ShellDialog.LimitToWorkArea(dialog);
        var cancel = new Button { Content = tr("Common.Cancel"), Classes = { "ghost" } };
        cancel.Click += (_, _) => dialog.Close();
        var send = new Button { Content = tr("Lists.Forms.DirectRf.Send"), Classes = { "primary" } };
        send.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };
        var body = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = tr("Lists.Forms.DirectRf.Body"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = UiFonts.Base },
            },
        };
        if (!string.IsNullOrWhiteSpace(contact))
        {
            body.Children.Add(new TextBlock
            {
                Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, tr("Lists.Forms.DirectRf.Contact"), contact),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = UiFonts.Small,
                Classes = { "muted" },
            });
        }
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, send },
        });
        dialog.Content = body;

        using var closed = new CancellationTokenSource();
        dialog.Closed += (_, _) => closed.Cancel();
        _ = dialog.ShowDialog(window);
        Dispatcher.UIThread.MainLoop(closed.Token);
        return confirmed;
    }
}

/// <summary>Hands the shared send-status window reference back once a send has finished.</summary>
public static class SendStatusWindowHandoff
{
    /// <summary>
    /// Clears the field when it still points at this status window: the finished window may stay
    /// open on its own, and later status lines no longer go into it.
    /// </summary>
    public static void ReleaseIfLinger(ref IcsSendStatusWindow? field, IcsSendStatusWindow status)
    {
        if (ReferenceEquals(field, status))
            field = null;
    }
}

/// <summary>Asks before an ICS-213 form requested by another application is sent to a peer.</summary>
public static class IcsRequestDialog
{
    /// <summary>
    /// Shows the form as plain text (with its validation errors when asked) and returns true when
    /// the operator confirms sending it to <paramref name="peer"/>.
    /// </summary>
    public static async Task<bool> Show(Control owner, string peer, Ics213Form form, string originApplication, bool validation)
    {
        if (TopLevel.GetTopLevel(owner) is not Window window)
            return false;
        var text = form.ExportPlainText();
        if (validation && form.Validate() is { IsValid: false } check)
            text = App.Tr("Lists.Forms.Validation") + "\n" + string.Join("\n", check.Errors) + "\n\n" + text;

        var confirmed = false;
        var dialog = new Window
        {
            Title = $"{App.Tr("Lists.Forms.IcsTitle")} - {originApplication}",
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        ShellDialog.LimitToWorkArea(dialog);
        var cancel = new Button { Content = App.Tr("Common.Cancel"), Classes = { "ghost" } };
        cancel.Click += (_, _) => dialog.Close();
        var send = new Button { Content = App.Tr("Lists.Forms.SendCsv"), Classes = { "primary" } };
        send.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };
        dialog.Content = new DockPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, App.Tr("Lists.Send.StatusTo"), peer),
                    Classes = { "sectionTitle" },
                    Margin = new Thickness(0, 0, 0, 8),
                },
                new StackPanel
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 12, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { cancel, send },
                },
                new ScrollViewer
                {
                    MaxHeight = 420,
                    Content = new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = UiFonts.Small },
                },
            },
        };
        await dialog.ShowDialog(window);
        return confirmed;
    }
}
