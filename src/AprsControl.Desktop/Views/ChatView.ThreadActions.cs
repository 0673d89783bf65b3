/*
 * Provides the chat view's thread-level actions: a delete confirmation dialog, exporting one or
 * every thread to a text file, hash-seeded avatar badges, highlighting of the selected thread row,
 * and the dialogs for starting a conversation or joining a bulletin. Each dialog is built in code
 * and shown modally over the owning Window. A button handler writes the outcome into a captured
 * local and closes the dialog. The caller reads that local only after ShowDialog returns, so
 * follow-up work runs once the dialog is gone. When the view is not hosted in a Window, the dialog
 * actions return early and show nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AprsControl.Core.Aprs;
using AprsControl.Data.Models;
using AprsControl.Data.Repositories;
using AprsControl.Services;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;

namespace AprsControl.Desktop.Views;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Returns true only when Delete is pressed. Cancel, closing the window, or having no owning
    /// Window all yield false, so callers can treat false as "do nothing".
    /// </summary>
    private async Task<bool> ConfirmDeleteAsync(string key)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return false;
        bool confirmed = false;
        var dialog = new Window
        {
            Title = App.Tr("Chat.ClearThis"),
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        ShellDialog.LimitToWorkArea(dialog);
        var text = new TextBlock
        {
            Text = string.Format(App.Tr("Chat.ClearThis.Confirm"), key),
            TextWrapping = TextWrapping.Wrap,
            FontSize = UiFonts.Base
        };
        text.Classes.Add("bubbleBody");
        var cancel = new Button { Content = App.Tr("Common.Cancel").ToUpperInvariant() };
        cancel.Click += (_, _) => dialog.Close();
        var delete = new Button
        {
            Content = App.Tr("Common.Delete").ToUpperInvariant(),
            Background = new SolidColorBrush(Color.Parse("#B03030")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"))
        };
        delete.Click += (_, _) =>
        {
            // The flag is set before Close because the awaiting caller reads it as soon as
            // ShowDialog completes.
            confirmed = true;
            dialog.Close();
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Children =
            {
                text,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children = { cancel, delete }
                }
            }
        };
        await dialog.ShowDialog(owner);
        return confirmed;
    }

    private async Task ExportThreadAsync(string key)
    {
        var hub = App.Services.Hub;
        string me = hub.Settings.Get("station.call", "NOCALL").ToUpperInvariant();
        var thread = hub.Chat.GetThreads().FirstOrDefault(t =>
                         t.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                     ?? new ChatThreadRow(key, key, false, DateTime.UtcNow, "", 0, false);
        string text = ChatExporter.ExportThread(me, thread, hub.Chat.GetFullHistory(key));
        // The file name uses the local date in yyyyMMdd form, for example chat_AB1CD_ followed by
        // eight digits, then .txt.
        await SaveTextFileAsync($"chat_{key}_{DateTime.Now:yyyyMMdd}.txt",
                                App.Tr("Chat.ExportChat.Title"), text);
    }

    private async Task ExportAllThreadsAsync()
    {
        var hub = App.Services.Hub;
        var threads = hub.Chat.GetThreads();
        // With no threads, no file picker appears and nothing is written.
        if (threads.Count == 0) return;
        string me = hub.Settings.Get("station.call", "NOCALL").ToUpperInvariant();
        // History is passed as a delegate, so ExportAll fetches each thread's full history by key
        // as it needs it instead of loading it all up front.
        string text = ChatExporter.ExportAll(me, threads, k => hub.Chat.GetFullHistory(k));
        await SaveTextFileAsync($"chats_all_{DateTime.Now:yyyyMMdd}.txt",
                                App.Tr("Chat.ExportAllChats.Title"), text);
    }

    private async Task SaveTextFileAsync(string suggestedName, string title, string content)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;
        IStorageFile? file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = "txt",
            FileTypeChoices = new[] { new FilePickerFileType(App.Tr("Common.PlainTextFile")) { Patterns = new[] { "*.txt" } } }
        });
        // The picker returns null when the user cancels, and the method then writes nothing.
        if (file == null) return;
        // Disposal runs in reverse order: the writer is disposed first and flushes its buffer into
        // the stream, then the stream is closed. Encoding.UTF8 makes StreamWriter emit a
        // byte-order mark at the start of the file.
        await using Stream s = await file.OpenWriteAsync();
        using var writer = new StreamWriter(s, Encoding.UTF8);
        await writer.WriteAsync(content);
    }

    /// <summary>Stable "avatar" — initials of the callsign, or a group icon for
    /// channels, on a gradient seeded by the key.</summary>
    private Border BuildAvatar(string key, double size, bool isChannel)
    {
        // Only the part before the first hyphen is used, so "AB1CD-9" gives the stem "AB1CD" and
        // the initials "AB". A one-letter key yields one letter, and an empty key yields empty
        // initials.
        string stem = key.Split('-')[0];
        string initials = isChannel
            ? "👥"
            : (stem.Length >= 2 ? stem[..2] : stem).ToUpperInvariant();
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = isChannel ? new CornerRadius(size * 0.28) : new CornerRadius(size / 2),
            Background = AvatarBrush(key, isChannel),
            VerticalAlignment = VerticalAlignment.Center
        };
        var text = new TextBlock { Text = initials };
        text.Classes.Add("avatarText");
        // Below 40 units the channel icon uses the Brand size, otherwise Subheading. Callsign
        // initials are only resized below 40; at larger sizes the avatarText class decides.
        if (isChannel)
            text.FontSize = size < 40 ? UiFonts.Brand : UiFonts.Subheading;
        else if (size < 40) text.FontSize = UiFonts.Base;
        border.Child = text;
        return border;
    }

    private static IBrush AvatarBrush(string key, bool isChannel = false)
    {
        // Every channel gets the same fixed green gradient whatever its key, so only callsign
        // avatars vary.
        if (isChannel)
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#2BD576"), 0), new GradientStop(Color.Parse("#178F51"), 1) }
            };
        // Overflow in the hash must wrap rather than throw, even if the project compiles with
        // checked arithmetic.
        unchecked
        {
            int h = 0;
            // A fixed 31-multiplier string hash is used instead of string.GetHashCode, which .NET
            // randomizes per process, so a key keeps the same colors across runs. For key "AB":
            // 65*31+66 = 2081.
            foreach (char c in key) h = h * 31 + c;
            // Clearing the sign bit keeps h non-negative, so the modulo below always gives a valid
            // array index.
            h &= 0x7FFFFFFF;
            var a = Color.Parse(AvatarColors[h % AvatarColors.Length]);
            // The second color uses h/7; for "AB" that is 297, so the indices are 2081 and 297
            // modulo the palette length. Both can land on the same color, which gives a flat fill.
            var b = Color.Parse(AvatarColors[(h / 7) % AvatarColors.Length]);
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(a, 0), new GradientStop(b, 1) }
            };
        }
    }

    /// <summary>
    /// Marks as active only the Border rows whose string Tag matches _activeThread, ignoring case,
    /// and clears the class from every other row. When _activeThread is null, no row matches and
    /// all highlights are removed.
    /// </summary>
    private void HighlightActive()
    {
        foreach (var host in new[] { MyContactHost, StationHost, ChannelHost, BulletinHost, UnfiledHost })
            foreach (var item in host.Children)
                if (item is Border b)
                {
                    if ((b.Tag as string)?.Equals(_activeThread, StringComparison.OrdinalIgnoreCase) == true)
                        b.Classes.Add("active");
                    else
                        b.Classes.Remove("active");
                }
    }

    private async void CreateUnproto_Click(object? sender, RoutedEventArgs e)
    {
        // Creating a channel needs an owning Window to parent its dialog; without one the click
        // does nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await CreateUnprotoChannelAsync(owner);
    }

    private async void OpenThread_Click(object? sender, RoutedEventArgs e)
    {
        var owner = TopLevel.GetTopLevel(this) as Window;
        if (owner == null) return;

        var dialog = new Window
        {
            Title = App.Tr("Chat.NewConversation.Title"),
            Width = 390,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ShellDialog.LimitToWorkArea(dialog);
        var addContact = new Button { Content = App.Tr("Chat.NewConversation.AddContact") };
        addContact.Classes.Add("primary");
        var createChannel = new Button { Content = App.Tr("Chat.NewConversation.CreateUnproto") };
        createChannel.Classes.Add("secondary");
        var joinBulletin = new Button { Content = App.Tr("Chat.NewConversation.JoinBulletin") };
        joinBulletin.Classes.Add("secondary");
        var cancel = new Button { Content = App.Tr("Common.Cancel") };
        cancel.Classes.Add("ghost");
        // The chosen action is read after this dialog has fully closed, so the follow-up dialog
        // never stacks on top of it. Cancel or closing the window leaves it null and nothing
        // happens.
        string? action = null;
        addContact.Click += (_, _) => { action = "contact"; dialog.Close(); };
        createChannel.Click += (_, _) => { action = "channel"; dialog.Close(); };
        joinBulletin.Click += (_, _) => { action = "bulletin"; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();
        var question = new TextBlock { Text = App.Tr("Chat.NewConversation.Question") };
        question.Classes.Add("sectionTitle");
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 10,
            Children =
            {
                question,
                addContact,
                createChannel,
                joinBulletin,
                cancel
            }
        };

        await dialog.ShowDialog(owner);
        if (action == "contact")
            await EditContactAsync(null);
        else if (action == "channel")
            await CreateUnprotoChannelAsync(owner);
        else if (action == "bulletin")
            await JoinBulletinBoardAsync(owner);
    }

    private async void JoinBulletin_Click(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        await JoinBulletinBoardAsync(owner);
    }

    private async Task JoinBulletinBoardAsync(Window owner)
    {
        var dialog = new Window
        {
            Title = App.Tr("Chat.JoinBulletin.Title"),
            Width = 430,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        ShellDialog.LimitToWorkArea(dialog);
        // The input is capped at nine characters before validation runs on the trimmed text.
        var nameBox = new TextBox { Watermark = App.Tr("Chat.JoinBulletin.Watermark"), MaxLength = 9 };
        var error = new TextBlock { Classes = { "muted" }, Foreground = Brushes.IndianRed, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        string? created = null;
        var create = new Button { Content = App.Tr("Chat.JoinBulletin.Join") }; create.Classes.Add("primary");
        var cancel = new Button { Content = App.Tr("Common.Cancel") }; cancel.Classes.Add("ghost");
        // Invalid names and failures thrown by JoinBulletin show their message inline and keep the
        // dialog open. The dialog closes only after a successful join.
        create.Click += (_, _) =>
        {
            string name = nameBox.Text?.Trim() ?? "";
            if (!AprsBulletin.IsValidSubscription(name))
            {
                error.Text = App.Tr("Chat.JoinBulletin.Invalid"); error.IsVisible = true;
                return;
            }
            try
            {
                App.Services.Hub.Chat.JoinBulletin(name);
                // created is set only here, so the thread is opened only after a join has
                // succeeded.
                created = AprsBulletin.PlaceholderThreadKey(name); dialog.Close();
            }
            catch (Exception ex) { error.Text = ex.Message; error.IsVisible = true; }
        };
        cancel.Click += (_, _) => dialog.Close();
        var groups = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        foreach (var suggestion in AprsBulletin.SuggestedJoins)
        {
            var button = new Button { Content = suggestion.Name };
            button.Classes.Add("secondary");
            ToolTip.SetTip(button, App.Tr(suggestion.HintKey));
            // A suggestion only fills the name box and hides any earlier error; joining still
            // requires pressing the Join button.
            button.Click += (_, _) =>
            {
                nameBox.Text = suggestion.Name;
                error.IsVisible = false;
            };
            groups.Children.Add(button);
        }
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 10,
            Children =
            {
                new TextBlock { Text = App.Tr("Chat.JoinBulletin.Hint"), Classes = { "muted" }, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = App.Tr("Chat.CreateUnproto.Suggest.Title"), Classes = { "muted" } },
                groups,
                nameBox,
                error,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, create } }
            }
        };
        await dialog.ShowDialog(owner);
        // The placeholder thread key is opened after the dialog closes, so the new bulletin thread
        // becomes the selected one.
        if (created != null) OpenOrSelectThread(created);
    }
}
