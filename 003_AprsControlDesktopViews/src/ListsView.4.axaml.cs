using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using AprsControl.Core.Docs;
using AprsControl.Core.Emergency;
using AprsControl.Data.Repositories;

namespace AprsControl.Desktop.Views;

/// <summary>
/// Tactical ICS-213 mailbox: review incoming radiograms and compose/send outbound ones.
/// </summary>
public partial class ListsView : UserControl
{
  private static readonly FuncDataTemplate<RadiogramMailboxItem> MailboxItemTemplate = new((_, _) => new StackPanel
  {
    Spacing = 1,
    Margin = new Thickness(2, 4, 2, 4),
    Children =
    {
      new TextBlock
      {
        [!TextBlock.TextProperty] = new Binding("Headline"),
        FontWeight = FontWeight.SemiBold,
        TextWrapping = TextWrapping.Wrap
      },
      new TextBlock
      {
        [!TextBlock.TextProperty] = new Binding("Subtitle"),
        Classes = { "caption" },
        TextWrapping = TextWrapping.Wrap
      }
    }
  });

  private async Task SendIcsAsync(string peer, Ics213Form form)
  {
    // Second guard here because the click handler awaits nothing before calling, but other callers
    // may reach this directly while a send is running.
    if (_sendingIcs)
    {
      SetTransferStatus(App.Tr("Lists.Send.AlreadySending"));
      _sendStatus?.Activate();
      return;
    }

    _sendingIcs = true;
    if (IcsSendBtn != null)
      IcsSendBtn.IsEnabled = false;

    var statusWindow = OpenSendStatus(peer);
    // The code is fixed before sending so the plain send and the mailbox entry share it.
    var csv = form.ExportCsv();
    var code = form.EnsureCode();
    try
    {
      if (_icsDoc == null)
      {
        await App.Services.Hub.Files.SendAsync(peer, Encoding.UTF8.GetBytes(csv), "ics213", "ics213.csv",
            CancellationToken.None, code, null, 0);
        ShowSentMailbox(code, "ics213", csv, Array.Empty<string>(), peer);
        statusWindow?.MarkComplete(true, App.Tr("Lists.Send.StatusDelivered"));
        return;
      }

      var packed = TacticalBundle.Pack("ics213", csv, Array.Empty<byte[]>(), _icsDoc);
      // Checked before sending so an oversized pack fails here, reaches the catch and is reported,
      // rather than going out over the link.
      TacticalFileCodec.EnsureFits1200(packed, "icspack", "ics213.zip", code);
      var remotePath = await App.Services.Hub.Files.SendAsync(peer, packed, "icspack", "ics213.zip",
          CancellationToken.None, code, null, 0);
      // The pack id is the remote file name up to its first dash, so a name without a dash yields
      // the whole name; the local mailbox entry is keyed by this id, not by the form code.
      var packId = Path.GetFileName(remotePath).Split('-')[0];
      var files = PersistPackFiles(packId, TacticalBundle.Unpack(packed));
      ShowSentMailbox(packId, "icspack", csv, files, peer);
      statusWindow?.MarkComplete(true, App.Tr("Lists.Send.StatusDelivered"));
    }
    catch (Exception ex)
    {
      SetTransferStatus(ex.Message);
      statusWindow?.MarkComplete(false, ex.Message);
    }
    finally
    {
      // Cleared in finally so a failed send still re-enables the button; otherwise the guard would
      // block every later send.
      _sendingIcs = false;
      if (IcsSendBtn != null)
        IcsSendBtn.IsEnabled = true;
    }
  }

  /// <summary>
  /// async void event handler: every exception must be caught here, since none can reach a caller.
  /// </summary>
  private async void IcsSend_Click(object? sender, RoutedEventArgs e)
  {
    try
    {
      IcsToBox.CommitPendingDestination();
      if (_icsReadOnly)
      {
        SetTransferStatus(App.Tr("Lists.Send.ReadOnlyHint"));
        return;
      }
      if (_sendingIcs)
      {
        SetTransferStatus(App.Tr("Lists.Send.AlreadySending"));
        _sendStatus?.Activate();
        return;
      }
      if (!SaveIcsManualRoute())
        return;

      // The preview runs first so the form is read from the same state the user last saw
      // previewed.
      IcsPreview_Click(sender, e);
      if (!RequirePeer(IcsToBox, out var peer))
        return;
      if (!RequireSafeIcsPath(peer))
        return;

      var form = ReadIcs213();
      // The destination box wins over any To field typed into the form, and is set before
      // validation so it is checked too.
      form.To = peer;
      var validation = form.Validate();
      if (!validation.IsValid)
      {
        SetTransferStatus(string.Join(" ", validation.Errors));
        return;
      }
      if (!RequireEgress())
        return;

      SetTransferStatus(App.Tr("Lists.Send.StatusSending"));
      await SendIcsAsync(peer, form);
    }
    catch (Exception ex)
    {
      SetTransferStatus(ex.Message);
    }
  }
}

public sealed class RadiogramMailboxItem
{
  public required string PackId { get; init; }
  public required string Code { get; init; }
  public required string Subject { get; init; }
  public required string Direction { get; init; }
  public bool Unread { get; init; }
  public string? Peer { get; init; }
  public DateTime CreatedUtc { get; init; }

  // Unread incoming radiograms show a leading dot.
  public string Headline => (Unread ? "● " : "")
      + (string.IsNullOrWhiteSpace(Subject) ? Code : Code + "  " + Subject);

  /// <summary>
  /// Any direction other than "in", including unexpected values, is shown as OUT.
  /// </summary>
  public string Subtitle =>
      (Direction.Equals("in", StringComparison.OrdinalIgnoreCase) ? "IN" : "OUT")
      + (string.IsNullOrEmpty(Peer) ? "" : " · " + Peer)
      + $" · {CreatedUtc:yyyy-MM-dd HH:mm} UTC";

  public static RadiogramMailboxItem From(TacticalPackRow row)
  {
    var form = Ics213Form.ImportMailboxCsv(row.Csv);
    // Missing code or subject fall back to the pack id, so the headline is never blank.
    var code = string.IsNullOrWhiteSpace(form.Code) ? row.PackId : form.Code;
    var subject = string.IsNullOrWhiteSpace(form.Subject)
        ? (string.IsNullOrWhiteSpace(form.To) ? row.PackId : form.To)
        : form.Subject;
    return new RadiogramMailboxItem
    {
      PackId = row.PackId,
      Code = code,
      Subject = subject,
      Direction = row.Direction,
      Unread = row.Unread > 0 && row.Direction.Equals("in", StringComparison.OrdinalIgnoreCase),
      Peer = row.Peer,
      CreatedUtc = row.CreatedUtc
    };
  }
}
