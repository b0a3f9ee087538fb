/*
 * Stores and reads invoices and their line items in a SQLite database. Each method opens its own
 * connection from DbConnectionFactory and disposes it before returning. Both insert methods return
 * the new row id by calling DbConnectionFactory.GetLastInsertRowId on the same connection that ran
 * the insert. Every invoice query hands its rows to MapInvoice, which finds columns by name, so
 * queries that select different column sets can share one mapper. Money is converted to decimal
 * when read back, and timestamps are written as local "yyyy-MM-dd HH:mm:ss" text, which the date
 * filters reduce to the day with date(). MarkInvoiceAsEditedAsync flags an invoice as replaced,
 * and the hideEditedOriginalBills option of the list queries leaves such rows out.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using BillingApp.Models;
using BillingApp.Database;

namespace BillingApp.Repositories
{
    public class InvoiceRepository : IInvoiceRepository
    {
        /// <summary>
        /// Invoice numbers are parsed with the invariant culture so the result does not depend on
        /// the machine's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo? Invariant = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Persists whether this invoice is ticked for the delivery van.</summary>
        public async Task<int> SetDeliveryVanSelectedAsync(int invoiceId, bool selected)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // LastUpdated is stamped along with the flag. The returned count of changed rows is 0
            // when no invoice has this id, so a caller can tell a missing invoice apart from a
            // successful update.
            cmd.CommandText = @"UPDATE Invoices SET DeliveryVanSelected=@V, LastUpdated=@Updated WHERE InvoiceId=@Id";
            cmd.Parameters.AddWithValue("@Id", invoiceId);
            // The flag is stored as the integer 0 or 1, and MapInvoice reads any nonzero value
            // back as true.
            cmd.Parameters.AddWithValue("@V", selected ? 1 : 0);
            // Local time in this fixed, zero-padded format sorts as text in time order, which the
            // ORDER BY clauses below rely on. SQLite's date() can also parse it.
            cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the largest numeric invoice number found in the table, or 0 when there are no
        /// invoices or none of the numbers parse.
        /// </summary>
        public async Task<int> GetMaxInvoiceSequenceAsync()
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT InvoiceNumber FROM Invoices";
            using var r = await cmd.ExecuteReaderAsync();
            int max = 0;
            while (await r.ReadAsync())
            {
                // Every InvoiceNumber is read as text, and blank values are skipped.
                var s = r.GetString(0);
                if (string.IsNullOrWhiteSpace(s))
                    continue;
                // A "B" prefix in either case is dropped before parsing, so "B0042" counts as 42
                // and a plain "17" counts as 17. A lone "B" fails the length test, and "BX12"
                // fails both parses, so both are ignored. A parsed negative value never lowers max
                // below its starting 0.
                if (s.Length > 1 && s.StartsWith("B", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(s.AsSpan(1), System.Globalization.NumberStyles.Integer, Invariant, out var bNum))
                    max = Math.Max(max, bNum);
                else if (int.TryParse(s, System.Globalization.NumberStyles.Integer, Invariant, out var n))
                    max = Math.Max(max, n);
            }

            return max;
        }

        /// <summary>
        /// Inserts one invoice row and returns its new id. invoice.InvoiceId, CreatedDate and
        /// LastUpdated are ignored here, because the database assigns the id and both timestamps
        /// get the same current time.
        /// </summary>
        public async Task<int> InsertInvoiceAsync(Invoice invoice)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO Invoices (InvoiceNumber, CustomerId, ParentBillNumber, SupersededByInvoiceNumber, EditRemarks, TotalAmount, DiscountAmount, FinalAmount, RoundOffAmount, ActualPaid, BalanceAmount, IsCredit, Status, CreatedDate, LastUpdated, PaymentModeId, PaymentFeePercent, PaymentFeeAmount, DeliveryVanSelected, PriorBalanceRepayment, CustomerBalanceAfterBill) 
VALUES (@InvNo, @CustId, @Parent, @SupersededBy, @EditRemarks, @Total, @Discount, @Final, @RoundOff, @Paid, @Balance, @IsCredit, @Status, @Created, @Updated, @PayModeId, @PayFeePct, @PayFeeAmt, @DeliveryVanSelected, @PriorRepay, @BalAfter)";

            // One timestamp serves both CreatedDate and LastUpdated, so a fresh row has equal
            // values in the two columns.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            cmd.Parameters.AddWithValue("@InvNo", invoice.InvoiceNumber);
            // Optional values that are absent are bound as DBNull, so the columns get SQL NULL.
            // MapInvoice turns that back into null or a default.
            cmd.Parameters.AddWithValue("@CustId", invoice.CustomerId.HasValue ? invoice.CustomerId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@Parent", invoice.ParentBillNumber ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@SupersededBy", invoice.SupersededByInvoiceNumber ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@EditRemarks", invoice.EditRemarks ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Total", invoice.TotalAmount);
            cmd.Parameters.AddWithValue("@Discount", invoice.DiscountAmount);
            cmd.Parameters.AddWithValue("@Final", invoice.FinalAmount);
            cmd.Parameters.AddWithValue("@RoundOff", invoice.RoundOffAmount);
            cmd.Parameters.AddWithValue("@Paid", invoice.ActualPaid);
            cmd.Parameters.AddWithValue("@Balance", invoice.BalanceAmount);
            cmd.Parameters.AddWithValue("@IsCredit", invoice.IsCredit ? 1 : 0);
            cmd.Parameters.AddWithValue("@Status", invoice.Status);
            cmd.Parameters.AddWithValue("@Created", now);
            cmd.Parameters.AddWithValue("@Updated", now);
            cmd.Parameters.AddWithValue("@PayModeId", invoice.PaymentModeId.HasValue ? (object)invoice.PaymentModeId.Value : DBNull.Value);
            // The fee and repayment amounts are converted to double before binding.
            cmd.Parameters.AddWithValue("@PayFeePct", (double)invoice.PaymentFeePercent);
            cmd.Parameters.AddWithValue("@PayFeeAmt", (double)invoice.PaymentFeeAmount);
            cmd.Parameters.AddWithValue("@DeliveryVanSelected", invoice.DeliveryVanSelected ? 1 : 0);
            cmd.Parameters.AddWithValue("@PriorRepay", (double)invoice.PriorBalanceRepayment);
            // A missing balance is stored as NULL, not 0. MapInvoice maps it back to null, so "no
            // balance recorded" stays distinct from a zero balance.
            cmd.Parameters.AddWithValue("@BalAfter", invoice.CustomerBalanceAfterBill.HasValue ? (object)(double)invoice.CustomerBalanceAfterBill.Value : DBNull.Value);

            await cmd.ExecuteNonQueryAsync();
            // The id has to be read on this same connection, because SQLite tracks the last
            // inserted row id per connection.
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        /// <summary>
        /// Inserts one line item and returns its new id. item.InvoiceId ties the item to its
        /// invoice, and GetItemsByInvoiceIdAsync reads items back by that id.
        /// </summary>
        public async Task<int> InsertInvoiceItemAsync(InvoiceItem item)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO InvoiceItems (InvoiceId, ProductId, Quantity, MRP, SellingPrice, PurchasePrice, TotalAmount, ProductUnit,
    TaxableAmount, CgstPercent, SgstPercent, CgstAmount, SgstAmount, HsnCode)
VALUES (@InvId, @ProdId, @Qty, @MRP, @Selling, @Purchase, @Total, @ProdUnit, @Taxable, @CgstPct, @SgstPct, @CgstAmt, @SgstAmt, @Hsn)";

            cmd.Parameters.AddWithValue("@InvId", item.InvoiceId);
            cmd.Parameters.AddWithValue("@ProdId", item.ProductId);
            cmd.Parameters.AddWithValue("@Qty", item.Quantity);
            cmd.Parameters.AddWithValue("@MRP", item.MRP);
            cmd.Parameters.AddWithValue("@Selling", item.SellingPrice);
            cmd.Parameters.AddWithValue("@Purchase", item.PurchasePrice);
            cmd.Parameters.AddWithValue("@Total", item.TotalAmount);
            // A blank unit is stored as NULL and any other unit is trimmed. When reading, a NULL
            // unit falls back to the product's own unit.
            cmd.Parameters.AddWithValue("@ProdUnit", string.IsNullOrWhiteSpace(item.ProductUnit) ? (object)DBNull.Value : item.ProductUnit!.Trim());
            cmd.Parameters.AddWithValue("@Taxable", item.TaxableAmount);
            cmd.Parameters.AddWithValue("@CgstPct", item.CgstPercent);
            cmd.Parameters.AddWithValue("@SgstPct", item.SgstPercent);
            cmd.Parameters.AddWithValue("@CgstAmt", item.CgstAmount);
            cmd.Parameters.AddWithValue("@SgstAmt", item.SgstAmount);
            // A blank HSN code is stored as an empty string, not NULL. The read query treats empty
            // and NULL alike through NULLIF(TRIM(...)) and falls back to the product's HSN code.
            cmd.Parameters.AddWithValue("@Hsn", string.IsNullOrWhiteSpace(item.HsnCode) ? "" : item.HsnCode!.Trim());

            await cmd.ExecuteNonQueryAsync();
            return DbConnectionFactory.GetLastInsertRowId(conn);
        }

        /// <summary>
        /// Returns the invoice with this id, or null when there is none.
        /// </summary>
        public async Task<Invoice?> GetByIdAsync(int invoiceId)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // The LEFT JOIN keeps invoices that have no customer, and then Name is NULL.
            // HasSpecialPrice is 1 when at least one item of the invoice was sold at a price
            // different from its MRP.
            cmd.CommandText = @"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId WHERE i.InvoiceId=@Id";
            cmd.Parameters.AddWithValue("@Id", invoiceId);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return MapInvoice(r);
            return null;
        }

        /// <summary>
        /// Selects the same columns as GetByIdAsync but matches the invoice number exactly. When no
        /// row matches, null is returned. Only the first row read is mapped.
        /// </summary>
        public async Task<Invoice?> GetByInvoiceNumberAsync(string invoiceNumber)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId WHERE i.InvoiceNumber=@No";
            cmd.Parameters.AddWithValue("@No", invoiceNumber);
            using var r = await cmd.ExecuteReaderAsync();
            return await r.ReadAsync() ? MapInvoice(r) : null;
        }

        /// <summary>
        /// Lists invoices newest first. Each filter argument that is set adds one AND condition,
        /// and an argument left null or blank adds no condition.
        /// </summary>
        public async Task<List<Invoice>> GetFilteredAsync(DateTime? fromDate, DateTime? toDate, int? customerId, bool? isCredit, string? invoiceNumber, bool hideEditedOriginalBills = false)
        {
            var list = new List<Invoice>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            bool filterCredit = isCredit.HasValue;
            // "WHERE 1=1" lets every optional condition below begin with AND, whichever of them
            // are present.
            string sql = @"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId WHERE 1=1";
            // date() cuts both sides down to the day, so both bounds are inclusive of whole days.
            // A toDate with any time of day still includes invoices created later on that same
            // day.
            if (fromDate.HasValue) sql += " AND date(i.CreatedDate) >= date(@From)";
            if (toDate.HasValue) sql += " AND date(i.CreatedDate) <= date(@To)";
            if (customerId.HasValue) sql += " AND i.CustomerId = @CustId";
            if (filterCredit) sql += " AND i.IsCredit = @IsCredit";
            // The term is wrapped in % on both sides, so it matches anywhere in the number: "12"
            // matches both "B0120" and "1234".
            if (!string.IsNullOrWhiteSpace(invoiceNumber)) sql += " AND i.InvoiceNumber LIKE @InvNo";
            // MarkInvoiceAsEditedAsync sets both the 'Edited' status and
            // SupersededByInvoiceNumber, so either test alone excludes a replaced invoice.
            // Together they also drop rows where only one of the two was set.
            if (hideEditedOriginalBills)
                sql += " AND i.Status <> 'Edited' AND i.SupersededByInvoiceNumber IS NULL";
            sql += " ORDER BY i.CreatedDate DESC";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // Parameters are added under exactly the same conditions as their SQL clauses, so
            // every placeholder has a value. The two blocks must change together.
            if (fromDate.HasValue) cmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
            if (toDate.HasValue) cmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
            if (customerId.HasValue) cmd.Parameters.AddWithValue("@CustId", customerId.Value);
            if (filterCredit) cmd.Parameters.AddWithValue("@IsCredit", isCredit!.Value ? 1 : 0);
            if (!string.IsNullOrWhiteSpace(invoiceNumber)) cmd.Parameters.AddWithValue("@InvNo", "%" + invoiceNumber + "%");

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapInvoice(r));
            return list;
        }

        /// <summary>
        /// Returns one page of matching invoices, together with the number of all matching rows and
        /// the sum of their FinalAmount. The count and the sum cover every match, not only the rows
        /// on this page.
        /// </summary>
        public async Task<(List<Invoice> Invoices, int TotalCount, decimal SumFilteredBillValue)> GetFilteredPagedAsync(
            DateTime? fromDate, DateTime? toDate, int? customerId, bool? isCredit, string? invoiceNumber,
            int pageIndex, int pageSize, bool hideEditedOriginalBills = false, int? paymentModeId = null)
        {
            var list = new List<Invoice>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            bool filterCredit = isCredit.HasValue;
            // The same WHERE text feeds both the page query and the count query, so the totals
            // always describe the same set of rows as the listing.
            string where = "WHERE 1=1";
            if (fromDate.HasValue) where += " AND date(i.CreatedDate) >= date(@From)";
            if (toDate.HasValue) where += " AND date(i.CreatedDate) <= date(@To)";
            if (customerId.HasValue) where += " AND i.CustomerId = @CustId";
            if (filterCredit) where += " AND i.IsCredit = @IsCredit";
            if (!string.IsNullOrWhiteSpace(invoiceNumber)) where += " AND i.InvoiceNumber LIKE @InvNo";
            if (hideEditedOriginalBills)
                where += " AND i.Status <> 'Edited' AND i.SupersededByInvoiceNumber IS NULL";
            if (paymentModeId.HasValue) where += " AND i.PaymentModeId = @PayModeId";

            // This query also selects BlockNumber and CustomerPhone. CustomerPhone is the first
            // non-blank value of Phone, then AlternateMobile, or '' when both are blank.
            // MapInvoice fills those two fields only from this query.
            string dataSql = @"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId,c.BlockNumber, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
COALESCE(NULLIF(TRIM(c.Phone), ''), NULLIF(TRIM(c.AlternateMobile), ''), '') AS CustomerPhone,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId " + where + @"
ORDER BY i.CreatedDate DESC
LIMIT @Limit OFFSET @Offset";

            using var dataCmd = conn.CreateCommand();
            dataCmd.CommandText = dataSql;
            if (fromDate.HasValue) dataCmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
            if (toDate.HasValue) dataCmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
            if (customerId.HasValue) dataCmd.Parameters.AddWithValue("@CustId", customerId.Value);
            if (filterCredit) dataCmd.Parameters.AddWithValue("@IsCredit", isCredit!.Value ? 1 : 0);
            if (!string.IsNullOrWhiteSpace(invoiceNumber)) dataCmd.Parameters.AddWithValue("@InvNo", "%" + invoiceNumber + "%");
            if (paymentModeId.HasValue) dataCmd.Parameters.AddWithValue("@PayModeId", paymentModeId.Value);
            dataCmd.Parameters.AddWithValue("@Limit", pageSize);
            // pageIndex starts at 0, and the offset is counted in rows. With pageIndex 2 and
            // pageSize 25 the offset is 50, so rows 51 to 75 are returned.
            dataCmd.Parameters.AddWithValue("@Offset", pageIndex * pageSize);

            using var r = await dataCmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapInvoice(r));

            // The count query has no join to Customers because every condition in the WHERE text
            // refers only to columns of i. A filter on customer columns would need the join here
            // as well.
            string countSql = "SELECT COUNT(1), COALESCE(SUM(i.FinalAmount), 0) FROM Invoices i " + where;
            using var countCmd = conn.CreateCommand();
            countCmd.CommandText = countSql;
            // Each command has its own parameter collection, so the filter values are bound again.
            // @Limit and @Offset are left out because the count covers all pages.
            if (fromDate.HasValue) countCmd.Parameters.AddWithValue("@From", fromDate.Value.ToString("yyyy-MM-dd"));
            if (toDate.HasValue) countCmd.Parameters.AddWithValue("@To", toDate.Value.ToString("yyyy-MM-dd"));
            if (customerId.HasValue) countCmd.Parameters.AddWithValue("@CustId", customerId.Value);
            if (filterCredit) countCmd.Parameters.AddWithValue("@IsCredit", isCredit!.Value ? 1 : 0);
            if (!string.IsNullOrWhiteSpace(invoiceNumber)) countCmd.Parameters.AddWithValue("@InvNo", "%" + invoiceNumber + "%");
            if (paymentModeId.HasValue) countCmd.Parameters.AddWithValue("@PayModeId", paymentModeId.Value);
            int totalCount;
            decimal totalAmount;
            using (var countReader = await countCmd.ExecuteReaderAsync())
            {
                if (await countReader.ReadAsync())
                {
                    totalCount = countReader.GetInt32(0);
                    // COALESCE makes SUM over zero rows give 0 rather than NULL, so the IsDBNull
                    // test is a fallback. The sum is read as a double and converted to decimal.
                    totalAmount = countReader.IsDBNull(1) ? 0m : (decimal)countReader.GetDouble(1);
                }
                else
                {
                    // An aggregate query without GROUP BY returns exactly one row, so this branch
                    // only guards against an empty reader.
                    totalCount = 0;
                    totalAmount = 0m;
                }
            }
            return (list, totalCount, totalAmount);
        }

        /// <summary>
        /// Lists invoices of several customers within a required date range, newest first. A null
        /// or empty id list returns an empty list without opening a connection.
        /// </summary>
        public async Task<List<Invoice>> GetFilteredForCustomerIdsAsync(IReadOnlyList<int> customerIds, DateTime fromDate, DateTime toDate, bool hideEditedOriginalBills = false)
        {
            var list = new List<Invoice>();
            if (customerIds == null || customerIds.Count == 0)
                return list;
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            // Builds one placeholder per id: three ids give "@c0,@c1,@c2". The loop below binds
            // customerIds[i] to "@c" + i, so names and values match by index. A repeated id only
            // repeats a value in the IN list.
            var inList = string.Join(",", customerIds.Select((_, i) => "@c" + i));
            string sql = @"SELECT i.InvoiceId, i.InvoiceNumber, i.CustomerId, i.ParentBillNumber, i.SupersededByInvoiceNumber, i.EditRemarks, i.TotalAmount, i.DiscountAmount, i.FinalAmount, i.ActualPaid, i.BalanceAmount, i.IsCredit, i.Status, i.DeliveryVanSelected, i.CreatedDate, i.LastUpdated, c.Name,
EXISTS (SELECT 1 FROM InvoiceItems ii WHERE ii.InvoiceId = i.InvoiceId AND ii.SellingPrice <> ii.MRP) AS HasSpecialPrice,
i.RoundOffAmount, i.PaymentModeId, i.PaymentFeePercent, i.PaymentFeeAmount, i.PriorBalanceRepayment, i.CustomerBalanceAfterBill
FROM Invoices i LEFT JOIN Customers c ON i.CustomerId = c.CustomerId
WHERE date(i.CreatedDate) >= date(@From) AND date(i.CreatedDate) <= date(@To)
AND i.CustomerId IN (" + inList + ")";
            if (hideEditedOriginalBills)
                sql += " AND i.Status <> 'Edited' AND i.SupersededByInvoiceNumber IS NULL";
            sql += " ORDER BY i.CreatedDate DESC";

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@From", fromDate.ToString("yyyy-MM-dd"));
            cmd.Parameters.AddWithValue("@To", toDate.ToString("yyyy-MM-dd"));
            for (int i = 0; i < customerIds.Count; i++)
                cmd.Parameters.AddWithValue("@c" + i, customerIds[i]);

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(MapInvoice(r));
            return list;
        }

        /// <summary>
        /// Returns the line items of one invoice with product details. The inner JOIN to Products
        /// leaves out any item whose product row does not exist.
        /// </summary>
        public async Task<List<InvoiceItem>> GetItemsByInvoiceIdAsync(int invoiceId)
        {
            var list = new List<InvoiceItem>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // The unit falls back from the item's own unit to the product's unit and then to ''. A
            // NULL TaxableAmount is computed as Quantity * SellingPrice. The HSN code falls back
            // the same way as the unit, and NULL tax columns read as 0.
            cmd.CommandText = @"SELECT ii.InvoiceItemId, ii.InvoiceId, ii.ProductId, ii.Quantity, ii.MRP, ii.SellingPrice, ii.PurchasePrice, ii.TotalAmount,
       p.ProductName, p.BarcodeId,
       COALESCE(NULLIF(TRIM(ii.ProductUnit), ''), NULLIF(TRIM(p.Unit), ''), '') AS UnitDisp,
       COALESCE(ii.TaxableAmount, ii.Quantity * ii.SellingPrice) AS TaxableAmount,
       COALESCE(NULLIF(TRIM(ii.HsnCode), ''), NULLIF(TRIM(p.HsnCode), ''), '') AS HsnCode,
       COALESCE(ii.CgstPercent, 0) AS CgstPercent,
       COALESCE(ii.SgstPercent, 0) AS SgstPercent,
       COALESCE(ii.CgstAmount, 0) AS CgstAmount,
       COALESCE(ii.SgstAmount, 0) AS SgstAmount
FROM InvoiceItems ii JOIN Products p ON ii.ProductId = p.ProductId WHERE ii.InvoiceId=@Id";
            cmd.Parameters.AddWithValue("@Id", invoiceId);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Columns are read by position, so this list must match the order of the SELECT
                // exactly.
                list.Add(new InvoiceItem
                {
                    InvoiceItemId = r.GetInt32(0),
                    InvoiceId = r.GetInt32(1),
                    ProductId = r.GetInt32(2),
                    Quantity = (decimal)r.GetDouble(3),
                    MRP = (decimal)r.GetDouble(4),
                    SellingPrice = (decimal)r.GetDouble(5),
                    PurchasePrice = (decimal)r.GetDouble(6),
                    TotalAmount = (decimal)r.GetDouble(7),
                    ProductName = r.GetString(8),
                    BarcodeId = r.IsDBNull(9) ? "" : r.GetString(9),
                    ProductUnit = r.IsDBNull(10) || r.GetString(10).Length == 0 ? null : r.GetString(10),
                    TaxableAmount = (decimal)r.GetDouble(11),
                    HsnCode = r.IsDBNull(12) ? "" : r.GetString(12),
                    CgstPercent = (decimal)r.GetDouble(13),
                    SgstPercent = (decimal)r.GetDouble(14),
                    CgstAmount = (decimal)r.GetDouble(15),
                    SgstAmount = (decimal)r.GetDouble(16)
                });
            }
            return list;
        }

        /// <summary>
        /// Flags an invoice as replaced by the given invoice number and returns the number of rows
        /// changed, which is 0 for an unknown id.
        /// </summary>
        public async Task<int> MarkInvoiceAsEditedAsync(int invoiceId, string supersededByInvoiceNumber, string? editRemarks)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // The replaced invoice is also marked as not on credit. A null editRemarks overwrites
            // any earlier remarks with NULL.
            cmd.CommandText = @"UPDATE Invoices
SET Status='Edited',
    IsCredit=0,
    SupersededByInvoiceNumber=@Child,
    EditRemarks=@Remarks,
    LastUpdated=@Updated
WHERE InvoiceId=@Id";
            cmd.Parameters.AddWithValue("@Id", invoiceId);
            cmd.Parameters.AddWithValue("@Child", supersededByInvoiceNumber);
            cmd.Parameters.AddWithValue("@Remarks", editRemarks ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Builds an Invoice from the current reader row. Columns are looked up by name, so the
        /// same mapper works for every invoice query here. A column that is missing from the result
        /// or holds NULL gives a default: 0, an empty number, null, false, "Open" for the status,
        /// or DateTime.MinValue for a date.
        /// </summary>
        private static Invoice MapInvoice(DbDataReader r)
        {
            // GetOrdinal throws when the result has no column of that name. This local function
            // turns that case into -1, which every field below tests before reading.
            int Ord(DbDataReader dr, string name) { try { return dr.GetOrdinal(name); } catch { return -1; } }
            int ordInvId = Ord(r, "InvoiceId"), ordInvNo = Ord(r, "InvoiceNumber"), ordCustId = Ord(r, "CustomerId"), ordParent = Ord(r, "ParentBillNumber");
            int ordSupersededBy = Ord(r, "SupersededByInvoiceNumber"), ordEditRemarks = Ord(r, "EditRemarks");
            int ordTotal = Ord(r, "TotalAmount"), ordDisc = Ord(r, "DiscountAmount"), ordFinal = Ord(r, "FinalAmount");
            int ordPaid = Ord(r, "ActualPaid"), ordBal = Ord(r, "BalanceAmount"), ordCredit = Ord(r, "IsCredit"), ordStatus = Ord(r, "Status");
            int ordDeliveryVan = Ord(r, "DeliveryVanSelected");
            int ordCreated = Ord(r, "CreatedDate"), ordUpdated = Ord(r, "LastUpdated"), ordCustName = Ord(r, "Name");
            // Only GetFilteredPagedAsync selects BlockNumber and CustomerPhone. For every other
            // query these lookups give -1, and the matching fields become null.
            int ordCustBlock = Ord(r, "BlockNumber"), ordCustPhone = Ord(r, "CustomerPhone"), ordSpecial = Ord(r, "HasSpecialPrice"), ordRoundOff = Ord(r, "RoundOffAmount");
            int ordPayMode = Ord(r, "PaymentModeId"), ordPayPct = Ord(r, "PaymentFeePercent"), ordPayAmt = Ord(r, "PaymentFeeAmount");
            int ordPriorRepay = Ord(r, "PriorBalanceRepayment"), ordBalAfter = Ord(r, "CustomerBalanceAfterBill");
            return new Invoice
            {
                InvoiceId = ordInvId >= 0 ? r.GetInt32(ordInvId) : 0,
                InvoiceNumber = ordInvNo >= 0 ? r.GetString(ordInvNo) : string.Empty,
                CustomerId = ordCustId >= 0 && !r.IsDBNull(ordCustId) ? r.GetInt32(ordCustId) : null,
                ParentBillNumber = ordParent >= 0 && !r.IsDBNull(ordParent) ? r.GetString(ordParent) : null,
                SupersededByInvoiceNumber = ordSupersededBy >= 0 && !r.IsDBNull(ordSupersededBy) ? r.GetString(ordSupersededBy) : null,
                EditRemarks = ordEditRemarks >= 0 && !r.IsDBNull(ordEditRemarks) ? r.GetString(ordEditRemarks) : null,
                TotalAmount = ordTotal >= 0 ? (decimal)r.GetDouble(ordTotal) : 0,
                DiscountAmount = ordDisc >= 0 ? (decimal)r.GetDouble(ordDisc) : 0,
                FinalAmount = ordFinal >= 0 ? (decimal)r.GetDouble(ordFinal) : 0,
                ActualPaid = ordPaid >= 0 ? (decimal)r.GetDouble(ordPaid) : 0,
                BalanceAmount = ordBal >= 0 ? (decimal)r.GetDouble(ordBal) : 0,
                IsCredit = ordCredit >= 0 && r.GetInt32(ordCredit) != 0,
                Status = ordStatus >= 0 && !r.IsDBNull(ordStatus) ? r.GetString(ordStatus) : "Open",
                DeliveryVanSelected = ordDeliveryVan >= 0 && !r.IsDBNull(ordDeliveryVan) && r.GetInt32(ordDeliveryVan) != 0,
                CreatedDate = ordCreated >= 0 && !r.IsDBNull(ordCreated) ? DateTime.Parse(r.GetString(ordCreated)) : DateTime.MinValue,
                LastUpdated = ordUpdated >= 0 && !r.IsDBNull(ordUpdated) ? DateTime.Parse(r.GetString(ordUpdated)) : DateTime.MinValue,
                CustomerName = ordCustName >= 0 && !r.IsDBNull(ordCustName) ? r.GetString(ordCustName) : null,
                CustomerBlockNumber = ordCustBlock >= 0 && !r.IsDBNull(ordCustBlock) ? r.GetString(ordCustBlock) : null,
                CustomerPhone = ordCustPhone >= 0 && !r.IsDBNull(ordCustPhone) ? r.GetString(ordCustPhone) : null,
                HasSpecialPrice = ordSpecial >= 0 && !r.IsDBNull(ordSpecial) && r.GetInt32(ordSpecial) != 0,
                RoundOffAmount = ordRoundOff >= 0 && !r.IsDBNull(ordRoundOff) ? (decimal)r.GetDouble(ordRoundOff) : 0,
                PaymentModeId = ordPayMode >= 0 && !r.IsDBNull(ordPayMode) ? r.GetInt32(ordPayMode) : null,
                PaymentFeePercent = ordPayPct >= 0 && !r.IsDBNull(ordPayPct) ? (decimal)r.GetDouble(ordPayPct) : 0,
                PaymentFeeAmount = ordPayAmt >= 0 && !r.IsDBNull(ordPayAmt) ? (decimal)r.GetDouble(ordPayAmt) : 0,
                PriorBalanceRepayment = ordPriorRepay >= 0 && !r.IsDBNull(ordPriorRepay) ? (decimal)r.GetDouble(ordPriorRepay) : 0,
                CustomerBalanceAfterBill = ordBalAfter >= 0 && !r.IsDBNull(ordBalAfter) ? (decimal)r.GetDouble(ordBalAfter) : null
            };
        }
    }
}
