/*
 * Small handler classes hold the view, hub and controls that their event handlers need. Each
 * handler either forwards to a `ChatView` method or calls a `StationHub` service and updates its
 * own controls. `ReliableGroupPanel` rebuilds its member list and capacity line from the hub after
 * each change. `EraseConfirmation` records what the user chose in two dialogs as flags, which can
 * be read after the windows close. `SendMessageAsync` sends through group or direct chat, then
 * reloads the view, and its finally block restores the compose controls.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AprsControl.Core.Ax25;
using AprsControl.Data.Repositories;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class ChatView : UserControl
{
    private sealed class ContactBoundary
    {
        public int UiStart;
        public int UiEnd;
        public int UnfiledStart;
        public int UnfiledCount;
    }

    /// <summary>
    /// Every field is declared `null!`, so each one must be assigned before a handler is attached;
    /// otherwise the handler throws a `NullReferenceException` when it runs.
    /// </summary>
    private sealed class ContactRowHandlers
    {
        public ChatView View = null!;
        public ContactRow Contact = null!;
        public Border Row = null!;
        public StationHub Hub = null!;

        internal void OnOpenClick(object? sender, RoutedEventArgs e)
        {
            View.OpenOrSelectThread(Contact.Callsign);
        }

        /// <summary>
        /// Only a left-button press opens the thread; right and middle presses do nothing here.
        /// </summary>
        internal void OnRowPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(Row).Properties.IsLeftButtonPressed)
                View.OpenOrSelectThread(Contact.Callsign);
        }

        internal async void OnEditClick(object? sender, RoutedEventArgs e)
        {
            await View.EditContactAsync(Contact.Callsign, Contact.DisplayName);
        }

        internal void OnDeleteClick(object? sender, RoutedEventArgs e)
        {
            Hub.Contacts.Delete(Contact.Callsign);
        }
    }

    /// <summary>
    /// The fields must be set before the buttons are wired. `Error` stays hidden until a save
    /// fails.
    /// </summary>
    private sealed class AddContactDialog
    {
        public Window Dialog = null!;
        public TextBox CallBox = null!;
        public TextBox NameBox = null!;
        public TextBlock Error = null!;

        internal void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            Dialog.Close();
        }

        internal void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // A null callsign becomes an empty string, and `AddOrUpdate` does the validation.
                // `Close` comes after it in the try block, so the dialog closes only when the save
                // does not throw.
                App.Services.Hub.Contacts.AddOrUpdate(CallBox.Text ?? "", NameBox.Text, null);
                Dialog.Close();
            }
            catch (Exception ex)
            {
                // If the exception message is blank, a localized fallback text is shown instead.
                Error.Text = string.IsNullOrWhiteSpace(ex.Message) ? App.Tr("Chat.Contact.SaveError") : ex.Message;
                Error.IsVisible = true;
            }
        }
    }

    private sealed class ReliableGroupPanel
    {
        public StationHub Hub = null!;
        public string GroupName = "";
        public TextBlock CapText = null!;
        public StackPanel MembersHost = null!;
        public TextBox MemberBox = null!;
        public TextBlock Error = null!;
        public TextBox MsgBox = null!;
        public StackPanel ProgressHost = null!;

        internal void RefreshCapacity()
        {
            var cap = Hub.ReliableGroups.GetCapacity(GroupName);
            // The localized format string takes four arguments in this order: baud rate, current
            // members, maximum safe members, and seconds per confirmed exchange.
            CapText.Text = string.Format(App.Tr("Chat.Reliable.Capacity"),
                cap.BaudRate, cap.CurrentMembers, cap.MaxSafeMembers, cap.SecondsPerConfirmedExchange);
        }

        internal void RefreshMembers()
        {
            // The list is cleared before it is rebuilt, so repeated calls never duplicate rows.
            MembersHost.Children.Clear();
            foreach (var member in Hub.ReliableGroups.ListMembers(GroupName))
            {
                var line = new DockPanel();
                var remove = new Button
                {
                    Content = "✕",
                    Padding = new Thickness(6, 1),
                    FontSize = UiFonts.Caption
                };
                // Each button captures its own `member` value from the loop. A click removes that
                // member from the hub and then redraws the list from the hub's new state.
                remove.Click += (_, _) =>
                {
                    Hub.ReliableGroups.RemoveMember(GroupName, member);
                    RefreshMembers();
                    RefreshCapacity();
                };
                // The button is docked right and added before the text block. The text block is
                // the last child, so it fills the remaining width.
                DockPanel.SetDock(remove, Dock.Right);
                line.Children.Add(remove);
                line.Children.Add(new TextBlock
                {
                    Text = member,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = UiFonts.Body
                });
                MembersHost.Children.Add(line);
            }
            RefreshCapacity();
        }

        internal void OnAddMemberClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                Hub.ReliableGroups.AddMember(GroupName, MemberBox.Text ?? "");
                // The input is cleared and the error hidden only on success. On failure the typed
                // text stays so it can be corrected.
                MemberBox.Text = "";
                Error.IsVisible = false;
                RefreshMembers();
            }
            catch (Exception ex)
            {
                Error.Text = ex.Message;
                Error.IsVisible = true;
            }
        }

        internal async void OnSendClick(object? sender, RoutedEventArgs e)
        {
            // The text is trimmed first, so input that is only whitespace returns without sending.
            var text = MsgBox.Text?.Trim();
            if (string.IsNullOrEmpty(text))
                return;
            try
            {
                var batchId = await Hub.ReliableGroups.SendAsync(GroupName, text);
                MsgBox.Text = "";
                Error.IsVisible = false;
                // The batch id returned by the send is used to show one status line per member. It
                // shows the statuses as they are at this moment and does not update afterwards.
                ShowProgress(batchId);
            }
            catch (Exception ex)
            {
                Error.Text = ex.Message;
                Error.IsVisible = true;
            }
        }

        internal void ShowProgress(string batchId)
        {
            ProgressHost.Children.Clear();
            foreach (var progress in Hub.ReliableGroups.GetBatchProgress(GroupName, batchId))
            {
                // `RfStatusLabel` returns a label and a color string. `Color.Parse` turns that
                // string into the brush color.
                var (label, color) = RfStatusLabel(progress.Status);
                ProgressHost.Children.Add(new TextBlock
                {
                    Text = progress.Member + ": " + label,
                    FontSize = UiFonts.Small,
                    Foreground = new SolidColorBrush(Color.Parse(color))
                });
            }
        }
    }

    private sealed class UnfiledRowHandlers
    {
        /// <summary>
        /// `Pick` is null for rows that have no selection checkbox.
        /// </summary>
        public CheckBox? Pick;
        public ChatView View = null!;
        public string Key = "";
        public Border Row = null!;
        public bool AllowSaveContact;

        internal void OnPickChanged(object? sender, RoutedEventArgs e)
        {
            // `IsChecked` is nullable: only `true` adds the key to the selection, while `false` or
            // null removes it. The toolbar is then refreshed to match the new selection.
            if (Pick!.IsChecked == true)
                View._selectedUnfiled.Add(Key);
            else
                View._selectedUnfiled.Remove(Key);
            View.UpdateUnfiledToolbar();
        }

        internal void OnRowPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(Row).Properties.IsLeftButtonPressed)
                return;
            // When selecting is on for a row that allows saving, a press toggles the checkbox
            // instead of opening the thread. `Handled` stops the press from routing further.
            if (AllowSaveContact && View._unfiledSelecting)
            {
                if (Pick != null)
                    Pick.IsChecked = !(Pick.IsChecked ?? false);
                e.Handled = true;
                return;
            }
            View.OpenOrSelectThread(Key);
        }

        internal void OnSaveContactClick(object? sender, RoutedEventArgs e)
        {
            View.SaveUnfiledContact(Key);
        }

        internal void OnArchiveClick(object? sender, RoutedEventArgs e)
        {
            // The key is wrapped in a one-element array because `ArchiveUnfiled` takes a
            // collection of keys.
            View.ArchiveUnfiled(new[] { Key });
        }

        internal async void OnExportClick(object? sender, RoutedEventArgs e)
        {
            await View.ExportThreadAsync(Key);
        }

        internal async void OnExportAllClick(object? sender, RoutedEventArgs e)
        {
            await View.ExportAllThreadsAsync();
        }

        internal async void OnDeleteClick(object? sender, RoutedEventArgs e)
        {
            await View.DeleteThreadAsync(Key);
        }

        internal async void OnClearAllClick(object? sender, RoutedEventArgs e)
        {
            await View.ClearAllChatsAsync();
        }
    }

    /// <summary>
    /// Both flags become true only through the confirm buttons. Closing a window in any other way
    /// leaves its flag false, which the caller reads as a refusal.
    /// </summary>
    private sealed class EraseConfirmation
    {
        public Window First = null!;
        public bool FirstOk;
        public Window Second = null!;
        public bool TypedOk;
        public Button EraseBtn = null!;
        public TextBox TypeBox = null!;
        public string Word = "";

        internal void OnFirstCancelClick(object? sender, RoutedEventArgs e)
        {
            First.Close();
        }

        internal void OnFirstConfirmClick(object? sender, RoutedEventArgs e)
        {
            FirstOk = true;
            First.Close();
        }

        internal void OnSecondCancelClick(object? sender, RoutedEventArgs e)
        {
            Second.Close();
        }

        internal void OnSecondConfirmClick(object? sender, RoutedEventArgs e)
        {
            TypedOk = true;
            Second.Close();
        }

        internal void OnTypeBoxChanged(object? sender, TextChangedEventArgs e)
        {
            // The button is enabled only when the trimmed text matches `Word`, ignoring case. For
            // example, if `Word` is "erase", typing " ERASE " enables the button and "eras" does
            // not.
            EraseBtn.IsEnabled = string.Equals(TypeBox.Text?.Trim(), Word, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Empty text skips the send but still reloads bubbles and threads. `isGroup` chooses whether
    /// `thread` is used as a group name or as a direct chat peer.
    /// </summary>
    private async Task SendMessageAsync(string text, bool isGroup, string thread)
    {
        try
        {
            var hub = App.Services.Hub;
            if (!string.IsNullOrEmpty(text))
            {
                if (isGroup)
                    await hub.GroupChat.SendAsync(thread, text);
                else
                    await hub.Chat.SendChatAsync(thread, text);
                // The compose box is cleared only after the send returns. If the send throws, the
                // text is kept.
                ComposeBox.Text = "";
            }
            ReloadBubbles();
            ReloadThreads();
        }
        catch (Exception ex)
        {
            // Errors are shown in place of the thread title.
            ThreadTitle.Text = "Error: " + ex.Message;
        }
        finally
        {
            // This runs whether the send succeeded or failed. It clears the sending flag and
            // re-enables input so another message can be sent.
            _sendingMessage = false;
            SendButton.IsEnabled = true;
            ComposeBox.IsEnabled = true;
            ComposeBox.Focus();
        }
    }
}
