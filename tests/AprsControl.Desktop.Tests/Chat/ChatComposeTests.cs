/*
 * Drives the chat view in a headless Avalonia window with real key events, then checks the result
 * on screen and in the shared App.Services.Hub. OpenChat shows the view and opens a thread with
 * one peer, pumping the UI dispatcher after each step. PressEnter keeps pumping until a condition
 * holds or its rounds run out. Each test uses its own peer callsign.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using AprsControl.Core.Aprs;
using AprsControl.Data.Repositories;
using AprsControl.Desktop.Views;
using Xunit;

namespace AprsControl.Desktop.Tests.Chat;

/// <summary>The chat screen's compose box, driven by keys as the operator uses it.</summary>
public sealed class ChatComposeTests
{
    private static (Window Window, ChatView View) OpenChat(string peer)
    {
        var view = new ChatView();
        var window = new Window { Content = view, Width = 1000, Height = 700 };
        window.Show();
        // Runs the UI work queued by showing the window before OpenThread is called on the view.
        Dispatcher.UIThread.RunJobs();
        view.OpenThread(peer);
        Dispatcher.UIThread.RunJobs();
        return (window, view);
    }

    /// <summary>
    /// Without a condition this pumps 20 rounds of 25 ms, about half a second; with one it stops on
    /// the first round where the condition returns true.
    /// </summary>
    private static void PressEnter(Window window, Func<bool>? done = null)
    {
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");
        // The send awaits the hub; let its continuation and the redraw run (up to 10 s when a result is awaited).
        for (var i = 0; i < (done is null ? 20 : 400) && done?.Invoke() != true; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(25);
        }
    }

    /// <summary>
    /// Collects the text of every TextBlock under BubbleHost, reading null as an empty string, so
    /// Contains matches a block's whole text.
    /// </summary>
    private static IEnumerable<string> BubbleTexts(ChatView view) =>
        view.FindControl<StackPanel>("BubbleHost")!.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "");

    [AvaloniaFact]
    public void TypingAMessageAndPressingEnterSendsItThroughTheHubAndShowsTheBubble()
    {
        var (window, view) = OpenChat("K1ABC-7");
        var compose = view.FindControl<TextBox>("ComposeBox")!;
        // Focus sends the typed text and the Enter key to the compose box.
        compose.Focus();
        window.KeyTextInput("Meet at the repeater");

        PressEnter(window, () => BubbleTexts(view).Contains("Meet at the repeater"));

        var sent = App.Services.Hub.Chat.GetFullHistory("K1ABC-7");
        // The stored outgoing message must carry an assigned message id.
        Assert.Contains(sent, m => m.Direction == "out" && m.Body == "Meet at the repeater" && m.MsgId is not null);
        Assert.Contains("Meet at the repeater", BubbleTexts(view));
        Assert.True(string.IsNullOrEmpty(compose.Text));
        window.Close();
    }

    [AvaloniaFact]
    public void AnEmptyComposeBoxSendsNothing()
    {
        var (window, view) = OpenChat("K1ABC-8");
        var compose = view.FindControl<TextBox>("ComposeBox")!;
        compose.Focus();
        // Whitespace only counts as empty, so Enter must record nothing, draw no bubble and leave
        // the box enabled.
        window.KeyTextInput("   ");

        PressEnter(window);

        Assert.Empty(App.Services.Hub.Chat.GetFullHistory("K1ABC-8"));
        Assert.Empty(view.FindControl<StackPanel>("BubbleHost")!.Children);
        Assert.True(compose.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void AStationSavedAsAContactLeavesTheHeardList()
    {
        var hub = App.Services.Hub;
        HeardStationRow Row(TimeSpan age) => new("K1HRD", 4.62, -74.09, "/", ">", EmsgPresence.HeardMarker, DateTime.UtcNow - age,
            "K1HRD>APRS:!", "RF", null, true);
        hub.Heard.Upsert(Row(TimeSpan.Zero));
        var (window, view) = OpenChat("K1ABC-9");
        // Refreshes the station list so it shows the row upserted above.
        view.ReloadStations();
        string[] Heard() => view.FindControl<StackPanel>("StationHost")!.GetLogicalDescendants()
            .OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();
        Assert.Contains("K1HRD", Heard());

        hub.Contacts.AddOrUpdate("K1HRD");
        // Lets the view react to the contact change before the list is read again.
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain("K1HRD", Heard());
        hub.Heard.Upsert(Row(TimeSpan.FromDays(2))); // out of the map's window for the tests that count stations
        window.Close();
    }
}
