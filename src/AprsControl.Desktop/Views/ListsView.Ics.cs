/*
 * Runs the ICS-213 compose and view panel of the lists view. It fills the form controls from a
 * form, reads them back, validates the result and sends it. It also starts a reply, forward or
 * resend from the open mailbox pack, and it keeps the per-peer RF route controls in step with the
 * chat service. ApplyIcs and BeginComposeFrom load a form into compose or read-only mode.
 * SendIcsAsync validates, classifies the egress, gates the path, queues the pack, records it in
 * the Out mailbox and flushes it while a status window shows progress. Shared fields link these
 * steps: _icsReadOnly, _sendingIcs, _loadingIcsRoute, _openPack, _icsDoc and _sendStatus.
 */
using Avalonia;
using AprsControl.Desktop.Localization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AprsControl.Core.Ax25;
using AprsControl.Core.Docs;
using AprsControl.Core.Emergency;
using AprsControl.Core.Tnc;
using AprsControl.Data.Repositories;
using AprsControl.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AprsControl.Desktop.Views;

public partial class ListsView : UserControl
{
    /// <summary>
    /// Returns the first stored attachment that is not a JPEG and exists under the inbox directory,
    /// with its bytes fully read. It returns null for a null list or when nothing matches. For
    /// example, ["a.jpg", "docs/plan.pdf"] skips a.jpg and yields an attachment named "plan.pdf".
    /// </summary>
    private TacticalBundleAttachment? LoadStoredDocument(IReadOnlyList<string>? names)
    {
        if (names == null)
        {
            return null;
        }

        foreach (var n in names)
        {
            // JPEG names are skipped, so only a non-image document can become the forwarded or
            // resent attachment.
            if (n.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || n.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Stored names use forward slashes; swapping them for the platform separator lets
            // nested names resolve on every OS.
            var path = Path.Combine(App.Services!.Hub.Files.InboxDir, n.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(path))
            {
                // The attachment keeps only the file name, not the folder part of the stored name.
                return new TacticalBundleAttachment(Path.GetFileName(n), File.ReadAllBytes(path));
            }
        }

        return null;
    }

    private void ApplyIcs(Ics213Form form, bool composing)
    {
        // _icsReadOnly also silences the route handlers, PreferHeardIcsRoute and the live preview
        // in IcsTo_Changed while a pack is only being viewed.
        _icsReadOnly = !composing;
        // A blank code is replaced by a freshly generated one, so the code box is never left
        // empty.
        IcsCode.Text = string.IsNullOrWhiteSpace(form.Code) ? Ics213Form.NewCode() : form.Code;
        IcsIncident.Text = form.IncidentName;
        IcsFrom.Text = form.From;
        IcsSubject.Text = form.Subject;
        IcsMessage.Text = form.Message;
        IcsReply.Text = form.Reply;
        IcsApproved.Text = form.ApprovedBy;
        IcsPreview.Text = form.ExportPlainText();
        // A blank To never overwrites the To box here; BeginComposeFrom sets it again
        // unconditionally.
        if (composing && !string.IsNullOrWhiteSpace(form.To))
        {
            IcsToBox.Callsign = form.To;
        }

        SetComposeEnabled(composing);
        RefreshIcsAttachments(null);
        HighlightMailboxFolder();
    }

    /// <summary>
    /// Compose mode shows the send and attach bars and hides the action bar; view mode does the
    /// opposite and makes every field read-only.
    /// </summary>
    private void SetComposeEnabled(bool composing)
    {
        IcsToBox.IsEnabled = composing;
        IcsFrom.IsReadOnly = !composing;
        IcsSubject.IsReadOnly = !composing;
        IcsIncident.IsReadOnly = !composing;
        IcsMessage.IsReadOnly = !composing;
        IcsReply.IsReadOnly = !composing;
        IcsApproved.IsReadOnly = !composing;
        IcsRouteBox.IsEnabled = composing;
        IcsManualRouteBox.IsReadOnly = !composing;
        IcsSendBar.IsVisible = composing;
        IcsAttachBar.IsVisible = composing;
        IcsActionBar.IsVisible = !composing;
        // The Reply button is offered only when viewing a pack whose direction is "in" (any case),
        // the same test ReplyIcs_Click applies.
        if (IcsReplyBtn is not null)
        {
            IcsReplyBtn.IsVisible = !composing
                && _openPack != null
                && _openPack.Direction.Equals("in", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Single-line fields are trimmed, but the message and reply keep their text as typed so line
    /// breaks survive. Each call restamps the form with the current UTC time.
    /// </summary>
    private Ics213Form ReadIcs213()
    {
        var form = new Ics213Form
        {
            Code = IcsCode.Text?.Trim() ?? "",
            IncidentName = IcsIncident.Text?.Trim() ?? "",
            To = CallFrom(IcsToBox) ?? "",
            From = IcsFrom.Text?.Trim() ?? "",
            Subject = IcsSubject.Text?.Trim() ?? "",
            Message = IcsMessage.Text ?? "",
            Reply = IcsReply.Text ?? "",
            ApprovedBy = IcsApproved.Text?.Trim() ?? "",
            DateTimeUtc = DateTime.UtcNow,
        };
        // EnsureCode may generate a code, and writing it back keeps the box and every later read
        // on that same code.
        form.EnsureCode();
        IcsCode.Text = form.Code;
        return form;
    }

    /// <summary>
    /// Invalid forms are still previewed; the validation errors are only prefixed above the
    /// plain-text export under a translated heading.
    /// </summary>
    private void IcsPreview_Click(object? sender, RoutedEventArgs e)
    {
        var form = ReadIcs213();
        var validation = form.Validate();
        var prefix = validation.IsValid
            ? ""
            : App.Tr("Lists.Forms.Validation") + "\n" + string.Join("\n", validation.Errors) + "\n\n";
        IcsPreview.Text = prefix + form.ExportPlainText();
    }

    /// <summary>
    /// Nothing happens when the To box holds no valid callsign. An empty From falls back to the
    /// station.call setting, or "NOCALL" when that setting is unset.
    /// </summary>
    private async void SendIcsCsv_Click(object? sender, RoutedEventArgs e)
    {
        var peer = CallFrom(IcsToBox);
        if (string.IsNullOrEmpty(peer) || !ContactService.IsValidCallsign(peer))
        {
            return;
        }

        var form = ReadIcs213();
        form.To = peer;
        form.From = string.IsNullOrWhiteSpace(form.From)
            ? App.Services!.Hub.Settings.Get("station.call", "NOCALL")
            : form.From;
        form.EnsureCode();
        await SendIcsAsync(peer, form);
    }

    private async Task SendIcsAsync(string peer, Ics213Form form)
    {
        // _sendingIcs blocks a second send while one is in flight; the extra click only shows a
        // status line.
        if (_sendingIcs)
        {
            SetTransferStatus(App.Tr("Lists.Forms.Sending"));
            return;
        }

        var validation = form.Validate();
        // A form that fails validation is never queued: its errors go to the transfer status and
        // the preview is refreshed without the error header.
        if (!validation.IsValid)
        {
            SetTransferStatus(string.Join(" ", validation.Errors));
            IcsPreview.Text = form.ExportPlainText();
            return;
        }

        // The CSV is exported once and reused both for the IER document and for the queued
        // payload.
        var csv = form.ExportCsv();
        var (packId, bundle) = Ics213Pack.BuildBundle(form);
        IerDocument? ier = null;
        if (IerForm.IsKind(form.Kind))
        {
            ier = IerDocument.FromProtocolCsv(csv);
        }

        // The held _icsDoc attachment travels only with IER kinds, and an attachment with
        // zero-length content is treated as none.
        TacticalBundleAttachment? icsDoc = IerForm.IsKind(form.Kind) ? _icsDoc : null;
        if (icsDoc is { Content.Length: 0 })
        {
            icsDoc = null;
        }

        // Kinds that require a direct lane need the user to accept the RF gate prompt and are then
        // sent as local RF only. Route-aware kinds must pass the flood-path check, which sets its
        // own status when it blocks. Other kinds skip both checks.
        var egressKind = OutboundKindPolicy.Classify(form.Kind);
        if (egressKind == OutboundTransportKind.RequiresDirectLane)
        {
            if (!IcsDirectRfGate.TryPrompt(this, NominatimService.ApplicationContact, App.Tr))
            {
                SetTransferStatus(App.Tr("Lists.Forms.IcsRfOnly"));
                return;
            }

            egressKind = OutboundTransportKind.LocalRfOnly;
        }
        else if (egressKind == OutboundTransportKind.RouteAwareRf && !RequireSafeIcsPath(peer))
        {
            return;
        }

        var routeLabel = Ics213CsvBuilder.RouteLabelFor(form.Kind);
        // Opening the status window closes any earlier visible one, so only one tracks a send at a
        // time.
        var status = OpenSendStatus(peer);
        SetTransferStatus(string.Format(CultureInfo.CurrentCulture, App.Tr("Lists.Forms.Queue"), routeLabel));
        // The flag is set just before the try, so the finally clears it on success, on queue
        // failure and on exceptions alike.
        _sendingIcs = true;
        try
        {
            var outbound = await Ics213Pack.QueueOutboundAsync(
                App.Services!.Hub,
                peer,
                csv,
                kind: form.Kind,
                icsDocument: icsDoc,
                ierDocument: ier,
                transportKind: egressKind,
                packId: packId,
                chatMessageId: null,
                preBuiltBundle: bundle,
                dialogApp: originApplication =>
                    IcsRequestDialog.Show(this, peer, form, originApplication, validation: false));

            // When queueing fails, the status window is marked failed and nothing is recorded in
            // the mailbox.
            if (!outbound.Queued)
            {
                SetTransferStatus(App.Tr("Lists.Forms.QueueFailed"));
                status.AppendLine(SendStatusKind.Transport, "[fail] " + App.Tr("Lists.Forms.QueueFailed"));
                status.MarkComplete(false, "");
                return;
            }

            // The pack is recorded as outbound before the flush, so it appears in the Out folder
            // even if the flush then fails.
            ShowSentMailbox(packId, form.Kind, csv, outbound.QueuedFileNames, peer);

            // Progress may arrive off the UI thread. Lines are appended directly on the UI thread
            // and posted to it otherwise. The helper is static and receives the window as an
            // argument instead of capturing it.
            static void AppendProgress(
                IcsSendStatusWindow sendStatus,
                SendStatusKind kind,
                string line)
            {
                if (Dispatcher.UIThread.CheckAccess())
                {
                    sendStatus.AppendLine(kind, line);
                }
                else
                {
                    Dispatcher.UIThread.Post(() => sendStatus.AppendLine(kind, line));
                }
            }

            var result = await Ics213Pack.FlushBundleAsync(
                App.Services.Hub,
                outbound.TxOwner,
                outbound.PeerCall,
                AppendProgress,
                status);

            // _sendStatus is passed by reference, so the helper may keep or clear the view's
            // current status window once the flush ends.
            SendStatusWindowHandoff.ReleaseIfLinger(ref _sendStatus, status);

            // There are three outcomes. When sent now, the message names the owner and says
            // whether a transfer lane was used. When Ok but queued while idle, the detail text
            // alone is shown. On failure, the message is shown with the route label.
            if (result.Ok && !result.QueuedWhileIdle)
            {
                if (result.UsedTransferLane)
                {
                    SetTransferStatus(string.Format(CultureInfo.CurrentCulture,
                        App.Tr("Lists.Forms.SentPackViaLane"), routeLabel, outbound.TxOwner, result.Detail));
                }
                else
                {
                    SetTransferStatus(string.Format(CultureInfo.CurrentCulture,
                        App.Tr("Lists.Forms.SentPackOnly"), outbound.TxOwner, result.Detail));
                }
            }
            else if (result.Ok)
            {
                SetTransferStatus(result.Detail);
            }
            else
            {
                SetTransferStatus(string.Format(CultureInfo.CurrentCulture, App.Tr("Lists.Forms.SendBehind"),
                    routeLabel, result.Detail));
            }
        }
        catch (Exception ex)
        {
            // Any exception from queueing or flushing marks the status window failed and shows its
            // message in the transfer status.
            status.AppendLine(SendStatusKind.Transport, "[fail] " + ex.Message);
            status.MarkComplete(false, "");
            SetTransferStatus(string.Format(CultureInfo.CurrentCulture,
                App.Tr("Lists.Forms.SendFailed"), ex.Message));
        }
        finally
        {
            _sendingIcs = false;
        }
    }

    /// <summary>
    /// The lane label comes from the egress path peeked for the peer. A peer-internet path shows no
    /// RF path and gets an internet-only note, and a digi-RF path gets an RF-only note. The window
    /// is owned by the hosting top-level window when there is one, and centred on screen otherwise.
    /// </summary>
    private IcsSendStatusWindow OpenSendStatus(string peer)
    {
        if (_sendStatus?.IsVisible == true)
        {
            _sendStatus.Close();
            _sendStatus = null;
        }

        var path = App.Services!.Hub.Chat.PeekEgressForPeer(peer);
        var laneLabel = string.Format(CultureInfo.CurrentCulture,
            App.Tr("Lists.Egress.Status"), App.Tr(EgressCapacity.LocalizationKey(path)));
        if (path == EgressPath.PeerInternet)
        {
            laneLabel += " · " + App.Tr("Lists.Egress.PeerInternetOnly");
        }
        else if (path == EgressPath.DigiRf)
        {
            laneLabel += " · " + App.Tr("Lists.Egress.DigisRfOnly");
        }

        var win = new IcsSendStatusWindow();
        win.Bind(peer, laneLabel, path == EgressPath.PeerInternet ? "" : IcsEffectiveRfPath(peer),
            path == EgressPath.PeerInternet);

        if (TopLevel.GetTopLevel(this) is Window owner)
        {
            win.Show(owner);
        }
        else
        {
            win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            win.Show();
        }

        win.Activate();
        // The Closed handler clears the field only while it still points at this window, so
        // closing an older window never drops a newer one.
        win.Closed += (_, _) =>
        {
            if (ReferenceEquals(_sendStatus, win))
            {
                _sendStatus = null;
            }
        };
        _sendStatus = win;
        return win;
    }

    /// <summary>
    /// Returns the sanitised effective RF path for the status window. When that path is empty, or
    /// the route lookup throws ArgumentException, it uses the "direct" text instead.
    /// </summary>
    private static string IcsEffectiveRfPath(string peer)
    {
        try
        {
            var sel = App.Services!.Hub.Chat.GetFileRouteSelection(peer);
            var path = IcsRfPath.SafeFilePath(sel.EffectivePath);
            return path.Length == 0 ? App.Tr("Lists.Send.StatusDirect") : path;
        }
        catch (ArgumentException)
        {
            return App.Tr("Lists.Send.StatusDirect");
        }
    }

    private void ShowSentMailbox(string packId, string kind, string csv, IReadOnlyList<string> names,
        string peer)
    {
        // The folder is switched to "out" before reloading, so the just-recorded pack is listed
        // there. Its row opens only if the pack store returns it.
        _mailboxFolder = "out";
        App.Services!.Hub.Ics213.RecordOutbound(packId, kind, csv, names, peer);
        RefreshIcsRoute();
        HighlightMailboxFolder();
        ReloadMailbox(packId);
        RefreshMailboxUnreadChrome();
        var row = App.Services!.Hub.Packs.Get(packId);
        if (row != null)
        {
            ShowMailboxRow(row);
        }
    }

    private void BeginComposeFrom(Ics213Form form, TacticalBundleAttachment? document)
    {
        _openPack = null;
        // The flag is raised only while the mailbox selection is cleared in code, marking that
        // change as programmatic.
        _loadingMailbox = true;
        MailboxList.SelectedItem = null;
        _loadingMailbox = false;
        // The document set here becomes _icsDoc, the attachment SendIcsAsync sends with IER kinds;
        // passing null drops any earlier one.
        _icsDoc = document;
        ApplyIcs(form, composing: true);
        // This is set even when blank, unlike ApplyIcs, so a new compose never inherits the
        // previous recipient.
        IcsToBox.Callsign = form.To;
        RefreshIcsAttachments(null);
        RefreshIcsRoute();
        HighlightMailboxFolder();
    }

    private void ReplyIcs_Click(object? sender, RoutedEventArgs e)
    {
        // Replies are allowed only to inbound packs. A code missing from the stored CSV falls back
        // to the pack id, and the reply is addressed from this station to the pack's peer without
        // an attachment.
        if (_openPack == null
            || !_openPack.Direction.Equals("in", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var original = Ics213Form.ImportMailboxCsv(_openPack.Csv);
        if (string.IsNullOrWhiteSpace(original.Code))
        {
            original.Code = _openPack.PackId;
        }

        var me = App.Services!.Hub.Settings.Get("station.call", "NOCALL");
        var reply = original.CreateReply(me, _openPack.Peer);
        BeginComposeFrom(reply, null);
    }

    private void ForwardIcs_Click(object? sender, RoutedEventArgs e)
    {
        // Forwarding works for packs in either direction and carries the pack's first stored
        // non-JPEG document along.
        if (_openPack == null)
        {
            return;
        }

        var original = Ics213Form.ImportMailboxCsv(_openPack.Csv);
        if (string.IsNullOrWhiteSpace(original.Code))
        {
            original.Code = _openPack.PackId;
        }

        var me = App.Services!.Hub.Settings.Get("station.call", "NOCALL");
        var fwd = original.CreateForward(me);
        BeginComposeFrom(fwd, LoadStoredDocument(_openPack.PhotoNames));
    }

    private void ResendIcs_Click(object? sender, RoutedEventArgs e)
    {
        // A resend rebuilds the stored form in compose mode with the same stored document. Unlike
        // reply and forward, it needs no station callsign.
        if (_openPack == null)
        {
            return;
        }

        var form = Ics213Form.ImportMailboxCsv(_openPack.Csv);
        if (string.IsNullOrWhiteSpace(form.Code))
        {
            form.Code = _openPack.PackId;
        }

        var resend = form.CreateResend();
        BeginComposeFrom(resend, LoadStoredDocument(_openPack.PhotoNames));
    }

    /// <summary>
    /// For a known contact with an empty From, From is filled with the station call. The route is
    /// then nudged toward the learned path and refreshed, and the live preview is rebuilt only in
    /// compose mode.
    /// </summary>
    private void IcsTo_Changed(object? sender, RoutedEventArgs e)
    {
        var peer = CallFrom(IcsToBox);
        if (!string.IsNullOrEmpty(peer))
        {
            if (App.Services!.Hub.Contacts.Get(peer) != null && string.IsNullOrWhiteSpace(IcsFrom.Text))
            {
                IcsFrom.Text = App.Services!.Hub.Settings.Get("station.call", "NOCALL");
            }

            PreferHeardIcsRoute(peer);
        }

        RefreshIcsRoute();
        if (!_icsReadOnly && IcsPreview is not null)
        {
            IcsPreview.Text = ReadIcs213().ExportPlainText();
        }
    }

    /// <summary>
    /// This runs only in compose mode and may switch the peer's stored route mode to "learned" just
    /// from a typed callsign. An ArgumentException leaves the route unchanged.
    /// </summary>
    private void PreferHeardIcsRoute(string peer)
    {
        if (_icsReadOnly)
        {
            return;
        }

        try
        {
            var sel = App.Services!.Hub.Chat.GetFileRouteSelection(peer);
            if (!IcsRfPath.ShouldPreferLearned(sel.Mode, sel.HasLearnedRoute))
            {
                return;
            }

            App.Services!.Hub.Chat.SetDirectRouteMode(peer, "learned");
        }
        catch (ArgumentException)
        {
        }
    }

    private void RefreshIcsRoute()
    {
        // A TNC type that forces a direct RF path hides and disables the route selector in every
        // branch below.
        var tnc = App.Services!.Hub.Settings.Get("tnc.type");
        var directRf = VaraModem.ForcesDirectRfPath(tnc);
        if (IcsRouteBox is not null)
        {
            IcsRouteBox.IsEnabled = !directRf;
            IcsRouteBox.IsVisible = !directRf;
        }

        var peer = CallFrom(IcsToBox);
        // Without a valid peer, the manual path is cleared and hidden and the hop box is hidden;
        // the status then asks for a peer, or reports HF direct.
        if (string.IsNullOrEmpty(peer) || !ContactService.IsValidCallsign(peer))
        {
            IcsManualRouteBox.Text = "";
            if (IcsHopsBox is not null)
            {
                IcsHopsBox.IsVisible = false;
            }

            if (IcsManualRouteBox is not null)
            {
                IcsManualRouteBox.IsVisible = false;
            }

            SetIcsRouteStatus(directRf ? App.Tr("Lists.Forms.VaraHfDirect") : App.Tr("Lists.Forms.RouteNeedPeer"));
            RefreshEgressStatus();
            return;
        }

        DirectRouteSelection sel;
        try
        {
            sel = App.Services!.Hub.Chat.GetFileRouteSelection(peer);
        }
        catch (ArgumentException)
        {
            SetIcsRouteStatus(directRf ? App.Tr("Lists.Forms.VaraHfDirect") : App.Tr("Lists.Forms.RouteNeedPeer"));
            RefreshEgressStatus();
            return;
        }

        // Peers reached over the internet lane need no RF route, so all route controls are hidden.
        if (IcsPeerUsesInternetLane(peer))
        {
            IcsHopsBox.IsVisible = false;
            if (IcsManualRouteBox is not null)
            {
                IcsManualRouteBox.IsVisible = false;
            }

            if (IcsRouteBox is not null)
            {
                IcsRouteBox.IsVisible = false;
            }

            SetIcsRouteStatus(App.Tr("Lists.Forms.PeerInternet"));
            RefreshEgressStatus();
            return;
        }

        // While this flag is set, IcsRoute_Changed, IcsHops_Changed and SaveIcsManualRoute ignore
        // the programmatic updates below, so these writes don't feed back into the chat service.
        _loadingIcsRoute = true;
        if (IcsRouteBox is not null)
        {
            foreach (var item in IcsRouteBox.Items)
            {
                if (item is not ComboBoxItem cbi)
                {
                    continue;
                }

                // The combo item whose Tag equals the service mode (any case) is selected; if none
                // matches, the earlier selection stays.
                if (!string.Equals(cbi.Tag?.ToString(), sel.Mode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                IcsRouteBox.SelectedItem = cbi;
                break;
            }
        }

        HopCountBox.Fill(IcsHopsBox, sel.HopCount, minHops: 1);
        if (IcsRouteBox is not null)
        {
            IcsRouteBox.IsEnabled = !directRf;
            IcsRouteBox.IsVisible = !directRf;
        }

        // The hop box shows only in "hops" mode and the manual path box only in "learned" mode,
        // and neither shows when direct RF is forced.
        IcsHopsBox.IsVisible = !directRf && sel.Mode == "hops";
        IcsManualRouteBox.Text = IcsRfPath.PathForComposeBox(
            sel.Mode,
            sel.EffectivePath,
            sel.ManualPath,
            sel.UsesFallback);
        IcsManualRouteBox.IsVisible = !directRf && sel.Mode == "learned";
        _loadingIcsRoute = false;

        SetIcsRouteStatus(directRf ? App.Tr("Lists.Forms.VaraHfDirect") : IcsRouteStatusForPeer(peer, sel));
        RefreshEgressStatus();
    }

    /// <summary>
    /// Returns false only when the effective or manual path is a flood path, after setting the
    /// block status. Internet-lane peers and lookups that throw ArgumentException let the send go
    /// on.
    /// </summary>
    private bool RequireSafeIcsPath(string peer)
    {
        if (IcsPeerUsesInternetLane(peer))
        {
            return true;
        }

        try
        {
            var sel = App.Services!.Hub.Chat.GetFileRouteSelection(peer);
            if (IcsRfPath.IsFloodPath(sel.EffectivePath)
                || IcsRfPath.IsFloodPath(sel.ManualPath))
            {
                SetTransferStatus(App.Tr("Lists.Forms.FloodPathBlock"));
                return false;
            }
        }
        catch (ArgumentException)
        {
        }

        return true;
    }

    private static string IcsRouteStatusForPeer(string peer, DirectRouteSelection selection)
    {
        // A radio note is appended when the peer was last heard over a non-internet path; unheard
        // peers get the plain route text.
        var text = IcsRouteStatusText(selection);
        var heard = App.Services!.Hub.Heard.Get(peer);
        if (heard != null
            && !HeardPathFormatter.IsInternet(heard.Path, heard.Source))
        {
            return text + " · " + App.Tr("Lists.Forms.PeerRadio");
        }

        return text;
    }

    private static string IcsRouteStatusText(DirectRouteSelection selection)
    {
        var path = IcsRfPath.PathForComposeBox(
            selection.Mode,
            selection.EffectivePath,
            selection.ManualPath,
            selection.UsesFallback);
        // There are three wordings. "hops" mode reports the effective path as a local file route.
        // A learned route without fallback reports the compose-box path as last heard. The
        // fallback case reports the effective path as no route heard. An empty path picks the
        // "direct" variant.
        string text;
        if (selection.Mode == "hops")
        {
            text = selection.EffectivePath.Length == 0
                ? App.Tr("Lists.Forms.FileLocalDirect")
                : string.Format(App.Tr("Lists.Forms.FileLocalPath"), selection.EffectivePath);
        }
        else if (!selection.UsesFallback)
        {
            text = path.Length == 0
                ? App.Tr("Lists.Forms.LastHeardDirect")
                : string.Format(App.Tr("Lists.Forms.LastHeardPath"), path);
        }
        else
        {
            text = selection.EffectivePath.Length == 0
                ? App.Tr("Lists.Forms.FileNoHeardDirect")
                : string.Format(App.Tr("Lists.Forms.FileNoHeardPath"), selection.EffectivePath);
        }

        // The flood warning is checked on the path shown in the compose box, not on the effective
        // path.
        if (IcsRfPath.IsFloodPath(path))
        {
            text += " · " + App.Tr("Lists.Forms.FloodPathWarn");
        }

        return text;
    }

    private void IcsRoute_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Programmatic refreshes, read-only view, forced direct RF, an invalid peer and an item
        // without a Tag are ignored. Otherwise the new mode is stored and the controls are redrawn
        // from the service.
        if (_loadingIcsRoute || _icsReadOnly)
        {
            return;
        }

        if (VaraModem.ForcesDirectRfPath(App.Services!.Hub.Settings.Get("tnc.type")))
        {
            return;
        }

        var peer = CallFrom(IcsToBox);
        if (string.IsNullOrEmpty(peer) || !ContactService.IsValidCallsign(peer))
        {
            return;
        }

        if ((IcsRouteBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() is not { } mode || string.IsNullOrWhiteSpace(mode))
        {
            return;
        }

        try
        {
            App.Services!.Hub.Chat.SetDirectRouteMode(peer, mode);
            RefreshIcsRoute();
        }
        catch (ArgumentException)
        {
            SetIcsRouteStatus(App.Tr("Lists.Forms.RouteNeedPeer"));
        }
    }

    /// <summary>
    /// The selected hop count is stored for the peer under the same guards as a route change, then
    /// the route display is rebuilt.
    /// </summary>
    private void IcsHops_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loadingIcsRoute || _icsReadOnly)
        {
            return;
        }

        if (VaraModem.ForcesDirectRfPath(App.Services!.Hub.Settings.Get("tnc.type")))
        {
            return;
        }

        var peer = CallFrom(IcsToBox);
        if (string.IsNullOrEmpty(peer) || !ContactService.IsValidCallsign(peer))
        {
            return;
        }

        try
        {
            App.Services!.Hub.Chat.SetFileHopCount(peer, HopCountBox.Selected(IcsHopsBox));
            RefreshIcsRoute();
        }
        catch (ArgumentException)
        {
            SetIcsRouteStatus(App.Tr("Lists.Forms.RouteNeedPeer"));
        }
    }

    private void IcsManualRoute_LostFocus(object? sender, RoutedEventArgs e)
    {
        SaveIcsManualRoute();
    }

    /// <summary>
    /// Returns false only when the typed path is invalid or the switch to "learned" fails; every
    /// skipped case counts as success. Outside "learned" mode, text equal to what the box would
    /// show for the current mode is not saved. So a box showing the current hops path and left
    /// unchanged on blur keeps the mode at "hops".
    /// </summary>
    private bool SaveIcsManualRoute()
    {
        if (_icsReadOnly || _loadingIcsRoute)
        {
            return true;
        }

        if (VaraModem.ForcesDirectRfPath(App.Services!.Hub.Settings.Get("tnc.type")))
        {
            return true;
        }

        var peer = CallFrom(IcsToBox);
        if (string.IsNullOrEmpty(peer) || !ContactService.IsValidCallsign(peer))
        {
            return true;
        }

        DirectRouteSelection serviceSel;
        try
        {
            serviceSel = App.Services!.Hub.Chat.GetFileRouteSelection(peer);
        }
        catch (ArgumentException)
        {
            return true;
        }

        // The normalised text is used only to validate and compare; the raw text is what gets
        // stored, and the box then shows the service's saved form.
        var raw = IcsManualRouteBox.Text ?? "";
        string normalized;
        try
        {
            normalized = DirectMessageRoute.NormalizeManualPath(raw);
        }
        catch (ArgumentException)
        {
            SetIcsRouteStatus(App.Tr("Chat.PrivateRoute.InvalidRoute"));
            SetTransferStatus(App.Tr("Chat.PrivateRoute.InvalidRoute"));
            return false;
        }

        if (serviceSel.Mode != "learned")
        {
            var serviceForDisplay = IcsRfPath.PathForComposeBox(
                serviceSel.Mode,
                serviceSel.EffectivePath,
                serviceSel.ManualPath,
                serviceSel.UsesFallback);
            if (normalized == serviceForDisplay)
            {
                return true;
            }

            try
            {
                App.Services!.Hub.Chat.SetDirectRouteMode(peer, "learned");
            }
            catch (ArgumentException)
            {
                SetIcsRouteStatus(App.Tr("Lists.Forms.RouteNeedPeer"));
                return false;
            }
        }

        try
        {
            var saved = App.Services!.Hub.Chat.SetDirectManualPath(peer, raw);
            IcsManualRouteBox.Text = saved;
            RefreshIcsRoute();
            return true;
        }
        catch (ArgumentException)
        {
            SetIcsRouteStatus(App.Tr("Chat.PrivateRoute.InvalidRoute"));
            SetTransferStatus(App.Tr("Chat.PrivateRoute.InvalidRoute"));
            return false;
        }
    }
}
