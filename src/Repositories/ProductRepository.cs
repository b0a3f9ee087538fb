/*
 * Reads and writes rows of the Products table in SQLite and maps each row to a Product, with a
 * category name joined in where the query selects it. Each method opens its own connection from
 * DbConnectionFactory, runs one parameterised command and disposes everything before returning.
 * Deletion is soft: rows get is_deleted=1, and every read except GetDeletedByBarcodeAsync keeps
 * only rows where COALESCE(is_deleted, 0) = 0, so a NULL flag counts as live. Every successful
 * write stamps a local LastUpdated, a UTC last_updated and sync_status='pending', then awaits
 * CatalogSyncTrigger.AfterCatalogMutationAsync before returning. All row reading goes through
 * MapProduct, which tolerates selected columns that are absent or NULL.
 */
using BillingApp.Models;
using BillingApp.Database;
using BillingApp.Services;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories
{
    /// <summary>
    /// The repository keeps no state between calls, so concurrent calls each use their own
    /// connection and share nothing in memory.
    /// </summary>
    public class ProductRepository : IProductRepository
    {
        private const string SelectBase = @"p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.Unit, p.PackedDate, p.ExpiryDate,
p.MRP, p.SellingPrice, p.PurchasePrice, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,
p.CgstPercent, p.SgstPercent, p.HsnCode";

        /// <summary>
        /// Looks up a live product by exact barcode, with the category name filled in through the
        /// LEFT JOIN; a product without a matching category still comes back, with CategoryName
        /// left unset.
        /// </summary>
        public async Task<Product?> GetByBarcodeAsync(string barcode)
        {
            // Null, empty or whitespace-only input returns null without opening a connection.
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.Unit, p.PackedDate, p.ExpiryDate,
p.MRP, p.SellingPrice, p.PurchasePrice, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,
p.CgstPercent, p.SgstPercent, p.HsnCode, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE p.BarcodeId=@Barcode AND COALESCE(p.is_deleted, 0) = 0";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // The barcode is trimmed before matching, so " 8901 " finds a row stored as "8901",
            // but a stored value that has spaces is never matched.
            cmd.Parameters.AddWithValue("@Barcode", barcode.Trim());
            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is read, so if several live rows share a barcode, the one SQLite
            // returns first wins.
            return await r.ReadAsync() ? MapProduct(r) : null;
        }

        /// <summary>
        /// Returns a soft-deleted product with this barcode, if any.
        /// </summary>
        public async Task<Product?> GetDeletedByBarcodeAsync(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode)) return null;
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // Same shape as the live lookup but requires is_deleted = 1; a NULL flag counts as
            // live and is never returned here.
            const string sql = @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.Unit, p.PackedDate, p.ExpiryDate,
p.MRP, p.SellingPrice, p.PurchasePrice, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,
p.CgstPercent, p.SgstPercent, p.HsnCode, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE p.BarcodeId=@Barcode AND COALESCE(p.is_deleted, 0) = 1
LIMIT 1";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Barcode", barcode.Trim());
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? MapProduct(r) : null;
        }

        /// <summary>
        /// Revival relies on UpdateAsync writing is_deleted=0, so the caller's Product must carry
        /// the existing ProductId and every field it wants to keep, because all columns are
        /// overwritten.
        /// </summary>
        public Task<int> ReviveAsync(Product product) => UpdateAsync(product);

        public async Task<Product?> GetByIdAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // There is no category join here, so MapProduct finds no CategoryName column and
            // leaves that property unset on products returned by id.
            const string sql = @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.Unit, p.PackedDate, p.ExpiryDate,
p.MRP, p.SellingPrice, p.PurchasePrice, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,
p.CgstPercent, p.SgstPercent, p.HsnCode FROM Products p WHERE p.ProductId=@Id AND COALESCE(p.is_deleted, 0) = 0";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? MapProduct(r) : null;
        }

        /// <summary>
        /// Returns every live product ordered by name; an empty table gives an empty list, never
        /// null.
        /// </summary>
        public async Task<List<Product>> GetAllAsync()
        {
            var list = new List<Product>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.Unit, p.PackedDate, p.ExpiryDate,
p.MRP, p.SellingPrice, p.PurchasePrice, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,
p.CgstPercent, p.SgstPercent, p.HsnCode, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE COALESCE(p.is_deleted, 0) = 0
ORDER BY p.ProductName";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapProduct(r));
            return list;
        }

        /// <summary>
        /// Case-insensitive substring search over product name and barcode, using SQLite's default
        /// LIKE for ASCII text.
        /// </summary>
        public async Task<List<Product>> SearchAsync(string searchText)
        {
            // Blank search text falls back to the full list instead of matching everything through
            // a "%%" pattern.
            if (string.IsNullOrWhiteSpace(searchText))
                return await GetAllAsync();
            var list = new List<Product>();
            // The trimmed text is wrapped in % on both sides, so "rice" becomes "%rice%" and
            // matches "Basmati Rice 1kg".
            var q = "%" + searchText.Trim() + "%";
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.Unit, p.PackedDate, p.ExpiryDate,
p.MRP, p.SellingPrice, p.PurchasePrice, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,
p.CgstPercent, p.SgstPercent, p.HsnCode, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE COALESCE(p.is_deleted, 0) = 0 AND (p.ProductName LIKE @Q OR p.BarcodeId LIKE @Q)
ORDER BY p.ProductName";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Q", q);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapProduct(r));
            return list;
        }

        /// <summary>
        /// Builds the WHERE clause from optional filters: text, expiry cut-off and low stock. Each
        /// filter is appended to the SQL and given its parameter under the same condition, so the
        /// two blocks must stay in step or the command will reference an unbound parameter.
        /// </summary>
        public async Task<List<Product>> SearchStockAvailabilityAsync(string? searchText, DateTime? expiresOnOrBefore, bool lowStockOnly, decimal maxQuantityForLowStock)
        {
            var list = new List<Product>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            var hasText = !string.IsNullOrWhiteSpace(searchText);
            // The pattern stays empty when there is no text; it is bound only in the hasText
            // branch below.
            var q = hasText ? "%" + searchText!.Trim() + "%" : "";
            int pid = 0;
            // Numeric text also matches a product id exactly: "42" matches names or barcodes
            // containing 42 and also ProductId 42, while "42a" only does the substring match.
            var hasPid = hasText && int.TryParse(searchText!.Trim(), out pid);
            string sql = @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.Unit, p.PackedDate, p.ExpiryDate,
p.MRP, p.SellingPrice, p.PurchasePrice, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,
p.CgstPercent, p.SgstPercent, p.HsnCode, c.CategoryName AS CategoryName
FROM Products p LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE COALESCE(p.is_deleted, 0) = 0";
            // The id comparison goes inside the same parentheses as the LIKE tests, so it widens
            // the text match without bypassing the is_deleted filter.
            if (hasText)
                sql += " AND (p.ProductName LIKE @Q OR p.BarcodeId LIKE @Q" + (hasPid ? " OR p.ProductId = @Pid" : "") + ")";
            // Rows with a NULL or blank ExpiryDate are dropped before date() runs, so products
            // without an expiry never appear when an expiry cut-off is given; the comparison is
            // inclusive of the cut-off day.
            if (expiresOnOrBefore.HasValue)
                sql += " AND p.ExpiryDate IS NOT NULL AND TRIM(COALESCE(p.ExpiryDate,'')) <> '' AND date(p.ExpiryDate) <= date(@ExpBefore)";
            // Inclusive range from zero to the limit, so negative stock, which MapProduct and
            // AdjustStockAsync treat as unlimited, never counts as low; with a limit of 5, stock 0
            // and 5 match but -1 and 6 do not.
            if (lowStockOnly)
                sql += " AND p.StockQuantity >= 0 AND p.StockQuantity <= @LowMax";
            // In SQLite, NULL expiry dates sort before any date in ascending order, so undated
            // products come first when no expiry filter removes them.
            sql += " ORDER BY p.ExpiryDate, p.ProductName";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            if (hasText)
            {
                cmd.Parameters.AddWithValue("@Q", q);
                if (hasPid) cmd.Parameters.AddWithValue("@Pid", pid);
            }
            if (expiresOnOrBefore.HasValue)
                cmd.Parameters.AddWithValue("@ExpBefore", expiresOnOrBefore.Value.ToString("yyyy-MM-dd"));
            if (lowStockOnly)
                cmd.Parameters.AddWithValue("@LowMax", (double)maxQuantityForLowStock);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapProduct(r));
            return list;
        }

        /// <summary>Non-branded products that use their own barcode (IsBarcodeGenerated = 1).</summary>
        public async Task<List<Product>> GetNonBrandedOrderedAsync()
        {
            // Lists live, non-branded products whose barcode is generated. The INNER JOIN keeps
            // only products that have a BarcodeProducts row, and a product with several such rows
            // appears once per row.
            var list = new List<Product>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = @"SELECT p.ProductId, p.BarcodeId, p.ProductName, p.CategoryId, p.IsBranded, p.IsBarcodeGenerated, p.Unit, p.PackedDate, p.ExpiryDate,
p.MRP, p.SellingPrice, p.PurchasePrice, p.CreatedDate, p.LastUpdated, p.StockQuantity AS StockQuantity,
p.CgstPercent, p.SgstPercent, p.HsnCode, c.CategoryName AS CategoryName
FROM Products p
INNER JOIN BarcodeProducts bp ON bp.ProductId = p.ProductId
LEFT JOIN Categories c ON p.CategoryId = c.CategoryId
WHERE p.IsBranded = 0 AND p.IsBarcodeGenerated = 1 AND COALESCE(p.is_deleted, 0) = 0
ORDER BY p.ProductName";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapProduct(r));
            return list;
        }

        /// <summary>
        /// Inserts a new live product and returns the rowid SQLite assigns; ProductId, CreatedDate
        /// and LastUpdated on the passed Product are ignored.
        /// </summary>
        public async Task<int> InsertAsync(Product product)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = @"INSERT INTO Products (BarcodeId, ProductName, CategoryId, IsBranded, IsBarcodeGenerated, Unit, PackedDate, ExpiryDate, MRP, SellingPrice, PurchasePrice, StockQuantity, CgstPercent, SgstPercent, HsnCode, CreatedDate, LastUpdated, last_updated, is_deleted, sync_status)
VALUES (@Barcode, @Name, @CatId, @IsBranded, @IsBarcodeGenerated, @Unit, @Packed, @Expiry, @MRP, @Selling, @Purchase, @Stock, @Cgst, @Sgst, @Hsn, @Created, @Updated, @SyncUpdated, 0, 'pending')";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // CreatedDate and LastUpdated share one local timestamp, while the sync column
            // last_updated gets UTC time, so the two can differ by the local UTC offset.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            cmd.Parameters.AddWithValue("@Barcode", product.BarcodeId);
            cmd.Parameters.AddWithValue("@Name", product.ProductName);
            cmd.Parameters.AddWithValue("@CatId", product.CategoryId);
            cmd.Parameters.AddWithValue("@IsBranded", product.IsBranded ? 1 : 0);
            cmd.Parameters.AddWithValue("@IsBarcodeGenerated", product.IsBarcodeGenerated ? 1 : 0);
            cmd.Parameters.AddWithValue("@Unit", (object?)product.Unit ?? DBNull.Value);
            // Dates are stored as yyyy-MM-dd text and missing values as SQL NULL, which MapProduct
            // turns back into null properties.
            cmd.Parameters.AddWithValue("@Packed", (object?)product.PackedDate?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Expiry", (object?)product.ExpiryDate?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@MRP", product.MRP);
            cmd.Parameters.AddWithValue("@Selling", product.SellingPrice);
            cmd.Parameters.AddWithValue("@Purchase", product.PurchasePrice);
            cmd.Parameters.AddWithValue("@Stock", product.StockQuantity);
            cmd.Parameters.AddWithValue("@Cgst", product.CgstPercent);
            cmd.Parameters.AddWithValue("@Sgst", product.SgstPercent);
            // A missing or blank HSN code is stored as an empty string, not NULL, and any other
            // value is trimmed.
            cmd.Parameters.AddWithValue("@Hsn", string.IsNullOrWhiteSpace(product.HsnCode) ? "" : product.HsnCode.Trim());
            cmd.Parameters.AddWithValue("@Created", now);
            cmd.Parameters.AddWithValue("@Updated", now);
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
            // The last insert rowid is per connection, so it must be read on this same connection
            // right after the insert, before the sync trigger runs.
            var id = DbConnectionFactory.GetLastInsertRowId(conn);
            // The sync trigger runs after the row is written; if it throws, the row stays inserted
            // but the id is not returned.
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return id;
        }

        /// <summary>
        /// Overwrites every editable column of the row with this ProductId and returns the number
        /// of rows changed, 0 when the id does not exist. CreatedDate is left as stored.
        /// </summary>
        public async Task<int> UpdateAsync(Product product)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // Setting is_deleted=0 means any full update also restores a soft-deleted product,
            // which ReviveAsync relies on.
            const string sql = @"UPDATE Products SET BarcodeId=@Barcode, ProductName=@Name, CategoryId=@CatId, IsBranded=@IsBranded, IsBarcodeGenerated=@IsBarcodeGenerated, Unit=@Unit, PackedDate=@Packed, ExpiryDate=@Expiry,
MRP=@MRP, SellingPrice=@Selling, PurchasePrice=@Purchase, StockQuantity=@Stock, CgstPercent=@Cgst, SgstPercent=@Sgst, HsnCode=@Hsn, LastUpdated=@Updated,
last_updated=@SyncUpdated, is_deleted=0, sync_status='pending' WHERE ProductId=@Id";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", product.ProductId);
            cmd.Parameters.AddWithValue("@Barcode", product.BarcodeId);
            cmd.Parameters.AddWithValue("@Name", product.ProductName);
            cmd.Parameters.AddWithValue("@CatId", product.CategoryId);
            cmd.Parameters.AddWithValue("@IsBranded", product.IsBranded ? 1 : 0);
            cmd.Parameters.AddWithValue("@IsBarcodeGenerated", product.IsBarcodeGenerated ? 1 : 0);
            cmd.Parameters.AddWithValue("@Unit", (object?)product.Unit ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Packed", (object?)product.PackedDate?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Expiry", (object?)product.ExpiryDate?.ToString("yyyy-MM-dd") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@MRP", product.MRP);
            cmd.Parameters.AddWithValue("@Selling", product.SellingPrice);
            cmd.Parameters.AddWithValue("@Purchase", product.PurchasePrice);
            cmd.Parameters.AddWithValue("@Stock", product.StockQuantity);
            cmd.Parameters.AddWithValue("@Cgst", product.CgstPercent);
            cmd.Parameters.AddWithValue("@Sgst", product.SgstPercent);
            cmd.Parameters.AddWithValue("@Hsn", string.IsNullOrWhiteSpace(product.HsnCode) ? "" : product.HsnCode.Trim());
            // Unlike the insert and single-field updates, LastUpdated comes from the caller's
            // Product rather than the clock, so callers must set it; an unset DateTime is written
            // as 0001-01-01 00:00:00.
            cmd.Parameters.AddWithValue("@Updated", product.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            // The sync trigger is awaited even when n is 0 and no row changed.
            var n = await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }

        /// <summary>
        /// Changes only MRP and the sync markers. There is no is_deleted condition, so a
        /// soft-deleted row is also updated and stays deleted. Returns the number of rows changed.
        /// </summary>
        public async Task<int> UpdateMRPAsync(int productId, decimal mrp)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = "UPDATE Products SET MRP=@MRP, LastUpdated=@Updated, last_updated=@SyncUpdated, sync_status='pending' WHERE ProductId=@Id";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", productId);
            cmd.Parameters.AddWithValue("@MRP", mrp);
            cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            var n = await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }

        /// <summary>
        /// Same pattern as UpdateMRPAsync for the selling price; deleted rows are updated but not
        /// revived.
        /// </summary>
        public async Task<int> UpdateSellingPriceAsync(int productId, decimal sellingPrice)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = "UPDATE Products SET SellingPrice=@Price, LastUpdated=@Updated, last_updated=@SyncUpdated, sync_status='pending' WHERE ProductId=@Id";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", productId);
            cmd.Parameters.AddWithValue("@Price", sellingPrice);
            cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            var n = await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }

        /// <summary>
        /// Same pattern as UpdateMRPAsync for the purchase price.
        /// </summary>
        public async Task<int> UpdatePurchasePriceAsync(int productId, decimal purchasePrice)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = "UPDATE Products SET PurchasePrice=@Price, LastUpdated=@Updated, last_updated=@SyncUpdated, sync_status='pending' WHERE ProductId=@Id";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", productId);
            cmd.Parameters.AddWithValue("@Price", purchasePrice);
            cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            var n = await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with is_deleted=1 and sync_status pending, so
        /// GetDeletedByBarcodeAsync can still find it and ReviveAsync can restore it. Returns the
        /// number of rows changed.
        /// </summary>
        public async Task<int> DeleteAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            const string sql = "UPDATE Products SET is_deleted=1, sync_status='pending', last_updated=@SyncUpdated, LastUpdated=@Updated WHERE ProductId=@Id";
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            var n = await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }

        /// <summary>
        /// Applies a signed stock change and reports whether the product can absorb it: true if the
        /// change was applied or the product has unlimited (negative) stock, false otherwise.
        /// </summary>
        public async Task<bool> AdjustStockAsync(int productId, decimal delta)
        {
            // A zero change succeeds without touching the database or the sync trigger, even for
            // an unknown product id.
            if (delta == 0) return true;
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // The guard makes the check and the update a single statement: a live row with stock 5
            // and delta -3 becomes 2, while delta -6 would give -1 and changes nothing. Rows with
            // negative stock are never changed.
            const string inc = @"UPDATE Products SET StockQuantity = StockQuantity + @Delta, LastUpdated = @U, last_updated=@SU, sync_status='pending'
WHERE ProductId = @Id AND COALESCE(is_deleted,0)=0 AND StockQuantity >= 0 AND StockQuantity + @Delta >= 0";
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = inc;
                cmd.Parameters.AddWithValue("@Id", productId);
                cmd.Parameters.AddWithValue("@Delta", (double)delta);
                cmd.Parameters.AddWithValue("@U", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@SU", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                // Only an applied change fires the sync trigger; the fallback path below never
                // does.
                if (await cmd.ExecuteNonQueryAsync() > 0) {
                    await CatalogSyncTrigger.AfterCatalogMutationAsync();
                    return true;
                }
            }

            // Reached when no row was updated, to tell a shortfall apart from unlimited stock;
            // this lookup does not filter on is_deleted.
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT StockQuantity FROM Products WHERE ProductId=@Id";
                cmd.Parameters.AddWithValue("@Id", productId);
                var scalar = await cmd.ExecuteScalarAsync();
                // An unknown id, or a NULL StockQuantity, returns false. Example: stock 2 with
                // delta -3 reads back 2 and returns false; stock -1 reads back -1 and returns true
                // with the stock left at -1.
                if (scalar == null || scalar == DBNull.Value) return false;
                var q = Convert.ToDecimal(scalar);
                return q < 0; // negative = unlimited
            }
        }

        /// <summary>
        /// Builds a Product from the current reader row by column name, so it works with any SELECT
        /// here, with or without the CategoryName column.
        /// </summary>
        private static Product MapProduct(System.Data.Common.DbDataReader r)
        {
            // Any failure from GetOrdinal, such as a column the query did not select, becomes -1,
            // which the optional-column checks below test for.
            static int Ord(System.Data.Common.DbDataReader dr, string name)
            {
                try { return dr.GetOrdinal(name); }
                catch { return -1; }
            }

            // Local shorthand so each lookup below reads o("Name"); ordinals are looked up again
            // at every use rather than cached.
            int o(string n) => Ord(r, n);
            // These columns are read without a -1 check, so every query must select them;
            // ProductId, BarcodeId, ProductName, CategoryId, the three prices and both timestamps
            // must also be non-NULL or the typed getters fail.
            var p = new Product
            {
                ProductId = r.GetInt32(o("ProductId")),
                BarcodeId = r.GetString(o("BarcodeId")),
                ProductName = r.GetString(o("ProductName")),
                CategoryId = r.GetInt32(o("CategoryId")),
                IsBranded = o("IsBranded") >= 0 && !r.IsDBNull(o("IsBranded")) && r.GetInt32(o("IsBranded")) != 0,
                IsBarcodeGenerated = o("IsBarcodeGenerated") >= 0 && !r.IsDBNull(o("IsBarcodeGenerated")) && r.GetInt32(o("IsBarcodeGenerated")) != 0,
                Unit = r.IsDBNull(o("Unit")) ? null : r.GetString(o("Unit")),
                PackedDate = !r.IsDBNull(o("PackedDate")) ? DateTime.Parse(r.GetString(o("PackedDate"))) : null,
                ExpiryDate = !r.IsDBNull(o("ExpiryDate")) ? DateTime.Parse(r.GetString(o("ExpiryDate"))) : null,
                MRP = (decimal)r.GetDouble(o("MRP")),
                SellingPrice = (decimal)r.GetDouble(o("SellingPrice")),
                PurchasePrice = (decimal)r.GetDouble(o("PurchasePrice")),
                CreatedDate = DateTime.Parse(r.GetString(o("CreatedDate"))),
                LastUpdated = DateTime.Parse(r.GetString(o("LastUpdated"))),
            };
            // Missing or NULL stock becomes -1, the value AdjustStockAsync treats as unlimited, so
            // it is never read as zero stock.
            var stockIdx = o("StockQuantity");
            if (stockIdx >= 0 && !r.IsDBNull(stockIdx))
                p.StockQuantity = (decimal)r.GetDouble(stockIdx);
            else
                p.StockQuantity = -1;

            // CategoryName is set only when the query joined it and the category exists; otherwise
            // the Product keeps its default.
            var catNameIdx = o("CategoryName");
            if (catNameIdx >= 0 && !r.IsDBNull(catNameIdx))
                p.CategoryName = r.GetString(catNameIdx);

            // CGST and SGST stay at the Product defaults when NULL or not selected; stored REAL
            // values are cast from double to decimal.
            var cgstIdx = o("CgstPercent");
            if (cgstIdx >= 0 && !r.IsDBNull(cgstIdx))
                p.CgstPercent = (decimal)r.GetDouble(cgstIdx);

            var sgstIdx = o("SgstPercent");
            if (sgstIdx >= 0 && !r.IsDBNull(sgstIdx))
                p.SgstPercent = (decimal)r.GetDouble(sgstIdx);

            // A NULL HSN code leaves the property at its default; insert and update store an empty
            // string rather than NULL, so rows they write take this branch.
            var hsnIdx = o("HsnCode");
            if (hsnIdx >= 0 && !r.IsDBNull(hsnIdx))
                p.HsnCode = r.GetString(hsnIdx) ?? "";

            return p;
        }
    }
}
