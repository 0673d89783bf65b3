namespace AprsControl.Data;

/// <summary>
/// Startup migration hook. It performs no data changes; it only validates
/// its argument.
/// </summary>
public static class StartupMigrationPolicy
{
    /// <summary>
    /// The marker value FreshStartMigration writes and checks; changing it lets that reset run
    /// again on existing databases.
    /// </summary>
    public const string RetiredFreshStartEpoch = "2026-08-v1";

    public static void Apply(AppDatabase database)
    {
        // Throws only for a null argument; the database itself is never read or changed.
        ArgumentNullException.ThrowIfNull(database);
    }
}
