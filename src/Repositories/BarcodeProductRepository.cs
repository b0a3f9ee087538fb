/*
 * Reads and writes barcode product records in the BarcodeProducts SQLite table. It also keeps
 * barcode changes consistent between that table and Products. Barcode text is trimmed on every
 * lookup and write, so stored values and lookups compare the same way. UpdateBarcodeIdsAsync
 * changes both tables inside one transaction, while the other methods run a single statement on
 * their own connection. Timestamps are written as local time in "yyyy-MM-dd HH:mm:ss" text.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories
{
    public class BarcodeProductRepository : IBarcodeProductRepository
    {
        /// <summary>
        /// Returns the first row whose BarcodeId equals the trimmed input, or null when nothing
        /// matches.
        /// </summary>
        public async Task<BarcodeProduct?> GetByBarcodeIdAsync(string barcodeId)
        {
            // A blank or whitespace barcode returns null before any database work.
            if (string.IsNullOrWhiteSpace(barcodeId)) return null;

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"SELECT BarcodeProductId, BarcodeId, ShopName, ShopAddress, ProductName, UnitValue, MeasureUnitCode,
       MRP, SellingPrice, PackedDate, ExpiryDate, ProductId, CreatedDate, LastUpdated
FROM BarcodeProducts
WHERE BarcodeId=@B";
            cmd.Parameters.AddWithValue("@B", barcodeId.Trim());

            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;

            // MRP and SellingPrice are read as doubles and converted to decimal. The dates are
            // parsed from stored text with DateTime.Parse, so a NULL in any non-nullable column
            // throws here.
            return new BarcodeProduct
            {
                BarcodeProductId = r.GetInt32(0),
                BarcodeId = r.GetString(1),
                ShopName = r.GetString(2),
                ShopAddress = r.GetString(3),
                ProductName = r.GetString(4),
                UnitValue = r.GetString(5),
                MeasureUnitCode = r.GetString(6),
                MRP = Convert.ToDecimal(r.GetDouble(7)),
                SellingPrice = Convert.ToDecimal(r.GetDouble(8)),
                PackedDate = DateTime.Parse(r.GetString(9)),
                ExpiryDate = DateTime.Parse(r.GetString(10)),
                ProductId = r.IsDBNull(11) ? (int?)null : r.GetInt32(11),
                CreatedDate = DateTime.Parse(r.GetString(12)),
                LastUpdated = DateTime.Parse(r.GetString(13))
            };
        }

        /// <summary>
        /// Inserts a new row and returns its generated id. Every text field except the barcode is
        /// trimmed, and the unit code is also upper-cased, so "kg " is stored as "KG".
        /// </summary>
        public async Task<int> InsertAsync(BarcodeProduct item)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // One timestamp is used for both CreatedDate and LastUpdated, so a new row has equal
            // values in both.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"INSERT INTO BarcodeProducts
(BarcodeId, ShopName, ShopAddress, ProductName, UnitValue, MeasureUnitCode, MRP, SellingPrice, PackedDate, ExpiryDate, ProductId, CreatedDate, LastUpdated)
VALUES
(@BarcodeId, @ShopName, @ShopAddress, @ProductName, @UnitValue, @MeasureUnitCode, @MRP, @SellingPrice, @PackedDate, @ExpiryDate, @ProductId, @CreatedDate, @LastUpdated)";
            cmd.Parameters.AddWithValue("@BarcodeId", item.BarcodeId.Trim());
            cmd.Parameters.AddWithValue("@ShopName", item.ShopName.Trim());
            cmd.Parameters.AddWithValue("@ShopAddress", item.ShopAddress.Trim());
            cmd.Parameters.AddWithValue("@ProductName", item.ProductName.Trim());
            cmd.Parameters.AddWithValue("@UnitValue", item.UnitValue.Trim());
            cmd.Parameters.AddWithValue("@MeasureUnitCode", item.MeasureUnitCode.Trim().ToUpperInvariant());
            cmd.Parameters.AddWithValue("@MRP", item.MRP);
            cmd.Parameters.AddWithValue("@SellingPrice", item.SellingPrice);
            // Only the date part is stored. A time of day on PackedDate or ExpiryDate is dropped.
            cmd.Parameters.AddWithValue("@PackedDate", item.PackedDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@ExpiryDate", item.ExpiryDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@ProductId", item.ProductId.HasValue ? item.ProductId.Value : (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@CreatedDate", now);
            cmd.Parameters.AddWithValue("@LastUpdated", now);

            await cmd.ExecuteNonQueryAsync();
            // The id is read on the same connection that ran the INSERT, which the last-insert row
            // id depends on.
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        /// <summary>
        /// Sets a new barcode for one product in both Products and BarcodeProducts. It returns true
        /// only when both tables changed and the transaction committed.
        /// </summary>
        public async Task<bool> UpdateBarcodeIdsAsync(int productId, string newBarcodeId)
        {
            if (string.IsNullOrWhiteSpace(newBarcodeId)) return false;
            newBarcodeId = newBarcodeId.Trim();

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // All three statements share this transaction, so a failure leaves neither table
            // changed.
            using var tx = conn.BeginTransaction();
            try
            {
                // Quick uniqueness check outside product row itself
                using (var dupCmd = conn.CreateCommand())
                {
                    dupCmd.Transaction = tx;
                    // Rejects the barcode if another product in Products already uses it. The
                    // product's own row is excluded, so setting a product's current barcode again
                    // passes. BarcodeProducts is not checked here.
                    dupCmd.CommandText = @"
SELECT 1
FROM Products
WHERE BarcodeId=@B AND ProductId<>@Id
LIMIT 1;";
                    dupCmd.Parameters.AddWithValue("@B", newBarcodeId);
                    dupCmd.Parameters.AddWithValue("@Id", productId);
                    var exists = await dupCmd.ExecuteScalarAsync();
                    // Returning here, and at the later early return, happens before Commit.
                    // Disposing the uncommitted transaction then discards any work.
                    if (exists != null) return false;
                }

                // One timestamp is shared by both UPDATEs, so the two tables record the same
                // LastUpdated.
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                int updatedProducts;
                using (var cmdProducts = conn.CreateCommand())
                {
                    cmdProducts.Transaction = tx;
                    cmdProducts.CommandText = @"
UPDATE Products
SET BarcodeId=@B, LastUpdated=@U
WHERE ProductId=@Id;";
                    cmdProducts.Parameters.AddWithValue("@B", newBarcodeId);
                    cmdProducts.Parameters.AddWithValue("@U", now);
                    cmdProducts.Parameters.AddWithValue("@Id", productId);
                    updatedProducts = await cmdProducts.ExecuteNonQueryAsync();
                }

                int updatedBar;
                using (var cmdBarcodeProducts = conn.CreateCommand())
                {
                    cmdBarcodeProducts.Transaction = tx;
                    cmdBarcodeProducts.CommandText = @"
UPDATE BarcodeProducts
SET BarcodeId=@B, LastUpdated=@U
WHERE ProductId=@Id;";
                    cmdBarcodeProducts.Parameters.AddWithValue("@B", newBarcodeId);
                    cmdBarcodeProducts.Parameters.AddWithValue("@U", now);
                    cmdBarcodeProducts.Parameters.AddWithValue("@Id", productId);
                    updatedBar = await cmdBarcodeProducts.ExecuteNonQueryAsync();
                }

                // If either table has no row for productId, the result is false and the other
                // table's update is not committed. For example, a product with no BarcodeProducts
                // row gets updatedBar = 0.
                if (updatedProducts <= 0 || updatedBar <= 0) return false;
                tx.Commit();
                return true;
            }
            catch
            {
                // Any exception, such as a constraint failure, is rolled back and reported only as
                // false. The caller gets no error detail.
                tx.Rollback();
                return false;
            }
        }

        /// <summary>
        /// Overwrites the BarcodeProducts row linked to item.ProductId. CreatedDate and ProductId
        /// are left as they are. It returns true when at least one row matched.
        /// </summary>
        public async Task<bool> UpdateByProductIdAsync(BarcodeProduct item)
        {
            // Without a ProductId there is no row to target. A blank BarcodeId is refused so the
            // row never loses its barcode.
            if (!item.ProductId.HasValue) return false;
            if (string.IsNullOrWhiteSpace(item.BarcodeId)) return false;

            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"UPDATE BarcodeProducts
SET BarcodeId=@BarcodeId,
    ShopName=@ShopName,
    ShopAddress=@ShopAddress,
    ProductName=@ProductName,
    UnitValue=@UnitValue,
    MeasureUnitCode=@MeasureUnitCode,
    MRP=@MRP,
    SellingPrice=@SellingPrice,
    PackedDate=@PackedDate,
    ExpiryDate=@ExpiryDate,
    LastUpdated=@U
WHERE ProductId=@ProductId";
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            cmd.Parameters.AddWithValue("@BarcodeId", item.BarcodeId.Trim());
            // Unlike InsertAsync, null text fields become empty strings here instead of throwing.
            cmd.Parameters.AddWithValue("@ShopName", item.ShopName?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@ShopAddress", item.ShopAddress?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@ProductName", item.ProductName?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@UnitValue", item.UnitValue?.Trim() ?? "");
            cmd.Parameters.AddWithValue("@MeasureUnitCode", item.MeasureUnitCode?.Trim().ToUpperInvariant() ?? "");
            cmd.Parameters.AddWithValue("@MRP", item.MRP);
            cmd.Parameters.AddWithValue("@SellingPrice", item.SellingPrice);
            cmd.Parameters.AddWithValue("@PackedDate", item.PackedDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@ExpiryDate", item.ExpiryDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@U", now);
            cmd.Parameters.AddWithValue("@ProductId", item.ProductId.Value);

            // More than one row can change if several BarcodeProducts rows share the same
            // ProductId.
            var rows = await cmd.ExecuteNonQueryAsync();
            return rows > 0;
        }
    }
}
