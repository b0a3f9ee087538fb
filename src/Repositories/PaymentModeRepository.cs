/*
 * Reads and writes payment modes in the PaymentModes table, with each method opening its own
 * connection from the shared factory. The three reads select the same seven columns in the same
 * order, so one Map routine can turn any of their rows into a PaymentMode by position. Writes trim
 * the name, store the fee as a double and the active flag as 1 or 0, and stamp local time as
 * yyyy-MM-dd HH:mm:ss text, which Map later parses back into DateTime values.
 */
using BillingApp.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using static BillingApp.Database.DbConnectionFactory;

namespace BillingApp.Repositories
{
    public class PaymentModeRepository : IPaymentModeRepository
    {
        // Active modes in display order.
        public async Task<List<PaymentMode>> GetActiveOrderedAsync()
        {
            var list = new List<PaymentMode>();
            using var conn = CreateConnection(); await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Rows with equal SortOrder fall back to Name order, so two modes that both have
            // SortOrder 1 are listed alphabetically.
            cmd.CommandText =
                @"SELECT PaymentModeId, Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated
                  FROM PaymentModes WHERE IsActive = 1 ORDER BY SortOrder, Name";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(Map(r));
            return list;
        }

        // All modes (active + inactive) in display order.
        public async Task<List<PaymentMode>> GetAllOrderedAsync()
        {
            var list = new List<PaymentMode>();
            using var conn = CreateConnection(); await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // This is the same query as the active list without the IsActive filter, so
            // deactivated modes keep their place in the ordering.
            cmd.CommandText =
                @"SELECT PaymentModeId, Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated
                  FROM PaymentModes ORDER BY SortOrder, Name";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) list.Add(Map(r));
            return list;
        }

        public async Task<PaymentMode?> GetByIdAsync(int id)
        {
            using var conn = CreateConnection(); await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"SELECT PaymentModeId, Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated
                  FROM PaymentModes WHERE PaymentModeId = @Id";
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = await cmd.ExecuteReaderAsync();
            // Only the first matching row is read, and an id with no row gives null.
            return await r.ReadAsync() ? Map(r) : null;
        }

        public async Task<int> InsertAsync(PaymentMode mode)
        {
            using var conn = CreateConnection(); await conn.OpenAsync();
            // One timestamp is taken once and used for both columns, so a new row's CreatedDate
            // and LastUpdated are identical.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"INSERT INTO PaymentModes (Name, FeePercent, SortOrder, IsActive, CreatedDate, LastUpdated)
                  VALUES (@Name, @Fee, @Sort, @Active, @Created, @Updated)";
            cmd.Parameters.AddWithValue("@Name",    mode.Name.Trim());
            // The fee makes a round trip through double here and through GetDouble in Map, so
            // decimal precision beyond what a double holds is not kept.
            cmd.Parameters.AddWithValue("@Fee",     (double)mode.FeePercent);
            cmd.Parameters.AddWithValue("@Sort",    mode.SortOrder);
            cmd.Parameters.AddWithValue("@Active",  mode.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("@Created", now);
            cmd.Parameters.AddWithValue("@Updated", now);
            await cmd.ExecuteNonQueryAsync();
            // The id is read from the connection that ran the insert, while it is still open.
            return GetLastInsertRowId(conn);
        }

        public async Task UpdateAsync(PaymentMode mode)
        {
            using var conn = CreateConnection(); await conn.OpenAsync();
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            using var cmd = conn.CreateCommand();
            // CreatedDate is left out of the SET list, so it keeps its insert time while
            // LastUpdated moves to now. Every other field is overwritten from mode, so the caller
            // has to pass a fully loaded object or the missing fields are blanked.
            cmd.CommandText =
                @"UPDATE PaymentModes SET Name=@Name, FeePercent=@Fee, SortOrder=@Sort, IsActive=@Active, LastUpdated=@Updated
                  WHERE PaymentModeId=@Id";
            cmd.Parameters.AddWithValue("@Id",      mode.PaymentModeId);
            cmd.Parameters.AddWithValue("@Name",    mode.Name.Trim());
            cmd.Parameters.AddWithValue("@Fee",     (double)mode.FeePercent);
            cmd.Parameters.AddWithValue("@Sort",    mode.SortOrder);
            cmd.Parameters.AddWithValue("@Active",  mode.IsActive ? 1 : 0);
            cmd.Parameters.AddWithValue("@Updated", now);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Changes only the active flag and LastUpdated and leaves name, fee and order alone. An
        /// unknown id updates nothing and raises no error.
        /// </summary>
        public async Task SetActiveAsync(int id, bool active)
        {
            using var conn = CreateConnection(); await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE PaymentModes SET IsActive=@A, LastUpdated=@U WHERE PaymentModeId=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@A",  active ? 1 : 0);
            cmd.Parameters.AddWithValue("@U",  DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reads by position, so the column order in every SELECT above has to match these indexes.
        /// IsActive counts any nonzero value as true, and both date columns must hold text that
        /// DateTime.Parse accepts.
        /// </summary>
        private static PaymentMode Map(DbDataReader r) => new PaymentMode
        {
            PaymentModeId = r.GetInt32(0),
            Name          = r.GetString(1),
            FeePercent    = (decimal)r.GetDouble(2),
            SortOrder     = r.GetInt32(3),
            IsActive      = r.GetInt32(4) != 0,
            CreatedDate   = DateTime.Parse(r.GetString(5)),
            LastUpdated   = DateTime.Parse(r.GetString(6)),
        };
    }
}
