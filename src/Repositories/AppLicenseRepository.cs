/*
 * Reads and writes the local licence record in the SQLite AppLicense table, which stores dates as
 * "yyyy-MM-dd" text and the expired flag as 0 or 1. GetCurrentLicenseAsync treats the row with the
 * highest Id as current. UpdateLicenseAsync rewrites a row by its Id. EnsureDefaultLicenseAsync
 * uses both to make sure a row exists and has a LastCheckedDate, and inserts a 14-day trial row
 * when nothing is read. Each method opens and disposes its own connection from
 * DbConnectionFactory.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BillingApp.Database;
using BillingApp.Helpers;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    public class AppLicenseRepository : IAppLicenseRepository
    {
        public async Task<AppLicense?> GetCurrentLicenseAsync()
        {
            try
            {
                using var conn = DbConnectionFactory.CreateConnection();
                await conn.OpenAsync();
                using var cmd = conn.CreateCommand();
                // Ordering by Id descending with LIMIT 1 makes the newest row the current licence
                // when several rows exist.
                cmd.CommandText = "SELECT Id, ValidFromDate, ValidToDate, TrialDays, IsTrialExpired, LastCheckedDate FROM AppLicense ORDER BY Id DESC LIMIT 1";
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    // Columns are read by position, so these indexes must follow the SELECT column
                    // order. A NULL LastCheckedDate becomes null, but a NULL or unparsable value
                    // in the other date columns throws and lands in the catch below.
                    return new AppLicense
                    {
                        Id = reader.GetInt32(0),
                        ValidFromDate = DateTime.Parse(reader.GetString(1)),
                        ValidToDate = DateTime.Parse(reader.GetString(2)),
                        TrialDays = reader.GetInt32(3),
                        IsTrialExpired = reader.GetInt32(4) != 0,
                        LastCheckedDate = reader.IsDBNull(5) ? (DateTime?)null : DateTime.Parse(reader.GetString(5))
                    };
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged and returned as null, the same result as an empty table,
                // including a missing table and bad date text.
                Logger.Error("GetCurrentLicenseAsync failed", ex);
            }
            return null;
        }

        /// <summary>
        /// Exceptions are not caught here, so callers see database errors. The returned count is 0
        /// when no row has the given Id, and any time of day is dropped because only the date is
        /// written.
        /// </summary>
        public async Task<int> UpdateLicenseAsync(AppLicense license)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE AppLicense SET ValidFromDate=@ValidFromDate, ValidToDate=@ValidToDate, TrialDays=@TrialDays, IsTrialExpired=@IsTrialExpired, LastCheckedDate=@LastCheckedDate WHERE Id=@Id";
            cmd.Parameters.AddWithValue("@Id", license.Id);
            cmd.Parameters.AddWithValue("@ValidFromDate", license.ValidFromDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@ValidToDate", license.ValidToDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@TrialDays", license.TrialDays);
            cmd.Parameters.AddWithValue("@IsTrialExpired", license.IsTrialExpired ? 1 : 0);
            // A null LastCheckedDate is stored as SQL NULL. The object cast lets both sides of ??
            // share one type.
            cmd.Parameters.AddWithValue("@LastCheckedDate", license.LastCheckedDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// A failed read also yields null, so a read error leads here to an insert attempt as
        /// though the table were empty.
        /// </summary>
        public async Task EnsureDefaultLicenseAsync()
        {
            var existing = await GetCurrentLicenseAsync();
            if (existing != null)
            {
                if (!existing.LastCheckedDate.HasValue)
                {
                    existing.LastCheckedDate = DateTime.Now.Date;
                    await UpdateLicenseAsync(existing);
                }
                return;
            }

            try
            {
                using var conn = DbConnectionFactory.CreateConnection();
                await conn.OpenAsync();
                var validFrom = DateTime.Now;
                // Example: run on 1 March, the new row is valid from 1 March to 15 March, with
                // TrialDays 14 and not expired.
                var validTo = validFrom.AddDays(14);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO AppLicense (ValidFromDate, ValidToDate, TrialDays, IsTrialExpired, LastCheckedDate) VALUES (@ValidFromDate, @ValidToDate, @TrialDays, 0, @LastChecked)";
                cmd.Parameters.AddWithValue("@ValidFromDate", validFrom.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@ValidToDate", validTo.ToString("yyyy-MM-dd"));
                cmd.Parameters.AddWithValue("@TrialDays", 14);
                cmd.Parameters.AddWithValue("@LastChecked", validFrom.ToString("yyyy-MM-dd"));
                await cmd.ExecuteNonQueryAsync();
            }
            catch (Exception ex)
            {
                // Insert failures are logged and swallowed, so the caller's next read can still
                // return null.
                Logger.Error("EnsureDefaultLicenseAsync failed", ex);
            }
        }
    }
}
