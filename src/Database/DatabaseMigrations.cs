/*
 * Brings a SQLite database's schema up to date by running a fixed, ordered list of migration
 * scripts. Each script runs at most once, and the SchemaMigrations table records which ones have
 * run. ApplyPending first creates that tracking table if needed. It then walks the list in array
 * order and checks each Id with IsApplied. For each script not yet recorded, it runs the SQL and
 * inserts the Id inside one transaction. The shown scripts include a single-row backup schedule
 * table, a seeded search setting, and the day-closing and edit-audit tables.
 */
using Microsoft.Data.Sqlite;

namespace BillingApp.Database;

/// <summary>Applies versioned schema updates once (tracked in SchemaMigrations). All migrations must be additive/safe.</summary>
internal static class DatabaseMigrations
{
    /// <summary>
    /// Interpolated into every bookkeeping statement, so renaming it would make existing databases
    /// look unmigrated and rerun all scripts; the IF NOT EXISTS and OR IGNORE forms shown tolerate
    /// such a rerun.
    /// </summary>
    private const string SchemaMigrationsTable = "SchemaMigrations";

    /// <summary>Append new migrations at the end. Each migration is run in a transaction with the id recorded.</summary>
    private static readonly Migration[] Migrations =
    {
        new("202506190001_pos_backup_schedule", "Local cache table for server auto-backup schedule",
            """
            CREATE TABLE IF NOT EXISTS PosBackupSchedule (
                ScheduleId INTEGER PRIMARY KEY CHECK (ScheduleId = 1),
                InstallationId INTEGER NOT NULL DEFAULT 0,
                ShopLabel TEXT NOT NULL DEFAULT '',
                IsEnabled INTEGER NOT NULL DEFAULT 0,
                Destination TEXT NOT NULL DEFAULT 'local',
                Frequency TEXT NOT NULL DEFAULT 'daily',
                RunAtTime TEXT NOT NULL DEFAULT '02:00:00',
                RunWeekday INTEGER NULL,
                TimezoneName TEXT NOT NULL DEFAULT 'Asia/Kolkata',
                RetentionDays INTEGER NOT NULL DEFAULT 30,
                LastRunSlotKey TEXT NULL,
                LastSyncedUtc TEXT NULL
            );
            """),
        new("202506190002_billing_search_visible_rows", "Approximate rows shown in billing product search suggestions",
            """
            INSERT OR IGNORE INTO AppSettings (SettingKey, SettingValue)
            VALUES ('BillingSearchSuggestionVisibleRows', '20');
            """),
        new("202506200001_day_closing", "Day closing register and edit audit",
            """
            CREATE TABLE IF NOT EXISTS DayClosings (
                ClosingId INTEGER PRIMARY KEY AUTOINCREMENT,
                BusinessDate TEXT NOT NULL UNIQUE,
                OpeningBalance REAL NOT NULL DEFAULT 0,
                TotalSales REAL NOT NULL DEFAULT 0,
                CashSales REAL NOT NULL DEFAULT 0,
                CardSales REAL NOT NULL DEFAULT 0,
                UpiSales REAL NOT NULL DEFAULT 0,
                CreditSales REAL NOT NULL DEFAULT 0,
                TotalBills INTEGER NOT NULL DEFAULT 0,
                Count500 INTEGER NOT NULL DEFAULT 0,
                Count200 INTEGER NOT NULL DEFAULT 0,
                Count100 INTEGER NOT NULL DEFAULT 0,
                Count50 INTEGER NOT NULL DEFAULT 0,
                Count20 INTEGER NOT NULL DEFAULT 0,
                Count10 INTEGER NOT NULL DEFAULT 0,
                Count5 INTEGER NOT NULL DEFAULT 0,
                Count2 INTEGER NOT NULL DEFAULT 0,
                Count1 INTEGER NOT NULL DEFAULT 0,
                CashInHand REAL NOT NULL DEFAULT 0,
                ExpectedCash REAL NOT NULL DEFAULT 0,
                CashDifference REAL NOT NULL DEFAULT 0,
                ClosingNotes TEXT NOT NULL DEFAULT '',
                ClosedByUserId INTEGER NOT NULL,
                ClosedAt TEXT NOT NULL,
                LastUpdated TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS DayClosingEdits (
                EditId INTEGER PRIMARY KEY AUTOINCREMENT,
                ClosingId INTEGER NOT NULL,
                EditedByUserId INTEGER NOT NULL,
                EditReason TEXT NOT NULL,
                EditedAt TEXT NOT NULL,
                FOREIGN KEY (ClosingId) REFERENCES DayClosings(ClosingId)
            );
            CREATE INDEX IF NOT EXISTS IX_DayClosings_BusinessDate ON DayClosings(BusinessDate);
            """)
    };

    /// <summary>
    /// The connection must already be open, since BeginTransaction and ExecuteNonQuery need it;
    /// scripts committed before a failure stay applied.
    /// </summary>
    public static void ApplyPending(SqliteConnection conn)
    {
        // Must run before the loop because IsApplied queries this table.
        EnsureMigrationsTable(conn);

        foreach (var migration in Migrations)
        {
            // One lookup per migration; an Id already recorded is skipped, so a rerun after a
            // partial failure resumes at the first unrecorded script.
            if (IsApplied(conn, migration.Id))
                continue;

            // The script and its record commit together, so a crash between them leaves neither in
            // place and the script is retried next time.
            using var transaction = conn.BeginTransaction();
            try
            {
                using (var run = conn.CreateCommand())
                {
                    // Microsoft.Data.Sqlite refuses to execute a command on a connection with an
                    // open transaction unless the command is enlisted in it.
                    run.Transaction = transaction;
                    // The text may hold several statements, and all of them run; the day-closing
                    // script runs two CREATE TABLE statements and one CREATE INDEX. The settings
                    // script needs an AppSettings table with SettingKey and SettingValue columns
                    // already present, or it fails and rolls back.
                    run.CommandText = migration.Sql;
                    run.ExecuteNonQuery();
                }

                using (var record = conn.CreateCommand())
                {
                    record.Transaction = transaction;
                    // MigrationId is the primary key, so recording the same Id twice raises a
                    // constraint error and rolls back that migration.
                    record.CommandText = $"INSERT INTO {SchemaMigrationsTable} (MigrationId, AppliedAt) VALUES (@id, @at)";
                    record.Parameters.AddWithValue("@id", migration.Id);
                    // A UTC timestamp in a fixed year-first layout, so the text values sort in
                    // time order.
                    record.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                    record.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch
            {
                // Undoes the partial script as well as the record. The rethrow ends the loop, so
                // later migrations are not attempted in this call.
                transaction.Rollback();
                throw;
            }
        }
    }

    private static void EnsureMigrationsTable(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        // Idempotent, so it is safe on every startup.
        cmd.CommandText = $"""
CREATE TABLE IF NOT EXISTS {SchemaMigrationsTable} (
    MigrationId TEXT PRIMARY KEY,
    AppliedAt TEXT NOT NULL
);
""";
        cmd.ExecuteNonQuery();
    }

    private static bool IsApplied(SqliteConnection conn, string migrationId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT 1 FROM {SchemaMigrationsTable} WHERE MigrationId = @id LIMIT 1";
        cmd.Parameters.AddWithValue("@id", migrationId);
        // ExecuteScalar yields null when no row matches, and 1 when the Id is recorded.
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Id is the key stored in SchemaMigrations and Sql is the script executed for it.
    /// </summary>
    private sealed record Migration(string Id, string Description, string Sql);
}
