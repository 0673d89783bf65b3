using System.Text.RegularExpressions;
using AprsControl.Core.Docs;
using AprsControl.Core.Rfl;
using AprsControl.Core.Ax25;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Separates frames worth showing to a person from ACK/REJ, presence, RFL and document traffic that
/// shares the same channel.
/// </summary>
public static class ChatIngressClassifier
{
  /// <summary>Directed wire text, including ACK/REJ, for link observability.</summary>
  public static bool TryParseDirected(Ax25Frame frame, out AprsMessage? message)
  {
    message = null;
    // Only UI frames with PID 0xF0 are parsed; other frames never produce a message.
    return IsAprsUi(frame) && AprsMessage.TryParse(frame.InfoText, out message);
  }

  /// <summary>A directed frame a human should possibly see or answer.</summary>
  public static bool IsHumanDirected(AprsMessage message)
    => !message.IsAck
       && !message.IsReject
       && !EmsgPresence.IsEmsgInfo(message.Text)
       && !RflCodec.IsRflMessage(message.Text);

  /// <summary>A non-directed frame a human should possibly see.</summary>
  public static bool IsHumanUnproto(Ax25Frame frame)
    => IsAprsUi(frame)
       && UnprotoGroup.IsPlainGroupText(frame.InfoText)
       && !EmsgPresence.IsEmsgInfo(frame.InfoText)
       && !RflCodec.IsRflMessage(frame.InfoText);

  /// <summary>
  /// Recognizes historical protocol metadata that earlier builds could persist in
  /// ordinary chat, either bare or behind a sender prefix.
  /// </summary>
  public static bool IsHistoricalProtocolMetadata(string? body)
  {
    if (string.IsNullOrEmpty(body)) return false;
    if (IsExactProtocolMetadata(body)) return true;
    // Checks a second time after removing a sender prefix, so "CALL: ack12" is still treated as
    // metadata.
    return UnprotoGroup.TrySplitSenderPrefix(body, out _, out var remainder)
           && IsExactProtocolMetadata(remainder);
  }

  private static bool IsExactProtocolMetadata(string body)
  {
    return DirectedControlBody.IsMatch(body)
           || StoredEmsgMarker.IsMatch(body)
           || EmsgPresence.IsEmsgInfo(body)
           || DocCodec.TryParse(body, out _)
           || TacticalFileCodec.IsFileMessage(body)
           || RflCodec.IsRflMessage(body)
           || body.StartsWith("[DOC] DOC|v1|", StringComparison.Ordinal)
           || body.StartsWith("[DOC] FILE|v1|", StringComparison.Ordinal);
  }

  /// <summary>
  /// An ack or rej followed by one to five alphanumeric characters makes up the whole body, e.g.
  /// "ack12", but not "ack" on its own.
  /// </summary>
  private static readonly Regex DirectedControlBody =
      new("^(ack|rej)[0-9A-Za-z]{1,5}$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
  /// <summary>
  /// An optional suffix of 1 to 16 characters with no pipe or line break, e.g. "EMSG|BUSY|away".
  /// </summary>
  private static readonly Regex StoredEmsgMarker =
      new(@"^EMSG\|(ONLINE|BUSY|OFFLINE)(?:\|[^|\r\n]{1,16})?$",
          RegexOptions.Compiled | RegexOptions.IgnoreCase);

  private static bool IsAprsUi(Ax25Frame frame) => frame.IsUi && frame.Pid == Ax25Frame.PidNoL3;
}
