/*
 * An Avalonia control for choosing a destination callsign, either typed or picked from a list
 * built from saved contacts and recently heard stations, with the own station call passed in as
 * well. Typing filters that list into a popup, the arrow keys move the highlight, and Enter, Tab,
 * a left click, leaving the field or the add dialog commits a callsign, which is normalized and
 * written back into the box. The handlers share three pieces of state: the matched item `_picked`,
 * the `_committing` flag that mutes text-change handling while code writes the box, and the
 * `_holdClosed` flag that keeps the popup shut after a commit. The list reloads on focus, on add,
 * and on contact-service change events, which are marshalled to the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AprsControl.Data.Repositories;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

/// Callsign field with contact suggestions; + opens the Add Contact dialog.
public partial class PeerContactPicker : UserControl
{
    /// <summary>
    /// Full choice list, replaced on each reload; `_visible` below is the filtered subset bound to
    /// SuggestList, so list indices refer to it.
    /// </summary>
    private List<ContactPickerItem> _items = new();
    private List<ContactPickerItem> _visible = new();
    /// <summary>
    /// The item whose text is shown or that the text matches exactly; null while the text is
    /// free-typed.
    /// </summary>
    private ContactPickerItem? _picked;
    /// <summary>
    /// True only while SetDestination writes SearchBox.Text, so TextChanged ignores that
    /// programmatic edit.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// Set by every commit; it stops GotFocus and RefreshSuggestions from reopening the popup until
    /// the user edits the text or presses Down, and it tells the deferred LostFocus work that a
    /// click already committed.
    /// </summary>
    private bool _holdClosed;

    public PeerContactPicker()
    {
        InitializeComponent();
        SuggestPopup.PlacementTarget = SearchBox;
        // Tunnel routing lets this handler see the press on its way down, before the list's items
        // act on it.
        SuggestList.AddHandler(PointerPressedEvent, SuggestList_PointerPressed, RoutingStrategies.Tunnel);
        Loaded += (_, _) =>
        {
            if (Contacts is { } c)
            {
                c.ContactsChanged += OnContactsChanged;
                ReloadContacts();
            }
        };
        // Unsubscribing on unload keeps the service from holding a handler for a detached control.
        Unloaded += (_, _) =>
        {
            if (Contacts is { } c)
                c.ContactsChanged -= OnContactsChanged;
        };
    }

    public event EventHandler<RoutedEventArgs>? DestinationChanged;

    /// Resolved destination: highlighted suggestion, else typed text.
    public string Callsign
    {
        get => ContactService.ResolvePickerDestination(_picked?.Callsign, SearchBox.Text);
        set => SetDestination(value);
    }

    private static ContactService? Contacts => App.Services?.Hub?.Contacts;

    /// <summary>
    /// ReloadContacts touches controls, so the work is posted to the UI thread whatever thread
    /// raised the event.
    /// </summary>
    private void OnContactsChanged() =>
        Dispatcher.UIThread.Post(ReloadContacts);

    public void ReloadContacts()
    {
        // Captured before _items is replaced so the current destination can be matched again
        // against the new list.
        var keep = Callsign;
        var own = App.Services?.Hub?.Settings.Get("station.call", "");
        var heard = App.Services?.Hub?.Heard.ListRecent(80).Select(s => s.Callsign)
                    ?? Array.Empty<string>();
        var contacts = Contacts?.List() ?? Array.Empty<ContactRow>();
        _items = ContactService.BuildDestinationChoices(contacts, heard, own)
            .Select(row => new ContactPickerItem { Callsign = row.Callsign, DisplayName = row.Name })
            .ToList();
        // SetDestination re-matches the kept call, picking up a changed display name, and closes
        // the popup.
        if (!string.IsNullOrEmpty(keep)) SetDestination(keep);
        else RefreshSuggestions(open: false);
    }

    private void SetDestination(string callsign)
    {
        var call = ContactService.NormalizeDestination(callsign) ?? "";
        // Case-insensitive lookup; a call missing from the list leaves _picked null and shows the
        // normalized text alone.
        _picked = string.IsNullOrEmpty(call)
            ? null
            : _items.FirstOrDefault(i => i.Callsign.Equals(call, StringComparison.OrdinalIgnoreCase));
        // The finally resets the flag even if writing the text throws.
        _committing = true;
        try
        {
            SearchBox.Text = _picked?.ToString() ?? call;
            CloseSuggestions();
        }
        finally { _committing = false; }
    }

    private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_committing) return;
        var text = SearchBox.Text ?? "";
        // Text still equal to the picked item's display form or its bare callsign keeps the pick
        // and only refreshes with the popup closed.
        if (_picked is not null
            && (text.Equals(_picked.ToString(), StringComparison.OrdinalIgnoreCase)
                || text.Equals(_picked.Callsign, StringComparison.OrdinalIgnoreCase)))
        {
            RefreshSuggestions(open: false);
            return;
        }

        // Any other edit drops the pick and clears the hold; the popup opens only if the box has
        // focus.
        _picked = null;
        _holdClosed = false;
        RefreshSuggestions(open: SearchBox.IsFocused);
        // An exact single match has already raised DestinationChanged inside RefreshSuggestions.
        if (_picked is null) DestinationChanged?.Invoke(this, new RoutedEventArgs());
    }

    private void SearchBox_GotFocus(object? sender, GotFocusEventArgs e)
    {
        // Focus coming back right after a commit must not reload the list and reopen the popup.
        if (_holdClosed) return;
        ReloadContacts();
        RefreshSuggestions(open: true);
    }

    private void SearchBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Deferred at Input priority so a pending suggestion click runs first; if focus has
        // returned to the box, nothing is done.
        Dispatcher.UIThread.Post(() =>
        {
            if (SearchBox.IsKeyboardFocusWithin) return;
            CloseSuggestions();
            if (_holdClosed) return;            // suggestion click — already committed
            CommitTyped();
            DestinationChanged?.Invoke(this, e);
        }, DispatcherPriority.Input);
    }

    private void SearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseSuggestions();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Down)
        {
            _holdClosed = false;
            RefreshSuggestions(open: true);
            if (_visible.Count == 0) return;
            // With no highlight, Down selects row 0; otherwise it moves one row, clamped at the
            // end, so with 3 rows index 2 stays 2.
            SuggestList.SelectedIndex = SuggestList.SelectedIndex < 0 ? 0
                : Math.Min(SuggestList.SelectedIndex + 1, _visible.Count - 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Up && SuggestPopup.IsOpen && _visible.Count > 0)
        {
            SuggestList.SelectedIndex = SuggestList.SelectedIndex <= 0 ? 0 : SuggestList.SelectedIndex - 1;
            e.Handled = true;
        }
        else if (e.Key is Key.Enter or Key.Tab)
        {
            var highlighted = (SuggestList.SelectedItem as ContactPickerItem)?.Callsign;
            var visibleCalls = _visible.Select(i => i.Callsign).ToList();
            var resolved = ContactService.ResolvePickerEnter(highlighted, SearchBox.Text, visibleCalls);
            // An empty resolution commits nothing and leaves the key unhandled.
            if (string.IsNullOrEmpty(resolved)) return;
            CommitCallsign(resolved);
            DestinationChanged?.Invoke(this, e);
            // Only Tab is marked handled, which keeps Avalonia from moving focus; Enter continues
            // to parent handlers.
            e.Handled = e.Key == Key.Tab;
        }
    }

    private void SuggestList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(SuggestList).Properties.IsLeftButtonPressed) return;
        AcceptSuggestion(e.Source as Control, e);
    }

    private void SuggestList_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        AcceptSuggestion(e.Source as Control, e);
    }

    private void AcceptSuggestion(Control? source, RoutedEventArgs e)
    {
        var picked = FindItem(source);
        if (picked is null) return;
        CommitPicked(picked);
        DestinationChanged?.Invoke(this, e);
        e.Handled = true;
    }

    private static ContactPickerItem? FindItem(Control? start)
    {
        // Walks up from the hit element to the first control bound to an item; clicks on list
        // chrome find none and are ignored.
        for (var c = start; c is not null; c = c.GetVisualParent<Control>())
            if (c.DataContext is ContactPickerItem item)
                return item;
        return null;
    }

    /// Resolve whatever is typed.
    public void CommitPendingDestination()
    {
        // Unlike the focus-loss path, this raises no DestinationChanged.
        CloseSuggestions();
        CommitTyped();
    }

    private void CommitTyped()
    {
        var call = ContactService.ResolvePickerDestination(_picked?.Callsign, SearchBox.Text);
        if (string.IsNullOrEmpty(call)) return;
        CommitCallsign(call);
    }

    private void CommitPicked(ContactPickerItem item) => CommitCallsign(item.Callsign);

    private void CommitCallsign(string callsign)
    {
        var call = ContactService.NormalizeDestination(callsign);
        // The hold is set before SetDestination so the popup stays shut through the resulting
        // refreshes.
        if (string.IsNullOrEmpty(call)) return;
        _holdClosed = true;
        SetDestination(call);
    }

    private void RefreshSuggestions(bool open)
    {
        // Raw text is the fallback query when normalization yields null.
        var query = ContactService.NormalizeDestination(SearchBox.Text) ?? SearchBox.Text;
        _visible = _items.Where(i => ContactService.MatchesQuery(i.Callsign, i.DisplayName, query)).ToList();
        SuggestList.ItemsSource = _visible;
        var typed = ContactService.NormalizeDestination(SearchBox.Text) ?? "";
        // An exact match means a single visible row whose callsign equals the normalized text,
        // such as a full callsign typed for one contact.
        var exact = _visible.Count == 1 && _visible[0].Callsign.Equals(typed, StringComparison.OrdinalIgnoreCase);
        // A lone row is highlighted; otherwise an earlier highlight survives only if that item is
        // still visible.
        if (_visible.Count == 1)
            SuggestList.SelectedItem = _visible[0];
        else if (SuggestList.SelectedItem is not ContactPickerItem sel || !_visible.Contains(sel))
            SuggestList.SelectedItem = null;

        // The event fires only when the exact match selects a different item, so refreshing the
        // same text does not raise it again.
        var pickedChanged = exact && !ReferenceEquals(_picked, _visible[0]);
        if (exact) _picked = _visible[0];

        var wantOpen = open && !_holdClosed && !_committing && _visible.Count > 0 && !exact;
        SuggestPopup.IsOpen = wantOpen;
        if (wantOpen)
            SuggestBorder.MinWidth = Math.Max(SearchBox.Bounds.Width, 160);
        // The highlight is cleared when the popup is closed so Enter resolves from the text, not
        // from a hidden row.
        if (!wantOpen) SuggestList.SelectedItem = null;

        if (pickedChanged)
            DestinationChanged?.Invoke(this, new RoutedEventArgs());
    }

    private void CloseSuggestions()
    {
        SuggestPopup.IsOpen = false;
        SuggestList.SelectedItem = null;
        // Emptied so Enter or Tab after closing sees no visible rows.
        _visible = new List<ContactPickerItem>();
    }

    private async void AddContact_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog needs an owner Window; under any other top level the click does nothing.
        if (TopLevel.GetTopLevel(this) is not Window win) return;
        var saved = await ContactEditDialog.ShowAsync(win, null);
        if (string.IsNullOrEmpty(saved)) return;
        // Reloading first puts the new contact in _items, so the commit can match it with its
        // display name.
        ReloadContacts();
        CommitCallsign(saved);
        DestinationChanged?.Invoke(this, e);
    }
}
