using Avalonia.Controls;
using Avalonia.Interactivity;
using AprsControl.Core.Aprs;
using AprsControl.Core.Ax25;
using AprsControl.Data.Repositories;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

/// <summary>First-run setup: the station's AX.25 callsign, display name and position.</summary>
public partial class OnboardingWindow : Window
{
    public OnboardingWindow()
    {
        InitializeComponent();
        ShellDialog.LimitToWorkArea(this);
        FitToWorkArea();

        // Stored values that look like defaults ("NOCALL", "APRS Messenger") are treated as unset,
        // so the box stays empty and shows its watermark instead of a placeholder.
        var settings = App.Services.Hub.Settings;
        var call = settings.Get("station.call", "");
        if (!string.IsNullOrWhiteSpace(call) && !call.Equals("NOCALL", StringComparison.OrdinalIgnoreCase))
            CallBox.Text = call;  // already set — don't ask twice
        var name = settings.Get("station.name", "");
        if (!string.IsNullOrWhiteSpace(name) && name != "APRS Messenger")
            NameBox.Text = name;
        var lat = settings.Get("station.lat", "");
        var lon = settings.Get("station.lon", "");
        if (!string.IsNullOrWhiteSpace(lat)) LatBox.Text = lat;
        if (!string.IsNullOrWhiteSpace(lon)) LonBox.Text = lon;
    }

    /// <summary>Fits the window to the work area of the main window's screen, or of its own when there is none.</summary>
    private void FitToWorkArea()
    {
        try
        {
            // Before the dialog has an owner, it measures the screen of the main window, or its
            // own screen if there is no main window.
            var area = ScreenMetrics.Probe(MainWindow.Current ?? (Window)this);
            (Width, Height) = UiScalePlanner.FitWindow(Width, Height, area.Width, area.Height, area.Scaling);
        }
        catch { }
    }

    private void Finish_Click(object? sender, RoutedEventArgs e)
    {
        var call = CallBox.Text?.Trim() ?? "";
        // A callsign with an SSID is refused before normalising, because only the base callsign is
        // stored and the passcode is derived from it.
        if (call.Contains('-')) { ErrorText.Text = App.Tr("Onboarding.Error.NoSsid"); return; }
        if (!BaseCallsign.TryNormalize(call, out var normalised))
        {
            ErrorText.Text = App.Tr("Onboarding.Error.InvalidCall");
            return;
        }

        // Position must be given and be a valid APRS position — 90.123 is not a latitude.
        if (string.IsNullOrWhiteSpace(LatBox.Text) || string.IsNullOrWhiteSpace(LonBox.Text)
            || !GeoFormat.TryParseValue(LatBox.Text, out var lat)
            || !GeoFormat.TryParseValue(LonBox.Text, out var lon)
            || lat is < -90 or > 90 || lon is < -180 or > 180)
        {
            ErrorText.Text = App.Tr("Onboarding.Error.Coordinates");
            return;
        }

        // Settings are committed here only. Closing via the window manager discards the entries.
        var settings = App.Services.Hub.Settings;
        settings.Set("station.call", normalised);
        // A blank display name falls back to the normalised callsign, so the name is never stored
        // empty.
        settings.Set("station.name", string.IsNullOrWhiteSpace(NameBox.Text) ? normalised : NameBox.Text.Trim());
        settings.Set("station.lat", GeoFormat.Value(lat));
        settings.Set("station.lon", GeoFormat.Value(lon));
        // The passcode is recomputed from the normalised callsign on every finish, so it always
        // matches the stored call.
        settings.Set("aprsis.passcode", AprsPasscode.Compute(normalised).ToString());
        settings.Set("onboarding.done", "1");  // asked once, never again, whatever they entered
        // The apply task is not awaited, so the dialog closes at once. Any failure there does not
        // reach this handler.
        if (App.Services.Hub.IsRunning)
            _ = App.Services.Hub.ApplyLiveSettingsAsync();      // the running hub picks up the new settings
        Close(true);
    }
}
