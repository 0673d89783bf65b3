/*
 * Drives the setup page and the onboarding dialog on the headless Avalonia platform, using the
 * shared app services and their settings store. Setup tests open the view in a fresh window and
 * set controls through the helpers below. They press buttons by raising click events and then read
 * the stored settings back. The settings are shared with other tests, so tests that change
 * identity keys save the earlier values first and put them back in a finally block. Save is
 * checked for writing settings, deriving the APRS-IS passcode and applying the chosen TNC live.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using AprsControl.Core.Maps;
using AprsControl.Desktop.Views;
using Xunit;

namespace AprsControl.Desktop.Tests.Setup;

public sealed class SetupViewTests
{
    /// <summary>
    /// Names of every TNC-specific panel. The theory checks the visibility of each one, so a panel
    /// added to the view but left out here goes unchecked.
    /// </summary>
    private static readonly string[] TncPanels =
        { "SoundcardPanel", "KenwoodPanel", "RadtelPanel", "NetKissPanel", "AgwPanel", "SerialKissPanel", "KantronicsPanel" };

    /// <summary>
    /// Showing the window puts the view into a live visual tree. Running the queued UI jobs lets
    /// its load-time handlers finish before the test touches any controls.
    /// </summary>
    private static SetupView Open()
    {
        var view = new SetupView();
        new Window { Content = view }.Show();
        Dispatcher.UIThread.RunJobs();
        return view;
    }

    /// <summary>
    /// The null-forgiving lookup means a misspelled name fails at the place it is used, with a
    /// NullReferenceException rather than a clear assertion.
    /// </summary>
    private static T Named<T>(SetupView view, string name) where T : Control => view.FindControl<T>(name)!;

    /// <summary>
    /// Selects the item whose Tag equals the given string. First throws if no item has that tag, so
    /// a tag the view no longer offers fails the test here.
    /// </summary>
    private static void Pick(SetupView view, string box, string tag) =>
        Named<ComboBox>(view, box).SelectedItem = Named<ComboBox>(view, box).Items.OfType<ComboBoxItem>().First(i => Equals(i.Tag, tag));

    private static void Click(SetupView view, string button)
    {
        // Raising ClickEvent directly runs the Click handlers without any pointer input. The
        // RunJobs after it flushes whatever the handler posted to the dispatcher.
        Named<Button>(view, button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Each row lists the panels expected to be visible for one tag. "kantronics" expects both the
    /// serial KISS panel and its own panel, while "none" expects no panel at all.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("none")]
    [InlineData("soundcard", "SoundcardPanel")]
    [InlineData("kenwood", "KenwoodPanel")]
    [InlineData("radtel-rt950", "RadtelPanel")]
    [InlineData("direwolf-kiss", "NetKissPanel")]
    [InlineData("direwolf-agw", "AgwPanel")]
    [InlineData("kiss-serial", "SerialKissPanel")]
    [InlineData("kantronics", "SerialKissPanel", "KantronicsPanel")]
    public void SelectingATncTypeShowsItsPanel(string type, params string[] shown)
    {
        var view = Open();
        Pick(view, "TncTypeBox", type);

        // shown.Contains gives the expected visibility, so every panel not named in the row must
        // be hidden.
        foreach (var panel in TncPanels)
            Assert.Equal(shown.Contains(panel), Named<Control>(view, panel).IsVisible);
        Assert.Equal(type == "soundcard", Named<Control>(view, "AudioTestsPanel").IsVisible);
    }

    [AvaloniaFact]
    public async Task SaveStoresTheEditedSettingsAndConnectsTheChosenTnc()
    {
        var settings = App.Services.Hub.Settings;
        // A loopback listener on a port chosen by the OS receives the KISS TCP connection that the
        // hub opens after Save.
        var tnc = new TcpListener(IPAddress.Loopback, 0);
        tnc.Start();
        var port = ((IPEndPoint)tnc.LocalEndpoint).Port.ToString();
        // The port is stored before the hub starts and before the view opens. The later Pick then
        // looks for an item in the port box tagged with this same string.
        settings.Set("tnc.port", port);
        await App.Services.Hub.StartAsync();
        var view = Open();

        Pick(view, "TncTypeBox", "direwolf-kiss");
        Pick(view, "NetKissPortBox", port);
        Named<CheckBox>(view, "BeaconPosBox").IsChecked = true;
        Named<TextBox>(view, "BeaconCommentBox").Text = "Field day";
        Pick(view, "OfflineModeBox", "offline");
        Click(view, "SaveButton");

        Assert.Equal("direwolf-kiss", settings.Get("tnc.type"));
        Assert.Equal(port, settings.Get("tnc.port"));
        Assert.True(settings.GetBool("beacon.position_enabled", false));
        Assert.Equal("Field day", settings.Get("beacon.comment"));
        Assert.Equal("offline", settings.Get("map.offline_mode"));
        // Beyond the stored string, the running map service's mode is checked, so the offline
        // choice must take effect as soon as Save runs.
        Assert.Equal(MapOfflineMode.OfflineOnly, App.Services.Maps.Mode);
        // Applied live: the hub opens the KISS TCP link that was just saved.
        using var link = await tnc.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(15));
        tnc.Stop();
    }

    [AvaloniaFact]
    public void SaveComputesThePasscodeFromTheCallsign()
    {
        var settings = App.Services.Hub.Settings;
        // The second argument is the fallback for a missing key. The value read here is restored
        // in finally so later tests see the same callsign.
        var call = settings.Get("station.call", "N0CALL");
        settings.Set("station.call", "EA4XYZ-9");
        try
        {
            var view = Open();
            // An empty passcode box makes Save fill in a computed passcode. The asserts expect it
            // both in settings and written back into the box.
            Named<TextBox>(view, "IsPasscodeBox").Text = "";
            Click(view, "SaveButton");

            Assert.Equal("23457", settings.Get("aprsis.passcode"));
            Assert.Equal("23457", Named<TextBox>(view, "IsPasscodeBox").Text);
        }
        finally
        {
            settings.Set("station.call", call);
        }
    }

    [AvaloniaFact]
    public void OnboardingRefusesSsidAndBadPosition_ThenStoresTheIdentityWithItsPasscode()
    {
        var settings = App.Services.Hub.Settings;
        // Takes a snapshot of every key the onboarding flow may write, paired with its current
        // value, so the shared store can be put back afterwards. Null values are restored as empty
        // strings.
        var keep = new[] { "station.call", "station.name", "station.lat", "station.lon", "aprsis.passcode" }
            .Select(k => (k, settings.Get(k))).ToList();
        try
        {
            var dialog = new OnboardingWindow();
            dialog.Show();
            Dispatcher.UIThread.RunJobs();
            // The finish button is found by its localized caption, which relies on the English
            // language the test app seeds. Single throws unless exactly one button matches.
            var finish = dialog.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == App.Tr("Onboarding.GetStarted"));
            // Fills in callsign, an empty name, latitude and a fixed longitude, presses finish,
            // and returns the error text, or "" when there is none. The same dialog is reused
            // across calls.
            string Finish(string call, string lat)
            {
                (dialog.FindControl<TextBox>("CallBox")!.Text, dialog.FindControl<TextBox>("NameBox")!.Text) = (call, "");
                (dialog.FindControl<TextBox>("LatBox")!.Text, dialog.FindControl<TextBox>("LonBox")!.Text) = (lat, "-74.1");
                finish.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Dispatcher.UIThread.RunJobs();
                return dialog.FindControl<TextBlock>("ErrorText")!.Text ?? "";
            }

            // A callsign with an SSID and a latitude of 91, which lies outside -90..90, are each
            // rejected with their own error. The stored callsign stays N0CALL, so nothing is saved
            // on failure.
            Assert.Equal(App.Tr("Onboarding.Error.NoSsid"), Finish("ea4xyz-9", "4.6"));
            Assert.Equal(App.Tr("Onboarding.Error.Coordinates"), Finish("ea4xyz", "91"));
            Assert.Equal("N0CALL", settings.Get("station.call"));
            Finish("ea4xyz", "4.6");
            // A valid entry stores the uppercased callsign, uses it as the name when the name box
            // is empty, stores its passcode, and closes the dialog.
            Assert.Equal(("EA4XYZ", "EA4XYZ", "23457"), (settings.Get("station.call"), settings.Get("station.name"), settings.Get("aprsis.passcode")));
            Assert.False(dialog.IsVisible);
        }
        finally
        {
            foreach (var (k, v) in keep) settings.Set(k, v ?? "");
        }
    }
}
