/*
 * Saves suspended billing carts to the HoldBills table and reads them back through SQLite. Each
 * method opens and disposes its own connection, so no state is shared between calls. A hold is
 * saved by UpsertHeldAsync, listed while its Status is 'Held', and fetched by id. It leaves the
 * open list through MarkConvertedAsync or DeleteAsync. Both reads use one column list and pass
 * each row to Map.
 */
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories;

/// <summary>Data access for suspended (hold) billing carts (HoldBills table).</summary>
public class HoldBillRepository : IHoldBillRepository
{
    // ── Upsert (save / update a hold) ─────────────────────────────────
    public async Task<int> UpsertHeldAsync(HoldBill holdBill)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        // Timestamps are stored as local-time text in this format. The fields run from year down
        // to second, so text order equals time order, which the CreatedDate sort in GetHeldAsync
        // relies on.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // A positive id means the hold already exists and is overwritten, while zero or a negative
        // id takes the insert path. The update also sets Status back to 'Held', so re-saving a
        // converted hold reopens it. It returns the caller's id without checking that a row
        // matched.
        if (holdBill.HoldBillId > 0)
        {
            using var update = conn.CreateCommand();
            update.CommandText = """
UPDATE HoldBills
SET CustomerId=@CustomerId, CustomerName=@CustomerName, FinalAmount=@FinalAmount, ItemCount=@ItemCount,
    Status='Held', SnapshotJson=@SnapshotJson, LastUpdated=@LastUpdated
WHERE HoldBillId=@HoldBillId
""";
            update.Parameters.AddWithValue("@HoldBillId", holdBill.HoldBillId);
            // A missing customer or a blank name is stored as NULL rather than as an empty value,
            // and names are trimmed.
            update.Parameters.AddWithValue("@CustomerId",
                holdBill.CustomerId.HasValue
                    ? holdBill.CustomerId.Value
                    : DBNull.Value);
            update.Parameters.AddWithValue("@CustomerName",
                string.IsNullOrWhiteSpace(holdBill.CustomerName)
                    ? DBNull.Value
                    : holdBill.CustomerName.Trim());
            update.Parameters.AddWithValue("@FinalAmount", holdBill.FinalAmount);
            update.Parameters.AddWithValue("@ItemCount", holdBill.ItemCount);
            update.Parameters.AddWithValue("@SnapshotJson", holdBill.SnapshotJson ?? "");
            update.Parameters.AddWithValue("@LastUpdated", now);
            await update.ExecuteNonQueryAsync();
            return holdBill.HoldBillId;
        }

        using var insert = conn.CreateCommand();
        insert.CommandText = """
INSERT INTO HoldBills
(HoldCode, CustomerId, CustomerName, FinalAmount, ItemCount, Status, SnapshotJson, CreatedDate, LastUpdated)
VALUES (@HoldCode, @CustomerId, @CustomerName, @FinalAmount, @ItemCount, 'Held', @SnapshotJson, @CreatedDate, @LastUpdated)
""";
        // Without a supplied code, one is built as HLD- followed by fourteen digits of local time
        // to the second.
        insert.Parameters.AddWithValue("@HoldCode", string.IsNullOrWhiteSpace(holdBill.HoldCode) ? $"HLD-{DateTime.Now:yyyyMMddHHmmss}" : holdBill.HoldCode.Trim());
        insert.Parameters.AddWithValue("@CustomerId", holdBill.CustomerId.HasValue ? holdBill.CustomerId.Value : DBNull.Value);
        insert.Parameters.AddWithValue("@CustomerName", string.IsNullOrWhiteSpace(holdBill.CustomerName) ? DBNull.Value : holdBill.CustomerName.Trim());
        insert.Parameters.AddWithValue("@FinalAmount", holdBill.FinalAmount);
        insert.Parameters.AddWithValue("@ItemCount", holdBill.ItemCount);
        insert.Parameters.AddWithValue("@SnapshotJson", holdBill.SnapshotJson ?? "");
        // CreatedDate is written only here, so the update path leaves it as first saved.
        insert.Parameters.AddWithValue("@CreatedDate", now);
        insert.Parameters.AddWithValue("@LastUpdated", now);
        await insert.ExecuteNonQueryAsync();
        // The new id is read on the same connection, because SQLite tracks the last inserted row
        // per connection.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    // ── Open holds ────────────────────────────────────────────────────
    public async Task<List<HoldBill>> GetHeldAsync()
    {
        var list = new List<HoldBill>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT HoldBillId, HoldCode, CustomerId, CustomerName, FinalAmount, ItemCount, Status, SnapshotJson, CreatedDate, LastUpdated
FROM HoldBills WHERE Status='Held' ORDER BY CreatedDate DESC
""";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    public async Task<HoldBill?> GetByIdAsync(int holdBillId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
SELECT HoldBillId, HoldCode, CustomerId, CustomerName, FinalAmount, ItemCount, Status, SnapshotJson, CreatedDate, LastUpdated
FROM HoldBills WHERE HoldBillId=@Id
""";
        cmd.Parameters.AddWithValue("@Id", holdBillId);
        using var r = await cmd.ExecuteReaderAsync();
        // Returns null when no row has this id, whatever its status.
        if (!await r.ReadAsync())
            return null;
        return Map(r);
    }

    public async Task<int> DeleteAsync(int holdBillId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM HoldBills WHERE HoldBillId=@Id";
        cmd.Parameters.AddWithValue("@Id", holdBillId);
        // Returns the number of rows removed, which is 0 when the id is unknown.
        return await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> MarkConvertedAsync(int holdBillId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Held rows become Converted instead of being removed, so they drop out of GetHeldAsync
        // but can still be read through GetByIdAsync.
        cmd.CommandText = "UPDATE HoldBills SET Status='Converted', LastUpdated=@U WHERE HoldBillId=@Id";
        cmd.Parameters.AddWithValue("@Id", holdBillId);
        cmd.Parameters.AddWithValue("@U", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        return await cmd.ExecuteNonQueryAsync();
    }

    private static HoldBill Map(SqliteDataReader r)
    {
        // Ordinals follow the shared SELECT column list, so both queries must keep that order.
        // NULL columns fall back to defaults: missing dates become the current time and a missing
        // status becomes 'Held'.
        return new HoldBill
        {
            HoldBillId = r.GetInt32(0),
            HoldCode = r.IsDBNull(1) ? "" : r.GetString(1),
            CustomerId = r.IsDBNull(2) ? null : r.GetInt32(2),
            CustomerName = r.IsDBNull(3) ? null : r.GetString(3),
            FinalAmount = r.IsDBNull(4) ? 0 : r.GetDecimal(4),
            ItemCount = r.IsDBNull(5) ? 0 : r.GetInt32(5),
            Status = r.IsDBNull(6) ? "Held" : r.GetString(6),
            SnapshotJson = r.IsDBNull(7) ? "" : r.GetString(7),
            CreatedDate = r.IsDBNull(8) ? DateTime.Now : DateTime.Parse(r.GetString(8)),
            LastUpdated = r.IsDBNull(9) ? DateTime.Now : DateTime.Parse(r.GetString(9))
        };
    }
}
