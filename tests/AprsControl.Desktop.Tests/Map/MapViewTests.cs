/*
 * Seeds heard stations into the shared hub, shows MapView in a headless window and reads the drawn
 * pins back from the overlay canvas. ShowMap stores each station with a last-heard time set back
 * by its age before the view is built. PinAt turns a station label's canvas position into its pin
 * centre and returns null when no label shows the callsign. The tests check a pin's Mercator
 * position, removal once a station is older than the persistence window, and the station list's
 * order, counters, toolbar and popup.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using AprsControl.Core.Aprs;
using AprsControl.Core.Maps;
using AprsControl.Data.Repositories;
using AprsControl.Desktop.Views;
using AprsControl.Services;
using Xunit;

namespace AprsControl.Desktop.Tests.Map;

/// <summary>The map draws heard stations from the hub at their projected pixel, inside the persistence window.</summary>
public sealed class MapViewTests
{
    private static (MapView Map, Window Window) ShowMap(params (string Call, double Lat, double Lon, TimeSpan Age)[] heard)
    {
        foreach (var (call, lat, lon, age) in heard)
            App.Services.Hub.Heard.Upsert(new HeardStationRow(call, lat, lon, "/", ">", "", DateTime.UtcNow - age,
                $"{call}>APRS:!", "RF", null, true));
        var map = new MapView();
        var window = new Window { Width = 1000, Height = 700, Content = map };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (map, window);
    }

    /// <summary>Centre (x, y) of the pin drawn for a callsign: its label sits 10 px right and 8 px above it.</summary>
    private static (double X, double Y)? PinAt(MapView map, string call)
    {
        var label = map.FindControl<Canvas>("OverlayCanvas")!.Children.OfType<Border>()
            .FirstOrDefault(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == call));
        // For example, a label at left 510 and top 92 gives the pin centre (500, 100).
        return label == null ? null : (Canvas.GetLeft(label) - 10, Canvas.GetTop(label) + 8);
    }

    [AvaloniaFact]
    public void HeardStation_IsDrawnAtItsMercatorPixel()
    {
        // At zoom 3 the world is 2048 px wide: 45° east is 256 px right of 0°, and the latitude
        // atan(sinh(π/4)) is exactly one tile (256 px) north of the equator.
        var lat = Math.Atan(Math.Sinh(Math.PI / 4)) * 180 / Math.PI;
        var (map, window) = ShowMap(("N0PRJ", lat, 45, TimeSpan.FromMinutes(1)));
        // Centring on 0,0 at zoom 3 puts the origin at the canvas middle, so the pin's offset from
        // the middle is its world pixel offset.
        map.ApplyCamera(new MapCameraState(0, 0, 3, "std", ""));
        var canvas = map.FindControl<Canvas>("OverlayCanvas")!;

        var (x, y) = PinAt(map, "N0PRJ")!.Value;
        Assert.Equal(canvas.Bounds.Width / 2 + 256, x, 6);
        Assert.Equal(canvas.Bounds.Height / 2 - 256, y, 6);
        window.Close();
    }

    [AvaloniaFact]
    public void HeardStation_LeavesTheMapAfterThePersistenceWindow()
    {
        // At twenty minutes old, the station is inside a 30-minute window and outside a 10-minute
        // one.
        var (map, window) = ShowMap(("N0OLD", 4.7, -74.0, TimeSpan.FromMinutes(20)));
        var persistence = map.FindControl<ComboBox>("PersistenceBox")!;
        // Picks the persistence entry whose Tag is the given minutes string; Single throws unless
        // exactly one entry matches.
        void Persist(string minutes) =>
            persistence.SelectedItem = persistence.Items.OfType<ComboBoxItem>().Single(i => (string?)i.Tag == minutes);
        string[] Listed() => map.FindControl<StackPanel>("StationListHost")!.GetLogicalDescendants()
            .OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();

        Persist("30");
        Assert.NotNull(PinAt(map, "N0OLD"));
        Assert.Contains("N0OLD", Listed());

        Persist("10");
        // The choice is written through to the hub's persistence setting.
        Assert.Equal(10, App.Services.Hub.StationPersistenceMinutes);
        Assert.Null(PinAt(map, "N0OLD"));
        Assert.DoesNotContain("N0OLD", Listed());
        window.Close();
    }

    [AvaloniaFact]
    public void StationList_PutsHeartbeatPeersFirst_AndTheToolbarAndPopupAct()
    {
        var hub = App.Services.Hub;
        hub.Heard.Upsert(new HeardStationRow("N0EMS", 4.62, -74.09, "/", ">", EmsgPresence.HeardMarker, DateTime.UtcNow,
            "N0EMS>APRS:!", "RF", null, true));
        // A route row is stored for N0EMS so its list row can show the route next to its status.
        hub.Routes.Upsert("N0EMS", "", 0, "RF");
        var (map, window) = ShowMap(("N0PLN", 4.61, -74.08, TimeSpan.FromMinutes(2)));
        string[] Texts(Control c) => c.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToArray();
        void Click(Button b)
        {
            b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
        }

        // Live heartbeat rows come first with their status and learned route; the counters agree.
        var rows = map.FindControl<StackPanel>("StationListHost")!.Children.OfType<Button>().ToList();
        // Text blocks 1 and 2 of the first row hold the callsign, then the status with the route.
        Assert.Equal(["N0EMS", "ONLINE · " + App.Tr("Map.Popup.Direct")], Texts(rows[0])[1..3]);
        Assert.Equal("1", map.FindControl<TextBlock>("MessengerCountText")!.Text);
        // The visible count reads as the messenger count, a dot, then the heard count.
        Assert.Equal("1·" + map.FindControl<TextBlock>("HeardCountText")!.Text, map.FindControl<TextBlock>("VisibleStationCountText")!.Text);

        // Starting from zoom 10, the '+' button must bring the captured zoom to 11, with the
        // satellite layer and the clicked station selected.
        map.ApplyCamera(new MapCameraState(4.6, -74.1, 10, "std", ""));
        Click(map.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == "+"));
        var layer = map.FindControl<ComboBox>("LayerBox")!;
        layer.SelectedItem = layer.Items.OfType<ComboBoxItem>().Single(i => (string?)i.Tag == "sat");
        Click(rows.Single(r => Texts(r).Contains("N0PLN")));
        Assert.Equal((11, "sat", "N0PLN"), (map.CaptureCamera().Zoom, map.CaptureCamera().Layer, map.CaptureCamera().SelectedCallsign));

        Click(map.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == App.Tr("Map.Action.SaveContact")));
        Assert.True(hub.Contacts.IsContact("N0PLN"));
        window.Close();
    }
}
