using Avalonia.Controls;
using Avalonia.Interactivity;

namespace AprsControl.Desktop.Views;

/// <summary>
/// A dockable pane host. It shows either its <see cref="Host"/> (the panel content) or a placeholder with a
/// hint and buttons to dock the pane or bring its floating window back. This control does NOT add or remove
/// itself from any panel collection — it only exposes <see cref="Holds"/>, the button events, and
/// hint/visibility helpers so the shell can drive it.
/// </summary>
public partial class DockablePane : UserControl
{
    /// <summary>Fired when the user asks to dock this pane.</summary>
    public event System.Action? DockRequested;

    /// <summary>Fired when the user asks to bring the floating window back up.</summary>
    public event System.Action? ShowFloatRequested;

    public DockablePane() => InitializeComponent();

    /// <summary>True when this pane is currently holding <paramref name="content"/> in its Host.</summary>
    public bool Holds(Control content) => ReferenceEquals(Host.Content, content);

    /// <summary>Mounts <paramref name="content"/> into the Host and shows it (placeholder hidden).</summary>
    public void Attach(Control content)
    {
        // Attaching always reveals the content, even if the placeholder was showing.
        Host.Content = content;
        ShowHost();
    }

    /// <summary>Clears the Host, releasing the previously installed control (does not remove from layout).</summary>
    public void Detach()
    {
        // Visibility is left as it was, so a visible host may show nothing until content is
        // attached or the placeholder is shown.
        Host.Content = null;
    }

    /// <summary>Shows the panel content and hides the placeholder.</summary>
    public void ShowHost()
    {
        Host.IsVisible = true;
        Placeholder.IsVisible = false;
    }

    /// <summary>Shows the placeholder with <paramref name="hint"/> and hides the panel content.</summary>
    public void ShowPlaceholder(string hint)
    {
        HintText.Text = hint;
        // Host and placeholder share one grid cell, so only one of them is made visible at a time.
        Host.IsVisible = false;
        Placeholder.IsVisible = true;
    }

    /// <summary>Updates the placeholder hint text (e.g. re-translation) without touching visibility.</summary>
    public void SetHint(string hint) => HintText.Text = hint;

    /// <summary>
    /// The pane only raises the event; any docking is up to subscribers, and nothing happens if
    /// there are none.
    /// </summary>
    private void Dock_Click(object? sender, RoutedEventArgs e) => DockRequested?.Invoke();

    private void ShowFloat_Click(object? sender, RoutedEventArgs e) => ShowFloatRequested?.Invoke();
}
