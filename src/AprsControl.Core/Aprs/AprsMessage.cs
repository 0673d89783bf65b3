using System.Text;
using System.Text.RegularExpressions;

namespace AprsControl.Core.Aprs;

/// <summary>
/// Addressed APRS message: <c>:ADDRESSEE:text{mid}replyack</c>, or an ack/rej of a message id.
///
/// <para>Pure logic — no TNC I/O.</para>
/// </summary>
public sealed class AprsMessage
{
    /// <summary>
    /// The addressee field must be exactly 9 printable ASCII characters, so a shorter unpadded
    /// addressee fails the match.
    /// </summary>
    static readonly Regex MsgRx = new(@"^:([\x20-\x7E]{9}):(.*)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Only a whole payload like "ack12" counts as control; "ack12 extra" is parsed as ordinary
    /// text.
    /// </summary>
    static readonly Regex ControlRx = new(@"^(ack|rej)([0-9A-Za-z]{1,5})$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The greedy text group makes the last '{' the start of the id, so braces earlier in the text
    /// stay inside Text.
    /// </summary>
    static readonly Regex UserTextRx = new(@"^(.*)\{([0-9A-Za-z]{1,5})(?:\}([0-9A-Za-z]{1,5}))?$",
        RegexOptions.Compiled | RegexOptions.Singleline);
    static readonly Regex MsgIdRx = new(@"^[0-9A-Za-z]{1,5}$", RegexOptions.Compiled);

    /// <summary>Target station, e.g. "N0CALL-9". Stored trimmed; encoded padded to 9 chars.</summary>
    public string Addressee { get; set; } = "";
    /// <summary>Message text when this is an ordinary message (not ack/rej).</summary>
    public string Text { get; set; } = "";
    /// <summary>Message id to request an ack with (1–5 alnum), or null — no ack requested.</summary>
    public string? MessageId { get; set; }
    /// <summary>Reply-ack id written after '}' following the message id, or null.</summary>
    public string? ReplyAckId { get; set; }
    /// <summary>"ackXX" flavor for the ack's message id.</summary>
    public bool IsAck { get; set; }
    /// <summary>"rejXX" flavor for the reject's message id.</summary>
    public bool IsReject { get; set; }
    /// <summary>True when the addressee is a BLN* bulletin.</summary>
    public bool IsBulletin => Addressee.StartsWith("BLN", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Encodes the message as an APRS info field with the addressee upper-cased and padded to 9 characters.
    /// </summary>
    public string Encode()
    {
        // An empty id is allowed and means no ack; anything else must be 1–5 alphanumerics.
        if (!string.IsNullOrEmpty(MessageId) && !MsgIdRx.IsMatch(MessageId))
            throw new FormatException($"Invalid APRS message id '{MessageId}' (expected 1-5 alphanumeric characters).");
        if (!string.IsNullOrEmpty(ReplyAckId) && !MsgIdRx.IsMatch(ReplyAckId))
            throw new FormatException($"Invalid APRS reply-ack id '{ReplyAckId}' (expected 1-5 alphanumeric characters).");

        var addr = Addressee.Trim().ToUpperInvariant();
        // Longer addressees are cut to 9 characters and shorter ones padded with spaces, so the
        // field length always matches MsgRx on parse.
        var addrField = addr.Length > 9 ? addr[..9] : addr.PadRight(9);

        var sb = new StringBuilder();
        sb.Append(':');
        sb.Append(addrField);
        sb.Append(':');
        // IsAck is tested before IsReject, so when both are set the output is an ack.
        if (IsAck)
        {
            sb.Append("ack");
            sb.Append(MessageId);
        }
        else if (IsReject)
        {
            sb.Append("rej");
            sb.Append(MessageId);
        }
        else
        {
            sb.Append(Text);
            if (!string.IsNullOrEmpty(MessageId))
            {
                sb.Append('{');
                sb.Append(MessageId);
                // The reply-ack id is written only after a message id; with no MessageId it is
                // dropped.
                if (!string.IsNullOrEmpty(ReplyAckId))
                {
                    sb.Append('}');
                    sb.Append(ReplyAckId);
                }
            }
        }
        return sb.ToString();
    }

    public static bool TryParse(string info, out AprsMessage? message)
    {
        message = null;
        // This quick check on the first character avoids running the regex on non-message info
        // fields.
        if (string.IsNullOrEmpty(info) || info[0] != ':') return false;
        var m = MsgRx.Match(info);
        if (!m.Success) return false;

        var msg = new AprsMessage { Addressee = m.Groups[1].Value.Trim() };
        var payload = m.Groups[2].Value;

        var ctl = ControlRx.Match(payload);
        if (ctl.Success)
        {
            msg.IsAck = ctl.Groups[1].Value.Equals("ack", StringComparison.OrdinalIgnoreCase);
            msg.IsReject = ctl.Groups[1].Value.Equals("rej", StringComparison.OrdinalIgnoreCase);
            msg.MessageId = ctl.Groups[2].Value;
            // For ack/rej the raw payload, such as "ack12", is also kept as Text.
            msg.Text = payload;
        }
        else
        {
            var ut = UserTextRx.Match(payload);
            if (ut.Success)
            {
                msg.Text = ut.Groups[1].Value;
                msg.MessageId = ut.Groups[2].Value;
                if (ut.Groups[3].Success) msg.ReplyAckId = ut.Groups[3].Value;
            }
            else
            {
                // Text with no valid "{id" suffix is kept whole, and MessageId stays null.
                msg.Text = payload;
            }
        }
        message = msg;
        return true;
    }
}
