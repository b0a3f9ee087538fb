/*
 * Keeps the shop's name and address in ShopDetails, treating the row with the lowest ShopId as the
 * single shop record. The read creates a placeholder row on first use, so callers always get a
 * record back. The update writes edited fields back to that row by ShopId.
 */
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories;

public class ShopDetailRepository : IShopDetailRepository
{
    public async Task<ShopDetail?> GetOrCreateDefaultAsync()
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var selectCmd = conn.CreateCommand();
        selectCmd.CommandText = @"SELECT ShopId, ShopName, Address, CreatedDate, LastUpdated
FROM ShopDetails
ORDER BY ShopId
LIMIT 1";

        using var r = await selectCmd.ExecuteReaderAsync();
        if (await r.ReadAsync())
        {
            return new ShopDetail
            {
                ShopId = r.GetInt32(0),
                ShopName = r.GetString(1),
                Address = r.GetString(2),
                CreatedDate = DateTime.Parse(r.GetString(3)),
                LastUpdated = DateTime.Parse(r.GetString(4))
            };
        }

        // Reached only when the table is empty: a placeholder shop is inserted, and its new ShopId
        // is taken from the connection's last inserted row id.
        using var insertCmd = conn.CreateCommand();
        insertCmd.CommandText = @"INSERT INTO ShopDetails (ShopName, Address, CreatedDate, LastUpdated)
VALUES (@Name, @Address, datetime('now'), datetime('now'))";
        insertCmd.Parameters.AddWithValue("@Name", "Sample Store");
        insertCmd.Parameters.AddWithValue("@Address", "No. 1, Main Road, Sample Town, City - 000000");
        await insertCmd.ExecuteNonQueryAsync();

        // The returned dates are local DateTime.Now values, while the stored ones come from SQLite
        // datetime('now'), which is UTC.
        return new ShopDetail
        {
            ShopId = DbConnectionFactory.GetLastInsertRowId(conn),
            ShopName = "Sample Store",
            Address = "No. 1, Main Road, Sample Town, City - 000000",
            CreatedDate = DateTime.Now,
            LastUpdated = DateTime.Now
        };
    }

    /// <summary>
    /// CreatedDate is left alone, and LastUpdated comes from the caller instead of the clock; a
    /// ShopId with no matching row updates nothing and raises no error.
    /// </summary>
    public async Task UpdateAsync(ShopDetail detail)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE ShopDetails
SET ShopName = @Name, Address = @Address, LastUpdated = @Updated
WHERE ShopId = @Id";
        cmd.Parameters.AddWithValue("@Name", detail.ShopName);
        cmd.Parameters.AddWithValue("@Address", detail.Address);
        cmd.Parameters.AddWithValue("@Updated", detail.LastUpdated.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@Id", detail.ShopId);
        await cmd.ExecuteNonQueryAsync();
    }
}
