/*
 * Builds and shows a modal window for adding or editing a contact, and hands back the callsign
 * that a successful save produced. ShowAsync creates the text boxes, the error line and the
 * buttons, wires Save to the hub's contact store, then awaits the dialog. The Save handler writes
 * to a local variable that the method returns once the window closes. The result is therefore null
 * unless a save succeeded. A failed save keeps the window open and shows the error instead.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AprsControl.Services;
using System.Threading.Tasks;

namespace AprsControl.Desktop.Views;

/// <summary>
/// Quick add/edit dialog for a contact (callsign + display name). Returns the normalized (persisted)
/// callsign, or null on cancel.
/// </summary>
public static class ContactEditDialog
{
    /// <summary>
    /// Shows the dialog. Pass <paramref name="callsign"/> to edit an existing contact (the field becomes
    /// read-only so the user can't accidentally rename the key); leave null to add a new one.
    /// </summary>
    public static async Task<string?> ShowAsync(Window owner, string? callsign = null, string? currentName = null)
    {
        var isEdit = callsign != null;
        // Stays null if the window closes by Cancel or the title bar, which is how callers tell a
        // cancel from a success.
        string? saved = null;

        var dialog = new Window
        {
            Title = isEdit ? App.Tr("Chat.Contact.EditTitle") : App.Tr("Chat.Contact.AddTitle"),
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        ShellDialog.LimitToWorkArea(dialog);

        // Editing disables the callsign box so the key stays fixed; adding starts it empty.
        var callBox = new TextBox { Watermark = App.Tr("Chat.Contact.Callsign.Watermark"), IsEnabled = !isEdit, Text = callsign ?? "" };
        var nameBox = new TextBox { Watermark = App.Tr("Chat.Contact.DisplayName.Watermark"), Text = currentName ?? "" };
        var error = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#DC2626")),
            FontSize = UiFonts.Small,
            IsVisible = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };

        var cancel = new Button { Content = App.Tr("Common.Cancel").ToUpperInvariant() };
        cancel.Click += (_, _) => dialog.Close();
        var save = new Button { Content = (isEdit ? App.Tr("Common.Save") : App.Tr("Common.Add")).ToUpperInvariant() };
        save.Classes.Add("primary");
        save.Click += (_, _) =>
        {
            try
            {
                var hub = App.Services.Hub;
                hub.Contacts.AddOrUpdate(callBox.Text ?? "", nameBox.Text);
                // Reached only after AddOrUpdate returns without throwing, so a failed save never
                // yields a callsign.
                saved = ContactService.NormalizeDestination(callBox.Text);
                dialog.Close();
            }
            catch (System.Exception ex)
            {
                // An empty or whitespace exception message falls back to a translated generic
                // error, and the dialog stays open for a retry.
                error.Text = string.IsNullOrWhiteSpace(ex.Message) ? App.Tr("Chat.Contact.SaveError") : ex.Message;
                error.IsVisible = true;
            }
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 14, 0, 0),
            Children = { cancel, save },
        };

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = App.Tr("Chat.Contact.Callsign.Label"), Classes = { "label" } },
                callBox,
                new TextBlock { Text = App.Tr("Chat.Contact.DisplayName.Label"), Classes = { "label" } },
                nameBox,
                error,
                buttons,
            },
        };

        // Returns only when the window closes; by then the Save handler has set saved if it
        // succeeded.
        await dialog.ShowDialog(owner);
        return saved;
    }
}
