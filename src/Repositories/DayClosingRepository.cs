/*
 * Stores and reads daily cash-closing records in SQLite and works out one day's sales totals from
 * the invoices table. Each public method opens its own connection from DbConnectionFactory, runs
 * one parameterized command and disposes both before returning. Business dates are stored as
 * "yyyy-MM-dd" text and timestamps as "yyyy-MM-dd HH:mm:ss" text. The three read methods share one
 * column list that Map decodes by position, and InsertAsync and UpdateAsync share BindClosing.
 * GetSalesSummaryForDateAsync puts each invoice in the credit bucket first by its credit flag and
 * balance, and only then by its payment-mode name through ClassifyPaymentMode.
 */
using Microsoft.Data.Sqlite;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    public class DayClosingRepository : IDayClosingRepository
    {
        /// <summary>
        /// Only GetSalesSummaryForDateAsync uses these buckets, and its switch sends Credit and
        /// Other to the default branch, so both end up in CashSales.
        /// </summary>
        private enum PaymentBucket
        {
            Cash,
            Card,
            Upi,
            Credit,
            Other
        }

        /// <summary>
        /// The key keeps only the date part, so any time of day on businessDate finds the same row.
        /// Returns null when that date has no closing.
        /// </summary>
        public async Task<DayClosing?> GetByBusinessDateAsync(DateTime businessDate)
        {
            string key = businessDate.ToString("yyyy-MM-dd");
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"SELECT c.ClosingId, c.BusinessDate, c.OpeningBalance, c.TotalSales, c.CashSales, c.CardSales, c.UpiSales, c.CreditSales,
       c.TotalBills, c.Count500, c.Count200, c.Count100, c.Count50, c.Count20, c.Count10, c.Count5, c.Count2, c.Count1,
       c.CashInHand, c.ExpectedCash, c.CashDifference, c.ClosingNotes, c.ClosedByUserId, c.ClosedAt, c.LastUpdated,
       u.Username
FROM DayClosings c
LEFT JOIN Users u ON u.UserId = c.ClosedByUserId
WHERE c.BusinessDate = @Date
LIMIT 1";
            cmd.Parameters.AddWithValue("@Date", key);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? Map(r) : null;
        }

        /// <summary>
        /// Text comparison is enough here because zero-padded year-month-day strings sort in the
        /// same order as the dates they encode. The match is strictly earlier, so the row for
        /// businessDate itself is never returned.
        /// </summary>
        public async Task<DayClosing?> GetLatestBeforeDateAsync(DateTime businessDate)
        {
            string key = businessDate.ToString("yyyy-MM-dd");
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"SELECT c.ClosingId, c.BusinessDate, c.OpeningBalance, c.TotalSales, c.CashSales, c.CardSales, c.UpiSales, c.CreditSales,
       c.TotalBills, c.Count500, c.Count200, c.Count100, c.Count50, c.Count20, c.Count10, c.Count5, c.Count2, c.Count1,
       c.CashInHand, c.ExpectedCash, c.CashDifference, c.ClosingNotes, c.ClosedByUserId, c.ClosedAt, c.LastUpdated,
       u.Username
FROM DayClosings c
LEFT JOIN Users u ON u.UserId = c.ClosedByUserId
WHERE c.BusinessDate < @Date
ORDER BY c.BusinessDate DESC
LIMIT 1";
            cmd.Parameters.AddWithValue("@Date", key);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? Map(r) : null;
        }

        /// <summary>
        /// Rows come back newest date first.
        /// </summary>
        public async Task<List<DayClosing>> GetAllAsync(int limit = 365)
        {
            var list = new List<DayClosing>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            string sql =
@"SELECT c.ClosingId, c.BusinessDate, c.OpeningBalance, c.TotalSales, c.CashSales, c.CardSales, c.UpiSales, c.CreditSales,
       c.TotalBills, c.Count500, c.Count200, c.Count100, c.Count50, c.Count20, c.Count10, c.Count5, c.Count2, c.Count1,
       c.CashInHand, c.ExpectedCash, c.CashDifference, c.ClosingNotes, c.ClosedByUserId, c.ClosedAt, c.LastUpdated,
       u.Username
FROM DayClosings c
LEFT JOIN Users u ON u.UserId = c.ClosedByUserId
ORDER BY c.BusinessDate DESC
LIMIT @Limit";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // A limit of zero or below is raised to 1, so the query always returns at most one row
            // rather than none.
            cmd.Parameters.AddWithValue("@Limit", Math.Max(1, limit));
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(Map(r));
            return list;
        }

        /// <summary>
        /// The INSERT and last_insert_rowid() run as one command on the same connection, so the
        /// scalar is the new row's ClosingId. SQLite returns it as a 64-bit integer, and
        /// Convert.ToInt32 narrows it.
        /// </summary>
        public async Task<int> InsertAsync(DayClosing closing)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"INSERT INTO DayClosings (
    BusinessDate, OpeningBalance, TotalSales, CashSales, CardSales, UpiSales, CreditSales, TotalBills,
    Count500, Count200, Count100, Count50, Count20, Count10, Count5, Count2, Count1,
    CashInHand, ExpectedCash, CashDifference, ClosingNotes, ClosedByUserId, ClosedAt, LastUpdated)
VALUES (
    @BusinessDate, @OpeningBalance, @TotalSales, @CashSales, @CardSales, @UpiSales, @CreditSales, @TotalBills,
    @Count500, @Count200, @Count100, @Count50, @Count20, @Count10, @Count5, @Count2, @Count1,
    @CashInHand, @ExpectedCash, @CashDifference, @ClosingNotes, @ClosedByUserId, @ClosedAt, @LastUpdated);
SELECT last_insert_rowid();";
            BindClosing(cmd, closing);
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// BusinessDate is not in the SET list, so an update never moves a closing to another date,
        /// even though BindClosing still binds that parameter. If no row has the given ClosingId,
        /// nothing changes and no error is raised.
        /// </summary>
        public async Task UpdateAsync(DayClosing closing)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"UPDATE DayClosings SET
    OpeningBalance=@OpeningBalance, TotalSales=@TotalSales, CashSales=@CashSales, CardSales=@CardSales,
    UpiSales=@UpiSales, CreditSales=@CreditSales, TotalBills=@TotalBills,
    Count500=@Count500, Count200=@Count200, Count100=@Count100, Count50=@Count50, Count20=@Count20,
    Count10=@Count10, Count5=@Count5, Count2=@Count2, Count1=@Count1,
    CashInHand=@CashInHand, ExpectedCash=@ExpectedCash, CashDifference=@CashDifference,
    ClosingNotes=@ClosingNotes, ClosedByUserId=@ClosedByUserId, ClosedAt=@ClosedAt, LastUpdated=@LastUpdated
WHERE ClosingId=@ClosingId";
            // BindClosing leaves ClosingId out, so the WHERE key is bound here.
            cmd.Parameters.AddWithValue("@ClosingId", closing.ClosingId);
            BindClosing(cmd, closing);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Adds one row to DayClosingEdits for each call, and never touches the closing itself.
        /// </summary>
        public async Task InsertEditAuditAsync(DayClosingEditAudit audit)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
@"INSERT INTO DayClosingEdits (ClosingId, EditedByUserId, EditReason, EditedAt)
VALUES (@ClosingId, @EditedByUserId, @EditReason, @EditedAt)";
            cmd.Parameters.AddWithValue("@ClosingId", audit.ClosingId);
            cmd.Parameters.AddWithValue("@EditedByUserId", audit.EditedByUserId);
            // A null reason is stored as an empty string.
            cmd.Parameters.AddWithValue("@EditReason", audit.EditReason ?? "");
            cmd.Parameters.AddWithValue("@EditedAt", audit.EditedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Never actually returns null. A day with no matching invoices yields a summary with every
        /// total and the bill count at zero.
        /// </summary>
        public async Task<DayClosingSalesSummary?> GetSalesSummaryForDateAsync(DateTime businessDate)
        {
            string key = businessDate.ToString("yyyy-MM-dd");
            var summary = new DayClosingSalesSummary();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // date() strips the time from CreatedDate, so every invoice created on that calendar
            // day matches. Rows whose Status is NULL also drop out, because a comparison with NULL
            // is never true.
            cmd.CommandText =
@"SELECT i.FinalAmount, i.IsCredit, i.BalanceAmount, pm.Name
FROM Invoices i
LEFT JOIN PaymentModes pm ON pm.PaymentModeId = i.PaymentModeId
WHERE date(i.CreatedDate) = @Date AND i.Status <> 'Edited'";
            cmd.Parameters.AddWithValue("@Date", key);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Amounts are read as double and converted to decimal, so any rounding already in
                // the stored REAL value carries over.
                decimal net = (decimal)r.GetDouble(0);
                bool isCredit = r.GetInt32(1) != 0;
                decimal balance = (decimal)r.GetDouble(2);
                string? mode = r.IsDBNull(3) ? null : r.GetString(3);
                summary.TotalSales += net;
                summary.TotalBills++;

                // The whole net amount counts as credit when the invoice is flagged or owes more
                // than 0.005. For example, net 1000 with a 200 balance adds 1000 to CreditSales,
                // while a balance of 0.004 is treated as paid.
                if (isCredit || balance > 0.005m)
                {
                    summary.CreditSales += net;
                    continue;
                }
                // Only fully paid, non-credit invoices get here. A null mode from the LEFT JOIN
                // becomes an empty name, which classifies as Cash.
                var bucket = ClassifyPaymentMode(mode);
                switch (bucket)
                {
                    case PaymentBucket.Cash: summary.CashSales += net; break;
                    case PaymentBucket.Card: summary.CardSales += net; break;
                    case PaymentBucket.Upi: summary.UpiSales += net; break;
                    // This covers the Credit and Other buckets, so names such as "Credit" or any
                    // unrecognised mode are summed as cash.
                    default: summary.CashSales += net; break;
                }
            }
            return summary;
        }

        /// <summary>
        /// Matching is on lower-cased substrings, and the order of the checks decides overlaps.
        /// "Credit Card" skips the Credit rule because it contains "card" and becomes Card.
        /// "Cash/Card" hits the cash check first and becomes Cash. An empty or null name is Cash.
        /// </summary>
        private static PaymentBucket ClassifyPaymentMode(string? name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.Length == 0) return PaymentBucket.Cash;
            if (n.Contains("credit") && !n.Contains("card")) return PaymentBucket.Credit;
            if (n.Contains("cash")) return PaymentBucket.Cash;
            if (n.Contains("card") || n.Contains("debit")) return PaymentBucket.Card;
            if (n.Contains("upi") || n.Contains("gpay") || n.Contains("phonepe") || n.Contains("paytm") ||
                n.Contains("digital") || n.Contains("neft") || n.Contains("imps"))
                return PaymentBucket.Upi;
            return PaymentBucket.Other;
        }

        /// <summary>
        /// Reads by column position, so the three SELECT lists and this mapping must keep the same
        /// order. A NULL note becomes an empty string. ClosedByUsername is null when the LEFT JOIN
        /// finds no user.
        /// </summary>
        private static DayClosing Map(SqliteDataReader r) => new DayClosing
        {
            ClosingId = r.GetInt32(0),
            BusinessDate = DateTime.Parse(r.GetString(1)),
            OpeningBalance = (decimal)r.GetDouble(2),
            TotalSales = (decimal)r.GetDouble(3),
            CashSales = (decimal)r.GetDouble(4),
            CardSales = (decimal)r.GetDouble(5),
            UpiSales = (decimal)r.GetDouble(6),
            CreditSales = (decimal)r.GetDouble(7),
            TotalBills = r.GetInt32(8),
            Count500 = r.GetInt32(9),
            Count200 = r.GetInt32(10),
            Count100 = r.GetInt32(11),
            Count50 = r.GetInt32(12),
            Count20 = r.GetInt32(13),
            Count10 = r.GetInt32(14),
            Count5 = r.GetInt32(15),
            Count2 = r.GetInt32(16),
            Count1 = r.GetInt32(17),
            CashInHand = (decimal)r.GetDouble(18),
            ExpectedCash = (decimal)r.GetDouble(19),
            CashDifference = (decimal)r.GetDouble(20),
            ClosingNotes = r.IsDBNull(21) ? "" : r.GetString(21),
            ClosedByUserId = r.GetInt32(22),
            ClosedAt = DateTime.Parse(r.GetString(23)),
            LastUpdated = DateTime.Parse(r.GetString(24)),
            ClosedByUsername = r.IsDBNull(25) ? null : r.GetString(25)
        };

        /// <summary>
        /// Binds every column except ClosingId, under parameter names that both the INSERT and the
        /// UPDATE text use. Money values are passed as decimal, and dates are formatted to the same
        /// text layouts the readers parse.
        /// </summary>
        private static void BindClosing(SqliteCommand cmd, DayClosing c)
        {
            cmd.Parameters.AddWithValue("@BusinessDate", c.BusinessDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@OpeningBalance", c.OpeningBalance);
            cmd.Parameters.AddWithValue("@TotalSales", c.TotalSales);
            cmd.Parameters.AddWithValue("@CashSales", c.CashSales);
            cmd.Parameters.AddWithValue("@CardSales", c.CardSales);
            cmd.Parameters.AddWithValue("@UpiSales", c.UpiSales);
            cmd.Parameters.AddWithValue("@CreditSales", c.CreditSales);
            cmd.Parameters.AddWithValue("@TotalBills", c.TotalBills);
            cmd.Parameters.AddWithValue("@Count500", c.Count500);
            cmd.Parameters.AddWithValue("@Count200", c.Count200);
            cmd.Parameters.AddWithValue("@Count100", c.Count100);
            cmd.Parameters.AddWithValue("@Count50", c.Count50);
            cmd.Parameters.AddWithValue("@Count20", c.Count20);
            cmd.Parameters.AddWithValue("@Count10", c.Count10);
            cmd.Parameters.AddWithValue("@Count5", c.Count5);
            cmd.Parameters.AddWithValue("@Count2", c.Count2);
            cmd.Parameters.AddWithValue("@Count1", c.Count1);
            cmd.Parameters.AddWithValue("@CashInHand", c.CashInHand);
            cmd.Parameters.AddWithValue("@ExpectedCash", c.ExpectedCash);
            cmd.Parameters.AddWithValue("@CashDifference", c.CashDifference);
            cmd.Parameters.AddWithValue("@ClosingNotes", c.ClosingNotes ?? "");
            cmd.Parameters.AddWithValue("@ClosedByUserId", c.ClosedByUserId);
            cmd.Parameters.AddWithValue("@ClosedAt", c.ClosedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@LastUpdated", c.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
