/*
 * Builds the saved-contact tiles in code, runs the select, archive and delete mode for unfiled
 * threads, and opens a modal dialog for managing a reliable group on the active channel. The
 * handlers share view state: `_unfiledSelecting` and `_selectedUnfiled` for the unfiled toolbar,
 * `_activeThread` for the open conversation, and `_reliableGroupName` while the group dialog is
 * open. Each one changes that state and then asks for the thread lists to be rebuilt, so tiles and
 * toolbar follow the new mode. Archive and delete go through the hub's chat store. They close the
 * open conversation if it was among the affected keys, leave selection mode, and reload both
 * threads and stations. Both dialogs are owned by the control's top-level `Window` and do nothing
 * when there is none.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AprsControl.Core.Aprs;
using AprsControl.Data;
using AprsControl.Data.Repositories;
using AprsControl.Services;
using AprsControl.Services.Chat;

namespace AprsControl.Desktop.Views
{
    /// <summary>
    /// Chat UI. Threads/contacts/heard are rendered with plain Border tiles and StackPanels.
    /// </summary>
    public partial class ChatView : UserControl
    {
        /// <summary>
        /// Builds one tile for a saved contact, with three columns: avatar with presence, a
        /// two-line text stack, and a right column. The right column shows the last time and an
        /// unread badge when a thread exists, or an open-chat button when it doesn't. The tile's
        /// `Tag` is the callsign. A left click opens or selects that conversation, and the context
        /// menu offers rename and delete.
        /// </summary>
        private Border BuildMyContactRow(ContactRow c, ChatThreadRow? thread, string status)
        {
            var hub = App.Services.Hub;
            var avatar = BuildAvatarWithPresence(c.Callsign, 34, false, status);
            // A blank or whitespace-only display name falls back to the callsign, so the title
            // line is never empty.
            var name = new TextBlock { Text = string.IsNullOrWhiteSpace(c.DisplayName) ? c.Callsign : c.DisplayName };
            name.Classes.Add("contactName");

            // With no thread there is nothing unread, so the count is zero and the title gets no
            // unread styling.
            var unread = thread?.UnreadCount ?? 0;
            // Preview priority: the thread's formatted last line if there is one. Otherwise the
            // second line avoids repeating the title: a contact with no display name already shows
            // its callsign as the title, so it gets the localized "saved" text. A named contact
            // gets its callsign. Example: "Bob" / N0CALL with no thread shows "Bob" above
            // "N0CALL".
            var preview = thread is not null && !string.IsNullOrEmpty(thread.Preview)
                ? FormatPreview(thread.Preview)
                : (string.IsNullOrWhiteSpace(c.DisplayName) ? App.Tr("Chat.Contact.Saved") : c.Callsign);
            var previewTb = new TextBlock { Text = preview, FontSize = UiFonts.Caption };
            previewTb.Classes.Add("contactPreview");

            // Row 2 of the tile: availability + preview of the saved conversation.
            var statusColor = PresenceColor(status);
            var row2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            row2.Children.Add(new Ellipse
            {
                Width = 7, Height = 7,
                Fill = new SolidColorBrush(statusColor),
                VerticalAlignment = VerticalAlignment.Center,
            });
            row2.Children.Add(new TextBlock
            {
                Text = PresenceLabel(status),
                FontSize = UiFonts.Caption,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(statusColor),
            });
            row2.Children.Add(new TextBlock
            {
                Text = "·",
                FontSize = UiFonts.Caption,
                Foreground = new SolidColorBrush(Color.Parse("#64748B")),
            });
            row2.Children.Add(previewTb);

            // Callsign on its own line + availability and last-line preview beneath it.
            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
            // The second argument is true only when the unread count is positive.
            textStack.Children.Add(BuildCallsignTitle(name, unread > 0));
            textStack.Children.Add(row2);

            var rightStack = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Right };
            if (thread is not null)
            {
                var rawTime = new TextBlock { Text = FormatClock(thread.LastUtc), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
                rawTime.Classes.Add("timestamp");
                rightStack.Children.Add(rawTime);

                if (thread.UnreadCount > 0)
                {
                    var badge = new Border { Tag = "badge" };
                    badge.Classes.Add("unreadBadge");
                    // Counts above 99 are capped to keep the badge narrow: 150 shows "99+", 7
                    // shows "7".
                    badge.Child = new TextBlock { Text = thread.UnreadCount > 99 ? "99+" : thread.UnreadCount.ToString() };
                    rightStack.Children.Add(badge);
                }
            }
            else
            {
                // No saved history yet — give the contact an explicit "start conversation" button.
                var openBtn = new Button { Content = "💬", Padding = new Thickness(6, 2) };
                ToolTip.SetTip(openBtn, App.Tr("Chat.OpenChat.Tooltip"));
                // The lambda captures this contact's callsign, so each button opens its own
                // conversation.
                openBtn.Click += (_, _) => OpenOrSelectThread(c.Callsign);
                rightStack.Children.Add(openBtn);
            }

            var contentGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            Grid.SetColumn(avatar, 0);
            var textBorder = new Border { Child = textStack, Margin = new Thickness(8, 0) };
            Grid.SetColumn(textBorder, 1);
            Grid.SetColumn(rightStack, 2);
            contentGrid.Children.Add(avatar);
            contentGrid.Children.Add(textBorder);
            contentGrid.Children.Add(rightStack);

            // The `Tag` identifies the tile by callsign.
            var row = new Border
            {
                Child = contentGrid,
                Tag = c.Callsign,
                Padding = new Thickness(6, 4),
            };
            row.Classes.Add("contact");
            // The "unread" class is added only when a thread exists and has a positive unread
            // count, matching the badge condition.
            if (thread is not null && thread.UnreadCount > 0)
            {
                row.Classes.Add("unread");
            }
            // The tooltip is three lines: callsign, localized status, then a hint. The hint is the
            // offline text only when status is exactly "OFFLINE" (case-sensitive); any other
            // status gets the heartbeat text.
            ToolTip.SetTip(row, c.Callsign + "\n" + string.Format(App.Tr("Chat.Contact.Status.Tooltip"), PresenceLabel(status))
                + (status == "OFFLINE" ? "\n" + App.Tr("Chat.Contact.Offline.Tooltip") : "\n" + App.Tr("Chat.Contact.Heartbeat.Tooltip")));
            // Only the left button opens the chat, so a right press is left to the context menu.
            row.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
                {
                    OpenOrSelectThread(c.Callsign);
                }
            };
            // Rename lives on a context-menu item; a single click on the row opens the chat.
            var editItem = new MenuItem { Header = App.Tr("Chat.Contact.EditName") };
            editItem.Click += async (_, _) => await EditContactAsync(c.Callsign, c.DisplayName);
            var deleteItem = new MenuItem { Header = App.Tr("Chat.Contact.Delete") };
            // Deletes the contact record at once, with no confirmation, unlike unfiled thread
            // deletion below.
            deleteItem.Click += (_, _) => hub.Contacts.Delete(c.Callsign);
            var contextMenu = new ContextMenu();
            contextMenu.Items.Add(editItem);
            contextMenu.Items.Add(deleteItem);
            row.ContextMenu = contextMenu;
            return row;
        }

        /// <summary>
        /// Passing null for both callsign and name asks the editor for a new contact rather than an
        /// edit.
        /// </summary>
        private async void AddContact_Click(object? sender, RoutedEventArgs e)
        {
            await EditContactAsync(null, null);
        }

        /// <summary>
        /// Registers the key as a contact with no name or other details. Any exception is
        /// swallowed, so a failed save never interrupts the chat.
        /// </summary>
        private void SaveUnfiledContact(string key)
        {
            try
            {
                App.Services.Hub.Contacts.AddOrUpdate(key, null, null);
            }
            catch
            {
                // ignore — non-fatal, the rest of the chat works without the contact record.
            }
        }

        /// <summary>
        /// Enters selection mode with an empty selection, then rebuilds so the tiles and toolbar
        /// switch to selection mode.
        /// </summary>
        private void UnfiledManage_Click(object? sender, RoutedEventArgs e)
        {
            _unfiledSelecting = true;
            _selectedUnfiled.Clear();
            RefreshThreadLists();
        }

        /// <summary>
        /// Leaves selection mode and drops every pick, then rebuilds so the normal toolbar returns.
        /// </summary>
        private void UnfiledCancel_Click(object? sender, RoutedEventArgs e)
        {
            _unfiledSelecting = false;
            _selectedUnfiled.Clear();
            RefreshThreadLists();
        }

        /// <summary>
        /// Selects every `Border` child of the unfiled host whose `Tag` is a string key; other
        /// children are skipped. Selection mode stays on, and the rebuild enables archive and
        /// delete.
        /// </summary>
        private void UnfiledSelectAll_Click(object? sender, RoutedEventArgs e)
        {
            foreach (var child in UnfiledHost.Children)
            {
                if (child is Border tile && tile.Tag is string key)
                {
                    _selectedUnfiled.Add(key);
                }
            }
            RefreshThreadLists();
        }

        private void UnfiledArchive_Click(object? sender, RoutedEventArgs e)
        {
            // The selection is copied into an array, so the keys handed on don't change when
            // `ArchiveUnfiled` clears the selection.
            ArchiveUnfiled(_selectedUnfiled.ToArray());
        }

        /// <summary>
        /// Deletes the selected unfiled threads after a confirmation dialog. An empty selection or
        /// a refused confirmation returns without changing anything, including selection mode.
        /// </summary>
        private async void UnfiledDelete_Click(object? sender, RoutedEventArgs e)
        {
            // The snapshot is taken before awaiting the dialog, so the delete acts on what was
            // selected when the button was clicked.
            var keys = _selectedUnfiled.ToArray();
            if (keys.Length == 0)
            {
                return;
            }
            if (!await ConfirmDeleteUnfiledAsync(keys))
            {
                return;
            }
            var hub = App.Services.Hub;
            foreach (var key in keys)
            {
                // Threads are deleted one key at a time; archiving, by contrast, passes all keys
                // in one call.
                hub.Chat.DeleteThread(key);
            }
            // Runs after the deletes and before the reloads, so the chat pane stops showing a
            // removed conversation.
            CloseIfActiveUnfiled(keys);
            _unfiledSelecting = false;
            _selectedUnfiled.Clear();
            ReloadThreads();
            ReloadStations();
        }

        /// <summary>
        /// Archives the given threads in one hub call, then applies the same cleanup as delete. An
        /// empty collection returns early and leaves selection mode as it was.
        /// </summary>
        private void ArchiveUnfiled(IReadOnlyCollection<string> keys)
        {
            if (keys.Count == 0)
            {
                return;
            }
            App.Services.Hub.Chat.ArchiveThreads(keys);
            CloseIfActiveUnfiled(keys);
            _unfiledSelecting = false;
            _selectedUnfiled.Clear();
            ReloadThreads();
            ReloadStations();
        }

        /// <summary>
        /// Resets the conversation pane when the open thread is one of the keys: clears
        /// `_activeThread`, restores the "select a chat" title, hides header avatar and route
        /// panels, and removes all bubbles. The match ignores case, so an open "n0call" is closed
        /// by key "N0CALL".
        /// </summary>
        private void CloseIfActiveUnfiled(IEnumerable<string> keys)
        {
            if (_activeThread is null)
            {
                return;
            }
            if (!keys.Any(k => string.Equals(k, _activeThread, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            _activeThread = null;
            ThreadTitle.Text = App.Tr("Chat.SelectChat");
            HeaderAvatar.IsVisible = false;
            RouteLine.IsVisible = false;
            CqcqcqRoutePanel.IsVisible = false;
            PrivateRoutePanel.IsVisible = false;
            BubbleHost.Children.Clear();
        }

        /// <summary>
        /// Header and Manage appear only when there are unfiled tiles, and Manage only outside
        /// selection mode. Select-all, archive, delete and cancel appear only inside selection
        /// mode. Archive and delete are enabled only when at least one key is selected.
        /// </summary>
        private void UpdateUnfiledToolbar()
        {
            var hasTiles = UnfiledHost.Children.Count > 0;
            UnfiledHeaderRow.IsVisible = hasTiles;
            UnfiledManageBtn.IsVisible = hasTiles && !_unfiledSelecting;
            UnfiledSelectAllBtn.IsVisible = _unfiledSelecting;
            UnfiledArchiveBtn.IsVisible = _unfiledSelecting;
            UnfiledDeleteBtn.IsVisible = _unfiledSelecting;
            UnfiledCancelBtn.IsVisible = _unfiledSelecting;
            var n = _selectedUnfiled.Count;
            UnfiledArchiveBtn.IsEnabled = n > 0;
            UnfiledDeleteBtn.IsEnabled = n > 0;
        }

        /// <summary>
        /// Asks whether to delete the given unfiled threads and returns true only if the red delete
        /// button was pressed. Cancel, closing the window, or having no owning `Window` all return
        /// false, so nothing is deleted.
        /// </summary>
        private async Task<bool> ConfirmDeleteUnfiledAsync(IReadOnlyList<string> keys)
        {
            if (TopLevel.GetTopLevel(this) is not Window parent)
            {
                return false;
            }
            var confirmed = false;
            var dialog = new Window
            {
                Title = App.Tr("Chat.Unfiled.Delete"),
                Width = 420,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            ShellDialog.LimitToWorkArea(dialog);
            var msg = new TextBlock
            {
                Text = keys.Count == 1
                    ? string.Format(App.Tr("Chat.DeleteConfirm"), keys[0])
                    : string.Format(App.Tr("Chat.Unfiled.DeleteConfirm"), keys.Count),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                FontSize = UiFonts.Base,
            };
            var cancel = new Button { Content = App.Tr("Common.Cancel").ToUpperInvariant() };
            cancel.Click += (_, _) => dialog.Close();
            var confirm = new Button { Content = App.Tr("Common.Delete").ToUpperInvariant(), Background = new SolidColorBrush(Color.Parse("#B03030")), Foreground = new SolidColorBrush(Colors.White) };
            // The flag is set before closing, so it is already true when `ShowDialog` returns.
            confirm.Click += (_, _) => { confirmed = true; dialog.Close(); };
            var buttons = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0),
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(confirm);
            var panel = new StackPanel { Margin = new Thickness(18), Children = { msg, buttons } };
            dialog.Content = panel;
            // Awaits until the dialog closes, whichever way it closes.
            await dialog.ShowDialog(parent);
            return confirmed;
        }

        /// <summary>
        /// Opens the reliable-group dialog only when the active thread is a channel whose name
        /// passes `IsValidGroupName`. `_reliableGroupName` is set for the dialog's lifetime and
        /// cleared in `finally`, even if the dialog throws. Any other case writes the invalid-group
        /// prompt into the thread title.
        /// </summary>
        private async void ReliableGroups_Click(object? sender, RoutedEventArgs e)
        {
            if (_activeIsChannel && _activeThread is not null && ReliableGroupService.IsValidGroupName(_activeThread))
            {
                _reliableGroupName = _activeThread;
                try { await ShowReliableGroupDialogAsync(_activeThread); }
                finally { _reliableGroupName = null; }
                return;
            }
            ThreadTitle.Text = App.Tr("Chat.Reliable.InvalidGroupPrompt");
        }

        /// <summary>
        /// Builds a modal dialog for one group: a capacity caption, the member list with remove
        /// buttons, a row for adding members, a single-line message box with Send to all, and a
        /// progress area. It returns without showing anything when there is no owning `Window`.
        /// </summary>
        private async Task ShowReliableGroupDialogAsync(string groupName)
        {
            if (TopLevel.GetTopLevel(this) is not Window parent)
            {
                return;
            }
            var hub = App.Services.Hub;
            var dialog = new Window
            {
                Title = string.Format(App.Tr("Chat.Reliable.Title"), groupName),
                Width = 460,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            ShellDialog.LimitToWorkArea(dialog);
            var capText = new TextBlock { FontSize = UiFonts.Small, TextWrapping = Avalonia.Media.TextWrapping.Wrap }; capText.Classes.Add("muted");
            var membersHost = new StackPanel { Spacing = 4 };
            var memberBox = new TextBox { Watermark = App.Tr("Chat.Reliable.Member.Watermark") };
            var add = new Button { Content = "+" };
            var msgBox = new TextBox { Watermark = App.Tr("Chat.Reliable.Message.Watermark"), MaxLength = 67, AcceptsReturn = false };
            var send = new Button { Classes = { "primary" }, Content = App.Tr("Chat.Reliable.SendAll").ToUpperInvariant() };
            var progressHost = new StackPanel { Spacing = 3 };
            var error = new TextBlock { Foreground = new SolidColorBrush(Color.Parse("#DC2626")), FontSize = UiFonts.Small, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

            // Repopulates the member list from the hub on every call, so the list always reflects
            // stored members rather than local edits. It also refreshes the capacity caption.
            void Rebuild()
            {
                membersHost.Children.Clear();
                foreach (var member in hub.ReliableGroups.ListMembers(groupName))
                {
                    var label = new TextBlock { Text = member, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
                    var remove = new Button { Content = "×" };
                    // Each remove button captures its own member, removes it from the group, then
                    // rebuilds the whole list.
                    remove.Click += (_, _) => { hub.ReliableGroups.RemoveMember(groupName, member); Rebuild(); };
                    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                    Grid.SetColumn(remove, 1);
                    grid.Children.Add(label);
                    grid.Children.Add(remove);
                    membersHost.Children.Add(new Border { Classes = { "card" }, Padding = new Thickness(6), Child = grid });
                }
                // The caption shows the capacity derived from the radio's bitrate.
                new ReliableGroupPanel { Hub = hub, GroupName = groupName, CapText = capText }.RefreshCapacity();
            }

            // Splits the box text into callsign tokens and adds each to the group. Empty input
            // does nothing. A throw stops the loop, keeps the typed text and shows the message
            // instead of rebuilding. Success clears the box and rebuilds.
            async void AddMember(object? sender, RoutedEventArgs args)
            {
                var tokens = RecipientListParser.SplitCallsignTokens(memberBox.Text);
                if (tokens.Count == 0)
                {
                    return;
                }
                try
                {
                    foreach (var token in tokens) hub.ReliableGroups.AddMember(groupName, token);
                    memberBox.Text = string.Empty;
                    Rebuild();
                }
                catch (Exception ex)
                {
                    error.Text = ex.Message;
                    error.IsVisible = true;
                }
                await Task.CompletedTask;
            }

            async void Send(object? sender, RoutedEventArgs args)
            {
                // A stale error from an earlier attempt is hidden before this attempt runs.
                error.IsVisible = false;
                try
                {
                    // Whitespace is trimmed, so a message of only spaces counts as empty and is
                    // refused.
                    var text = msgBox.Text?.Trim();
                    if (string.IsNullOrEmpty(text))
                    {
                        error.Text = App.Tr("Chat.Reliable.MessageRequired");
                        error.IsVisible = true;
                        return;
                    }
                    // Fan out first to get the batch id, then show progress for that same id. A
                    // throw at any step leaves the text in the box.
                    var batchId = await hub.ReliableGroups.SendAsync(groupName, text);
                    // Progress is shown for the batch id that `SendAsync` returned, so it tracks
                    // this send. The box is cleared only after both steps succeed.
                    ShowReliableProgress(progressHost, hub, batchId);
                    msgBox.Text = string.Empty;
                }
                catch (Exception ex)
                {
                    error.Text = ex.Message;
                    error.IsVisible = true;
                }
            }

            add.Click += AddMember;
            send.Click += Send;
            var memberRow = new DockPanel();
            DockPanel.SetDock(add, Dock.Right);
            memberRow.Children.Add(add);
            memberRow.Children.Add(memberBox);
            var helpText = new TextBlock { Text = App.Tr("Chat.Reliable.Help"), FontSize = UiFonts.Small, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            helpText.Classes.Add("muted");
            var membersLabel = new TextBlock { Text = App.Tr("Chat.Reliable.Members") };
            membersLabel.Classes.Add("label");
            var messageLabel = new TextBlock { Text = App.Tr("Chat.Reliable.Message"), Margin = new Thickness(0, 8, 0, 0) };
            messageLabel.Classes.Add("label");
            var progressLabel = new TextBlock { Text = App.Tr("Chat.Reliable.LastProgress"), Margin = new Thickness(0, 8, 0, 0) };
            progressLabel.Classes.Add("label");
            var panel = new StackPanel
            {
                Margin = new Thickness(18), Spacing = 10,
                Children =
                {
                    helpText,
                    capText,
                    membersLabel,
                    membersHost,
                    memberRow,
                    messageLabel,
                    msgBox,
                    error,
                    send,
                    progressLabel,
                    progressHost,
                },
            };
            dialog.Content = panel;
            // The list and caption are filled before the window opens.
            Rebuild();
            // If the group already has a batch, its progress is shown straight away; with none the
            // progress area starts empty.
            var latestBatchId = hub.ReliableGroups.LatestBatchId(groupName);
            if (latestBatchId is not null)
            {
                ShowReliableProgress(progressHost, hub, latestBatchId);
            }
            // Awaits the window closing, which keeps `_reliableGroupName` set in the caller until
            // then.
            await dialog.ShowDialog(parent);
        }

        /// <summary>
        /// Maps a delivery status to a localized label and a hex colour. Failed and Rejected share
        /// the same red. Any value not listed falls back to the enum name in the queued grey.
        /// </summary>
        private static (string Label, string HexColor) RfStatusLabel(ChatDeliveryStatus status) => status switch
        {
            ChatDeliveryStatus.Queued => (App.Tr("Chat.Delivery.Queued"), "#5B6B80"),
            ChatDeliveryStatus.Sent => (App.Tr("Chat.Delivery.Sent"), "#0284C7"),
            ChatDeliveryStatus.Acked => (App.Tr("Chat.Delivery.Acked"), "#16A34A"),
            ChatDeliveryStatus.Failed => (App.Tr("Chat.Delivery.Failed"), "#DC2626"),
            ChatDeliveryStatus.Rejected => (App.Tr("Chat.Delivery.Rejected"), "#DC2626"),
            _ => (status.ToString(), "#5B6B80"),
        };

        public void ReloadStations()
        {
            // Refreshes the profile, the contacts list and the heard list; the heard list is rebuilt
            // even when its stations are unchanged, since a thread removed or archived changes it.
            _lastHeardFingerprint = null;
            LoadMyProfile();
            ReloadMyContacts();
            RefreshHeardList();
        }

        /// <summary>
        /// Cheap path: only refresh the Heard tab, which carries the presence dots.
        /// </summary>
        public void ReloadHeardPresence()
        {
            RefreshHeardList();
        }
    }
}
