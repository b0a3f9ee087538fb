/*
 * Stores string settings as key/value rows in the AppSettings table, one row per SettingKey, and
 * each call opens its own connection.
 */
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BillingApp.Database;

namespace BillingApp.Repositories
{
    public class AppSettingsRepository : IAppSettingsRepository
    {
        public async Task<string> GetValueAsync(string key)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT SettingValue FROM AppSettings WHERE SettingKey=@Key";
            cmd.Parameters.AddWithValue("@Key", key);
            var result = await cmd.ExecuteScalarAsync();
            // A missing key or a NULL value comes back as "0", not null, which is why callers test
            // for "0" to detect an unset setting.
            return result?.ToString() ?? "0";
        }

        public async Task SetValueAsync(string key, string value)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // The upsert needs a unique constraint on SettingKey. New keys are inserted and
            // existing keys have only their value replaced.
            cmd.CommandText = "INSERT INTO AppSettings (SettingKey, SettingValue) VALUES (@Key, @Value) ON CONFLICT(SettingKey) DO UPDATE SET SettingValue=@Value";
            cmd.Parameters.AddWithValue("@Key", key);
            cmd.Parameters.AddWithValue("@Value", value);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
