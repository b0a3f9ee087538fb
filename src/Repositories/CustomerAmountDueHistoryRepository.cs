/*
 * Stores and reads a log of changes to what a customer owes, in a SQLite table. InsertAsync writes
 * one row per change, and GetByCustomerIdAsync reads a customer's rows back newest first, adding
 * the customer's name. Each method opens its own connection from DbConnectionFactory and disposes
 * it on return, so no state is shared between calls. Dates are written as fixed-width text, and
 * the newest-first ordering depends on that format.
 */
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories;

public class CustomerAmountDueHistoryRepository
    : ICustomerAmountDueHistoryRepository
{
    public async Task InsertAsync(CustomerAmountDueHistory record)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();

        cmd.CommandText = @"
            INSERT INTO CustomerAmountDueHistory
                (CustomerId, InvoiceId, InvoiceNumber, ChangeAmount, BalanceAfter, Note, CreatedDate)
            VALUES
                (@cid, @iid, @inv, @chg, @bal, @note, @dt)";

        cmd.Parameters.AddWithValue("@cid", record.CustomerId);
        // A history row need not belong to an invoice; a null InvoiceId is boxed so that ?? can
        // swap in DBNull.Value, and the row is stored with SQL NULL.
        cmd.Parameters.AddWithValue("@iid", (object?)record.InvoiceId
                                             ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@inv", record.InvoiceNumber);
        cmd.Parameters.AddWithValue("@chg", record.ChangeAmount);
        cmd.Parameters.AddWithValue("@bal", record.BalanceAfter);
        cmd.Parameters.AddWithValue("@note", record.Note);
        // The zero-padded year-first format makes text order match time order, which the ORDER BY
        // CreatedDate DESC in GetByCustomerIdAsync depends on.
        cmd.Parameters.AddWithValue(
            "@dt",
            record.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));

        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<CustomerAmountDueHistory>>
        GetByCustomerIdAsync(int customerId, int limit = 50)
    {
        var list = new List<CustomerAmountDueHistory>();

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();

        cmd.CommandText = @"
            SELECT h.HistoryId, h.CustomerId, h.InvoiceId, h.InvoiceNumber,
                   h.ChangeAmount, h.BalanceAfter, h.Note, h.CreatedDate,
                   c.Name AS CustomerName
            FROM CustomerAmountDueHistory h
            LEFT JOIN Customers c ON c.CustomerId = h.CustomerId
            WHERE h.CustomerId = @cid
            ORDER BY h.CreatedDate DESC
            LIMIT @lim";

        cmd.Parameters.AddWithValue("@cid", customerId);
        // Only the newest limit rows are returned, 50 by default.
        cmd.Parameters.AddWithValue("@lim", limit);

        using var r = await cmd.ExecuteReaderAsync();

        while (await r.ReadAsync())
        {
            list.Add(new CustomerAmountDueHistory
            {
                HistoryId = r.GetInt32(0),
                CustomerId = r.GetInt32(1),
                InvoiceId = r.IsDBNull(2)
                    ? null
                    : r.GetInt32(2),
                InvoiceNumber = r.IsDBNull(3)
                    ? ""
                    : r.GetString(3),
                ChangeAmount = (decimal)r.GetDouble(4),
                BalanceAfter = (decimal)r.GetDouble(5),
                Note = r.IsDBNull(6)
                    ? ""
                    : r.GetString(6),
                CreatedDate = DateTime.Parse(r.GetString(7)),
                CustomerName = r.IsDBNull(8)
                    ? null
                    : r.GetString(8)
            });
        }

        return list;
    }
}
