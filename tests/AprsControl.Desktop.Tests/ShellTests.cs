/*
 * Builds the headless Avalonia test application and checks the main window shell. The checks cover
 * the navigation tabs, first-run onboarding, live theme and language changes, the radio status
 * chip and the unread count driven by TNC traffic, map undocking, and shutdown order. TestApp runs
 * before the tests and seeds a fresh data folder with onboarding marked done and network endpoints
 * on a loopback port with no listener. Tests run one at a time because they share App.Services and
 * its settings, and several restore seeded values when they finish. Background hub work is waited
 * for with Pump, which runs the UI dispatcher until a condition holds.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using AprsControl.Core.Ax25;
using AprsControl.Core.Kiss;
using AprsControl.Core.Maps;
using AprsControl.Data;
using AprsControl.Data.Repositories;
using AprsControl.Desktop.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(AprsControl.Desktop.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AprsControl.Desktop.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // The hub's database lives under XDG_CONFIG_HOME. The stored identity lets the main window
        // skip onboarding; the internet check and the map tiles go to a closed loopback port.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("aprs-desk-").FullName);
        // Opening the database here writes the seed values before App.Services exists, so the app
        // finds them when it starts.
        var settings = new SettingsRepository(new AppDatabase());
        settings.Set("onboarding.done", "1");
        settings.Set("station.call", "N0CALL");
        settings.Set("station.name", "Test station");
        settings.Set("station.lat", "4.6");
        settings.Set("station.lon", "-74.1");
        settings.Set("ui.language", "en");
        settings.Set("aprsis.server", "127.0.0.1");
        // The listener is only a way to get a free port number from the OS. Stop closes it again
        // before the app is built.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = ((IPEndPoint)probe.LocalEndpoint).Port;
        settings.Set("aprsis.port", closed.ToString());
        // The doubled braces in the interpolated string leave literal {z}, {x} and {y}
        // placeholders in the stored URL.
        settings.Set("map.tile_url", $"http://127.0.0.1:{closed}/{{z}}/{{x}}/{{y}}.png");
        probe.Stop();
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}

public sealed class ShellTests
{
    /// <summary>
    /// Nav button names in display order. Index 3 is NavOps, which the first test clicks.
    /// </summary>
    private static readonly string[] Tabs = { "NavMap", "NavTacticalMap", "NavLists", "NavOps", "NavSetup", "NavHelp" };

    private static MainWindow OpenMainWindow()
    {
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void MainWindowOpensWithSixTabsAfterOnboarding()
    {
        var window = OpenMainWindow();

        // FindControl gives null for a missing name. The pattern "is { IsVisible: true }" fails
        // for null as well as for a hidden tab.
        var tabs = Tabs.Select(name => window.FindControl<Button>(name)).ToList();
        Assert.All(tabs, tab => Assert.True(tab is { IsVisible: true }));
        // NavLists is left out of the caption check, so only the other five captions are compared,
        // in the order of Tabs.
        Assert.Equal(new object?[] { "Chat", "Map", "Raw", "Setup", "Help" },
            tabs.Where(t => t!.Name != "NavLists").Select(t => t!.Content));
        // With onboarding.done seeded as "1", the main window owns no onboarding window.
        Assert.Empty(window.OwnedWindows.OfType<OnboardingWindow>());

        tabs[3]!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // PageHost already holds the Ops view right after the click, with no RunJobs in between.
        Assert.IsType<OpsView>(window.FindControl<ContentControl>("PageHost")!.Content);
    }

    [AvaloniaFact]
    public void TheFirstOnboardingGivesTheIcs213DraftItsCallsign()
    {
        var settings = App.Services.Hub.Settings;
        // Clearing onboarding.done and setting a placeholder callsign makes the main window open
        // onboarding when shown. The class handler captures that window as it opens, and disposing
        // watch removes the handler.
        settings.Set("onboarding.done", "0");
        settings.Set("station.call", "NOCALL");
        OnboardingWindow? onboarding = null;
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(OnboardingWindow), (s, _) => onboarding = (OnboardingWindow)s!);
        try
        {
            var window = OpenMainWindow();
            foreach (var (box, text) in new[] { ("CallBox", "k1abc"), ("LatBox", "40.7128"), ("LonBox", "-74.006") })
                onboarding!.FindControl<TextBox>(box)!.Text = text;
            // Single requires the onboarding window to contain exactly one button, the one that
            // finishes it.
            onboarding!.GetLogicalDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            window.FindControl<Button>("NavLists")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();

            // The ICS 213 draft on the lists page must take the uppercased callsign entered during
            // onboarding, both in its From box and in its preview text.
            var lists = window.GetLogicalDescendants().OfType<ListsView>().Single();
            Assert.Equal("K1ABC", lists.FindControl<TextBox>("IcsFrom")!.Text);
            Assert.Contains("K1ABC", lists.FindControl<TextBox>("IcsPreview")!.Text);
        }
        finally
        {
            // Restores the seeded identity so that later tests open the main window without
            // onboarding.
            settings.Set("onboarding.done", "1");
            settings.Set("station.call", "N0CALL");
            settings.Set("station.name", "Test station");
            settings.Set("station.lat", "4.6");
            settings.Set("station.lon", "-74.1");
        }
    }

    [AvaloniaFact]
    public void SetupAppearanceSwitchesThemeAndLanguageLive()
    {
        var window = OpenMainWindow();
        window.FindControl<Button>("NavSetup")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var setup = Assert.IsType<SetupView>(window.FindControl<ContentControl>("PageHost")!.Content);
        // This local Pick matches the tag exactly with Single, so a missing or duplicated tag
        // fails. RunJobs lets the selection handlers apply the change.
        void Pick(string box, string tag)
        {
            var combo = setup.FindControl<ComboBox>(box)!;
            combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().Single(i => (string?)i.Tag == tag);
            Dispatcher.UIThread.RunJobs();
        }
        var settings = App.Services.Hub.Settings;
        try
        {
            Pick("ThemeBox", "dark");
            Pick("LanguageBox", "es");
            // Both changes apply without a restart: the app's actual theme turns dark and the map
            // tab's caption becomes the Spanish text.
            Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
            Assert.Equal("Mapa", window.FindControl<Button>("NavTacticalMap")!.Content);
            Assert.Equal(("dark", "es"), (settings.Get("ui.theme"), settings.Get("ui.language")));
        }
        finally
        {
            // The string returned by UiThemeManager.Apply is what goes back into ui.theme, putting
            // the light theme back for the following tests.
            settings.Set("ui.theme", UiThemeManager.Apply("light"));
            App.Services.Localizer.SetLanguage("en");
            Dispatcher.UIThread.RunJobs();
        }
    }

    [AvaloniaFact]
    public async Task RadioChipTitleAndRawLogFollowTheTncTraffic()
    {
        var hub = App.Services.Hub;
        var tnc = new TcpListener(IPAddress.Loopback, 0);
        tnc.Start();
        var port = ((IPEndPoint)tnc.LocalEndpoint).Port;
        hub.Settings.Set("tnc.type", "direwolf-kiss");
        hub.Settings.Set("tnc.host", "127.0.0.1");
        hub.Settings.Set("tnc.port", port.ToString());
        // The hub may reopen its link while starting: the frame goes to the newest connection.
        var links = new ConcurrentStack<TcpClient>();
        // The accept loop pushes every connection it receives, so the newest link is always on top
        // of the stack.
        _ = Task.Run(async () => { while (true) links.Push(await tnc.AcceptTcpClientAsync()); });
        var window = OpenMainWindow();
        await hub.StartAsync();
        // Applying live settings after StartAsync makes the hub pick up the tnc.* values written
        // above.
        await hub.ApplyLiveSettingsAsync();
        // The link is accepted before the hub reports it connected; the chip follows both.
        Pump(() => !links.IsEmpty && window.FindControl<TextBlock>("RadioDetailText")!.Text == $"KISS 127.0.0.1:{port}"
            && window.FindControl<TextBlock>("RadioStateText")!.Text == App.Tr("MainWindow.Status.Connected"));

        // Builds a TNC2 message to N0CALL, the seeded station call, with message id 3. Its AX.25
        // encoding is then wrapped in KISS framing for the socket.
        Assert.True(Ax25Frame.TryParseTnc2("K1XYZ>APZMSG::N0CALL   :are you there{3", out var frame));
        var kiss = KissFramer.Encode(frame!.Encode());
        // The frame is written again about once a second, every 40 rounds of 25 ms, until one
        // unread message shows and the title ends with ")". A write can hit a link the hub has
        // already dropped, so IOException is swallowed.
        Pump(() => hub.Chat.GetUnreadCount("K1XYZ") == 1 && window.Title!.EndsWith(")"), () =>
        {
            try { if (links.TryPeek(out var link)) link.GetStream().Write(kiss); } catch (IOException) { }
        });
        // The title's trailing count is the chat unread total plus the unread ICS 213 forms.
        Assert.EndsWith($"({hub.Chat.GetTotalUnreadCount() + hub.Ics213.UnreadCount})", window.Title);

        window.FindControl<Button>("NavOps")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var log = Assert.IsType<OpsView>(window.FindControl<ContentControl>("PageHost")!.Content).FindControl<TextBox>("LogBox")!;
        // The Ops log shows the received frame in TNC2 form after an "RX RF: " prefix.
        Pump(() => log.Text?.Contains("RX RF: K1XYZ>APZMSG::N0CALL   :are you there{3") == true);

        // Another radio saved: the chip's box (no profile saved) shows it, not the one it showed before.
        hub.Settings.Set("tnc.port", (port + 1).ToString());
        await hub.ApplyLiveSettingsAsync();
        Pump(() => window.FindControl<ComboBox>("RadioProfileStatusBox")!.SelectionBoxItem as string == $"KISS 127.0.0.1:{port + 1}");
        tnc.Stop();
        // Disposing every accepted client also closes the sockets of older links that were
        // replaced.
        foreach (var link in links) link.Dispose();
    }

    /// <summary>Runs the UI thread until the condition holds (the hub works on other threads); <paramref name="everySecond"/> repeats a stimulus.</summary>
    private static void Pump(Func<bool> condition, Action? everySecond = null)
    {
        // 1200 rounds with a 25 ms sleep give roughly 30 seconds before the final assert fails.
        // The stimulus runs on rounds 0, 40, 80 and so on.
        for (var i = 0; i < 1200 && !condition(); i++)
        {
            if (i % 40 == 0) everySecond?.Invoke();
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(25);
        }
        // The condition is checked once more after the loop, so a timeout fails as an assertion
        // rather than passing silently.
        Assert.True(condition());
    }

    [AvaloniaFact]
    public void UndockingTheMapHandsTheCameraToAFloatingWindowAndBack()
    {
        TacticalMapWindow? floating = null;
        using var watch = Window.WindowOpenedEvent.AddClassHandler(typeof(TacticalMapWindow), (s, _) => floating = (TacticalMapWindow)s!);
        var window = OpenMainWindow();
        window.FindControl<Button>("NavTacticalMap")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        var map = window.GetLogicalDescendants().OfType<MapView>().Single();
        void Toggle(MapView view)
        {
            view.FindControl<Button>("DockToggleBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
        }

        // The camera set before undocking, zoom 9 on layer "sat", must appear in the floating map.
        // The camera set there, zoom 12 on "std", must return to the docked map when toggled back.
        map.ApplyCamera(new MapCameraState(4.6, -74.1, 9, "sat", ""));
        Toggle(map);
        Assert.True(floating is { IsVisible: true });
        Assert.Equal((9, "sat"), (floating!.Map.CaptureCamera().Zoom, floating.Map.CaptureCamera().Layer));

        floating.Map.ApplyCamera(new MapCameraState(4.6, -74.1, 12, "std", ""));
        Toggle(floating.Map);
        // Docking back hides the floating window rather than leaving it open next to the main one.
        Assert.False(floating.IsVisible);
        Assert.Equal((12, "std"), (map.CaptureCamera().Zoom, map.CaptureCamera().Layer));
    }

    [AvaloniaFact]
    public async Task ShutdownStepsRunInOrder()
    {
        // A second set of services on the same data folder, so the shared one stays up for the
        // other tests.
        var services = AppServices.Create();
        await services.Hub.StartAsync();
        var steps = new List<string>();
        // ShutdownAsync reports each step name through the IProgress, and the recorder keeps the
        // names in the order they arrive.
        await services.ShutdownAsync(new StepRecorder(steps));

        Assert.Equal(new[] { "Network", "Maps", "Radio", "Helpers" }, steps);
        // App.ShutdownStepText turns a step name into its status text, shown here for the first
        // step in English.
        Assert.Equal("Stopping network probe…", App.ShutdownStepText(steps[0]));
        Assert.False(services.Hub.IsRunning);
    }

    /// <summary>
    /// Appends each report synchronously. Unlike Progress&lt;T&gt;, it posts nothing to a
    /// synchronization context, so the list is complete when ShutdownAsync returns.
    /// </summary>
    private sealed class StepRecorder(List<string> steps) : IProgress<string>
    {
        public void Report(string value) => steps.Add(value);
    }
}
