/*
 * Keeps one backup schedule in the PosBackupSchedule SQLite table, always at ScheduleId 1.
 * GetAsync reads that row and Map turns it into a PosBackupSchedule. UpsertAsync writes the
 * schedule's settings. SetLastRunSlotKeyAsync only updates the last-run slot key. Each method
 * opens its own connection from DbConnectionFactory, so calls share no state beyond the database
 * row.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories
{
    public class BackupScheduleRepository : IBackupScheduleRepository
    {
        /// <summary>
        /// Returns null when the row has never been written, for example before the first
        /// UpsertAsync. Otherwise it returns the mapped row.
        /// </summary>
        public async Task<PosBackupSchedule?> GetAsync()
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // The column order here must match the ordinals Map reads, 0 through 11. Adding or
            // reordering a column means changing both places.
            cmd.CommandText = @"SELECT ScheduleId, InstallationId, ShopLabel, IsEnabled, Destination, Frequency,
       RunAtTime, RunWeekday, TimezoneName, RetentionDays, LastRunSlotKey, LastSyncedUtc
FROM PosBackupSchedule WHERE ScheduleId = 1 LIMIT 1";
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            return Map(r);
        }

        /// <summary>
        /// Inserts row 1 or overwrites its settings. The caller's object is changed in place: its
        /// ScheduleId and, if it was null, its LastSyncedUtc.
        /// </summary>
        public async Task UpsertAsync(PosBackupSchedule schedule)
        {
            // Pins the id so the ON CONFLICT clause always targets the single schedule row,
            // whatever id the caller passed.
            schedule.ScheduleId = 1;
            schedule.LastSyncedUtc = schedule.LastSyncedUtc ?? DateTime.UtcNow;
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // LastRunSlotKey is written only on the first insert. It is left out of the UPDATE SET
            // list, so a later upsert keeps the key that SetLastRunSlotKeyAsync stored.
            cmd.CommandText = @"INSERT INTO PosBackupSchedule (
    ScheduleId, InstallationId, ShopLabel, IsEnabled, Destination, Frequency,
    RunAtTime, RunWeekday, TimezoneName, RetentionDays, LastRunSlotKey, LastSyncedUtc
) VALUES (
    1, @InstallationId, @ShopLabel, @IsEnabled, @Destination, @Frequency,
    @RunAtTime, @RunWeekday, @TimezoneName, @RetentionDays, @LastRunSlotKey, @LastSyncedUtc
)
ON CONFLICT(ScheduleId) DO UPDATE SET
    InstallationId = excluded.InstallationId,
    ShopLabel = excluded.ShopLabel,
    IsEnabled = excluded.IsEnabled,
    Destination = excluded.Destination,
    Frequency = excluded.Frequency,
    RunAtTime = excluded.RunAtTime,
    RunWeekday = excluded.RunWeekday,
    TimezoneName = excluded.TimezoneName,
    RetentionDays = excluded.RetentionDays,
    LastSyncedUtc = excluded.LastSyncedUtc";
            cmd.Parameters.AddWithValue("@InstallationId", schedule.InstallationId);
            cmd.Parameters.AddWithValue("@ShopLabel", schedule.ShopLabel ?? "");
            // The flag is stored as 0 or 1. Map turns any nonzero value back into true.
            cmd.Parameters.AddWithValue("@IsEnabled", schedule.IsEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@Destination", schedule.Destination);
            cmd.Parameters.AddWithValue("@Frequency", schedule.Frequency);
            cmd.Parameters.AddWithValue("@RunAtTime", schedule.RunAtTime);
            // A null weekday is written as SQL NULL. Map reads NULL back as a null RunWeekday.
            cmd.Parameters.AddWithValue("@RunWeekday",
                schedule.RunWeekday.HasValue ? schedule.RunWeekday.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@TimezoneName", schedule.TimezoneName);
            cmd.Parameters.AddWithValue("@RetentionDays", schedule.RetentionDays);
            cmd.Parameters.AddWithValue("@LastRunSlotKey",
                (object?)schedule.LastRunSlotKey ?? DBNull.Value);
            // Stored as text with no zone and no fractional seconds. Map parses it back as UTC, so
            // a value of 10:15:30.7 UTC returns as 10:15:30 UTC.
            cmd.Parameters.AddWithValue("@LastSyncedUtc",
                schedule.LastSyncedUtc?.ToString("yyyy-MM-dd HH:mm:ss") ?? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Changes only the slot key. If row 1 does not exist yet, the UPDATE matches nothing and
        /// nothing is stored.
        /// </summary>
        public async Task SetLastRunSlotKeyAsync(string slotKey)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE PosBackupSchedule SET LastRunSlotKey = @Key WHERE ScheduleId = 1";
            cmd.Parameters.AddWithValue("@Key", slotKey);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads by ordinal. A NULL ShopLabel becomes an empty string, and a NULL TimezoneName
        /// falls back to "Asia/Kolkata". LastSyncedUtc is parsed with AssumeUniversal and
        /// AdjustToUniversal, so the result has UTC kind.
        /// </summary>
        private static PosBackupSchedule Map(SqliteDataReader r)
        {
            return new PosBackupSchedule
            {
                ScheduleId = r.GetInt32(0),
                InstallationId = r.GetInt32(1),
                ShopLabel = r.IsDBNull(2) ? "" : r.GetString(2),
                IsEnabled = r.GetInt32(3) != 0,
                Destination = r.GetString(4),
                Frequency = r.GetString(5),
                RunAtTime = r.GetString(6),
                RunWeekday = r.IsDBNull(7) ? null : r.GetInt32(7),
                TimezoneName = r.IsDBNull(8) ? "Asia/Kolkata" : r.GetString(8),
                RetentionDays = r.GetInt32(9),
                LastRunSlotKey = r.IsDBNull(10) ? null : r.GetString(10),
                LastSyncedUtc = r.IsDBNull(11) ? null : DateTime.Parse(r.GetString(11), null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
            };
        }
    }
}
