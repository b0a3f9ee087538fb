/*
 * Stores and reads milk coupons in a SQLite table. Each method opens its own connection from
 * DbConnectionFactory and disposes it when it returns, so no state is shared between calls. Dates
 * are written as yyyy-MM-dd text and parsed back with DateTime.Parse. The single-table queries all
 * select the same nine columns in the same order, because MapCoupon reads them by position. The
 * paged list joins in the coupon type and customer names, and its count query and page query use
 * the same filter. Deleting a coupon removes its delivery rows first, then the coupon itself.
 */
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories
{
    public class MilkCouponRepository : IMilkCouponRepository
    {
        /// <summary>
        /// Inserts a coupon with MilkDeliveredCount fixed at 0 and CreatedDate taken from the local
        /// clock. It returns the new row id, which is read on the same open connection because
        /// SQLite tracks the last inserted row id per connection.
        /// </summary>
        public async Task<int> IssueAsync(MilkCoupon coupon)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO MilkCoupons (CouponTypeId, CustomerId, StartDate, EndDate, CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate)
VALUES (@TypeId, @CustId, @Start, @End, @Paid, @Status, 0, @Created)";
            cmd.Parameters.AddWithValue("@TypeId", coupon.CouponTypeId);
            cmd.Parameters.AddWithValue("@CustId", coupon.CustomerId);
            // Only the date part is stored, so any time of day on StartDate or EndDate is dropped.
            cmd.Parameters.AddWithValue("@Start", coupon.StartDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@End", coupon.EndDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@Paid", coupon.CouponPaidAmount);
            // A null status falls back to Active, which is the value the Active queries below
            // filter on.
            cmd.Parameters.AddWithValue("@Status", coupon.Status ?? "Active");
            // The fixed-width, zero-padded format makes text order match time order, which the
            // CreatedDate sorts in this class rely on.
            cmd.Parameters.AddWithValue("@Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        /// <summary>
        /// Returns active coupons whose StartDate to EndDate range overlaps the inclusive range
        /// fromDate to toDate, optionally limited to one type, latest start first. For example, a
        /// coupon running from day 1 to day 10 of a month, queried for days 10 to 20, passes:
        /// EndDate 10 &gt;= from 10 and StartDate 1 &lt;= to 20.
        /// </summary>
        public async Task<List<MilkCoupon>> GetActiveOverlappingAsync(DateTime fromDate, DateTime toDate, int? couponTypeId)
        {
            var list = new List<MilkCoupon>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            var sql = @"SELECT CouponId, CouponTypeId, CustomerId, StartDate, EndDate, CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate
FROM MilkCoupons
WHERE Status='Active'
AND date(EndDate) >= date(@From)
AND date(StartDate) <= date(@To)";
            // This clause and the @TypeId parameter below are both guarded by
            // couponTypeId.HasValue and must stay in step.
            if (couponTypeId.HasValue) sql += " AND CouponTypeId=@TypeId";
            sql += " ORDER BY StartDate DESC";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // Only the date part of each bound is passed, and date() on both sides compares whole
            // days.
            cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));
            if (couponTypeId.HasValue) cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapCoupon(r));
            return list;
        }

        /// <summary>
        /// Returns the customer's coupons with status Active, latest start first, or an empty list
        /// if there are none.
        /// </summary>
        public async Task<List<MilkCoupon>> GetActiveByCustomerIdAsync(int customerId)
        {
            var list = new List<MilkCoupon>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT CouponId, CouponTypeId, CustomerId, StartDate, EndDate, CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate
FROM MilkCoupons
WHERE Status='Active' AND CustomerId=@Id
ORDER BY StartDate DESC";
            cmd.Parameters.AddWithValue("@Id", customerId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapCoupon(r));
            return list;
        }

        /// <summary>
        /// Looks up a coupon of any status by id and returns null when no row matches.
        /// </summary>
        public async Task<MilkCoupon?> GetByIdAsync(int couponId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT CouponId, CouponTypeId, CustomerId, StartDate, EndDate, CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate
FROM MilkCoupons
WHERE CouponId=@Id";
            cmd.Parameters.AddWithValue("@Id", couponId);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? MapCoupon(r) : null;
        }

        /// <summary>
        /// pageIndex is zero-based and a negative value is treated as 0. TotalCount is the number
        /// of all matching rows, not just this page's. Both queries use inner joins, so a coupon
        /// without a matching type or customer row appears in neither the count nor the page.
        /// </summary>
        public async Task<(List<MilkCouponListRow> Items, int TotalCount)> GetListPagedAsync(int pageIndex, int pageSize, string? searchText)
        {
            var items = new List<MilkCouponListRow>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();

            // Starting with 1=1 lets the search condition be appended with AND whether or not it
            // is present.
            var where = "WHERE 1=1";
            // Matches the text anywhere in the customer name, type name, type code or the coupon
            // id read as text. For example, "12" finds coupons 12, 112 and 120.
            if (!string.IsNullOrWhiteSpace(searchText))
                where += " AND (cu.Name LIKE @Q OR t.Name LIKE @Q OR t.Code LIKE @Q OR CAST(c.CouponId AS TEXT) LIKE @Q)";

            var countSql = @"SELECT COUNT(1) FROM MilkCoupons c
JOIN MilkCouponTypes t ON t.CouponTypeId = c.CouponTypeId
JOIN Customers cu ON cu.CustomerId = c.CustomerId
" + where;
            // The count and page commands each bind their own @Q, because parameters belong to a
            // single command.
            using (var countCmd = conn.CreateCommand())
            {
                countCmd.CommandText = countSql;
                if (!string.IsNullOrWhiteSpace(searchText))
                    countCmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
                // A null scalar is turned into 0.
                var total = Convert.ToInt32(await countCmd.ExecuteScalarAsync() ?? 0);
                var sql = @"SELECT c.CouponId, c.CouponTypeId, t.Name, c.CustomerId, cu.Name, c.StartDate, c.EndDate, c.CouponPaidAmount, c.Status, c.MilkDeliveredCount, c.CreatedDate
FROM MilkCoupons c
JOIN MilkCouponTypes t ON t.CouponTypeId = c.CouponTypeId
JOIN Customers cu ON cu.CustomerId = c.CustomerId
" + where + @"
ORDER BY c.CreatedDate DESC
LIMIT @Lim OFFSET @Off";
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                if (!string.IsNullOrWhiteSpace(searchText))
                    cmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
                cmd.Parameters.AddWithValue("@Lim", pageSize);
                // For example, pageIndex 2 and pageSize 20 give OFFSET 40 and LIMIT 20, which are
                // rows 41 to 60 of the sorted result.
                cmd.Parameters.AddWithValue("@Off", Math.Max(0, pageIndex) * pageSize);
                using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync())
                {
                    // The ordinals follow this join's SELECT, with the type name at 2 and the
                    // customer name at 4. That layout differs from MapCoupon's, so the row is
                    // mapped here.
                    items.Add(new MilkCouponListRow
                    {
                        CouponId = r.GetInt32(0),
                        CouponTypeId = r.GetInt32(1),
                        CouponTypeName = r.GetString(2),
                        CustomerId = r.GetInt32(3),
                        CustomerName = r.GetString(4),
                        StartDate = DateTime.Parse(r.GetString(5)),
                        EndDate = DateTime.Parse(r.GetString(6)),
                        CouponPaidAmount = (decimal)r.GetDouble(7),
                        Status = r.GetString(8),
                        MilkDeliveredCount = r.GetInt32(9),
                        CreatedDate = DateTime.Parse(r.GetString(10))
                    });
                }
                return (items, total);
            }
        }

        /// <summary>
        /// Overwrites the editable fields of the row with this CouponId. MilkDeliveredCount and
        /// CreatedDate are left as stored. Nothing is returned, so a missing id goes unnoticed.
        /// </summary>
        public async Task UpdateAsync(MilkCoupon coupon)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE MilkCoupons SET CouponTypeId=@T, CustomerId=@C, StartDate=@S, EndDate=@E, CouponPaidAmount=@P, Status=@St
WHERE CouponId=@Id";
            cmd.Parameters.AddWithValue("@T", coupon.CouponTypeId);
            cmd.Parameters.AddWithValue("@C", coupon.CustomerId);
            cmd.Parameters.AddWithValue("@S", coupon.StartDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@E", coupon.EndDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@P", coupon.CouponPaidAmount);
            cmd.Parameters.AddWithValue("@St", coupon.Status ?? "Active");
            cmd.Parameters.AddWithValue("@Id", coupon.CouponId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Delivery rows for the coupon are removed before the coupon itself, so no delivery row is
        /// left pointing at a missing coupon.
        /// </summary>
        public async Task DeleteAsync(int couponId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using (var delD = conn.CreateCommand())
            {
                delD.CommandText = "DELETE FROM MilkCouponDeliveries WHERE CouponId=@Id";
                delD.Parameters.AddWithValue("@Id", couponId);
                await delD.ExecuteNonQueryAsync();
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM MilkCoupons WHERE CouponId=@Id";
            cmd.Parameters.AddWithValue("@Id", couponId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns every coupon of the customer, whatever its status, newest created first.
        /// </summary>
        public async Task<List<MilkCoupon>> GetAllByCustomerIdAsync(int customerId)
        {
            var list = new List<MilkCoupon>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT CouponId, CouponTypeId, CustomerId, StartDate, EndDate, CouponPaidAmount, Status, MilkDeliveredCount, CreatedDate
FROM MilkCoupons WHERE CustomerId=@Id ORDER BY CreatedDate DESC";
            cmd.Parameters.AddWithValue("@Id", customerId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapCoupon(r));
            return list;
        }

        /// <summary>
        /// Reads columns by position, so any change to the SELECT lists above must keep this order.
        /// The paid amount is read as a double and converted to decimal.
        /// </summary>
        private static MilkCoupon MapCoupon(SqliteDataReader r)
        {
            return new MilkCoupon
            {
                CouponId = r.GetInt32(0),
                CouponTypeId = r.GetInt32(1),
                CustomerId = r.GetInt32(2),
                StartDate = DateTime.Parse(r.GetString(3)),
                EndDate = DateTime.Parse(r.GetString(4)),
                CouponPaidAmount = (decimal)r.GetDouble(5),
                Status = r.GetString(6),
                MilkDeliveredCount = r.GetInt32(7),
                CreatedDate = DateTime.Parse(r.GetString(8))
            };
        }
    }
}
