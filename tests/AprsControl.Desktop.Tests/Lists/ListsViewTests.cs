/*
 * Exercises the Emergency form screen, the event screen and the Help search in headless windows by
 * setting control values and raising clicks, then reading status texts and the shared hub. Click
 * raises the click event directly, then pumps the dispatcher ten times with 20 ms pauses, about
 * 200 ms, so asynchronous handlers can finish. Expected texts come from App.Tr keys, so the checks
 * don't depend on the UI language.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using AprsControl.Desktop.Views;
using Xunit;

namespace AprsControl.Desktop.Tests.Lists;

/// <summary>The Emergency screen's ICS-213 form and reunion events, and the Help screen's search, driven through their controls.</summary>
public sealed class ListsViewTests
{
    private static Window Show(Control view)
    {
        var window = new Window { Content = view, Width = 1200, Height = 800 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (var i = 0; i < 10; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
    }

    [AvaloniaFact]
    public void PreviewAndSendRefuseAFormWithoutItsMessage()
    {
        var view = new ListsView();
        var window = Show(view);
        // To and Subject are filled, so the message is the only missing field and the To error
        // must be absent.
        view.FindControl<PeerContactPicker>("IcsToBox")!.Callsign = "K1ABC";
        view.FindControl<TextBox>("IcsSubject")!.Text = "Water";
        Dispatcher.UIThread.RunJobs();
        // The preview button is taken as the first Button in the send bar.
        var preview = view.FindControl<StackPanel>("IcsSendBar")!.Children.OfType<Button>().First();

        Click(preview);
        var text = view.FindControl<TextBox>("IcsPreview")!.Text!;
        Assert.StartsWith(App.Tr("Lists.Forms.Validation"), text);
        Assert.Contains("Message is required.", text);
        Assert.DoesNotContain("To is required.", text);

        Click(view.FindControl<Button>("IcsSendBtn")!);
        Assert.Contains("Message is required.", view.FindControl<TextBlock>("TransferStatus")!.Text);
        // Nothing may be queued in the outgoing mailbox.
        Assert.Empty(App.Services.Hub.Packs.ListMailbox("out"));
        window.Close();
    }

    [AvaloniaFact]
    public void SendWithAnEmptyToAsksForThePeer()
    {
        var view = new ListsView();
        var window = Show(view);
        view.FindControl<TextBox>("IcsSubject")!.Text = "Water";

        // With a subject set but To empty, the send stops at asking for the peer.
        Click(view.FindControl<Button>("IcsSendBtn")!);
        Assert.Equal(App.Tr("Lists.Send.NeedPeer"), view.FindControl<TextBlock>("TransferStatus")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void TwoEventNamesMakeTwoEvents_ANameTypedAlikeSharesOne()
    {
        var view = new RflView();
        var window = Show(view);
        var create = view.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == App.Tr("Rfl.Event.Create"));
        // The third name differs from the second only in case and separator, so it must reuse that
        // event: three creates give two events.
        foreach (var name in new[] { "Rhine Flood 2026", "Rhine Flood 2027", "RHINE flood-2027" })
        {
            view.FindControl<TextBox>("EventName")!.Text = name;
            Click(create);
        }

        var events = App.Services.Hub.Rfl.ListEventsAsync().Result.Where(e => e.Name.Contains("flood", StringComparison.OrdinalIgnoreCase)).ToList();
        // Ordinal order puts 'RHINE' before 'Rhine' because 'H' sorts before 'h'. The shared event
        // carries the last name typed for it.
        Assert.Equal(["RHINE flood-2027", "Rhine Flood 2026"], events.Select(e => e.Name).Order(StringComparer.Ordinal));
        Assert.NotEqual(events[0].EventId, events[1].EventId);
        window.Close();
    }

    [AvaloniaFact]
    public void HelpSearchNarrowsTheTopics()
    {
        var view = new HelpView();
        var window = Show(view);
        var topics = view.FindControl<ListBox>("TopicList")!;
        var search = view.FindControl<TextBox>("SearchBox")!;
        // There are twelve topics unfiltered. 'passcode' must keep between one and eleven, with
        // one selected and its blocks shown. 'zzqx' must keep none and show the no-match title.
        Assert.Equal(12, topics.ItemCount);

        search.Text = "passcode";
        Dispatcher.UIThread.RunJobs();
        Assert.InRange(topics.ItemCount, 1, 11);
        Assert.NotNull(topics.SelectedItem);
        Assert.NotEmpty(view.FindControl<StackPanel>("BlockHost")!.Children);

        search.Text = "zzqx";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, topics.ItemCount);
        Assert.Equal(App.Tr("Help.NoMatch.Title"), view.FindControl<TextBlock>("TopicTitle")!.Text);
        window.Close();
    }
}
