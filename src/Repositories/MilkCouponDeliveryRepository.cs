/*
 * Records and queries milk coupon deliveries, storing DeliveryDate as a date-only "yyyy-MM-dd"
 * string. Every date comparison applies SQLite's date() to both sides, so a time part in the
 * stored value or in the argument never affects matching. GetDueDeliveriesAsync finds active
 * coupons that still need a delivery on a given day, and InsertDeliveryAsync records one.
 * DeliveryExistsAsync tests for a delivery on a coupon and day, but the insert makes no such test
 * itself. The list and search methods join deliveries to coupons, customers, types and products,
 * each on its own short-lived connection.
 */
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories;

public class MilkCouponDeliveryRepository : IMilkCouponDeliveryRepository
{
    /// <summary>
    /// Returns true when at least one delivery exists for the coupon on that calendar day.
    /// ExecuteScalarAsync yields null when the query returns no row, which becomes false.
    /// </summary>
    public async Task<bool> DeliveryExistsAsync(int couponId, DateTime deliveryDate)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT 1 FROM MilkCouponDeliveries
WHERE CouponId=@Id AND date(DeliveryDate)=date(@Dt)
LIMIT 1";
        cmd.Parameters.AddWithValue("@Id", couponId);
        cmd.Parameters.AddWithValue("@Dt", deliveryDate.ToString("yyyy-MM-dd"));
        var r = await cmd.ExecuteScalarAsync();
        return r != null;
    }

    public async Task<List<MilkCouponDueDelivery>> GetDueDeliveriesAsync(DateTime date)
    {
        var list = new List<MilkCouponDueDelivery>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The SQL keeps coupons whose Status is 'Active', whose StartDate-to-EndDate span includes
        // the day with both ends inclusive, and that have no delivery on that day yet. The
        // frequency check happens afterwards in C#.
        cmd.CommandText = @"SELECT c.CouponId, c.CouponTypeId, c.CustomerId, cu.Name, c.StartDate, c.EndDate,
t.FrequencyDays, t.MilkProductId, t.MilkPricePerPacket
FROM MilkCoupons c
JOIN MilkCouponTypes t ON c.CouponTypeId = t.CouponTypeId
JOIN Customers cu ON c.CustomerId = cu.CustomerId
WHERE c.Status='Active'
AND date(c.StartDate) <= date(@Dt)
AND date(c.EndDate) >= date(@Dt)
AND NOT EXISTS (
   SELECT 1 FROM MilkCouponDeliveries d
   WHERE d.CouponId=c.CouponId AND date(d.DeliveryDate)=date(@Dt)
)
";
        cmd.Parameters.AddWithValue("@Dt", date.ToString("yyyy-MM-dd"));
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var start = DateTime.Parse(r.GetString(4));
            var freq = r.GetInt32(6);
            // A coupon is due when the whole days since its start divide evenly by FrequencyDays.
            // With a start on the 1st and a frequency of 3, the 1st, 4th and 7th are due (days 0,
            // 3 and 6), but the 5th (day 4) is not. A FrequencyDays of zero or less skips the
            // coupon, which also keeps the modulo from dividing by zero.
            var days = (date.Date - start.Date).Days;
            if (days >= 0 && freq > 0 && days % freq == 0)
                list.Add(new MilkCouponDueDelivery
                {
                    CouponId = r.GetInt32(0),
                    CouponTypeId = r.GetInt32(1),
                    CustomerId = r.GetInt32(2),
                    CustomerName = r.GetString(3),
                    StartDate = start,
                    EndDate = DateTime.Parse(r.GetString(5)),
                    FrequencyDays = freq,
                    MilkProductId = r.GetInt32(7),
                    MilkPricePerPacket = (decimal)r.GetDouble(8)
                });
        }
        return list;
    }

    /// <summary>
    /// Returns the value of DbConnectionFactory.GetLastInsertRowId on the same connection, so that
    /// call must stay after the insert. DeliveryDate keeps only its date part, while CreatedDate
    /// records the local time of the insert.
    /// </summary>
    public async Task<int> InsertDeliveryAsync(MilkCouponDelivery delivery)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO MilkCouponDeliveries (CouponId, DeliveryDate, MilkProductId, PriceCharged, CreatedDate)
VALUES (@CouponId, @Dt, @ProdId, @Price, @Created)";
        cmd.Parameters.AddWithValue("@CouponId", delivery.CouponId);
        cmd.Parameters.AddWithValue("@Dt", delivery.DeliveryDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@ProdId", delivery.MilkProductId);
        cmd.Parameters.AddWithValue("@Price", delivery.PriceCharged);
        cmd.Parameters.AddWithValue("@Created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    public async Task<List<MilkCouponDelivery>> GetDeliveriesByCustomerAndDateRangeAsync(int customerId, DateTime fromDate, DateTime toDate, int? couponTypeId)
    {
        var list = new List<MilkCouponDelivery>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Covers all of one customer's coupons, with both range ends inclusive and the newest
        // DeliveryDate first.
        var q = @"SELECT d.DeliveryId, d.CouponId, d.DeliveryDate, d.MilkProductId, d.PriceCharged, d.CreatedDate
FROM MilkCouponDeliveries d
JOIN MilkCoupons c ON d.CouponId = c.CouponId
WHERE c.CustomerId=@CustId
AND date(d.DeliveryDate) >= date(@From)
AND date(d.DeliveryDate) <= date(@To)";
        // The type filter clause and its @TypeId parameter are added under the same condition, so
        // they must change together. A null couponTypeId includes all coupon types.
        if (couponTypeId.HasValue)
            q += " AND c.CouponTypeId=@TypeId";
        q += " ORDER BY d.DeliveryDate DESC";
        cmd.CommandText = q;
        cmd.Parameters.AddWithValue("@CustId", customerId);
        cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));
        if (couponTypeId.HasValue)
            cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Columns are read by position and must follow the SELECT order. PriceCharged comes
            // back as a double and is cast to decimal.
            list.Add(new MilkCouponDelivery
            {
                DeliveryId = r.GetInt32(0),
                CouponId = r.GetInt32(1),
                DeliveryDate = DateTime.Parse(r.GetString(2)),
                MilkProductId = r.GetInt32(3),
                PriceCharged = (decimal)r.GetDouble(4),
                CreatedDate = DateTime.Parse(r.GetString(5))
            });
        }
        return list;
    }

    public async Task<List<MilkCouponDelivery>> GetDeliveriesByDateAsync(DateTime date, int? couponTypeId)
    {
        var list = new List<MilkCouponDelivery>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Returns every delivery on one calendar day, optionally limited to one coupon type,
        // ordered by CouponId descending.
        var q = @"SELECT d.DeliveryId, d.CouponId, d.DeliveryDate, d.MilkProductId, d.PriceCharged, d.CreatedDate
FROM MilkCouponDeliveries d
JOIN MilkCoupons c ON c.CouponId = d.CouponId
WHERE date(d.DeliveryDate)=date(@Dt)";
        if (couponTypeId.HasValue)
            q += " AND c.CouponTypeId=@TypeId";
        q += " ORDER BY d.CouponId DESC";
        cmd.CommandText = q;
        cmd.Parameters.AddWithValue("@Dt", date.ToString("yyyy-MM-dd"));
        if (couponTypeId.HasValue)
            cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new MilkCouponDelivery
            {
                DeliveryId = r.GetInt32(0),
                CouponId = r.GetInt32(1),
                DeliveryDate = DateTime.Parse(r.GetString(2)),
                MilkProductId = r.GetInt32(3),
                PriceCharged = (decimal)r.GetDouble(4),
                CreatedDate = DateTime.Parse(r.GetString(5))
            });
        }
        return list;
    }
    public async Task UpdateDeliveryAsync(MilkCouponDelivery delivery)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Overwrites every stored field except CreatedDate, and DeliveryDate is again reduced to
        // its date part. An unknown DeliveryId changes no row.
        cmd.CommandText = @"UPDATE MilkCouponDeliveries SET CouponId=@C, DeliveryDate=@Dt, MilkProductId=@P, PriceCharged=@Price WHERE DeliveryId=@Id";
        cmd.Parameters.AddWithValue("@C", delivery.CouponId);
        cmd.Parameters.AddWithValue("@Dt", delivery.DeliveryDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@P", delivery.MilkProductId);
        cmd.Parameters.AddWithValue("@Price", delivery.PriceCharged);
        cmd.Parameters.AddWithValue("@Id", delivery.DeliveryId);
        await cmd.ExecuteNonQueryAsync();
    }
    public async Task DeleteDeliveryAsync(int deliveryId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // An unknown DeliveryId deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM MilkCouponDeliveries WHERE DeliveryId=@Id";
        cmd.Parameters.AddWithValue("@Id", deliveryId);
        await cmd.ExecuteNonQueryAsync();
    }
    public async Task<List<MilkCouponDeliveryListRow>> SearchDeliveriesAsync(
        DateTime? fromDate, DateTime? toDate, int? customerId, int? couponTypeId, string searchText)
    {
        var list = new List<MilkCouponDeliveryListRow>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // WHERE 1=1 lets each optional filter below be appended as a plain " AND ..." clause,
        // whatever combination is present. The LEFT JOIN with COALESCE keeps deliveries whose
        // MilkProductId has no Products row, showing them with an empty product name instead of
        // dropping them.
        var q = @"SELECT d.DeliveryId, d.CouponId, mc.CustomerId, cu.Name, mc.CouponTypeId, t.Name, d.DeliveryDate, d.MilkProductId,
COALESCE(p.ProductName,''), d.PriceCharged, d.CreatedDate
FROM MilkCouponDeliveries d
JOIN MilkCoupons mc ON mc.CouponId = d.CouponId
JOIN Customers cu ON cu.CustomerId = mc.CustomerId
JOIN MilkCouponTypes t ON t.CouponTypeId = mc.CouponTypeId
LEFT JOIN Products p ON p.ProductId = d.MilkProductId
WHERE 1=1";
        if (fromDate.HasValue) q += " AND date(d.DeliveryDate) >= date(@From)";
        if (toDate.HasValue) q += " AND date(d.DeliveryDate) <= date(@To)";
        if (customerId.HasValue) q += " AND mc.CustomerId = @CustId";
        if (couponTypeId.HasValue) q += " AND mc.CouponTypeId = @TypeId";
        // One term is matched as a substring against the customer name, type name, type code,
        // product name and the DeliveryId as text, so "12" finds deliveries 12, 112 and 120. Blank
        // or whitespace-only text adds no filter.
        if (!string.IsNullOrWhiteSpace(searchText)) q += " AND (cu.Name LIKE @Q OR t.Name LIKE @Q OR t.Code LIKE @Q OR COALESCE(p.ProductName,'') LIKE @Q OR CAST(d.DeliveryId AS TEXT) LIKE @Q)";
        // Newest first, with DeliveryId descending breaking ties among deliveries on the same day.
        q += " ORDER BY d.DeliveryDate DESC, d.DeliveryId DESC";
        cmd.CommandText = q;
        if (fromDate.HasValue) cmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
        if (toDate.HasValue) cmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
        if (customerId.HasValue) cmd.Parameters.AddWithValue("@CustId", customerId.Value);
        if (couponTypeId.HasValue) cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);
        // The term is trimmed and wrapped in % wildcards, so any % or _ inside it also acts as a
        // wildcard.
        if (!string.IsNullOrWhiteSpace(searchText)) cmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new MilkCouponDeliveryListRow
            {
                DeliveryId = r.GetInt32(0),
                CouponId = r.GetInt32(1),
                CustomerId = r.GetInt32(2),
                CustomerName = r.GetString(3),
                CouponTypeId = r.GetInt32(4),
                CouponTypeName = r.GetString(5),
                DeliveryDate = DateTime.Parse(r.GetString(6)),
                MilkProductId = r.GetInt32(7),
                ProductName = r.GetString(8),
                PriceCharged = (decimal)r.GetDouble(9),
                CreatedDate = DateTime.Parse(r.GetString(10))
            });
        }
        return list;
    }
}
