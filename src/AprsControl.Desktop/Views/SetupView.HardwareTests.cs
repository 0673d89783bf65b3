/*
 * Runs the setup screen's hardware checks (serial KISS probe, Hamlib CAT test), starts an offline
 * map pack download, and defines the push-to-talk adapters that calibration code uses through
 * ICalibrationPtt. The two test handlers follow one pattern: disable the button, await the device
 * call, paint the button red or green, write a localized status line, and re-enable the button in
 * a finally block so an exception never leaves it disabled. The download handler checks mode,
 * station coordinates and a tile-count cap, and saves settings only after all three checks pass.
 * Each PTT adapter sets IsAsserted on assert and clears it on release.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using AprsControl.Core.Maps;
using AprsControl.Hardware.Cat;
using AprsControl.Hardware.Tnc;
using AprsControl.Services;

namespace AprsControl.Desktop.Views
{
    public partial class SetupView : UserControl
    {
        // ── Serial KISS / Kantronics probe ──

        private async void OnKantronicsTestClick(object? sender, RoutedEventArgs e)
        {
            var port = TagOf(SerialKissPortBox);
            // A port tag starting with "No " is treated like an empty selection, so a placeholder
            // list entry never reaches the probe.
            if (string.IsNullOrWhiteSpace(port) || port.StartsWith("No ", StringComparison.OrdinalIgnoreCase))
            {
                KantronicsTestText.Text = Tr("Setup.SerialKiss.NoCom");
                PaintButton(KantronicsTestButton, RedBrush);
                return;
            }

            // An unparsable or empty baud tag falls back to 9600.
            var baud = int.TryParse(TagOf(SerialKissBaudBox), out var parsedBaud) ? parsedBaud : 9600;
            // The model name only appears in the status message and is not passed to the probe.
            var model = (KantronicsModelBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Kantronics";

            KantronicsTestButton.IsEnabled = false;
            KantronicsTestText.Text = TrFmt("Setup.SerialKiss.Opening", new object[] { port, baud, model });
            try
            {
                var result = await KantronicsBootstrap.ProbeAsync(port, baud, null, default);
                // A reply with noise still counts as a failure: green needs both Responded and no
                // NoiseDetected.
                PaintButton(KantronicsTestButton, !result.Responded || result.NoiseDetected ? RedBrush : GreenBrush);
                // The raw reply is cut to 160 characters and put on its own line, and left out
                // entirely when null or empty.
                var raw = !string.IsNullOrEmpty(result.RawResponse)
                    ? "\nRaw: " + Truncate(result.RawResponse, 160)
                    : "";
                KantronicsTestText.Text = result.Summary + raw;
            }
            catch (Exception ex)
            {
                PaintButton(KantronicsTestButton, RedBrush);
                KantronicsTestText.Text = TrFmt("Setup.SerialKiss.CouldNotOpen", new object[] { port, ex.Message });
            }
            finally
            {
                KantronicsTestButton.IsEnabled = true;
            }
        }

        // ── Offline map pack download ──

        private async void OnOfflineDownloadClick(object? sender, RoutedEventArgs e)
        {
            var maps = App.Services.Maps;
            // A click while a pack is already downloading is ignored without any message.
            if (maps.IsPackRunning)
                return;

            // Downloading is refused in OnlineOnly mode, and the user is told to switch modes
            // instead.
            if (maps.Mode == MapOfflineMode.OnlineOnly)
            {
                OfflinePackStatusText.Text = Tr("Setup.Offline.SwitchAuto");
                return;
            }

            var coords = StationLatLon();
            if (!coords.HasValue)
            {
                OfflinePackStatusText.Text = Tr("Setup.Offline.SetCoordinates");
                return;
            }
            var (lat, lon) = coords.Value;

            // The radius defaults to 50 km, and the zoom bounds default to TileMath's pack
            // defaults, whenever a tag does not parse.
            var radiusKm = ParseTagInt(OfflineRadiusBox, 50);
            var minZoom = ParseTagInt(OfflineMinZoomBox, TileMath.DefaultPackMinZoom);
            var maxZoom = ParseTagInt(OfflineMaxZoomBox, TileMath.DefaultPackMaxZoom);

            // The plan is checked against the safety cap before anything is saved. When it is
            // exceeded, the estimate text already on screen is copied into the status, and no
            // settings change and no download starts.
            if (TileMath.PlanRadius(lat, lon, radiusKm, minZoom, maxZoom, TileMath.SafetyTileCap).ExceedsSafetyCap)
            {
                OfflinePackStatusText.Text = OfflineEstimateText.Text;
                return;
            }

            var settings = App.Services.Hub.Settings;
            // The values are stored with the invariant culture, so they read back the same under
            // any locale.
            settings.Set("map.offline_radius_km", radiusKm.ToString(CultureInfo.InvariantCulture));
            settings.Set("map.offline_min_zoom", minZoom.ToString(CultureInfo.InvariantCulture));
            settings.Set("map.offline_max_zoom", maxZoom.ToString(CultureInfo.InvariantCulture));

            // Only Cancel stays usable while the pack runs, so Download and Clear cannot start a
            // second operation.
            OfflineDownloadButton.IsEnabled = false;
            OfflineCancelButton.IsEnabled = true;
            OfflineClearButton.IsEnabled = false;
            OfflinePackBar.Value = 0;
            OfflinePackStatusText.Text = Tr("Setup.Offline.Starting");

            // Posting to Dispatcher.UIThread makes ApplyPackProgress touch controls on the UI
            // thread, whichever thread reports progress.
            var progress = new Progress<PackProgress>(p =>
                Dispatcher.UIThread.Post(() => ApplyPackProgress(p)));

            try
            {
                await maps.DownloadRegionAsync(lat, lon, radiusKm, minZoom, maxZoom, progress, default);
            }
            catch (Exception ex)
            {
                // The failure is shown and not rethrown, so the status refresh below still runs.
                OfflinePackStatusText.Text = TrFmt("Setup.Offline.DownloadFailed", new object[] { ex.Message });
            }

            // This runs after both success and failure to bring the status and buttons up to date.
            RefreshOfflineStatus();
        }

        // ── Hamlib CAT test ──

        private async void OnTestCatClick(object? sender, RoutedEventArgs e)
        {
            TestCatButton.IsEnabled = false;
            try
            {
                // Because of await using, the rig is disposed when the try block exits, including
                // when ConnectAsync or ReadStatusAsync throws, before the catch runs.
                await using var rig = new HamlibRigController(null);
                await rig.ConnectAsync(BuildHamlibConfig(), default);
                var status = await rig.ReadStatusAsync(default);

                PaintButton(TestCatButton, status.Connected ? GreenBrush : RedBrush);
                // The frequency is shown in MHz: 144390000 Hz / 1e6 gives 144.39.
                HamlibStatusText.Text = status.Connected
                    ? TrFmt("Setup.Radio.CatOk", new object?[]
                    {
                        SelectedHamlibModel()?.Manufacturer,
                        SelectedHamlibModel()?.Model,
                        status.FrequencyHz / 1e6,
                        status.Mode
                    }!)
                    : TrFmt("Setup.Radio.CatFailed", new object[] { status.Message });
            }
            catch (Exception ex)
            {
                PaintButton(TestCatButton, RedBrush);
                HamlibStatusText.Text = TrFmt("Setup.Radio.CatFailed", new object[] { ex.Message });
            }
            finally
            {
                TestCatButton.IsEnabled = true;
            }
        }

        // ── Hamlib calibration PTT adapter ──

        private sealed class HamlibCalibrationPtt : Hardware.Audio.ICalibrationPtt
        {
            /// <summary>
            /// Keys the rig through Hamlib's PTT command and confirms the state by reading it back.
            /// </summary>
            private readonly Hardware.Cat.IHamlibRigController _rig;
            public HamlibCalibrationPtt(Hardware.Cat.IHamlibRigController rig) => _rig = rig;

            public bool IsAsserted { get; private set; }

            public async Task AssertAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                await _rig.SetPttAsync(true, cancellationToken);
                // If the read-back itself throws, the earlier successful set is trusted and PTT is
                // assumed on. Only an explicit false reading makes the assert fail.
                try { IsAsserted = await _rig.GetPttAsync(cancellationToken); }
                catch { IsAsserted = true; }
                if (!IsAsserted)
                    throw new InvalidOperationException(Tr("Setup.Radio.PttNotConfirmed"));
            }

            public async Task ReleaseAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                // Errors from the rig are swallowed so that release always ends with IsAsserted
                // cleared.
                try { await _rig.SetPttAsync(false, cancellationToken); } catch { }
                IsAsserted = false;
            }
        }

        private sealed class ActiveHamlibCalibrationPtt : Hardware.Audio.ICalibrationPtt
        {
            /// <summary>
            /// Acquiring this returns a hold, and disposing that hold drops PTT; the adapter owns
            /// the hold between assert and release.
            /// </summary>
            private readonly System.Func<System.Threading.CancellationToken, Task<System.IAsyncDisposable>> _holdPtt;
            private System.IAsyncDisposable? _hold;

            public ActiveHamlibCalibrationPtt(System.Func<System.Threading.CancellationToken, Task<System.IAsyncDisposable>> holdPtt)
                => _holdPtt = holdPtt;

            public bool IsAsserted { get; private set; }

            public async Task AssertAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                // If acquiring the hold throws, IsAsserted keeps its previous value and no hold is
                // stored.
                _hold = await _holdPtt(cancellationToken);
                IsAsserted = true;
            }

            public async Task ReleaseAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                // With no hold, release only clears the flag, so a second release does not dispose
                // the hold again.
                if (_hold is not null)
                {
                    await _hold.DisposeAsync();
                    _hold = null;
                }
                IsAsserted = false;
            }
        }

        private sealed class SerialCalibrationPtt : Hardware.Audio.ICalibrationPtt
        {
            private readonly Hardware.Ptt.SerialPttKeyer _keyer;
            private readonly string _spec;
            public SerialCalibrationPtt(Hardware.Ptt.SerialPttKeyer keyer, string spec)
            {
                _keyer = keyer;
                _spec = spec;
            }

            public bool IsAsserted { get; private set; }

            public Task AssertAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                // Key reports failure through its tuple, and that is turned into an exception
                // carrying the keyer's error text.
                var (ok, error) = _keyer.Key(_spec);
                if (!ok)
                    throw new InvalidOperationException(error);

                // The flag mirrors the keyer's own IsKeyed state rather than assuming success
                // means keyed.
                IsAsserted = _keyer.IsKeyed;
                return Task.CompletedTask;
            }

            public Task ReleaseAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                // Unkey is called unconditionally, even if assert never succeeded.
                _keyer.Unkey();
                IsAsserted = false;
                return Task.CompletedTask;
            }
        }

        private sealed class VoxCalibrationPtt : Hardware.Audio.ICalibrationPtt
        {
            /// <summary>
            /// No device is touched here; assert and release only flip the flag.
            /// </summary>
            public bool IsAsserted { get; private set; }

            public Task AssertAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                IsAsserted = true;
                return Task.CompletedTask;
            }

            public Task ReleaseAsync(System.Threading.CancellationToken cancellationToken = default)
            {
                IsAsserted = false;
                return Task.CompletedTask;
            }
        }
    }
}
