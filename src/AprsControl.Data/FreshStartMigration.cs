/*
 * Resets user configuration once per marker value. Apply checks the settings marker inside a write
 * transaction. Unless the marker already equals Epoch, it empties settings, groups and
 * reliable_group_members and then writes the marker, so later calls return false.
 */
using Microsoft.Data.Sqlite;

namespace AprsControl.Data;

/// <summary>
/// One-time reset helper. Clears settings, groups and reliable group members
/// and records the retired epoch marker; returns false when the marker is
/// already present.
/// </summary>
public static class FreshStartMigration
{
    public const string Epoch = StartupMigrationPolicy.RetiredFreshStartEpoch;
    public const string MarkerKey = "settings.reset.epoch";

    public static bool Apply(AppDatabase database)
    {
        using var connection = database.OpenConnection();
        // Passing false starts an immediate transaction, taking the write lock before the marker
        // is read, so no other connection can write between the check and the reset.
        using var transaction = connection.BeginTransaction(false);
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = "SELECT value FROM settings WHERE key = $key";
            read.Parameters.AddWithValue("$key", MarkerKey);
            // A missing row yields null, which never equals Epoch, so the reset runs.
            if (string.Equals(read.ExecuteScalar() as string, Epoch, StringComparison.Ordinal))
            {
                transaction.Commit();
                return false;
            }
        }
        Execute(connection, transaction, "DELETE FROM settings");
        Execute(connection, transaction, "DELETE FROM groups");
        Execute(connection, transaction, "DELETE FROM reliable_group_members");
        // The marker is written after settings is emptied, leaving it as the only settings row.
        using (var write = connection.CreateCommand())
        {
            write.Transaction = transaction;
            write.CommandText = "INSERT INTO settings(key, value) VALUES($key, $epoch)";
            write.Parameters.AddWithValue("$key", MarkerKey);
            write.Parameters.AddWithValue("$epoch", Epoch);
            write.ExecuteNonQuery();
        }
        transaction.Commit();
        return true;
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
