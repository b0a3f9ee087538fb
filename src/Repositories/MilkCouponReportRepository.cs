/*
 * Builds a per-customer report on milk coupon activity within a date window, and lists one
 * customer's invoices within such a window. GetCouponImpactAsync assembles one SQL text from a
 * template. It fills in shared coupon filters, looks up the selected coupon type's milk product,
 * binds the parameters and maps each result row. Each method opens its own connection. Dates are
 * bound as yyyy-MM-dd text and compared through SQLite date(), so both window ends are inclusive
 * whole days.
 */
using Microsoft.Data.Sqlite;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories;

public class MilkCouponReportRepository : IMilkCouponReportRepository
{
    /// <summary>
    /// Returns one row per customer who has at least one Active coupon overlapping the window,
    /// restricted to couponTypeId when given. The inner join to eligible does the restricting, and
    /// the LEFT JOINs with COALESCE turn customers without deliveries or invoices into zero counts
    /// and amounts rather than dropping them.
    /// </summary>
    public async Task<List<MilkCouponImpactRow>> GetCouponImpactAsync(
        DateTime fromDate, DateTime toDate, int? couponTypeId)
    {
        var rows = new List<MilkCouponImpactRow>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        // The doubled braces leave literal {W} and {T} markers in the text for the Replace calls
        // below, while the single-brace expressions add the type filter now. Invoices in iAgg and
        // opAgg count only when created on a day covered by one of the customer's Active coupons,
        // not merely inside the report window.
        cmd.CommandText = $@"
SELECT
    cu.CustomerId,
    cu.Name,
    COALESCE(cAgg.ActiveCouponCount,0) AS ActiveCouponCount,
    COALESCE(dAgg.MilkPacketsDelivered,0) AS MilkPacketsDelivered,
    COALESCE(dAgg.MilkRevenue,0) AS MilkRevenue,
    COALESCE(iAgg.TotalInvoicesCount,0) AS TotalInvoicesCount,
    COALESCE(iAgg.TotalInvoicesFinalAmount,0) AS TotalInvoicesFinalAmount,
    COALESCE(iAgg.TotalInvoicesActualPaid,0) AS TotalInvoicesActualPaid,
    COALESCE(opAgg.OtherProductsInvoicesCount,0) AS OtherProductsInvoicesCount,
    COALESCE(opAgg.OtherProductsSales,0) AS OtherProductsSales
FROM Customers cu
JOIN (
    SELECT DISTINCT mc.CustomerId
    FROM MilkCoupons mc
    WHERE {{W}} {{T}}
) eligible ON eligible.CustomerId = cu.CustomerId

LEFT JOIN (
    SELECT mc.CustomerId, COUNT(DISTINCT mc.CouponId) AS ActiveCouponCount
    FROM MilkCoupons mc
    WHERE {{W}} {{T}}
    GROUP BY mc.CustomerId
) cAgg ON cAgg.CustomerId = cu.CustomerId

LEFT JOIN (
    SELECT mc.CustomerId,
           COUNT(d.DeliveryId) AS MilkPacketsDelivered,
           COALESCE(SUM(d.PriceCharged),0) AS MilkRevenue
    FROM MilkCoupons mc
    JOIN MilkCouponDeliveries d ON d.CouponId = mc.CouponId
    WHERE {{W}} {{T}}
      AND date(d.DeliveryDate) >= date(@From)
      AND date(d.DeliveryDate) <= date(@To)
    GROUP BY mc.CustomerId
) dAgg ON dAgg.CustomerId = cu.CustomerId

LEFT JOIN (
    SELECT i.CustomerId,
           COUNT(DISTINCT i.InvoiceId) AS TotalInvoicesCount,
           COALESCE(SUM(i.FinalAmount),0) AS TotalInvoicesFinalAmount,
           COALESCE(SUM(i.ActualPaid),0) AS TotalInvoicesActualPaid
    FROM Invoices i
    WHERE date(i.CreatedDate) >= date(@From)
      AND date(i.CreatedDate) <= date(@To)
      AND EXISTS (
          SELECT 1 FROM MilkCoupons mc
          WHERE mc.CustomerId = i.CustomerId
            AND mc.Status='Active'
            AND date(mc.StartDate) <= date(i.CreatedDate)
            AND date(mc.EndDate) >= date(i.CreatedDate)
            {((couponTypeId.HasValue) ? " AND mc.CouponTypeId=@TypeId" : "")}
      )
    GROUP BY i.CustomerId
) iAgg ON iAgg.CustomerId = cu.CustomerId

LEFT JOIN (
    SELECT i.CustomerId,
           COUNT(DISTINCT i.InvoiceId) AS OtherProductsInvoicesCount,
           COALESCE(SUM(ii.TotalAmount),0) AS OtherProductsSales
    FROM Invoices i
    JOIN InvoiceItems ii ON ii.InvoiceId = i.InvoiceId
    WHERE date(i.CreatedDate) >= date(@From)
      AND date(i.CreatedDate) <= date(@To)
      AND ii.ProductId <> @MilkProductId
      {((couponTypeId.HasValue) ? "" : "AND ii.ProductId NOT IN (SELECT MilkProductId FROM MilkCouponTypes)")}
      AND EXISTS (
          SELECT 1 FROM MilkCoupons mc
          WHERE mc.CustomerId = i.CustomerId
            AND mc.Status='Active'
            AND date(mc.StartDate) <= date(i.CreatedDate)
            AND date(mc.EndDate) >= date(i.CreatedDate)
            {((couponTypeId.HasValue) ? " AND mc.CouponTypeId=@TypeId" : "")}
      )
    GROUP BY i.CustomerId
) opAgg ON opAgg.CustomerId = cu.CustomerId
";
        // Replace {W} placeholder with date window + optional type filter
        var where = @"mc.Status='Active'
  AND date(mc.EndDate) >= date(@From)
  AND date(mc.StartDate) <= date(@To)";
        // The same coupon filter goes into eligible, cAgg and dAgg, so all three agree on which
        // coupons count. A coupon is kept when its span overlaps the window: one running from day
        // 1 to day 10 is kept for a window of day 5 to day 20, because EndDate 10 >= 5 and
        // StartDate 1 <= 20.
        var typeFilter = couponTypeId.HasValue ? " AND mc.CouponTypeId=@TypeId" : "";
        cmd.CommandText = cmd.CommandText.Replace("{W}", where).Replace("{T}", typeFilter);

        // Find MilkProductId from the coupon type, if one is selected
        int milkProductId = 0;
        // milkProductId stays 0 when no type is selected or the type row is not found. With no
        // type selected opAgg leaves out the milk products of every coupon type instead.
        if (couponTypeId.HasValue)
        {
            // This runs on the same open connection before the main query, since its result must
            // be bound as @MilkProductId.
            using var pcmd = conn.CreateCommand();
            pcmd.CommandText = "SELECT MilkProductId FROM MilkCouponTypes WHERE CouponTypeId=@Id";
            pcmd.Parameters.AddWithValue("@Id", couponTypeId.Value);
            var ret = await pcmd.ExecuteScalarAsync();
            if (ret != null) milkProductId = Convert.ToInt32(ret);
        }

        // Only the date part is sent, so any time of day in fromDate or toDate has no effect.
        cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@MilkProductId", milkProductId);
        // @TypeId is bound only when the text refers to it, which is exactly when couponTypeId has
        // a value.
        if (couponTypeId.HasValue) cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);

        // Ordinals follow the SELECT column order, so adding or reordering columns there means
        // changing these indexes. The COALESCE on every aggregate keeps these getters from meeting
        // NULL.
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var row = new MilkCouponImpactRow
            {
                CustomerId = r.GetInt32(0),
                CustomerName = r.GetString(1),
                ActiveCouponCount = r.GetInt32(2),
                MilkPacketsDelivered = r.GetInt32(3),
                MilkRevenue = (decimal)r.GetDouble(4),
                TotalInvoicesCount = r.GetInt32(5),
                TotalInvoicesFinalAmount = (decimal)r.GetDouble(6),
                TotalInvoicesActualPaid = (decimal)r.GetDouble(7),
                OtherProductsInvoicesCount = r.GetInt32(8),
                OtherProductsSales = (decimal)r.GetDouble(9)
            };
            // Invoice totals are left out of TotalEarned. For example, MilkRevenue 300 plus
            // OtherProductsSales 120 gives 420, whatever TotalInvoicesFinalAmount is.
            row.TotalEarned = row.MilkRevenue + row.OtherProductsSales;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Returns every invoice of the customer created within the window, newest first, whether or
    /// not any coupon was active at the time. HasSpecialPrice comes back as 0 or 1 and is 1 when
    /// any line sold at a price other than its MRP.
    /// </summary>
    public async Task<List<Invoice>> GetCustomerInvoiceHistoryAsync(
        int customerId, DateTime fromDate, DateTime toDate)
    {
        var list = new List<Invoice>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber,
       i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid,
       i.BalanceAmount, i.IsCredit, i.Status, i.CreatedDate, i.LastUpdated,
       c.Name,
       EXISTS (SELECT 1 FROM InvoiceItems ii
               WHERE ii.InvoiceId = i.InvoiceId
                 AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice
FROM Invoices i
LEFT JOIN Customers c ON i.CustomerId = c.CustomerId
WHERE i.CustomerId = @Id
  AND date(i.CreatedDate) >= date(@From)
  AND date(i.CreatedDate) <= date(@To)
ORDER BY i.CreatedDate DESC";
        cmd.Parameters.AddWithValue("@Id", customerId);
        cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // The LEFT JOIN keeps invoices whose customer row is missing, which is why
            // CustomerName may be null. IsCredit is true only for a stored 1, and both dates are
            // parsed from stored text with DateTime.Parse.
            list.Add(new Invoice
            {
                InvoiceId = r.GetInt32(0),
                InvoiceNumber = r.GetString(1),
                CustomerId = r.IsDBNull(2) ? null : r.GetInt32(2),
                ParentBillNumber = r.IsDBNull(3) ? null : r.GetString(3),
                TotalAmount = (decimal)r.GetDouble(4),
                DiscountAmount = (decimal)r.GetDouble(5),
                FinalAmount = (decimal)r.GetDouble(6),
                ActualPaid = (decimal)r.GetDouble(7),
                BalanceAmount = (decimal)r.GetDouble(8),
                IsCredit = r.GetInt32(9) == 1,
                Status = r.GetString(10),
                CreatedDate = DateTime.Parse(r.GetString(11)),
                LastUpdated = DateTime.Parse(r.GetString(12)),
                CustomerName = r.IsDBNull(13) ? null : r.GetString(13),
                HasSpecialPrice = r.GetInt32(14) == 1
            });
        }
        return list;
    }
}
