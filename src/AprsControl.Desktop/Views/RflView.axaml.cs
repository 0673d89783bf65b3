/*
 * Drives a screen where SEEK or FOUND entries (name, optional age, gender, location) are added to
 * a registry service, grouped under selectable events and sent over a configurable coverage path.
 * The constructor binds the grid to an observable row list, subscribes to hub events and posts
 * each handler onto the UI thread. On Loaded it fills defaults and reloads. Submitting an entry
 * and creating an event share a busy flag, save the coverage path first and reload afterwards. A
 * reload always lists events before registry rows because refreshing events can change the
 * selected event id that the row query uses.
 */
using System.Collections.ObjectModel;

using Avalonia.Controls;
using Avalonia.Interactivity;

using AprsControl.Core.Ax25;
using AprsControl.Core.Rfl;
using AprsControl.Core.Tnc;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class RflView : UserControl
{
    /// <summary>
    /// Bound once as the grid's ItemsSource and then cleared and refilled in place, so the binding
    /// never has to be reassigned.
    /// </summary>
    private readonly ObservableCollection<RflGridRow> _rows = new();
    /// <summary>
    /// Blocks a second submit or create while an await is pending; it is set only after validation
    /// passes and is reset in finally, so a failure cannot leave the buttons dead.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True while ReloadEventsAsync swaps the combo box items, so the selection handler neither
    /// writes the id back nor starts an extra registry reload.
    /// </summary>
    private bool _loadingEvents;

    public RflView()
    {
        InitializeComponent();
        Grid.ItemsSource = _rows;
        // The task from ReloadAsync is discarded here; both reload steps catch their own
        // exceptions and report them in the status text.
        App.Services.Hub.Rfl.RegistryChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => ReloadAsync());
        App.Services.Hub.Rfl.Status += s => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (RflStatus is not null) RflStatus.Text = s;
        });
        App.Services.Hub.RadioStatusChanged += _ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            RefreshEgressStatus();
            RefreshPathUi();
        });
        App.Services.Hub.EgressChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshEgressStatus);
        Loaded += (_, _) =>
        {
            // Preselecting the first item gives SubmitAsync a ComboBoxItem whose Tag can be read.
            if (SeekGender.SelectedIndex < 0) SeekGender.SelectedIndex = 0;
            if (FoundGender.SelectedIndex < 0) FoundGender.SelectedIndex = 0;
            RflPathBox.Text = App.Services.Hub.Rfl.CoveragePath;
            RefreshPathUi();
            RefreshEgressStatus();
            ReloadAsync();
        };
    }

    private void RefreshEgressStatus()
    {
        if (RflEgressStatus is null) return;
        RflEgressStatus.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            App.Tr("Lists.Egress.Status"),
            App.Tr(EgressCapacity.LocalizationKey(App.Services.Hub.CurrentEgress)));
    }

    private async void Seek_Click(object? sender, RoutedEventArgs e)
    {
        await SubmitAsync("SEEK", SeekName, SeekAge, SeekGender, SeekLocation);
    }

    private async void Found_Click(object? sender, RoutedEventArgs e)
    {
        await SubmitAsync("FOUND", FoundName, FoundAge, FoundGender, FoundLocation);
    }

    /// <summary>
    /// Checks run in order: name is required, age is optional but must be an invariant integer from
    /// 0 to 199 (for example "42" passes while "200" or "4.5" fail), gender falls back to "X"
    /// without a string Tag, and no egress path stops the submission.
    /// </summary>
    private async Task SubmitAsync(string status,
        TextBox nameBox, TextBox ageBox, ComboBox genderBox, TextBox locBox)
    {
        if (_busy) return;
        var name = nameBox.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            RflStatus.Text = App.Tr("Rfl.NeedName");
            return;
        }
        int? age = null;
        if (!string.IsNullOrWhiteSpace(ageBox.Text))
        {
            if (!int.TryParse(ageBox.Text.Trim(), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                || parsed is < 0 or > 199)
            {
                RflStatus.Text = App.Tr("Rfl.NeedAge");
                return;
            }
            age = parsed;
        }
        var gender = (genderBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "X";
        var loc = locBox.Text?.Trim() ?? "";
        if (App.Services.Hub.CurrentEgress == EgressPath.None)
        {
            RflStatus.Text = App.Tr("Lists.Egress.NoneHint");
            return;
        }

        // If the typed path is invalid, only the status text changes and the add still goes ahead
        // with the previously stored CoveragePath.
        SaveCoveragePath();
        _busy = true;
        try
        {
            await App.Services.Hub.Rfl.AddLocalAsync(status, name, age, gender, loc,
                eventId: App.Services.Hub.Rfl.SelectedEventId);
            // Inputs are cleared only after a successful add; the gender choice is kept for the
            // next entry.
            nameBox.Text = "";
            ageBox.Text = "";
            locBox.Text = "";
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            // On failure the typed values stay in place so the entry can be retried.
            RflStatus.Text = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private async void CreateEvent_Click(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var name = EventName.Text?.Trim() ?? "";
        if (name.Length == 0)
        {
            RflStatus.Text = App.Tr("Rfl.Event.NeedName");
            return;
        }
        _busy = true;
        try
        {
            SaveCoveragePath();
            var ev = await App.Services.Hub.Rfl.CreateEventAsync(
                name, EventDate.Text?.Trim() ?? "", EventPlace.Text?.Trim() ?? "");
            EventName.Text = "";
            EventDate.Text = "";
            EventPlace.Text = "";
            RflStatus.Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                App.Tr("Rfl.Event.Created"), ev.Name);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            RflStatus.Text = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private void EventBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingEvents) return;
        if (EventBox.SelectedItem is not RflEventItem item) return;
        App.Services.Hub.Rfl.SelectedEventId = item.EventId;
        // Changing the event reloads only the rows, because the event list itself did not change.
        ReloadRegistryAsync();
    }

    private async Task ReloadAsync()
    {
        await ReloadEventsAsync();
        await ReloadRegistryAsync();
    }

    private async Task ReloadEventsAsync()
    {
        IReadOnlyList<RflEvent> events;
        try
        {
            events = await App.Services.Hub.Rfl.ListEventsAsync();
        }
        catch (Exception ex)
        {
            RflStatus.Text = ex.Message;
            return;
        }

        var selected = App.Services.Hub.Rfl.SelectedEventId;
        _loadingEvents = true;
        try
        {
            var items = events.Select(e => new RflEventItem(e)).ToList();
            EventBox.ItemsSource = items;
            // Restores the previous selection by case-insensitive id and otherwise falls back to
            // the first event; with no events the selection is null and SelectedEventId keeps its
            // old value.
            EventBox.SelectedItem = items.FirstOrDefault(i => i.EventId.Equals(selected,
                    StringComparison.OrdinalIgnoreCase))
                ?? items.FirstOrDefault();
            if (EventBox.SelectedItem is RflEventItem itm)
                App.Services.Hub.Rfl.SelectedEventId = itm.EventId;
        }
        finally
        {
            _loadingEvents = false;
        }
    }

    private void RflPath_LostFocus(object? sender, RoutedEventArgs e)
    {
        SaveCoveragePath();
    }

    private void RefreshPathUi()
    {
        // Modem types that force a direct RF path disable manual path entry and show a hint, and
        // SaveCoveragePath skips saving for them.
        var vara = VaraModem.ForcesDirectRfPath(App.Services.Hub.Settings.Get("tnc.type"));
        if (RflPathBox is not null) RflPathBox.IsEnabled = !vara;
        if (RflPathHint is not null)
            RflPathHint.Text = vara ? App.Tr("Rfl.Path.VaraHf") : "";
    }

    private void SaveCoveragePath()
    {
        if (VaraModem.ForcesDirectRfPath(App.Services.Hub.Settings.Get("tnc.type")))
            return;
        try
        {
            // NormalizeManualPath signals bad input with ArgumentException; on success the
            // normalized text goes to both the service and the box, so the user sees the stored
            // form.
            var normalized = DirectMessageRoute.NormalizeManualPath(RflPathBox.Text);
            App.Services.Hub.Rfl.CoveragePath = normalized;
            RflPathBox.Text = normalized;
        }
        catch (ArgumentException)
        {
            RflStatus.Text = App.Tr("Rfl.Path.Invalid");
        }
    }

    private async Task ReloadRegistryAsync()
    {
        IReadOnlyList<RflRegistry> all;
        try
        {
            all = await App.Services.Hub.Rfl.ListByEventAsync(App.Services.Hub.Rfl.SelectedEventId);
        }
        catch (Exception ex)
        {
            RflStatus.Text = ex.Message;
            return;
        }
        // A failed query returns before this point, so the grid keeps its last rows instead of
        // going empty.
        _rows.Clear();
        foreach (var r in all) _rows.Add(new RflGridRow(r));
    }
}
