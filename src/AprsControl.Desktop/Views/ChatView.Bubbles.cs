/*
 * Turns a stored chat message row into a styled Avalonia bubble with an optional sender label, the
 * body text or an inline photo, and a footer showing the local time and, for outgoing messages, a
 * delivery status icon. The view's shared state decides how each bubble is built: channel mode
 * changes how the body is split and how a sent status is shown. Channel mode and the open thread
 * together decide whether a manual-ack menu is attached. Two helpers format clock times and ages.
 * Timer handlers refresh the presence lists and blink the own status dot. The attach and detach
 * handlers start and stop the timers and pair each hub event subscription with its removal, so a
 * detached view stops receiving these events.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using AprsControl.Data.Repositories;
using AprsControl.Services;
using AprsControl.Core.Aprs;
using AprsControl.Core.Docs;

namespace AprsControl.Desktop.Views;

public partial class ChatView : UserControl
{
    // Avatar palette
    private static readonly string[] AvatarColors =
        { "#00D4FF", "#2BD576", "#F0B429", "#FF7A7A", "#B18CFF",
          "#5AC8FA", "#FF9F5A", "#57D9C0", "#E86AA6", "#8FD14F" };

    private Border BuildBubble(ChatMessageRow m)
    {
        // Only the literal "out" counts as outgoing; any other direction value, including null, is
        // laid out as an incoming bubble.
        bool outgoing = m.Direction == "out";
        string display = m.Body;
        string? from = null;

        // In a channel message the body is split into sender and text; the sender is shown as a label.
        if (_activeIsChannel)
        {
            // The own callsign, with a "NOCALL" fallback, goes to BubbleContent together with
            // direction and body; the returned text always replaces the raw body, and the returned
            // sender is used only when it is non-empty.
            string mycall = App.Services.Hub.Settings.Get("station.call", "NOCALL");
            var parsed = UnprotoGroup.BubbleContent(m.Direction, m.Body, mycall);
            if (!string.IsNullOrEmpty(parsed.from))
                from = parsed.from;
            display = parsed.text;
        }

        var text = new TextBlock
        {
            Text = display,
            TextWrapping = TextWrapping.Wrap,
            FontSize = UiFonts.Base
        };
        text.Classes.Add("bubbleBody");

        // Time + (outgoing) delivery status
        var meta = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 4,
            Margin = new Thickness(0, 3, 0, 0)
        };
        // The footer always shows HH:mm, unlike FormatClock, which switches to dd/MM for messages
        // from other days.
        meta.Children.Add(new TextBlock { Text = m.CreatedUtc.ToLocalTime().ToString("HH:mm"), FontSize = UiFonts.Caption, Classes = { "muted" } });
        if (outgoing)
        {
            // Channel messages carry no delivery ack — a sent channel message is shown as sent without ack.
            var st = _activeIsChannel && m.Status == ChatDeliveryStatus.Sent
                ? ChatDeliveryStatus.SentNoAck
                : m.Status;
            // Per-status icon, color and explanatory tooltip
            var (icon, colorHex, tip) = st switch
            {
                ChatDeliveryStatus.Queued     => ("⏳", "#64748B", App.Tr("Chat.AckTip.Queued")),
                ChatDeliveryStatus.Sent       => ("📡", "#0284C7", App.Tr("Chat.AckTip.Sent")),
                ChatDeliveryStatus.Acked      => ("✓", "#16A34A", App.Tr("Chat.AckTip.Acked")),
                ChatDeliveryStatus.Failed     => ("✕", "#DC2626", App.Tr("Chat.AckTip.Failed")),
                ChatDeliveryStatus.Rejected   => ("✕", "#DC2626", App.Tr("Chat.AckTip.Rejected")),
                ChatDeliveryStatus.SentNoAck  => ("✓", "#64748B", App.Tr("Chat.AckTip.SentNoAck")),
                _                             => ("?", "#64748B", m.Status.ToString())
            };
            // The colour comes from the hex string in the status table and is parsed fresh for
            // each bubble.
            var dot = new TextBlock { Text = icon, FontSize = UiFonts.Small, Foreground = new SolidColorBrush(Color.Parse(colorHex)) };
            ToolTip.SetTip(dot, tip);
            meta.Children.Add(dot);
        }

        var inner = new StackPanel();
        if (!string.IsNullOrEmpty(from))
        {
            var fromLabel = new TextBlock { Text = from, FontSize = UiFonts.Small, FontWeight = FontWeight.SemiBold };
            fromLabel.Classes.Add("callsign");
            fromLabel.Margin = new Thickness(0, 0, 0, 2);
            inner.Children.Add(fromLabel);
        }
        // Photo message — the image inside the bubble if the file exists, otherwise a missing note
        if (ChatImageMarker.TryParse(display, out var imgFile))
        {
            // The marker's file name is resolved against the inbox directory; the image is loaded
            // only if that path exists.
            string imgPath = ChatImageMarker.Resolve(App.Services.Hub.Files.InboxDir, imgFile!);
            if (File.Exists(imgPath))
            {
                try
                {
                    // The whole file is read into memory first, so no file handle stays open while
                    // the bitmap decodes; if reading or decoding throws, the catch shows the
                    // marker text instead.
                    using var fs = new MemoryStream(File.ReadAllBytes(imgPath));
                    inner.Children.Add(new Image { Source = new Bitmap(fs), MaxWidth = 220, MaxHeight = 165,
                                                   Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left });
                }
                catch { inner.Children.Add(text); }   // corrupt file → plain text
            }
            else
            {
                var missing = new TextBlock { Text = App.Tr("Chat.PhotoMissing") };
                missing.Classes.Add("muted");
                missing.FontSize = UiFonts.Body;
                inner.Children.Add(missing);
            }
        }
        else
        {
            inner.Children.Add(text);
        }
        // The footer is always added last, so time and status sit under the text, image or
        // missing-photo note.
        inner.Children.Add(meta);

        // A 70-unit left margin pushes outgoing bubbles to the right, and a 70-unit right margin
        // keeps incoming bubbles on the left.
        var bubble = new Border
        {
            Margin = new Thickness(outgoing ? 70 : 0, 0, outgoing ? 0 : 70, 0),
            Child = inner,
            Opacity = 0            // start invisible; fade-in via Dispatcher
        };
        bubble.Classes.Add("bubble");
        bubble.Classes.Add(outgoing ? "bubbleOut" : "bubbleIn");

        // Right-click on an incoming DM bubble: send a manual Ack. Channel messages get no menu.
        if (!outgoing && !_activeIsChannel && !string.IsNullOrEmpty(m.MsgId) && _activeThread is not null)
        {
            // The thread and message id are copied into locals so that a later click acknowledges
            // this bubble's message, even if _activeThread has changed since.
            string peer = _activeThread;
            string msgIdCaptured = m.MsgId;
            var ackItem = new MenuItem
            {
                Header = string.Format(App.Tr("Chat.Ack.Resend"), msgIdCaptured)
            };
            ToolTip.SetTip(ackItem, App.Tr("Chat.Ack.Resend.Tooltip"));
            ackItem.Click += async (_, _) =>
            {
                // Errors from the ack send are written into the thread title rather than escaping
                // the async event handler.
                try
                {
                    await App.Services.Hub.Chat.SendManualAckAsync(peer, msgIdCaptured);
                }
                catch (Exception ex) { ThreadTitle.Text = "Error: " + ex.Message; }
            };
            bubble.ContextMenu = new ContextMenu { Items = { ackItem } };
        }

        // fade-in
        Dispatcher.UIThread.Post(() => bubble.Opacity = 1,
                                 DispatcherPriority.Background);
        // The opacity change posted above runs at Background priority on a later dispatcher pass,
        // after the bubble has been returned to the caller, which gives the fade-in.
        return bubble;
    }

    /// HH:mm if today, otherwise dd/MM. Converted to local time.
    private static string FormatClock(DateTime utc)
    {
        var local = utc.ToLocalTime();
        // The comparison uses the local date, so a message counts as today only if its converted
        // local time falls on the current local day.
        return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd/MM");
    }

    /// How long ago: now, minutes, hours or days.
    private static string FormatAge(TimeSpan age)
    {
        // Negative ages, such as timestamps slightly in the future, also land here, because
        // TotalMinutes is then below 1.
        if (age.TotalMinutes < 1) return App.Tr("Chat.Age.Now");
        // The values are truncated by the int cast: 90 seconds gives 1.5 minutes and "1m", 2 h 30
        // min gives "2h", and 36 hours gives "1d".
        if (age.TotalHours < 1) return $"{(int)age.TotalMinutes}m";
        if (age.TotalDays < 1) return $"{(int)age.TotalHours}h";
        return $"{(int)age.TotalDays}d";
    }

    // Periodic refresh: stations, chats and the header online status
    private void OnPresenceTick(object? sender, EventArgs e)
    {
        // Stations reload first, then threads, then the header, on every tick of the presence
        // timer.
        ReloadStations();
        ReloadThreads();
        RefreshHeaderPresence();
    }

    // In an emergency, blink our own status dot
    private void OnSosPulseTick(object? sender, EventArgs e)
    {
        // Each tick toggles opacity between 1 and 0.25; any value below 1 jumps straight back to
        // full.
        MyDot.Opacity = MyDot.Opacity < 1 ? 1 : 0.25;
    }

    private void OnViewAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _presenceTimer.Start();
        App.Services.Hub.Contacts.ContactsChanged += OnContactsChanged;
        App.Services.Hub.EmergencyStateChanged += OnEmergencyStateChanged;
        App.Services.Hub.RadioStatusChanged += OnRadioStatusChanged;
        // The presence selection is applied after the subscriptions are in place, so the view is
        // brought up to date on each attach.
        ApplyPresenceSelection();
    }

    private void OnViewDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _presenceTimer.Stop();
        _sosPulseTimer.Stop();
        // Full opacity is restored so the dot is not left dimmed if the view detaches halfway
        // through a blink.
        MyDot.Opacity = 1;
        App.Services.Hub.Contacts.ContactsChanged -= OnContactsChanged;
        App.Services.Hub.EmergencyStateChanged -= OnEmergencyStateChanged;
        App.Services.Hub.RadioStatusChanged -= OnRadioStatusChanged;
    }
}
