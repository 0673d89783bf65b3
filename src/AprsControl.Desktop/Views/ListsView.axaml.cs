/*
 * Drives the radiogram (ICS-213) mailbox and compose pane. It fills an Inbox or Sent list from the
 * pack repository and shows a selected pack, or starts a fresh draft with ApplyIcs(..., true). It
 * also keeps the transfer, route and egress status text current. Hub events are posted onto the UI
 * thread, and file-received and unread events are ignored while _liveHost is false.
 * _loadingMailbox suppresses the list's selection handler while code changes the selection itself.
 * CaptureSession and ApplySession copy the pane's visible state out to a record and rebuild it
 * from one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using AprsControl.Core.Docs;
using AprsControl.Core.Emergency;
using AprsControl.Data.Repositories;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class ListsView : UserControl
{
    /// <summary>
    /// Document attached to the current draft; null when there is none, and reset whenever a new
    /// draft or a stored pack is opened.
    /// </summary>
    private TacticalBundleAttachment? _icsDoc;
    /// <summary>
    /// Folder passed to Packs.ListMailbox: "in" for Inbox, "out" for Sent.
    /// </summary>
    private string _mailboxFolder = "in";
    /// <summary>
    /// True while the list is rebuilt or cleared by code, so MailboxList_SelectionChanged does not
    /// reopen a row.
    /// </summary>
    private bool _loadingMailbox;
    private bool _loadingIcsRoute;
    private bool _icsReadOnly;
    /// <summary>
    /// Pack row currently displayed; null while composing or right after switching folders.
    /// </summary>
    private TacticalPackRow? _openPack;
    /// <summary>
    /// When false, file-received and unread events are ignored; transfer status still shows if a
    /// send status window is open.
    /// </summary>
    private bool _liveHost = true;
    private bool _floating;
    private bool _sendingIcs;
    /// <summary>
    /// When non-null, each non-empty, non-idle transfer status line is also appended to this
    /// window.
    /// </summary>
    private IcsSendStatusWindow? _sendStatus;

    public ListsView()
    {
        InitializeComponent();
        // Hub callbacks are posted to the UI thread before any control is touched.
        App.Services.Hub.Files.FileReceived += (f, file) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_liveHost) OnFileReceived(f, file);
        });
        App.Services.Hub.Files.Status += s => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (_liveHost || _sendStatus is not null) SetTransferStatus(s); });
        IcsToBox.DestinationChanged += IcsTo_Changed;
        // Starts on an empty draft, then loads the Inbox list; _mailboxFolder is "in" at this
        // point.
        NewRadiogramCompose();
        ReloadMailbox();
        RefreshDockButton();
        App.Services.Hub.Ics213.UnreadChanged += () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (!_liveHost) return;
                ReloadMailbox();
                RefreshMailboxUnreadChrome();
            });
        // A radio status change can change both the egress path and the route text, so both are
        // recomputed.
        App.Services.Hub.RadioStatusChanged += _ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            RefreshEgressStatus();
            RefreshIcsRoute();
        });
        App.Services.Hub.EgressChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshEgressStatus);
        // Recomputed again once loaded, because RefreshEgressStatus does nothing while
        // EgressStatus is still null.
        Loaded += (_, _) => RefreshEgressStatus();
        RefreshEgressStatus();
    }

    /// <summary>
    /// Uses the peer-specific egress when the To callsign is on the internet lane, otherwise the
    /// hub's current egress, and appends one hint. For example, with RfDirect and APRS-IS disabled
    /// the text becomes the status plus the APRS-IS-off hint. The digipeater label is hidden for
    /// internet peers.
    /// </summary>
    private void RefreshEgressStatus()
    {
        if (EgressStatus is null) return;
        var peer = CallFrom(IcsToBox);
        var peerInternet = IcsPeerUsesInternetLane(peer);
        var egress = peerInternet
            ? App.Services.Hub.Chat.PeekEgressForPeer(peer)
            : App.Services.Hub.CurrentEgress;
        var status = string.Format(CultureInfo.CurrentCulture, App.Tr("Lists.Egress.Status"),
            App.Tr(EgressCapacity.LocalizationKey(egress)));
        EgressStatus.Text = peerInternet
            ? status + " · " + App.Tr("Lists.Egress.PeerInternetOnly")
            : egress switch
            {
                EgressPath.RfDigi => status + " · " + App.Tr("Lists.Egress.DigisRfOnly"),
                EgressPath.AprsIs => status + " · " + App.Tr("Lists.Egress.AprsIsNoDigis"),
                EgressPath.RfDirect when !App.Services.Hub.AprsIsEnabled =>
                    status + " · " + App.Tr("Lists.Egress.AprsIsOffHint"),
                _ => status,
            };
        if (IcsDigisLabel is not null)
            IcsDigisLabel.IsVisible = !peerInternet;
    }

    /// <summary>Internet radiogram lane for this callsign only — does not change who is the selected chat friend.</summary>
    private static bool IcsPeerUsesInternetLane(string peer) =>
        !string.IsNullOrEmpty(peer)
        && ContactService.IsValidCallsign(peer)
        && App.Services.Hub.Chat.PeerHeardOnInternet(peer)
        && App.Services.Hub.AprsIsVerified;

    /// <summary>
    /// Null counts as empty. Empty or idle text clears and hides the label and is not logged to the
    /// status window. The label also stays hidden while tab 1 is selected, and stays visible if the
    /// tab control is missing.
    /// </summary>
    private void SetTransferStatus(string text)
    {
        var full = text ?? "";
        if (_sendStatus is not null && !string.IsNullOrWhiteSpace(full) && full != App.Tr("Lists.Send.StatusIdle"))
            _sendStatus.AppendStatus(full);
        if (TransferStatus == null) return;
        var hideOnLog = string.IsNullOrWhiteSpace(full) || full == App.Tr("Lists.Send.StatusIdle");
        TransferStatus.Text = hideOnLog ? "" : full;
        TransferStatus.IsVisible = !hideOnLog && EmergencyTabs?.SelectedIndex != 1;
    }

    /// <summary>
    /// Re-applies the rule that transfer status is hidden on tab 1 and whenever its text is blank.
    /// </summary>
    private void EmergencyTabs_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (TransferStatus == null || EmergencyTabs == null) return;
        TransferStatus.IsVisible = EmergencyTabs.SelectedIndex != 1
            && !string.IsNullOrWhiteSpace(TransferStatus.Text);
    }

    /// <summary>
    /// The "need a peer" prompt is treated like empty text and hides the route label rather than
    /// showing it.
    /// </summary>
    private void SetIcsRouteStatus(string text)
    {
        if (IcsRouteStatus == null) return;
        var t = text ?? "";
        var needPeerOnly = string.IsNullOrWhiteSpace(t) || t == App.Tr("Lists.Forms.RouteNeedPeer");
        IcsRouteStatus.Text = needPeerOnly ? "" : t;
        IcsRouteStatus.IsVisible = !needPeerOnly;
    }

    /// <summary>
    /// Refreshes the label first, then fails only when the hub's current egress is None; a per-peer
    /// internet egress is not consulted here.
    /// </summary>
    private bool RequireEgress()
    {
        RefreshEgressStatus();
        if (App.Services.Hub.CurrentEgress != EgressPath.None)
            return true;
        SetTransferStatus(App.Tr("Lists.Egress.NoneHint"));
        return false;
    }

    public void SyncActiveTable() { }

    public void ReloadDocs() => ReloadMailbox();

    public void SetFloating(bool floating)
    {
        _floating = floating;
        RefreshDockButton();
    }

    public void SetLiveHost(bool live)
    {
        _liveHost = live;
    }

    /// <summary>
    /// Composing is the inverse of _icsReadOnly. Most text is trimmed, but Body and Reply are kept
    /// exactly as typed. TabIndex falls back to 0 when the tab control is absent.
    /// </summary>
    public EmergencySessionState CaptureSession() =>
        new(
            MailboxFolder: _mailboxFolder,
            SelectedPackId: _openPack?.PackId,
            Composing: !_icsReadOnly,
            FormCode: IcsCode.Text?.Trim() ?? "",
            Incident: IcsIncident.Text?.Trim() ?? "",
            To: CallFrom(IcsToBox) ?? "",
            From: IcsFrom.Text?.Trim() ?? "",
            Subject: IcsSubject.Text?.Trim() ?? "",
            Body: IcsMessage.Text ?? "",
            Reply: IcsReply.Text ?? "",
            Approved: IcsApproved.Text?.Trim() ?? "",
            DocumentFileName: _icsDoc?.FileName,
            DocumentContent: _icsDoc?.Content,
            TabIndex: EmergencyTabs?.SelectedIndex ?? 0);

    /// <summary>
    /// Works on a copy from EmergencyDocking.CopySession. The tab index is clamped to the last tab
    /// (a saved 3 with two tabs gives 1), and negative values are skipped. A document is restored
    /// only when it has both a name and non-empty content.
    /// </summary>
    public void ApplySession(EmergencySessionState state)
    {
        var s = EmergencyDocking.CopySession(state);
        if (EmergencyTabs is not null && s.TabIndex >= 0)
            EmergencyTabs.SelectedIndex = Math.Min(s.TabIndex, EmergencyTabs.ItemCount - 1);

        TacticalBundleAttachment? doc = null;
        if (!string.IsNullOrWhiteSpace(s.DocumentFileName) && s.DocumentContent is { Length: > 0 })
            doc = new TacticalBundleAttachment(s.DocumentFileName, s.DocumentContent);

        // A draft is restored with only the folder remembered; the list itself is not reloaded on
        // this path.
        if (s.Composing)
        {
            _mailboxFolder = string.IsNullOrWhiteSpace(s.MailboxFolder) ? "in" : s.MailboxFolder;
            BeginComposeFrom(s.ToForm(), doc);
            return;
        }

        var folder = string.IsNullOrWhiteSpace(s.MailboxFolder) ? "in" : s.MailboxFolder;
        OpenMailboxFolder(folder);
        if (string.IsNullOrWhiteSpace(s.SelectedPackId))
            return;

        // Reselects the saved pack if it is still in the folder. If the repository no longer
        // returns the row, the item stays selected but nothing is displayed.
        foreach (RadiogramMailboxItem item in MailboxList.Items)
        {
            if (item.PackId != s.SelectedPackId)
                continue;
            MailboxList.SelectedItem = item;
            var row = App.Services.Hub.Packs.Get(item.PackId);
            if (row == null)
                break;
            ShowMailboxRow(row);
            return;
        }
    }

    /// <summary>
    /// The button names the action available: "Dock" while floating, "Undock" while docked.
    /// </summary>
    public void RefreshDockButton()
    {
        if (EmergencyDockBtn == null) return;
        EmergencyDockBtn.Content = App.Tr(_floating ? "Shell.Dock" : "Shell.Undock");
        ToolTip.SetTip(EmergencyDockBtn, App.Tr(_floating ? "Shell.Dock.ToolTip" : "Shell.Undock.ToolTip"));
    }

    private void EmergencyDock_Click(object? sender, RoutedEventArgs e) => MainWindow.Current?.ToggleEmergencyDock();

    public void OpenRflTab()
    {
        if (EmergencyTabs != null) EmergencyTabs.SelectedIndex = 1;
    }

    private static string? CallFrom(PeerContactPicker box) => box.Callsign;

    /// <summary>
    /// Leaves peer as an empty string when no callsign is picked, and shows the need-peer status
    /// when the callsign is invalid.
    /// </summary>
    private bool RequirePeer(PeerContactPicker box, out string peer)
    {
        peer = CallFrom(box) ?? "";
        if (ContactService.IsValidCallsign(peer))
            return true;
        SetTransferStatus(App.Tr("Lists.Send.NeedPeer"));
        return false;
    }

    /// <summary>
    /// Reads the whole picked file into memory. Only building the attachment and EnsureDocumentFits
    /// are inside the try, so a size rejection shows its message and leaves the previous _icsDoc
    /// unchanged. An unnamed file becomes "document.bin".
    /// </summary>
    private async void AttachIcsDocument_Click(object? sender, RoutedEventArgs e)
    {
        if (_icsReadOnly) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;
        var picked = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = App.Tr("Lists.Forms.AttachDocument"),
            AllowMultiple = false,
        });
        if (picked.Count == 0) return;
        await using var stream = await picked[0].OpenReadAsync();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        try
        {
            var doc = new TacticalBundleAttachment(picked[0].Name ?? "document.bin", ms.ToArray());
            TacticalBundle.EnsureDocumentFits(doc);
            _icsDoc = doc;
            RefreshIcsAttachments();
            SetTransferStatus(string.Format(CultureInfo.CurrentCulture, App.Tr("Lists.Forms.DocumentReady"),
                doc.FileName, doc.Content.Length, 3072));
        }
        catch (Exception ex)
        {
            SetTransferStatus(ex.Message);
        }
    }

    private void ClearIcsDocument_Click(object? sender, RoutedEventArgs e)
    {
        if (_icsReadOnly) return;
        _icsDoc = null;
        RefreshIcsAttachments();
    }

    /// <summary>
    /// Only the four pack kinds refresh the mailbox; any other received file kind is ignored here.
    /// </summary>
    private void OnFileReceived(string fromCall, TacticalFile file)
    {
        if (file.Kind is "ics213" or "radiogram"
            or "icspack" or "rgpack")
        {
            SetTransferStatus(App.Tr("Lists.Forms.PackReceived"));
            ReloadMailbox();
            RefreshMailboxUnreadChrome();
        }
    }

    /// <summary>
    /// Switches to tab 0 and the Inbox. The pack is opened only if its id appears in the reloaded
    /// list; otherwise the Inbox is just shown.
    /// </summary>
    public void OpenRadiogramInbox(string? packId = null)
    {
        if (EmergencyTabs != null) EmergencyTabs.SelectedIndex = 0;
        OpenMailboxFolder("in");
        if (string.IsNullOrWhiteSpace(packId)) return;
        foreach (RadiogramMailboxItem item in MailboxList.Items)
        {
            if (item.PackId != packId) continue;
            MailboxList.SelectedItem = item;
            var row = App.Services.Hub.Packs.Get(packId);
            if (row != null) ShowMailboxRow(row);
            return;
        }
    }

    /// <summary>
    /// Writes photos first, then documents, and returns their relative paths in that order;
    /// Path.GetFileName drops any directory part carried in the pack's names.
    /// </summary>
    private List<string> PersistPackFiles(string packId, TacticalBundleContents pack)
    {
        var stored = new List<string>();
        foreach (var p in pack.Photos)
            stored.Add(WriteInboxFile(packId, Path.GetFileName(p.FileName), p.Jpeg));
        foreach (var d in pack.Documents)
            stored.Add(WriteInboxFile(packId, Path.GetFileName(d.FileName), d.Content));
        return stored;
    }

    /// <summary>
    /// Stores the file at InboxDir/packs/&lt;packId&gt;/&lt;fileName&gt;, replacing any existing
    /// file, and returns the relative path with forward slashes (for example "packs/p1/a.jpg").
    /// RefreshIcsAttachments converts it back to the platform separator.
    /// </summary>
    private string WriteInboxFile(string packId, string fileName, byte[] bytes)
    {
        var rel = Path.Combine("packs", packId, fileName);
        var dir = Path.Combine(App.Services.Hub.Files.InboxDir, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dir)!);
        File.WriteAllBytes(dir, bytes);
        return rel.Replace('\\', '/');
    }

    /// <summary>Reload Inbox/Sent rows from the pack repository; restores selection by pack id.</summary>
    private void ReloadMailbox(string? selectId = null)
    {
        // The guard is reset in finally, so a failing repository call cannot leave selection
        // handling switched off.
        _loadingMailbox = true;
        try
        {
            // An explicit id wins; otherwise the current selection's id is kept so a reload does
            // not lose the user's place.
            selectId ??= (MailboxList.SelectedItem as RadiogramMailboxItem)?.PackId;
            MailboxList.Items.Clear();
            RadiogramMailboxItem? restore = null;
            foreach (var row in App.Services.Hub.Packs.ListMailbox(_mailboxFolder))
            {
                var item = RadiogramMailboxItem.From(row);
                MailboxList.Items.Add(item);
                if (selectId != null && item.PackId == selectId)
                    restore = item;
            }
            // Null when the id is not in the new list, which clears the selection.
            MailboxList.SelectedItem = restore;
            HighlightMailboxFolder();
            RefreshMailboxUnreadChrome();
        }
        finally
        {
            _loadingMailbox = false;
        }
    }

    private void MailboxInbox_Click(object? sender, RoutedEventArgs e) => OpenMailboxFolder("in");

    private void MailboxSent_Click(object? sender, RoutedEventArgs e) => OpenMailboxFolder("out");

    /// <summary>
    /// Clears _openPack before reloading. A selection survives a folder switch only if the same
    /// pack id exists in the new folder; otherwise transfer status is cleared.
    /// </summary>
    private void OpenMailboxFolder(string direction)
    {
        _mailboxFolder = direction;
        _openPack = null;
        HighlightMailboxFolder();
        ReloadMailbox();
        if (MailboxList.SelectedItem is RadiogramMailboxItem item)
        {
            var row = App.Services.Hub.Packs.Get(item.PackId);
            if (row != null) { ShowMailboxRow(row); return; }
        }
        SetTransferStatus("");
    }

    /// <summary>
    /// "New" is highlighted only while composing with no list item selected; otherwise the current
    /// folder's button is.
    /// </summary>
    private void HighlightMailboxFolder()
    {
        var newSelected = !_icsReadOnly && MailboxList.SelectedItem is null;
        StyleFolderButton(MailboxInboxBtn, !newSelected && _mailboxFolder == "in");
        StyleFolderButton(MailboxSentBtn, !newSelected && _mailboxFolder == "out");
        StyleFolderButton(MailboxNewBtn, newSelected);
    }

    private void RefreshMailboxUnreadChrome()
    {
        var unread = App.Services.Hub.Ics213.UnreadCount;
        if (MailboxInboxBtn == null) return;
        // With three unread packs the Inbox button uses the unread format with 3; with zero it
        // shows the plain label.
        MailboxInboxBtn.Content = unread > 0
            ? string.Format(CultureInfo.CurrentCulture, App.Tr("Lists.Mailbox.InboxUnread"), unread)
            : App.Tr("Lists.Mailbox.Inbox");
    }

    /// <summary>
    /// Both classes are removed first, so exactly one of primary or secondary remains.
    /// </summary>
    private static void StyleFolderButton(Button? button, bool active)
    {
        if (button is null) return;
        button.Classes.Remove("primary");
        button.Classes.Remove("secondary");
        button.Classes.Add(active ? "primary" : "secondary");
    }

    private void MailboxList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by code during reloads and clears.
        if (_loadingMailbox) return;
        if (MailboxList.SelectedItem is not RadiogramMailboxItem item) return;
        var row = App.Services.Hub.Packs.Get(item.PackId);
        if (row == null) return;
        ShowMailboxRow(row);
    }

    private void NewRadiogram_Click(object? sender, RoutedEventArgs e) => NewRadiogramCompose();

    /// <summary>
    /// The selection is cleared under the guard so the handler does not reopen the previous pack.
    /// The new form gets a fresh code and the station callsign, or "NOCALL" when none is stored.
    /// </summary>
    private void NewRadiogramCompose()
    {
        _openPack = null;
        _loadingMailbox = true;
        MailboxList.SelectedItem = null;
        _loadingMailbox = false;
        _icsDoc = null;
        ApplyIcs(new Ics213Form
        {
            Code = Ics213Form.NewCode(),
            From = App.Services.Hub.Settings.Get("station.call", "NOCALL"),
        }, true);
        IcsToBox.Callsign = "";
        RefreshIcsRoute();
        HighlightMailboxFolder();
        SetTransferStatus("");
    }

    /// <summary>
    /// Gives the draft the callsign that onboarding stored after the draft was made; a From other
    /// than <paramref name="oldCall"/> was typed by the user and stays.
    /// </summary>
    public void RenewDraftFrom(string oldCall)
    {
        // Skipped while viewing a stored pack; the preview text is regenerated so it matches the
        // new From.
        if (_icsReadOnly || IcsFrom.Text != oldCall) return;
        IcsFrom.Text = App.Services.Hub.Settings.Get("station.call", "NOCALL");
        IcsPreview.Text = ReadIcs213().ExportPlainText();
    }

    /// <summary>
    /// Opening an inbound pack with unread count above zero marks it read; the direction match
    /// ignores case. The pack id fills in a missing form code, and the row's peer fills in a
    /// missing To.
    /// </summary>
    private void ShowMailboxRow(TacticalPackRow row)
    {
        _openPack = row;
        if (row.Direction.Equals("in", StringComparison.OrdinalIgnoreCase)
            && row.Unread > 0)
            App.Services.Hub.Ics213.MarkRead(row.PackId);
        var form = Ics213Form.ImportMailboxCsv(row.Csv);
        if (string.IsNullOrWhiteSpace(form.Code))
            form.Code = row.PackId;
        ApplyIcs(form, false);
        IcsToBox.Callsign = string.IsNullOrEmpty(form.To) ? row.Peer : form.To;
        // Cleared so the attachment area lists the pack's stored files instead of a leftover draft
        // document.
        _icsDoc = null;
        RefreshIcsAttachments(row.PhotoNames);
        RefreshIcsRoute();
        HighlightMailboxFolder();
    }

    /// <summary>
    /// The bitmap is decoded while the stream is open and shown at most 120×90, scaled uniformly.
    /// </summary>
    private static Control MakeThumb(byte[] jpeg)
    {
        using var ms = new MemoryStream(jpeg);
        return new Image
        {
            Source = new Bitmap(ms),
            MaxWidth = 120,
            MaxHeight = 90,
            Stretch = Avalonia.Media.Stretch.Uniform,
            Margin = new Avalonia.Thickness(0, 0, 8, 8),
        };
    }

    /// <summary>
    /// Only stored .jpg and .jpeg files that still exist become thumbnails. A draft document's
    /// label takes precedence; otherwise non-JPEG stored names are listed by file name. For
    /// example, "packs/p1/a.jpg" and "packs/p1/plan.pdf" give one thumbnail and the label
    /// "plan.pdf".
    /// </summary>
    private void RefreshIcsAttachments(IReadOnlyList<string>? storedNames = null)
    {
        IcsPhotoHost.Children.Clear();
        if (storedNames != null)
        {
            foreach (var name in storedNames)
            {
                var full = Path.Combine(App.Services.Hub.Files.InboxDir,
                    name.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(full)) continue;
                var bytes = File.ReadAllBytes(full);
                if (name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    IcsPhotoHost.Children.Add(MakeThumb(bytes));
            }
        }
        if (_icsDoc != null)
        {
            IcsDocLabel.Text = string.Format(CultureInfo.CurrentCulture, App.Tr("Lists.Forms.DocumentReady"),
                _icsDoc.FileName, _icsDoc.Content.Length, 3072);
            return;
        }
        if (storedNames != null)
        {
            var docs = storedNames
                .Where(n => !n.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                         && !n.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                .ToList();
            IcsDocLabel.Text = docs.Count == 0 ? "" : string.Join(", ", docs.Select(Path.GetFileName));
        }
        else
            IcsDocLabel.Text = "";
    }

}
