/*
 * Backs the mailbox part of the lists view. A data template draws each RadiogramMailboxItem as a
 * bold headline over a caption subtitle, and From builds those items from stored tactical pack
 * rows by parsing their CSV. The send handler runs a fixed chain of checks, and any one that fails
 * stops the send.
 */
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
  /// <summary>
  /// The bindings name Headline and Subtitle as strings, so renaming those properties would blank
  /// the rows without a compile error.
  /// </summary>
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

  /// <summary>
  /// Any exception, including one from the awaited send, ends up as status text and does not escape
  /// the handler.
  /// </summary>
  private async void IcsSend_Click(object? sender, RoutedEventArgs e)
  {
    try
    {
      // This runs before any check, so a destination still being typed is committed before
      // RequirePeer reads IcsToBox.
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

      IcsPreview_Click(sender, e);
      if (!RequirePeer(IcsToBox, out var peer))
        return;
      if (!RequireSafeIcsPath(peer))
        return;

      var form = ReadIcs213();
      // To is overwritten with the resolved peer before Validate, so validation checks the peer
      // that will be used.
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
  /// Any Direction other than "in" (in any case) shows OUT, and the peer segment is dropped when
  /// Peer is null or empty.
  /// </summary>
  public string Subtitle =>
      (Direction.Equals("in", StringComparison.OrdinalIgnoreCase) ? "IN" : "OUT")
      + (string.IsNullOrEmpty(Peer) ? "" : " · " + Peer)
      + $" · {CreatedUtc:yyyy-MM-dd HH:mm} UTC";

  public static RadiogramMailboxItem From(TacticalPackRow row)
  {
    var form = Ics213Form.ImportMailboxCsv(row.Csv);
    // Code falls back to PackId, and Subject falls back to To and then to PackId. For example, an
    // empty Subject with To "EOC" gives subject "EOC".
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
