/*
 * Reads and writes customer rows in SQLite, each method on its own short-lived connection. Every
 * read selects the same eight columns in the same order, and MapCustomer turns a row into a
 * Customer by column position. Deleting only sets IsActive to 0, and every read filters on
 * IsActive=1, so deleted customers drop out of lookups while their rows remain. The search methods
 * fall back to one another: SearchForBillingAsync with no match flags uses SearchAsync, and blank
 * search text returns all active customers through GetAllAsync.
 */
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories;

public class CustomerRepository : ICustomerRepository
{
    public async Task<List<Customer>> GetAllAsync()
    {
        // The column list must stay in the order MapCustomer reads by position.
        return await GetBySqlAsync("SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE IsActive=1 ORDER BY Name");
    }

    public async Task<Customer?> GetByIdAsync(int id)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE CustomerId=@Id AND IsActive=1";
        cmd.Parameters.AddWithValue("@Id", id);
        using var r = await cmd.ExecuteReaderAsync();
        // Returns null when no active customer has this id, so a soft-deleted customer looks the
        // same as a missing one.
        return await r.ReadAsync() ? MapCustomer(r) : null;
    }

    public async Task<Customer?> GetByPhoneAsync(string phone)
    {
        // Blank input returns null without querying.
        if (string.IsNullOrWhiteSpace(phone)) return null;
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The number may match either the main or the alternate mobile; if several active
        // customers match, LIMIT 1 without ORDER BY returns one of them with no set choice.
        cmd.CommandText = "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE IsActive=1 AND (Phone=@Phone OR AlternateMobile=@Phone) LIMIT 1";
        cmd.Parameters.AddWithValue("@Phone", phone.Trim());
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? MapCustomer(r) : null;
    }

    public async Task<List<Customer>> SearchAsync(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
            return await GetAllAsync();

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE IsActive=1 AND (Name LIKE @Q OR Phone LIKE @Q OR AlternateMobile LIKE @Q OR BlockNumber LIKE @Q) ORDER BY Name";
        // The trimmed text is wrapped in wildcards, so " 12" becomes "%12%" and matches any of the
        // four columns containing 12; a % or _ in the text also acts as a wildcard.
        cmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
        var list = new List<Customer>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(MapCustomer(r));
        return list;
    }

    public async Task<List<Customer>> SearchForBillingAsync(string searchText, bool matchName, bool matchBlock, bool matchMobile)
    {
        // With no flags set, this runs the general four-column search.
        if (!matchName && !matchBlock && !matchMobile)
            return await SearchAsync(searchText);

        if (string.IsNullOrWhiteSpace(searchText))
            return await GetAllAsync();

        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        var conditions = new List<string>();
        if (matchName) conditions.Add("Name LIKE @Q");
        if (matchBlock) conditions.Add("(BlockNumber IS NOT NULL AND BlockNumber LIKE @Q)");
        if (matchMobile) conditions.Add("(Phone LIKE @Q OR AlternateMobile LIKE @Q)");
        // Only the fixed fragments are joined; the search text goes in through @Q alone. For
        // example, matchName and matchMobile give "Name LIKE @Q OR (Phone LIKE @Q OR
        // AlternateMobile LIKE @Q)". The parentheses added on the next line keep these ORs from
        // escaping the IsActive=1 filter.
        var whereClause = string.Join(" OR ", conditions);

        var sql = "SELECT CustomerId, Name, Phone, BlockNumber, AlternateMobile, AmountDue, CreatedDate, UpdatedDate FROM Customers WHERE IsActive=1 AND (" + whereClause + ") ORDER BY Name";

        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@Q", "%" + searchText.Trim() + "%");
        var list = new List<Customer>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(MapCustomer(r));
        return list;
    }

    /// <summary>
    /// New customers are always inserted as active; the returned id is the new row's id.
    /// </summary>
    public async Task<int> InsertAsync(Customer customer)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO Customers (Name, Phone, BlockNumber, AlternateMobile, AmountDue, IsActive, CreatedDate, UpdatedDate) VALUES (@Name, @Phone, @Block, @AltMobile, @AmountDue, 1, @Created, @Updated)";
        cmd.Parameters.AddWithValue("@Name", customer.Name);
        cmd.Parameters.AddWithValue("@Phone", (object?)customer.Phone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Block", (object?)customer.BlockNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@AltMobile", (object?)customer.AlternateMobile ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@AmountDue", customer.AmountDue);
        cmd.Parameters.AddWithValue("@Created", customer.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@Updated", customer.UpdatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
        // The id is read from the same connection that ran the insert, because SQLite's
        // last-insert rowid is kept per connection.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    public async Task<int> UpdateAsync(Customer customer)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // The row is matched by id alone, so inactive rows are updated too; CreatedDate is never
        // changed. Returns the number of rows changed, 0 when the id does not exist.
        cmd.CommandText = @"UPDATE Customers SET Name=@Name, Phone=@Phone, BlockNumber=@Block, AlternateMobile=@AltMobile, AmountDue=@AmountDue, UpdatedDate=@Updated WHERE CustomerId=@Id";
        cmd.Parameters.AddWithValue("@Id", customer.CustomerId);
        cmd.Parameters.AddWithValue("@Name", customer.Name);
        cmd.Parameters.AddWithValue("@Phone", (object?)customer.Phone ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@Block", (object?)customer.BlockNumber ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@AltMobile", (object?)customer.AlternateMobile ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@AmountDue", customer.AmountDue);
        cmd.Parameters.AddWithValue("@Updated", customer.UpdatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        return await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> DeleteAsync(int id)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // A soft delete that keeps the row and its history; returns 1 if the id exists, else 0.
        cmd.CommandText = "UPDATE Customers SET IsActive=0, UpdatedDate=@Updated WHERE CustomerId=@Id";
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Overwrites only AmountDue and UpdatedDate, matching by id regardless of IsActive; this
    /// method writes no history row itself.
    /// </summary>
    public async Task UpdateAmountDueAsync(int customerId, decimal amountDue)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Customers SET AmountDue=@AmountDue, UpdatedDate=@Updated WHERE CustomerId=@Id";
        cmd.Parameters.AddWithValue("@Id", customerId);
        cmd.Parameters.AddWithValue("@AmountDue", amountDue);
        cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<List<Customer>> GetCustomersWithCouponActivityAsync(int? couponTypeId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        // Finds active customers who have a coupon or a delivery on one of their coupons. The type
        // filter is added inside both EXISTS subqueries, before each closing parenthesis, and
        // @TypeId is bound only when a type is given. DISTINCT and ORDER BY give each customer
        // once, sorted by name.
        var sql = @"SELECT DISTINCT c.CustomerId, c.Name, c.Phone, c.BlockNumber, c.AlternateMobile, c.AmountDue, c.CreatedDate, c.UpdatedDate
FROM Customers c
WHERE c.IsActive=1 AND (
  EXISTS (SELECT 1 FROM MilkCoupons mc WHERE mc.CustomerId = c.CustomerId";
        if (couponTypeId.HasValue)
            sql += " AND mc.CouponTypeId = @TypeId";
        sql += @")
  OR EXISTS (
    SELECT 1 FROM MilkCouponDeliveries d
    INNER JOIN MilkCoupons mc2 ON d.CouponId = mc2.CouponId
    WHERE mc2.CustomerId = c.CustomerId";
        if (couponTypeId.HasValue)
            sql += " AND mc2.CouponTypeId = @TypeId";
        sql += @")
)
ORDER BY c.Name";
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        if (couponTypeId.HasValue)
            cmd.Parameters.AddWithValue("@TypeId", couponTypeId.Value);
        var list = new List<Customer>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(MapCustomer(r));
        return list;
    }

    /// <summary>
    /// Runs the SQL as given, with no parameters; it is only called with a constant statement.
    /// </summary>
    private async Task<List<Customer>> GetBySqlAsync(string sql)
    {
        var list = new List<Customer>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(MapCustomer(r));
        return list;
    }

    /// <summary>
    /// Reads columns 0 to 7 by position. A null AmountDue becomes 0, and both date columns must
    /// hold parseable text.
    /// </summary>
    private static Customer MapCustomer(System.Data.Common.DbDataReader r)
    {
        return new Customer
        {
            CustomerId = r.GetInt32(0),
            Name = r.GetString(1),
            Phone = r.IsDBNull(2) ? null : r.GetString(2),
            BlockNumber = r.IsDBNull(3) ? null : r.GetString(3),
            AlternateMobile = r.IsDBNull(4) ? null : r.GetString(4),
            AmountDue = r.IsDBNull(5) ? 0 : (decimal)r.GetDouble(5),
            CreatedDate = DateTime.Parse(r.GetString(6)),
            UpdatedDate = DateTime.Parse(r.GetString(7))
        };
    }
}
