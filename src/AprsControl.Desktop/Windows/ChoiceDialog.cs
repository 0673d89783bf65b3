/*
 * Shows a modal window with one full-width button per choice and waits for it to close. Each
 * choice button writes its own text into the captured result and closes the window. Cancel and the
 * close box close it without changing the result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace AprsControl.Desktop.Windows;

/// <summary>Modal list of choices, one button each.</summary>
public static class ChoiceDialog
{
    /// <summary>Returns the chosen entry, or "" when the dialog is cancelled or closed.</summary>
    public static async Task<string> ShowAsync(Window owner, string title, string text, IReadOnlyList<string> choices)
    {
        // Stays "" unless a choice button is clicked before the window closes.
        var result = "";
        var dialog = new Window
        {
            Title = title,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        ShellDialog.LimitToWorkArea(dialog);

        var list = new StackPanel { Spacing = 6 };
        foreach (var choice in choices)
        {
            var button = new Button
            {
                Content = choice,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Classes = { "secondary" },
            };
            // Each foreach pass has its own choice variable, so every handler returns the text of
            // its own button.
            button.Click += (_, _) =>
            {
                result = choice;
                dialog.Close();
            };
            list.Children.Add(button);
        }

        var cancel = new Button { Content = App.Tr("Common.Cancel"), HorizontalAlignment = HorizontalAlignment.Right };
        cancel.Click += (_, _) => dialog.Close();
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = UiFonts.Base },
                new ScrollViewer { Content = list, MaxHeight = 360 },
                cancel,
            },
        };
        // Completes only when the dialog closes, by any route.
        await dialog.ShowDialog(owner);
        return result;
    }
}
