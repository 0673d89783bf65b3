/*
 * Turns chat threads into plain text. ExportThread writes a header line with the thread key,
 * prefixed "# " for channels, and adds the display name in parentheses when it differs from the
 * key ignoring case. It then writes one UTC-stamped line per message. ExportAll fetches each
 * thread's messages through the supplied history function and joins the blocks with newlines.
 */
using System.Globalization;
using System.Text;
using AprsControl.Data.Repositories;

namespace AprsControl.Data.Models;

/// <summary>Plain-text export of chat threads, one line per message.</summary>
public static class ChatExporter
{
    public static string ExportThread(string me, ChatThreadRow thread, IReadOnlyList<ChatMessageRow> messages)
    {
        var sb = new StringBuilder();
        sb.Append("== ").Append(thread.IsChannel ? "# " : "").Append(thread.Key);
        if (!string.Equals(thread.DisplayName, thread.Key, StringComparison.OrdinalIgnoreCase))
            sb.Append(" (").Append(thread.DisplayName).Append(')');
        sb.AppendLine(" ==");
        foreach (var m in messages)
        {
            var outgoing = m.Direction == "out";
            // CreatedUtc is formatted as stored and not converted; the " UTC" label assumes the
            // repository returned a UTC time.
            sb.Append(m.CreatedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(" UTC  ");
            // Channel and bulletin lines already carry their sender as "CALL: text".
            if (outgoing) sb.Append(me).Append(": ");
            else if (!thread.IsChannel) sb.Append(thread.Key).Append(": ");
            sb.Append(m.Body);
            // Only outgoing lines show a status, for example "hello  [Acked]"; an inbound row's
            // Status is never written.
            if (outgoing) sb.Append("  [").Append(m.Status).Append(']');
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public static string ExportAll(string me, IReadOnlyList<ChatThreadRow> threads, Func<string, IReadOnlyList<ChatMessageRow>> history) =>
        string.Join(Environment.NewLine, threads.Select(t => ExportThread(me, t, history(t.Key))));
}
