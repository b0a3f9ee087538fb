/*
 * Stores reward transactions, holding the points earned and redeemed for an invoice, in
 * CustomerRewardTransactions. Rows are not deleted here: MarkInactiveByInvoiceIdAsync sets
 * IsActive to 0, after which GetActiveByInvoiceIdAsync no longer finds them, so a caller can
 * retire an invoice's transaction and insert a replacement. Each method opens and disposes its own
 * connection.
 */
using System;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories
{
    public class CustomerRewardTransactionRepository : ICustomerRewardTransactionRepository
    {
        public async Task<CustomerRewardTransaction?> GetActiveByInvoiceIdAsync(int invoiceId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT TransactionId, InvoiceId, CustomerId, PointsEarned, PointsRedeemed, IsActive, CreatedDate
FROM CustomerRewardTransactions
WHERE InvoiceId=@InvId AND IsActive=1";
            cmd.Parameters.AddWithValue("@InvId", invoiceId);
            using var r = await cmd.ExecuteReaderAsync();
            // Only the first matching row is read. If the invoice has no active row, the method
            // returns null.
            if (await r.ReadAsync())
            {
                return new CustomerRewardTransaction
                {
                    TransactionId = r.GetInt32(0),
                    InvoiceId = r.GetInt32(1),
                    CustomerId = r.GetInt32(2),
                    PointsEarned = (decimal)r.GetDouble(3),
                    PointsRedeemed = (decimal)r.GetDouble(4),
                    IsActive = r.GetInt32(5),
                    CreatedDate = DateTime.Parse(r.GetString(6))
                };
            }
            return null;
        }

        public async Task<int> InsertAsync(CustomerRewardTransaction txn)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // IsActive is always written as 1, whatever value txn.IsActive holds.
            cmd.CommandText = @"INSERT INTO CustomerRewardTransactions
(InvoiceId, CustomerId, PointsEarned, PointsRedeemed, IsActive, CreatedDate)
VALUES (@InvId, @CustId, @Earned, @Redeemed, 1, @Created)";
            cmd.Parameters.AddWithValue("@InvId", txn.InvoiceId);
            cmd.Parameters.AddWithValue("@CustId", txn.CustomerId);
            cmd.Parameters.AddWithValue("@Earned", txn.PointsEarned);
            cmd.Parameters.AddWithValue("@Redeemed", txn.PointsRedeemed);
            cmd.Parameters.AddWithValue("@Created", txn.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
            // The new id is read on the same connection that ran the INSERT, because SQLite tracks
            // the last inserted row per connection.
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        public async Task<int> MarkInactiveByInvoiceIdAsync(int invoiceId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE CustomerRewardTransactions
SET IsActive=0
WHERE InvoiceId=@InvId AND IsActive=1";
            cmd.Parameters.AddWithValue("@InvId", invoiceId);
            // Returns the number of rows deactivated. A result of 0 means the invoice had no
            // active transaction.
            return await cmd.ExecuteNonQueryAsync();
        }
    }
}
