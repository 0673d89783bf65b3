/*
 * Ties the view's code-built layout to its behaviour. InitializeComponent runs BuildLayout, looks
 * each named control up into a field, and adds the reliable-groups button to the channel route
 * panel. OpenOrSelectThread sets _activeThread and _activeIsChannel, fills the header and the
 * route panels, marks the thread read, and redraws the bubbles and the thread list; the route,
 * compose and status handlers all read those two fields. The _loading flags are raised while the
 * Refresh methods fill the route controls, so the change handlers skip those programmatic
 * selections and save only choices the user makes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Core.Docs;
using AprsControl.Core.Tnc;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

/// <summary>
/// Joins the code-built layout (BuildLayout) to the rest of the view: the named controls, the
/// handlers BuildLayout wires, and the thread/header/route members the other parts call.
/// </summary>
public partial class ChatView
{
    /// <summary>
    /// Every control field below is assigned in InitializeComponent from the name scope BuildLayout
    /// fills. Until then each one holds null despite the null! initializer, which is why
    /// Status_Changed tests MyDot.
    /// </summary>
    private StackPanel MyContactHost = null!;
    private TextBlock OnlineHeader = null!;
    private StackPanel StationHost = null!;
    private Border ListDivider = null!;
    private TextBlock ChannelsHeader = null!;
    private StackPanel ChannelHost = null!;
    private TextBlock BulletinsHeader = null!;
    private TextBlock BulletinEmpty = null!;
    private StackPanel BulletinHost = null!;
    private Border ChannelsDivider = null!;
    private StackPanel UnfiledHost = null!;
    private TextBlock EmptyHint = null!;
    private Border MyAvatar = null!;
    private Ellipse MyDot = null!;
    private TextBlock MyCall = null!;
    private ComboBox StatusBox = null!;
    private Button AddConversationBtn = null!;
    private TextBox SearchBox = null!;
    private DockPanel UnfiledHeaderRow = null!;
    private TextBlock UnfiledHeader = null!;
    private Button ClearHistoryBtn = null!;
    private Button SendButton = null!;
    private TextBox ComposeBox = null!;
    private ScrollViewer BubbleScroll = null!;
    private StackPanel BubbleHost = null!;
    private Border HeaderAvatar = null!;
    private TextBlock HeaderAvatarText = null!;
    private TextBlock ThreadTitle = null!;
    private WrapPanel RouteLine = null!;
    private Border PresenceChip = null!;
    private Ellipse PresenceChipDot = null!;
    private TextBlock PresenceChipText = null!;
    private Border RouteChip = null!;
    private TextBlock RouteChipText = null!;
    private Border PrivateRoutePanel = null!;
    private ComboBox PrivateRouteBox = null!;
    private ComboBox PrivateHopsBox = null!;
    private CheckBox PrivateAckToggle = null!;
    private TextBox PrivateManualRouteBox = null!;
    private TextBlock PrivateRouteStatus = null!;
    private Border CqcqcqRoutePanel = null!;
    private TextBlock UnprotoRouteLabel = null!;
    private ComboBox CqcqcqRouteBox = null!;
    private TextBlock CqcqcqRouteStatus = null!;
    private Button UnfiledManageBtn = null!;
    private Button UnfiledSelectAllBtn = null!;
    private Button UnfiledArchiveBtn = null!;
    private Button UnfiledDeleteBtn = null!;
    private Button UnfiledCancelBtn = null!;

    /// <summary>Group whose reliable-group dialog is open; ShowReliableProgress reads its batches.</summary>
    private string? _reliableGroupName;

    /// <summary>
    /// Created with the view and inserted into the channel route panel by InitializeComponent. Its
    /// caption is reset to the open thread's name on every OpenOrSelectThread.
    /// </summary>
    private readonly Button _reliableGroupsBtn = new() { Padding = new Thickness(8, 2), Margin = new Thickness(0, 2, 0, 0) };

    /// <summary>
    /// N finds a control by its field name and casts it. A name missing from the scope leaves the
    /// field null, to fail only when it is used; a control of another type throws here.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
        var scope = NameScope.GetNameScope(this)!;
        T N<T>(string name) where T : class => (T)scope.Find(name)!;
        MyContactHost = N<StackPanel>(nameof(MyContactHost));
        OnlineHeader = N<TextBlock>(nameof(OnlineHeader));
        StationHost = N<StackPanel>(nameof(StationHost));
        ListDivider = N<Border>(nameof(ListDivider));
        ChannelsHeader = N<TextBlock>(nameof(ChannelsHeader));
        ChannelHost = N<StackPanel>(nameof(ChannelHost));
        BulletinsHeader = N<TextBlock>(nameof(BulletinsHeader));
        BulletinEmpty = N<TextBlock>(nameof(BulletinEmpty));
        BulletinHost = N<StackPanel>(nameof(BulletinHost));
        ChannelsDivider = N<Border>(nameof(ChannelsDivider));
        UnfiledHost = N<StackPanel>(nameof(UnfiledHost));
        EmptyHint = N<TextBlock>(nameof(EmptyHint));
        MyAvatar = N<Border>(nameof(MyAvatar));
        MyDot = N<Ellipse>(nameof(MyDot));
        MyCall = N<TextBlock>(nameof(MyCall));
        StatusBox = N<ComboBox>(nameof(StatusBox));
        AddConversationBtn = N<Button>(nameof(AddConversationBtn));
        SearchBox = N<TextBox>(nameof(SearchBox));
        UnfiledHeaderRow = N<DockPanel>(nameof(UnfiledHeaderRow));
        UnfiledHeader = N<TextBlock>(nameof(UnfiledHeader));
        ClearHistoryBtn = N<Button>(nameof(ClearHistoryBtn));
        SendButton = N<Button>(nameof(SendButton));
        ComposeBox = N<TextBox>(nameof(ComposeBox));
        BubbleScroll = N<ScrollViewer>(nameof(BubbleScroll));
        BubbleHost = N<StackPanel>(nameof(BubbleHost));
        HeaderAvatar = N<Border>(nameof(HeaderAvatar));
        HeaderAvatarText = N<TextBlock>(nameof(HeaderAvatarText));
        ThreadTitle = N<TextBlock>(nameof(ThreadTitle));
        RouteLine = N<WrapPanel>(nameof(RouteLine));
        PresenceChip = N<Border>(nameof(PresenceChip));
        PresenceChipDot = N<Ellipse>(nameof(PresenceChipDot));
        PresenceChipText = N<TextBlock>(nameof(PresenceChipText));
        RouteChip = N<Border>(nameof(RouteChip));
        RouteChipText = N<TextBlock>(nameof(RouteChipText));
        PrivateRoutePanel = N<Border>(nameof(PrivateRoutePanel));
        PrivateRouteBox = N<ComboBox>(nameof(PrivateRouteBox));
        PrivateHopsBox = N<ComboBox>(nameof(PrivateHopsBox));
        PrivateAckToggle = N<CheckBox>(nameof(PrivateAckToggle));
        PrivateManualRouteBox = N<TextBox>(nameof(PrivateManualRouteBox));
        PrivateRouteStatus = N<TextBlock>(nameof(PrivateRouteStatus));
        CqcqcqRoutePanel = N<Border>(nameof(CqcqcqRoutePanel));
        UnprotoRouteLabel = N<TextBlock>(nameof(UnprotoRouteLabel));
        CqcqcqRouteBox = N<ComboBox>(nameof(CqcqcqRouteBox));
        CqcqcqRouteStatus = N<TextBlock>(nameof(CqcqcqRouteStatus));
        UnfiledManageBtn = N<Button>(nameof(UnfiledManageBtn));
        UnfiledSelectAllBtn = N<Button>(nameof(UnfiledSelectAllBtn));
        UnfiledArchiveBtn = N<Button>(nameof(UnfiledArchiveBtn));
        UnfiledDeleteBtn = N<Button>(nameof(UnfiledDeleteBtn));
        UnfiledCancelBtn = N<Button>(nameof(UnfiledCancelBtn));

        // Coming back to the chat counts the open thread's new lines as read.
        AttachedToVisualTree += (_, _) => ReloadBubbles();

        // A channel's reliable-group roster and send sit with its route, shown while a channel is open.
        _reliableGroupsBtn.Classes.Add("ghost");
        _reliableGroupsBtn.Click += ReliableGroups_Click;
        ((Panel)CqcqcqRoutePanel.Child!).Children.Add(_reliableGroupsBtn);
    }

    // ---- threads -------------------------------------------------------------------------

    /// <summary>Opens (or starts) the conversation with <paramref name="callsign"/>.</summary>
    public void OpenThread(string callsign) => OpenOrSelectThread(callsign);

    /// <summary>
    /// The key is normalized before the lookup and before it is stored. A key with no thread yet
    /// still opens, as an empty conversation, and then IsGroup alone decides whether it is a
    /// channel.
    /// </summary>
    private void OpenOrSelectThread(string key)
    {
        var hub = App.Services.Hub;
        key = MultipartSplitter.NormalizeThreadKey(key);
        var thread = hub.Chat.GetThreads().FirstOrDefault(t => t.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        _activeThread = key;
        _activeIsChannel = thread?.IsChannel == true || hub.GroupChat.IsGroup(key);
        var isBulletin = MultipartSplitter.IsBulletinAddressee(key);

        var contact = _activeIsChannel ? null : hub.Contacts.Get(key);
        // A channel shows as "# KEY"; a contact with a display name shows as "Name · KEY";
        // anything else shows the bare key.
        ThreadTitle.Text = _activeIsChannel
            ? "# " + key
            : string.IsNullOrWhiteSpace(contact?.DisplayName) ? key : contact.DisplayName + " · " + key;
        HeaderAvatar.IsVisible = true;
        HeaderAvatar.Background = AvatarBrush(key, _activeIsChannel);
        // The avatar uses the first two letters of the part before any SSID dash: "EA4XYZ-7" gives
        // "EA", and a one-letter stem stays one letter.
        var stem = key.Split('-')[0];
        HeaderAvatarText.Text = _activeIsChannel ? "👥" : (stem.Length >= 2 ? stem[..2] : stem).ToUpperInvariant();

        RouteLine.IsVisible = !_activeIsChannel;
        // Bulletin addressees get neither route panel. _activeThread is already set here, which
        // RefreshPrivateRoute and RefreshCqcqcqRoute both rely on.
        PrivateRoutePanel.IsVisible = !_activeIsChannel && !isBulletin;
        CqcqcqRoutePanel.IsVisible = _activeIsChannel && !isBulletin;
        if (PrivateRoutePanel.IsVisible) RefreshPrivateRoute();
        if (CqcqcqRoutePanel.IsVisible) RefreshCqcqcqRoute();
        _reliableGroupsBtn.Content = string.Format(App.Tr("Chat.Reliable.Title"), key);
        RefreshHeaderPresence();

        // Marking read before ReloadThreads lets the sidebar drop this thread's unread count in
        // the same pass.
        hub.Chat.MarkRead(key);
        ReloadBubbles();
        ReloadThreads();
        ComposeBox.Focus();
    }

    /// <summary>Redraws the open conversation; an open thread counts as read while the view is shown.</summary>
    public void ReloadBubbles()
    {
        // Clearing first leaves the area empty when no thread is open.
        BubbleHost.Children.Clear();
        if (_activeThread is null) return;
        var hub = App.Services.Hub;
        // A thread only counts as read while the view is actually shown; lines arriving while the
        // view is detached stay unread.
        if (Avalonia.VisualTree.VisualExtensions.IsAttachedToVisualTree(this))
            hub.Chat.MarkRead(_activeThread);
        foreach (var m in hub.Chat.GetFullHistory(_activeThread))
            BubbleHost.Children.Add(BuildBubble(m));
        // Scrolling is posted at Background priority so that it runs after the new bubbles have
        // been laid out; run at once, it would stop short of the newest bubble.
        Dispatcher.UIThread.Post(() => BubbleScroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// <summary>One line of a thread's last message for the sidebar.</summary>
    private static string FormatPreview(string text)
    {
        if (ChatImageMarker.TryParse(text, out _)) return "📷";
        var line = string.Join(" ", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Line breaks become spaces, and anything over 48 characters is cut to 47 plus an
        // ellipsis: a 60-character message shows its first 47 characters and "…".
        return line.Length <= 48 ? line : line[..47] + "…";
    }

    /// <summary>
    /// Presence of a saved contact: its heartbeat status, "OFFLINE" when never heard, and "" (no
    /// heartbeat) when heard without one.
    /// </summary>
    private string PeerStatusFor(string callsign)
    {
        var hub = App.Services.Hub;
        var heard = hub.Heard.Get(callsign);
        if (heard is null) return "OFFLINE";
        // EffectivePeerStatus may return null for a station that was heard, and this method turns
        // that null into the empty string.
        return hub.EffectivePeerStatus(heard.Comment, heard.LastHeardUtc) ?? "";
    }

    private void RefreshHeaderPresence()
    {
        // Channels have no single peer, so the presence chip is hidden; the route chip is left as
        // it was.
        if (_activeThread is null || _activeIsChannel)
        {
            PresenceChip.IsVisible = false;
            return;
        }
        var hub = App.Services.Hub;
        var heard = hub.Heard.Get(_activeThread);
        var presence = heard is null ? null : hub.EffectivePeerStatus(heard.Comment, heard.LastHeardUtc);
        PresenceChip.IsVisible = presence is not null;
        if (presence is not null)
        {
            var brush = new SolidColorBrush(PresenceColor(presence));
            PresenceChipDot.Fill = brush;
            PresenceChipText.Foreground = brush;
            PresenceChipText.Text = PresenceLabel(presence);
        }
        // The route chip depends only on the station having been heard, so it can show while the
        // presence chip is hidden.
        RouteChip.IsVisible = heard is not null;
        RouteChipText.Text = heard is null ? "" : HeardPathFormatter.FormatShort(heard.Path, heard.Source);
    }

    /// <summary>
    /// Post moves the refresh onto the UI thread, where the route and presence controls may be
    /// changed.
    /// </summary>
    private void OnRadioStatusChanged(RadioConnectionStatus status) => Dispatcher.UIThread.Post(() =>
    {
        // A TNC switch (VARA HF forces direct) changes what the route panels offer.
        if (_activeThread is null) return;
        if (PrivateRoutePanel.IsVisible) RefreshPrivateRoute();
        if (CqcqcqRoutePanel.IsVisible) RefreshCqcqcqRoute();
        RefreshHeaderPresence();
    });

    // ---- my status -----------------------------------------------------------------------

    private async void Status_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // BuildLayout selects ONLINE before the fields exist; programmatic changes are skipped too.
        if (_loadingProfile || _statusChangeBusy || MyDot is null) return;
        // With no item or tag selected, ONLINE is assumed.
        var tag = (StatusBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ONLINE";
        var hub = App.Services.Hub;
        // The busy flag also covers ApplyPresenceSelection in the finally block, whose selection
        // change raises this handler again and is then ignored.
        _statusChangeBusy = true;
        try
        {
            if (tag == "SOS")
            {
                if (!hub.EmergencyActive) await TryEnterSosAsync();
            }
            else if (!hub.EmergencyActive || await TryLeaveSosAsync())
            {
                // While an emergency is active, a non-SOS status is stored only after
                // TryLeaveSosAsync returns true; otherwise SOS stays in force.
                hub.PresenceStatus = tag;
            }
        }
        finally
        {
            _statusChangeBusy = false;
            // Shows what is now in force: SOS stays selected when it was not confirmed away.
            ApplyPresenceSelection();
        }
    }

    // ---- compose -------------------------------------------------------------------------

    private void Send_Click(object? sender, RoutedEventArgs e) => SendComposer();

    private void ComposeBox_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter sends; Shift+Enter keeps the line break.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
        // Marking the event handled keeps other handlers from acting on this Enter press.
        e.Handled = true;
        SendComposer();
    }

    private void SendComposer()
    {
        // An override that returns true takes the send over entirely, and the compose box is left
        // untouched.
        if (_composerSendOverride is not null && _composerSendOverride()) return;
        var text = ComposeBox.Text?.Trim() ?? "";
        // The flag stops a second send while one is in flight, and whitespace-only text sends
        // nothing.
        if (_sendingMessage || _activeThread is null || text.Length == 0) return;
        _sendingMessage = true;
        // Nothing in this method re-enables the send button or the compose box.
        SendButton.IsEnabled = false;
        ComposeBox.IsEnabled = false;
        // The thread key is passed as a value, so switching threads during the send does not
        // change its target. The message goes out as a group message only for a channel that
        // GroupChat recognizes.
        _ = SendMessageAsync(text, _activeIsChannel && App.Services.Hub.GroupChat.IsGroup(_activeThread), _activeThread);
    }

    // ---- routes --------------------------------------------------------------------------

    private void RefreshPrivateRoute()
    {
        var hub = App.Services.Hub;
        var peer = _activeThread!;
        // When the TNC setting forces direct RF, the route choices are hidden and the status line
        // says so.
        var directRf = VaraModem.ForcesDirectRfPath(hub.Settings.Get("tnc.type"));
        DirectRouteSelection sel;
        try
        {
            sel = hub.Chat.GetDirectRouteSelection(peer);
        }
        catch (ArgumentException)
        {
            // Not a callsign (e.g. a service name): no per-peer route to offer.
            PrivateRoutePanel.IsVisible = false;
            return;
        }

        // The flag makes the route change handlers ignore the selections made below, so refreshing
        // the panel never writes a setting back.
        _loadingPrivateRoute = true;
        // The item whose Tag equals the mode, ignoring case, is selected; an unknown mode leaves
        // nothing selected.
        PrivateRouteBox.SelectedItem = PrivateRouteBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => string.Equals(i.Tag?.ToString(), sel.Mode, StringComparison.OrdinalIgnoreCase));
        HopCountBox.Fill(PrivateHopsBox, sel.HopCount);
        PrivateRouteBox.IsVisible = !directRf;
        // The hop count applies only in hops mode, and the manual path box only in learned mode.
        PrivateHopsBox.IsVisible = !directRf && sel.Mode == DirectMessageRoute.HopsMode;
        PrivateManualRouteBox.Text = sel.ManualPath;
        PrivateManualRouteBox.IsVisible = !directRf && sel.Mode == DirectMessageRoute.LearnedMode;
        _loadingPrivateRoute = false;

        _loadingPrivateAck = true;
        PrivateAckToggle.IsChecked = hub.Chat.GetDirectAck(peer);
        _loadingPrivateAck = false;

        PrivateRouteStatus.Text = directRf ? App.Tr("Chat.PrivateRoute.VaraHfDirect") : PrivateRouteStatusText(sel);
    }

    private static string PrivateRouteStatusText(DirectRouteSelection sel)
    {
        // The hop count is formatted in the current culture, because it is only shown to the user.
        var hops = sel.HopCount.ToString(CultureInfo.CurrentCulture);
        if (sel.Mode == DirectMessageRoute.HopsMode)
            return sel.EffectivePath.Length == 0
                ? string.Format(App.Tr("Chat.PrivateRoute.HopsDirect"), hops)
                : string.Format(App.Tr("Chat.PrivateRoute.HopsPath"), hops, sel.EffectivePath);
        // In learned mode without a learned path, the fallback path (or direct when it is empty)
        // is what will actually be used.
        if (sel.UsesFallback)
            return sel.EffectivePath.Length == 0
                ? App.Tr("Chat.PrivateRoute.NoLearnedDirect")
                : string.Format(App.Tr("Chat.PrivateRoute.NoLearnedHops"), sel.EffectivePath);
        return HeardPathFormatter.FormatShort(sel.EffectivePath);
    }

    private void RefreshCqcqcqRoute()
    {
        var s = App.Services.Hub.Settings;
        var directRf = VaraModem.ForcesDirectRfPath(s.Get("tnc.type"));
        // An empty canonical path means the unproto traffic goes out direct, with no digipeaters.
        var hops = NewNHopPath.Parse(s.Get(NewNHopPath.SettingKey));
        _loadingCqcqcqRoute = true;
        HopCountBox.Fill(CqcqcqRouteBox, hops);
        CqcqcqRouteBox.IsVisible = !directRf;
        _loadingCqcqcqRoute = false;
        var path = NewNHopPath.ToCanonical(hops);
        CqcqcqRouteStatus.Text = directRf
            ? App.Tr("Chat.UnprotoRoute.VaraHfDirect")
            : path.Length == 0
                ? App.Tr("Chat.UnprotoRoute.DirectStatus")
                : string.Format(App.Tr("Chat.UnprotoRoute.HopsStatusFmt"), path);
    }

    private void PrivateRoute_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingPrivateRoute || _activeThread is null) return;
        // An item with a missing or empty Tag is ignored.
        if ((PrivateRouteBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() is not { Length: > 0 } mode) return;
        try
        {
            App.Services.Hub.Chat.SetDirectRouteMode(_activeThread, mode);
            // The panel is re-read from the hub after each change, so it shows the stored result
            // rather than the raw choice. Rejected input shows the exception's message in the
            // status line instead.
            RefreshPrivateRoute();
        }
        catch (ArgumentException ex)
        {
            PrivateRouteStatus.Text = ex.Message;
        }
    }

    private void PrivateHops_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingPrivateRoute || _activeThread is null) return;
        try
        {
            App.Services.Hub.Chat.SetDirectHopCount(_activeThread, HopCountBox.Selected(PrivateHopsBox));
            RefreshPrivateRoute();
        }
        catch (ArgumentException ex)
        {
            PrivateRouteStatus.Text = ex.Message;
        }
    }

    private void PrivateAck_Changed(object? sender, RoutedEventArgs e)
    {
        if (_loadingPrivateAck || _activeThread is null) return;
        try
        {
            App.Services.Hub.Chat.SetDirectAck(_activeThread, PrivateAckToggle.IsChecked == true);
        }
        catch (ArgumentException ex)
        {
            PrivateRouteStatus.Text = ex.Message;
        }
    }

    private void PrivateManualRoute_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_loadingPrivateRoute || _activeThread is null) return;
        try
        {
            // The setter returns the path as stored, and that text is written back into the box
            // before the refresh.
            PrivateManualRouteBox.Text = App.Services.Hub.Chat.SetDirectManualPath(_activeThread, PrivateManualRouteBox.Text);
            RefreshPrivateRoute();
        }
        catch (ArgumentException)
        {
            PrivateRouteStatus.Text = App.Tr("Chat.PrivateRoute.InvalidRoute");
        }
    }

    private void CqcqcqRoute_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingCqcqcqRoute) return;
        // The hop count is stored in the invariant culture so that it reads back the same under
        // any UI language. It is a single setting for all channels, so no open thread is needed.
        App.Services.Hub.Settings.Set(NewNHopPath.SettingKey,
            HopCountBox.Selected(CqcqcqRouteBox).ToString(CultureInfo.InvariantCulture));
        RefreshCqcqcqRoute();
    }

    // ---- dialogs -------------------------------------------------------------------------

    private async Task EditContactAsync(string? callsign, string? currentName = null)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        // A null result means the dialog was cancelled, and nothing is reloaded.
        if (await ContactEditDialog.ShowAsync(owner, callsign, currentName) is null) return;
        ReloadThreads();
        ReloadStations();
        // Reopening the active private thread refreshes its title with any new display name.
        if (_activeThread is not null && !_activeIsChannel) OpenOrSelectThread(_activeThread);
    }

    private async Task CreateUnprotoChannelAsync(Window owner)
    {
        var dialog = new Window
        {
            Title = App.Tr("Chat.NewConversation.CreateUnproto"),
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ShellDialog.LimitToWorkArea(dialog);
        var nameBox = new TextBox { Watermark = "CQ", MaxLength = 6 };
        var error = new TextBlock { Foreground = Brushes.IndianRed, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        string? created = null;
        var create = new Button { Content = App.Tr("Common.Add") };
        create.Classes.Add("primary");
        var cancel = new Button { Content = App.Tr("Common.Cancel") };
        cancel.Classes.Add("ghost");
        create.Click += (_, _) =>
        {
            try
            {
                // Join checks the name (1-6 letters/digits) and returns the channel's thread key.
                created = App.Services.Hub.GroupChat.Join(nameBox.Text?.Trim() ?? "");
                // Only a successful Join sets created and closes the dialog. A failure shows its
                // message and keeps the dialog open for another try.
                dialog.Close();
            }
            catch (Exception ex) { error.Text = ex.Message; error.IsVisible = true; }
        };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = App.Tr("Chat.Channels.Tooltip"), Classes = { "muted" }, TextWrapping = TextWrapping.Wrap },
                nameBox,
                error,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, create } }
            }
        };
        await dialog.ShowDialog(owner);
        // Closing or cancelling leaves created null, and no thread opens.
        if (created != null) OpenOrSelectThread(created);
    }

    /// <summary>Erasing every history asks twice: a confirm, then the erase word (the Delete label) typed out.</summary>
    private async Task<bool> ConfirmClearAllAsync()
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        var c = new EraseConfirmation { Word = App.Tr("Common.Delete").ToUpperInvariant() };

        // Both steps share this layout, with a red confirm button placed after Cancel.
        Window MakeDialog(Control body, Button confirm, EventHandler<RoutedEventArgs> onCancel)
        {
            var dialog = new Window
            {
                Title = App.Tr("Chat.ClearAll"),
                Width = 420,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            ShellDialog.LimitToWorkArea(dialog);
            var cancel = new Button { Content = App.Tr("Common.Cancel").ToUpperInvariant() };
            cancel.Click += onCancel;
            confirm.Background = new SolidColorBrush(Color.Parse("#B03030"));
            confirm.Foreground = new SolidColorBrush(Colors.White);
            dialog.Content = new StackPanel
            {
                Margin = new Thickness(18),
                Spacing = 10,
                Children =
                {
                    body,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, confirm } }
                }
            };
            return dialog;
        }

        var firstOk = new Button { Content = App.Tr("Common.Delete").ToUpperInvariant() };
        firstOk.Click += c.OnFirstConfirmClick;
        // The count in the question is the number of threads at the time the question is asked.
        var question = string.Format(App.Tr("Chat.Unfiled.DeleteConfirm"), App.Services.Hub.Chat.GetThreads().Count);
        c.First = MakeDialog(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap, FontSize = UiFonts.Base },
            firstOk, c.OnFirstCancelClick);
        await c.First.ShowDialog(owner);
        // Declining the first dialog returns false without showing the second.
        if (!c.FirstOk) return false;

        c.TypeBox = new TextBox { Watermark = c.Word };
        // The erase button starts disabled and is wired only to c's handlers.
        c.EraseBtn = new Button { Content = App.Tr("Common.Delete").ToUpperInvariant(), IsEnabled = false };
        c.EraseBtn.Click += c.OnSecondConfirmClick;
        c.TypeBox.TextChanged += c.OnTypeBoxChanged;
        var body = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap, FontSize = UiFonts.Base },
                c.TypeBox
            }
        };
        c.Second = MakeDialog(body, c.EraseBtn, c.OnSecondCancelClick);
        await c.Second.ShowDialog(owner);
        return c.TypedOk;
    }

    /// <summary>Per-member delivery state of one batch of the open reliable group.</summary>
    private void ShowReliableProgress(StackPanel host, StationHub hub, string batchId)
    {
        // Without an open reliable-group dialog this does nothing; otherwise each call builds a
        // new panel to show the progress.
        if (_reliableGroupName is null) return;
        new ReliableGroupPanel { Hub = hub, GroupName = _reliableGroupName, ProgressHost = host }.ShowProgress(batchId);
    }
}
