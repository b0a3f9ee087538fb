/*
 * Writes and reads the customer reward-point ledger in the CustomerRewardHistory table. Each
 * method opens its own connection from DbConnectionFactory and disposes it before returning, so
 * the methods share no state and can be called in any order. Point values are stored as doubles
 * and timestamps as "yyyy-MM-dd HH:mm:ss" text, and the reader converts both back.
 */
using BillingApp.Database;
using BillingApp.Models;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace BillingApp.Repositories
{
    public class CustomerRewardHistoryRepository : ICustomerRewardHistoryRepository
    {
        public async Task InsertAsync(CustomerRewardHistory row)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO CustomerRewardHistory (CustomerId, InvoiceId, InvoiceNumber, EntryType, PointsDelta, BalanceAfter, Note, CreatedDate)
VALUES (@Cid, @InvId, @InvNo, @Type, @Delta, @Bal, @Note, @Created)";
            cmd.Parameters.AddWithValue("@Cid", row.CustomerId);
            // A missing invoice is written as SQL NULL, which GetFilteredAsync maps back to a null
            // InvoiceId.
            cmd.Parameters.AddWithValue("@InvId", row.InvoiceId.HasValue ? (object)row.InvoiceId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@InvNo", row.InvoiceNumber);
            cmd.Parameters.AddWithValue("@Type", row.EntryType);
            // Points are stored as doubles, and GetFilteredAsync casts them back to decimal.
            cmd.Parameters.AddWithValue("@Delta", (double)row.PointsDelta);
            cmd.Parameters.AddWithValue("@Bal", (double)row.BalanceAfter);
            cmd.Parameters.AddWithValue("@Note", row.Note);
            // The timestamp is stored as sortable text, which the ORDER BY and the date() filters
            // in GetFilteredAsync rely on.
            cmd.Parameters.AddWithValue("@Created", row.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
        }

        public async Task<List<CustomerRewardHistory>> GetFilteredAsync(DateTime? fromDate, DateTime? toDate,
            int? customerId, string? entryType)
        {
            var list = new List<CustomerRewardHistory>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // The LEFT JOIN keeps history rows that have no matching Customers row, and their
            // CustomerName comes back null. WHERE 1=1 lets each optional filter below start with a
            // plain AND.
            var sql = @"SELECT h.HistoryId, h.CustomerId, h.InvoiceId, h.InvoiceNumber, h.EntryType, h.PointsDelta, h.BalanceAfter, h.Note, h.CreatedDate, c.Name
FROM CustomerRewardHistory h
LEFT JOIN Customers c ON c.CustomerId = h.CustomerId
WHERE 1=1";
            // date() compares only the calendar day, so both bounds are inclusive: a toDate on a
            // given day still keeps an entry stamped 23:59:59 that day.
            if (fromDate.HasValue)
                sql += " AND date(h.CreatedDate) >= date(@From)";
            if (toDate.HasValue)
                sql += " AND date(h.CreatedDate) <= date(@To)";
            if (customerId.HasValue)
                sql += " AND h.CustomerId = @CustId";
            // A null or empty entryType applies no type filter.
            if (!string.IsNullOrEmpty(entryType))
                sql += " AND h.EntryType = @EntryType";
            // Newest entries come first, HistoryId breaks ties within the same second, and at most
            // 5000 rows are returned.
            sql += " ORDER BY h.CreatedDate DESC, h.HistoryId DESC LIMIT 5000";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // Each parameter is added under the same condition that appended its clause above, so
            // the two blocks must change together.
            if (fromDate.HasValue) cmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
            if (toDate.HasValue) cmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
            if (customerId.HasValue) cmd.Parameters.AddWithValue("@CustId", customerId.Value);
            if (!string.IsNullOrEmpty(entryType)) cmd.Parameters.AddWithValue("@EntryType", entryType);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new CustomerRewardHistory
                {
                    HistoryId = r.GetInt32(0),
                    CustomerId = r.GetInt32(1),
                    InvoiceId = r.IsDBNull(2) ? null : r.GetInt32(2),
                    InvoiceNumber = r.GetString(3),
                    EntryType = r.GetString(4),
                    PointsDelta = (decimal)r.GetDouble(5),
                    BalanceAfter = (decimal)r.GetDouble(6),
                    Note = r.GetString(7),
                    CreatedDate = DateTime.Parse(r.GetString(8)),
                    CustomerName = r.FieldCount > 9 && !r.IsDBNull(9) ? r.GetString(9) : null
                });
            }
            return list;
        }
    }
}
