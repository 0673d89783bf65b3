/*
 * Keeps the user's own presence indicator, the SOS entry and exit dialogs, and the saved-contacts
 * sidebar of the chat view in step with the shared hub. While the view is attached, hub events and
 * a 20-second timer drive refreshes, and each event is posted to the UI thread before it touches
 * any control. ApplyPresenceSelection copies the hub's state into the status box and the dot, and
 * pulses the dot while an emergency is active. Entering SOS takes two modal dialogs, first one for
 * an optional comment and then a second confirmation, before StartEmergencyAsync is called.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AprsControl.Core.Aprs;
using AprsControl.Core.Util;
using AprsControl.Data.Repositories;
using AprsControl.Hardware;

namespace AprsControl.Desktop.Views;

public partial class ChatView : UserControl
{
    private string? _activeThread;
    private bool _activeIsChannel;
    /// <summary>
    /// Set while ApplyPresenceSelection changes StatusBox.SelectedItem in code, and cleared in a
    /// finally block even if that assignment throws.
    /// </summary>
    private bool _loadingProfile;
    private bool _statusChangeBusy;
    private readonly DispatcherTimer _sosPulseTimer;
    private bool _loadingCqcqcqRoute;
    private bool _loadingPrivateRoute;
    private bool _loadingPrivateAck;
    private bool _sendingMessage;
    private bool _unfiledSelecting;
    /// <summary>
    /// Case-insensitive, so "ab1cd" and "AB1CD" count as one entry.
    /// </summary>
    private readonly HashSet<string> _selectedUnfiled = new(StringComparer.OrdinalIgnoreCase);

    private readonly DispatcherTimer _presenceTimer;
    private readonly System.Func<bool>? _composerSendOverride;

    /// <summary>
    /// OnContactsChanged sets this to null before it calls RefreshHeardList.
    /// </summary>
    private string? _lastHeardFingerprint;

    /// <summary>
    /// Chains to the internal constructor with no send override.
    /// </summary>
    public ChatView()
        : this(null)
    {
    }

    internal ChatView(System.Func<bool>? composerSendOverride)
    {
        _composerSendOverride = composerSendOverride;
        InitializeComponent();
        // Tunnel routing reaches ComposeBox_KeyDown before the TextBox's own handling, and
        // handledEventsToo still delivers keys that are already marked handled.
        ComposeBox.AddHandler(InputElement.KeyDownEvent, ComposeBox_KeyDown,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        // Runs only while the view is attached, because Start and Stop sit in the attach and
        // detach handlers.
        _presenceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _presenceTimer.Tick += (_, _) =>
        {
            ReloadStations();
            ReloadThreads();
            RefreshHeaderPresence();
        };
        _sosPulseTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
        // Any opacity below 1.0 jumps to 1.0 and 1.0 drops to 0.25, so one dim-and-bright cycle
        // takes 1300 ms.
        _sosPulseTimer.Tick += (_, _) => MyDot.Opacity = MyDot.Opacity < 1.0 ? 1.0 : 0.25;

        // Each hub subscription added here is removed in the detach handler, so a detached view
        // gets no hub events.
        AttachedToVisualTree += (_, _) =>
        {
            _presenceTimer.Start();
            App.Services.Hub.Contacts.ContactsChanged += OnContactsChanged;
            App.Services.Hub.EmergencyStateChanged += OnEmergencyStateChanged;
            App.Services.Hub.RadioStatusChanged += OnRadioStatusChanged;
            // Syncs at once, because the hub's state may have changed while the view was detached.
            ApplyPresenceSelection();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _presenceTimer.Stop();
            _sosPulseTimer.Stop();
            // The pulse can stop while the dot is at 0.25, so opacity is reset to full.
            MyDot.Opacity = 1.0;
            App.Services.Hub.Contacts.ContactsChanged -= OnContactsChanged;
            App.Services.Hub.EmergencyStateChanged -= OnEmergencyStateChanged;
            App.Services.Hub.RadioStatusChanged -= OnRadioStatusChanged;
        };
    }

    /// <summary>
    /// Hub events can arrive on any thread, so the work is queued on the UI thread. The fingerprint
    /// is cleared first, ahead of the heard-list refresh.
    /// </summary>
    private void OnContactsChanged() => Dispatcher.UIThread.Post(() =>
    {
        _lastHeardFingerprint = null;
        ReloadMyContacts();
        RefreshThreadLists();
        RefreshHeardList();
    });

    public void LoadMyProfile()
    {
        // Falls back to "NOCALL" when no call sign is stored, and is upper-cased so the label and
        // the avatar brush use the same text.
        string call = App.Services.Hub.Settings.Get("station.call", "NOCALL").ToUpperInvariant();
        MyCall.Text = call;
        MyAvatar.Background = AvatarBrush(call, false);
        ApplyPresenceSelection();
    }

    private void OnEmergencyStateChanged()
        => Dispatcher.UIThread.Post(ApplyPresenceSelection);

    private void ApplyPresenceSelection()
    {
        // Returns early if the named controls are not available yet.
        if (StatusBox is null || MyDot is null) return;
        var hub = App.Services.Hub;
        // An active emergency overrides the chosen status, so "SOS" is shown even when
        // PresenceStatus is "BUSY".
        string status = hub.EmergencyActive ? "SOS" : hub.PresenceStatus;

        _loadingProfile = true;
        try
        {
            foreach (var o in StatusBox.Items)
            {
                // Tags are compared case-insensitively, so a Tag of "busy" matches status "BUSY".
                // If no Tag matches, the current selection is left as it is.
                if (o is ComboBoxItem it &&
                    string.Equals(it.Tag?.ToString(), status, StringComparison.OrdinalIgnoreCase))
                {
                    StatusBox.SelectedItem = it;
                    break;
                }
            }
        }
        finally { _loadingProfile = false; }

        MyDot.Fill = new SolidColorBrush(PresenceColor(status));
        if (hub.EmergencyActive)
        {
            _sosPulseTimer.Start();
        }
        else
        {
            _sosPulseTimer.Stop();
            MyDot.Opacity = 1.0;
        }
    }

    /// <summary>Soft confirm, then optional free text, then hard confirm.</summary>
    private async Task TryEnterSosAsync()
    {
        // Null means the dialog was cancelled or had no owner window, while an empty string means
        // it was confirmed without a comment.
        string? comment = await ConfirmEnterSosAsync();
        if (comment is null) return; // cancelled

        // This second confirmation returns false on Cancel, on closing the window, or when there
        // is no owner.
        if (!await ConfirmSosAsync(
                App.Tr("Lists.Sos.ConfirmAgainTitle"),
                App.Tr("Lists.Sos.ConfirmAgainBody"),
                App.Tr("Lists.Sos.ConfirmAgainActivate")))
            return;

        try
        {
            // Failures are logged under "SOS.Enter" and swallowed, so the awaiting caller never
            // faults.
            await App.Services.Hub.StartEmergencyAsync(comment);
        }
        catch (System.Exception ex)
        {
            AppLogger.Error("SOS.Enter", ex);
        }
    }

    /// <summary>Soft confirm before dropping out of the distress window.</summary>
    private async Task<bool> TryLeaveSosAsync()
    {
        // Returns true only after StopEmergencyAsync completes, and false on cancel or on an
        // exception.
        if (!await ConfirmSosAsync(
                App.Tr("Lists.Sos.CancelConfirmTitle"),
                App.Tr("Lists.Sos.CancelConfirmBody"),
                App.Tr("Lists.Sos.CancelConfirmYes")))
            return false;

        try
        {
            await App.Services.Hub.StopEmergencyAsync();
            return true;
        }
        catch (System.Exception ex)
        {
            AppLogger.Error("SOS.Leave", ex);
            return false;
        }
    }

    /// <summary>First SOS confirmation with optional comment field. Returns comment or null.</summary>
    private async Task<string?> ConfirmEnterSosAsync()
    {
        // If no owning Window is found, the method returns null, which callers treat the same as a
        // cancel.
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return null;

        // Stays null unless OK is clicked, so closing by Cancel or by the title bar returns null.
        string? result = null;
        var dialog = new Window
        {
            Title = App.Tr("Lists.Sos.ConfirmTitle"),
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ShellDialog.LimitToWorkArea(dialog);
        var commentBox = new TextBox
        {
            Watermark = App.Tr("Lists.Sos.CommentWatermark")
        };
        // Shows the text that EmergencyDistress.BuildComment produces for an empty comment, placed
        // into the translated body format.
        var body = new TextBlock
        {
            Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                App.Tr("Lists.Sos.ConfirmBody"),
                EmergencyDistress.BuildComment("")),
            TextWrapping = TextWrapping.Wrap,
            FontSize = UiFonts.Base
        };
        var cancel = new Button { Content = App.Tr("Lists.Sos.ConfirmCancel") };
        cancel.Click += (_, _) => dialog.Close();
        var ok = new Button
        {
            Content = App.Tr("Lists.Sos.ConfirmActivate"),
            Background = new SolidColorBrush(Color.Parse("#DC2626")),
            Foreground = new SolidColorBrush(Colors.White),
            FontWeight = FontWeight.Bold
        };
        ok.Click += (_, _) =>
        {
            // A null box text becomes "", so a confirm with an empty box still differs from a
            // cancel.
            result = commentBox.Text?.Trim() ?? "";
            dialog.Close();
        };
        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { cancel, ok }
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children = { body, commentBox, buttons }
        };
        // Waits for the modal dialog to close, and only then reads result.
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>Destructive action confirm. True only when the user confirms.</summary>
    private async Task<bool> ConfirmSosAsync(string title, string body, string confirmLabel)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner is null) return false;

        // Stays false unless the confirm button is clicked.
        bool confirmed = false;
        var dialog = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ShellDialog.LimitToWorkArea(dialog);
        var cancel = new Button { Content = App.Tr("Lists.Sos.ConfirmCancel") };
        cancel.Click += (_, _) => dialog.Close();
        var ok = new Button
        {
            Content = confirmLabel,
            Background = new SolidColorBrush(Color.Parse("#DC2626")),
            Foreground = new SolidColorBrush(Colors.White),
            FontWeight = FontWeight.Bold
        };
        ok.Click += (_, _) =>
        {
            confirmed = true;
            dialog.Close();
        };
        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { cancel, ok }
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, FontSize = UiFonts.Base },
                buttons
            }
        };
        await dialog.ShowDialog(owner);
        return confirmed;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "ONLINE" and any unknown status get the default
    /// colour.
    /// </summary>
    private static Color PresenceColor(string status) => status switch
    {
        "SOS" => Color.Parse("#DC2626"),
        "BUSY" => Color.Parse("#D97706"),
        "OFFLINE" => Color.Parse("#64748B"),
        _ => Color.Parse("#16A34A")
    };

    /// <summary>
    /// Unlike PresenceColor, "ONLINE" has its own label here, and any other status is labelled as
    /// having no heartbeat.
    /// </summary>
    private static string PresenceLabel(string status) => status switch
    {
        "SOS" => App.Tr("Chat.Presence.Sos"),
        "ONLINE" => App.Tr("Chat.Presence.Online"),
        "BUSY" => App.Tr("Chat.Presence.Busy"),
        "OFFLINE" => App.Tr("Chat.Presence.Offline"),
        _ => App.Tr("Chat.Presence.NoHeartbeat")
    };

    public void ReloadMyContacts()
    {
        var hub = App.Services.Hub;
        // Builds one row per saved contact with its thread and its presence, using PeerStatusFor
        // to look up each peer's status.
        IReadOnlyList<AprsControl.Services.SavedContactListRow> saved =
            AprsControl.Services.ChatListOrganizer.BuildSavedContacts(
                hub.Contacts.List(),
                hub.Chat.GetThreads(),
                PeerStatusFor);

        // A row stays only if the sidebar query matches its callsign or its display name.
        string query = CurrentSidebarQuery();
        // The host is emptied and rebuilt in full on every reload.
        MyContactHost.Children.Clear();
        foreach (var row in saved)
        {
            if (!AprsControl.Services.ChatListOrganizer.MatchesSearch(
                    query,
                    row.Contact.Callsign,
                    row.Contact.DisplayName))
                continue;
            MyContactHost.Children.Add(BuildMyContactRow(row.Contact, row.Thread, row.Presence));
        }
        // Runs after the rebuild so the empty-search hint reflects the rows just added.
        RefreshSearchEmptyHint();
    }
}
