/*
 * Logs one row for each reliable message sent to a group member, tagged with the group and a batch
 * id. A batch can then be read back, and the latest batch for a group found. Group and member are
 * trimmed and uppercased, but batch id and message id are stored exactly as given. LatestBatchId
 * returns an id that can be passed straight to ListBatch.
 */
using Microsoft.Data.Sqlite;

namespace AprsControl.Data.Repositories;

public sealed record ReliableSendRow(string Member, string MsgId, DateTime CreatedUtc);

/// <summary>
/// Records which individual reliable-message ids belong to one group send batch.
/// </summary>
public sealed class ReliableGroupSendRepository
{
    private readonly AppDatabase _db;
    public ReliableGroupSendRepository(AppDatabase db) => _db = db;

    public void RecordSend(string groupName, string batchId, string member, string msgId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // With no conflict clause, recording the same member and message id twice stores two rows.
        cmd.CommandText = """
            INSERT INTO reliable_group_sends(group_name, batch_id, member, msg_id, created_utc)
            VALUES($g, $b, $m, $i, $u)
            """;
        cmd.Parameters.AddWithValue("$g", groupName.Trim().ToUpperInvariant());
        // The batch id is not normalised, so ListBatch must be given exactly the same text.
        cmd.Parameters.AddWithValue("$b", batchId);
        cmd.Parameters.AddWithValue("$m", member.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$i", msgId);
        cmd.Parameters.AddWithValue("$u", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<ReliableSendRow> ListBatch(string groupName, string batchId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT member, msg_id, created_utc FROM reliable_group_sends
            WHERE group_name = $g AND batch_id = $b ORDER BY id
            """;
        cmd.Parameters.AddWithValue("$g", groupName.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$b", batchId);
        var rows = new List<ReliableSendRow>();
        using var r = cmd.ExecuteReader();
        // RoundtripKind reads the Z that RecordSend writes, so CreatedUtc comes back with
        // DateTimeKind.Utc.
        while (r.Read()) rows.Add(new ReliableSendRow(r.GetString(0), r.GetString(1),
            DateTime.Parse(r.GetString(2), null, System.Globalization.DateTimeStyles.RoundtripKind)));
        return rows;
    }

    public string? LatestBatchId(string groupName)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The row with the highest id stands for the latest send. When the group has no sends,
        // ExecuteScalar returns null and the method returns null.
        cmd.CommandText = "SELECT batch_id FROM reliable_group_sends WHERE group_name = $g ORDER BY id DESC LIMIT 1";
        cmd.Parameters.AddWithValue("$g", groupName.Trim().ToUpperInvariant());
        return cmd.ExecuteScalar() as string;
    }
}
