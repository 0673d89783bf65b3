/*
 * Builds the chat sidebar: an online list of recently heard stations, and thread lists split into
 * unfiled, channel and bulletin sections, all filtered by the search box text. Every row comes
 * from BuildContactRow, which wires left-click to open a thread (or toggle a checkbox in unfiled
 * selection mode) and gives thread rows a context menu for saving, archiving, exporting and
 * clearing. `_lastHeardFingerprint` lets the online list skip rebuilding when nothing changed,
 * while `_unfiledSelecting` and `_selectedUnfiled` hold the unfiled multi-selection across
 * rebuilds. Deleting one thread or all chats first leaves the matching groups and bulletins,
 * resets the header when the open thread is gone, then reloads the lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using AprsControl.Core.Aprs;
using AprsControl.Data.Repositories;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class ChatView
{
    /// <summary>
    /// Rebuilds the online list from up to 200 recently heard stations, dropping the own station
    /// and any station whose effective status is null or OFFLINE, newest first.
    /// </summary>
    private void RefreshHeardList()
    {
        var hub = App.Services.Hub;
        // Own callsign comes from settings and falls back to "NOCALL" when unset, so the
        // own-station filter always has a value to compare.
        var my = hub.Settings.Get("station.call", "NOCALL").ToUpperInvariant();
        // Thread keys go into a case-insensitive set so the normalized callsign lookup below
        // matches regardless of letter case.
        var threadKeys = hub.Chat.GetThreads()
            .Select(t => t.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var stations = hub.Heard.ListRecent(200)
            .Where(s => !OwnStationIdentity.IsOwn(my, s.Callsign))
            .Select(s =>
            {
                var presence = hub.EffectivePeerStatus(s.Comment, s.LastHeardUtc);
                return (Row: s, Presence: presence);
            })
            .Where(p => p.Presence is not null && p.Presence != "OFFLINE")
            .OrderByDescending(p => p.Row.LastHeardUtc)
            .ToList();

        var query = CurrentSidebarQuery();
        // Joins the query with each station's callsign, last-heard ticks and presence, e.g.
        // "|N0ABC:638400000000000000:BUSY" for an empty query and one busy station; any change in
        // search text, order, time or status yields a different string and forces a rebuild.
        var fingerprint = query + "|" + string.Join("|", stations.Select(p =>
            $"{p.Row.Callsign}:{p.Row.LastHeardUtc.Ticks}:{p.Presence}"));
        if (string.Equals(fingerprint, _lastHeardFingerprint, StringComparison.Ordinal))
        {
            return;
        }

        _lastHeardFingerprint = fingerprint;

        StationHost.Children.Clear();
        var shown = 0;
        foreach (var (s, presence) in stations)
        {
            // Normalized key is the same form used for thread lookup, unread counts and the peer
            // status map in RefreshThreadLists.
            var key = MultipartSplitter.NormalizeThreadKey(s.Callsign);
            var inContacts = hub.Contacts.IsContact(s.Callsign);
            var hasThread = threadKeys.Contains(key);
            // Contact and thread membership decide whether a station belongs in this list; skipped
            // stations are not counted in `shown`.
            if (!ChatListOrganizer.ShowInHeard(inContacts, hasThread))
            {
                continue;
            }

            if (!ChatListOrganizer.MatchesSearch(query, s.Callsign))
            {
                continue;
            }

            // Only "BUSY" gets the busy label; every other status that survived the OFFLINE filter
            // reads as online.
            var status = presence == "BUSY" ? App.Tr("Chat.Presence.Busy") : App.Tr("Chat.Presence.Online");
            var unread = hub.Chat.GetUnreadCount(key);
            StationHost.Children.Add(BuildContactRow(
                s.Callsign,
                s.Callsign,
                $"{status} · EMSG",
                FormatAge(DateTime.UtcNow - s.LastHeardUtc),
                presence,
                isChannel: false,
                isThread: false,
                unreadCount: unread,
                allowSaveContact: false));
            shown++;
        }

        // Header, list and divider are hidden together when no station passed the filters.
        var any = shown > 0;
        OnlineHeader.IsVisible = any;
        StationHost.IsVisible = any;
        ListDivider.IsVisible = any;
        if (any)
        {
            // The tooltip count uses `stations.Count`, taken before the contact, thread and search
            // filters, so it can be larger than the number of rows shown.
            ToolTip.SetTip(OnlineHeader,
                string.Format(CultureInfo.CurrentCulture, App.Tr("Chat.Peers.OnlineCount"), stations.Count) +
                " — " + App.Tr("Chat.Live.Tooltip"));
        }

        // Runs after StationHost is rebuilt so the hint sees current child counts.
        RefreshSearchEmptyHint();
    }

    public void ReloadThreads()
    {
        // Contacts are rebuilt first because RefreshThreadLists ends with RefreshSearchEmptyHint,
        // which also counts MyContactHost rows.
        ReloadMyContacts();
        RefreshThreadLists();
    }

    private void RefreshThreadLists()
    {
        var hub = App.Services.Hub;
        // Maps normalized callsign to presence case-insensitively; unlike the online list, OFFLINE
        // is kept and only null is dropped, and a later entry for the same key overwrites an
        // earlier one.
        var peerStatus = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in hub.Heard.ListRecent(200))
        {
            var presence = hub.EffectivePeerStatus(s.Comment, s.LastHeardUtc);
            if (presence is not null)
            {
                peerStatus[MultipartSplitter.NormalizeThreadKey(s.Callsign)] = presence;
            }
        }

        UnfiledHost.Children.Clear();
        ChannelHost.Children.Clear();
        BulletinHost.Children.Clear();

        // Threads are split into unfiled, channel and bulletin groups using the group and contact
        // predicates.
        var groups = ChatListOrganizer.Partition(
            hub.Chat.GetThreads(),
            hub.GroupChat.IsGroup,
            hub.Contacts.IsContact);

        var query = CurrentSidebarQuery();

        foreach (var t in groups.UnfiledThreads)
        {
            if (!ChatListOrganizer.MatchesSearch(query, t.Key, t.DisplayName))
            {
                continue;
            }

            UnfiledHost.Children.Add(BuildThreadRow(t, peerStatus, allowSaveContact: true));
        }

        foreach (var t in groups.ChannelThreads)
        {
            if (!ChatListOrganizer.MatchesSearch(query, t.Key, t.DisplayName))
            {
                continue;
            }

            ChannelHost.Children.Add(BuildThreadRow(t, peerStatus, allowSaveContact: false));
        }

        foreach (var t in groups.BulletinThreads)
        {
            if (!ChatListOrganizer.MatchesSearch(query, t.Key, t.DisplayName))
            {
                continue;
            }

            BulletinHost.Children.Add(BuildThreadRow(t, peerStatus, allowSaveContact: false));
        }

        var showUnfiled = UnfiledHost.Children.Count > 0;
        var showChannels = ChannelHost.Children.Count > 0;
        var showBulletins = BulletinHost.Children.Count > 0;
        UnfiledHeaderRow.IsVisible = showUnfiled;
        UnfiledHeader.IsVisible = showUnfiled;
        ChannelsHeader.IsVisible = showChannels;
        // The bulletins header and channel divider stay visible even when empty; the bulletin
        // placeholder shows only with no bulletin rows and no search, so an unmatched search does
        // not display it.
        BulletinsHeader.IsVisible = true;
        if (BulletinEmpty is not null)
        {
            BulletinEmpty.IsVisible = !showBulletins && string.IsNullOrWhiteSpace(query);
        }

        ChannelsDivider.IsVisible = true;
        // With a blank query the empty hint is hidden here, because RefreshSearchEmptyHint returns
        // early in that case and would leave it as it was.
        if (string.IsNullOrWhiteSpace(query))
        {
            EmptyHint.IsVisible = false;
        }

        // With no unfiled rows, selection mode is left and selected keys are dropped, so the
        // toolbar cannot act on threads that are not listed.
        if (!showUnfiled)
        {
            _unfiledSelecting = false;
            _selectedUnfiled.Clear();
        }

        UpdateUnfiledToolbar();
        HighlightActive();
        RefreshSearchEmptyHint();
    }

    /// <summary>
    /// A missing search box is treated as an empty query.
    /// </summary>
    private string CurrentSidebarQuery() =>
        SearchBox?.Text ?? string.Empty;

    private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Without services there is no hub to read from, so nothing is refreshed.
        if (App.Services is null)
        {
            return;
        }

        // The query is already part of the fingerprint; clearing it also guarantees the online
        // list is rebuilt.
        _lastHeardFingerprint = null;
        ReloadMyContacts();
        RefreshThreadLists();
        RefreshHeardList();
    }

    /// <summary>
    /// Acts only during a search: shows the hint when all five row hosts are empty and hides it
    /// otherwise.
    /// </summary>
    private void RefreshSearchEmptyHint()
    {
        if (string.IsNullOrWhiteSpace(CurrentSidebarQuery()))
        {
            return;
        }

        var any =
            MyContactHost.Children.Count > 0
            || StationHost.Children.Count > 0
            || UnfiledHost.Children.Count > 0
            || ChannelHost.Children.Count > 0
            || BulletinHost.Children.Count > 0;

        EmptyHint.IsVisible = !any;
    }

    /// <summary>
    /// Channel rows get no presence dot and a "# " title prefix; an empty preview shows an em dash,
    /// and the time comes from the last message.
    /// </summary>
    private Border BuildThreadRow(
        ChatThreadRow t,
        Dictionary<string, string?> peerStatus,
        bool allowSaveContact)
    {
        string? presence = null;
        if (!t.IsChannel)
        {
            peerStatus.TryGetValue(t.Key, out presence);
        }

        return BuildContactRow(
            t.Key,
            t.IsChannel ? "# " + t.Key : t.Key,
            string.IsNullOrEmpty(t.Preview) ? "—" : FormatPreview(t.Preview),
            FormatClock(t.LastUtc),
            presence,
            t.IsChannel,
            isThread: true,
            unreadCount: t.UnreadCount,
            allowSaveContact: allowSaveContact);
    }

    /// <summary>
    /// Lays a presence dot over the avatar's bottom-right corner at 26% of its size, e.g. 42 px
    /// gives a dot about 10.9 px wide; with null presence the grid holds only the avatar.
    /// </summary>
    private Control BuildAvatarWithPresence(string key, double size, bool isChannel, string? presence)
    {
        var avatar = BuildAvatar(key, size, isChannel);
        var overlay = new Grid
        {
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center
        };
        overlay.Children.Add(avatar);

        if (presence is not null)
        {
            overlay.Children.Add(new Ellipse
            {
                Width = size * 0.26,
                Height = size * 0.26,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Stroke = new SolidColorBrush(Colors.White),
                StrokeThickness = 2,
                Fill = new SolidColorBrush(PresenceColor(presence))
            });
        }

        return overlay;
    }

    /// <summary>
    /// Unread rows get an 8 px green dot before the name; otherwise the TextBlock is returned as
    /// is.
    /// </summary>
    private static Control BuildCallsignTitle(TextBlock name, bool unread)
    {
        if (!unread)
        {
            return name;
        }

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new SolidColorBrush(Color.Parse("#16A34A")),
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(name);
        return row;
    }

    /// <summary>
    /// Columns are: an optional checkbox (unfiled rows in selection mode only), avatar, stretching
    /// text, and a right stack with time and unread badge.
    /// </summary>
    private Border BuildContactRow(string key, string title, string preview, string timeText, string? presence,
        bool isChannel, bool isThread = false, int unreadCount = 0, bool allowSaveContact = false)
    {
        var avatar = BuildAvatarWithPresence(key, 42, isChannel, presence);

        var name = new TextBlock { Text = title };
        name.Classes.Add("contactName");

        var subtitle = new TextBlock { Text = preview };
        subtitle.Classes.Add("contactPreview");

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        textStack.Children.Add(BuildCallsignTitle(name, unreadCount > 0));
        textStack.Children.Add(subtitle);

        var timeLabel = new TextBlock
        {
            Text = timeText,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        timeLabel.Classes.Add("timestamp");

        var rightStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 5 };
        rightStack.Children.Add(timeLabel);

        if (unreadCount > 0)
        {
            var badge = new Border { Tag = "badge" };
            badge.Classes.Add("unreadBadge");
            // Counts above 99 are capped, e.g. 120 shows "99+" while 99 shows "99".
            badge.Child = new TextBlock { Text = unreadCount > 99 ? "99+" : unreadCount.ToString() };
            rightStack.Children.Add(badge);
        }

        var grid = new Grid();
        // Must use the same condition as the checkbox block below, or the column indices would not
        // line up with the column definitions.
        if (allowSaveContact && _unfiledSelecting)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }

        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        // `col` advances past the checkbox when present, shifting avatar, text and right stack one
        // column right.
        var col = 0;
        CheckBox? pick = null;
        if (allowSaveContact && _unfiledSelecting)
        {
            pick = new CheckBox
            {
                IsChecked = _selectedUnfiled.Contains(key),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Keeps `_selectedUnfiled` in step with the checkbox and refreshes the toolbar; each
            // handler captures its own row's key.
            pick.IsCheckedChanged += (_, _) =>
            {
                if (pick.IsChecked == true)
                {
                    _selectedUnfiled.Add(key);
                }
                else
                {
                    _selectedUnfiled.Remove(key);
                }

                UpdateUnfiledToolbar();
            };
            Grid.SetColumn(pick, col++);
            grid.Children.Add(pick);
        }

        Grid.SetColumn(avatar, col++);
        var middle = new Border { Child = textStack, Margin = new Thickness(10, 0, 8, 0) };
        Grid.SetColumn(middle, col++);
        Grid.SetColumn(rightStack, col);

        grid.Children.Add(avatar);
        grid.Children.Add(middle);
        grid.Children.Add(rightStack);

        var row = new Border
        {
            Child = grid,
            Tag = key
        };
        row.Classes.Add("contact");
        if (unreadCount > 0)
        {
            row.Classes.Add("unread");
        }

        row.PointerPressed += (_, e) =>
        {
            // Only left-button presses are handled here; other buttons are ignored.
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // In selection mode a click flips the checkbox, which fires its change handler,
            // instead of opening the thread, and the event is marked handled.
            if (allowSaveContact && _unfiledSelecting)
            {
                if (pick is not null)
                {
                    pick.IsChecked = !(pick.IsChecked ?? false);
                }

                e.Handled = true;
                return;
            }

            OpenOrSelectThread(key);
        };

        // Only thread rows get a context menu; save and archive are added only for unfiled rows.
        if (isThread)
        {
            var menu = new ContextMenu();
            if (allowSaveContact)
            {
                var save = new MenuItem { Header = App.Tr("Chat.Contact.Save") };
                save.Click += (_, _) => SaveUnfiledContact(key);
                var archive = new MenuItem { Header = App.Tr("Chat.Unfiled.Archive") };
                archive.Click += (_, _) => ArchiveUnfiled(new[] { key });
                menu.Items.Add(save);
                menu.Items.Add(archive);
                menu.Items.Add(new Separator());
            }

            var exportThread = new MenuItem { Header = App.Tr("Chat.ExportChat") };
            exportThread.Click += async (_, _) => await ExportThreadAsync(key);

            var exportAll = new MenuItem { Header = App.Tr("Chat.ExportAllChats") };
            exportAll.Click += async (_, _) => await ExportAllThreadsAsync();

            menu.Items.Add(exportThread);
            menu.Items.Add(exportAll);
            menu.Items.Add(new Separator());

            var clearThread = new MenuItem { Header = App.Tr("Chat.ClearThis") };
            clearThread.Click += async (_, _) => await DeleteThreadAsync(key);

            var clearAll = new MenuItem { Header = App.Tr("Chat.ClearAll") };
            clearAll.Click += async (_, _) => await ClearAllChatsAsync();

            menu.Items.Add(clearThread);
            menu.Items.Add(clearAll);
            row.ContextMenu = menu;
        }

        return row;
    }

    /// <summary>
    /// Does nothing when no thread is open.
    /// </summary>
    private async void ClearThisChat_Click(object? sender, RoutedEventArgs e)
    {
        if (_activeThread is null)
        {
            return;
        }

        await DeleteThreadAsync(_activeThread);
    }

    private async void ClearAllChats_Click(object? sender, RoutedEventArgs e) =>
        await ClearAllChatsAsync();

    private async Task ClearAllChatsAsync()
    {
        // Declining the confirmation leaves all chats untouched.
        if (!await ConfirmClearAllAsync())
        {
            return;
        }

        WipeAllChatHistories();
    }

    /// <summary>
    /// Leaves every group, leaves all bulletins, deletes all threads, then resets the header and
    /// message area and reloads both thread and station lists.
    /// </summary>
    private void WipeAllChatHistories()
    {
        var hub = App.Services.Hub;
        foreach (var group in hub.GroupChat.ListGroups())
        {
            hub.GroupChat.Leave(group.Name);
        }

        hub.Chat.LeaveAllBulletins();
        hub.Chat.DeleteAllThreads();

        _activeThread = null;
        ThreadTitle.Text = App.Tr("Chat.SelectChat");
        HeaderAvatar.IsVisible = false;
        RouteLine.IsVisible = false;
        CqcqcqRoutePanel.IsVisible = false;
        PrivateRoutePanel.IsVisible = false;
        BubbleHost.Children.Clear();
        ReloadThreads();
        ReloadStations();
    }

    /// <summary>
    /// After confirmation, leaves the group and/or bulletin when the key is one, then deletes the
    /// thread.
    /// </summary>
    private async Task DeleteThreadAsync(string key)
    {
        if (!await ConfirmDeleteAsync(key))
        {
            return;
        }

        var hub = App.Services.Hub;
        if (hub.GroupChat.IsGroup(key))
        {
            hub.GroupChat.Leave(key);
        }

        if (MultipartSplitter.IsBulletinAddressee(key))
        {
            hub.Chat.LeaveBulletin(key);
        }

        hub.Chat.DeleteThread(key);

        // The header and bubbles are reset only when the deleted key is the open thread, compared
        // case-insensitively.
        if (string.Equals(_activeThread, key, StringComparison.OrdinalIgnoreCase))
        {
            _activeThread = null;
            ThreadTitle.Text = App.Tr("Chat.SelectChat");
            HeaderAvatar.IsVisible = false;
            RouteLine.IsVisible = false;
            CqcqcqRoutePanel.IsVisible = false;
            PrivateRoutePanel.IsVisible = false;
            BubbleHost.Children.Clear();
        }

        // Both lists are reloaded so the deleted thread also disappears from station-side rows.
        ReloadThreads();
        ReloadStations();
    }
}
