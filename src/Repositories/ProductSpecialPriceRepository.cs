/*
 * Reads and writes per-product special prices in the ProductSpecialPrices table, where each row
 * ties a product to one special price type and rows are soft-deleted through is_deleted instead of
 * being removed. Each method opens its own SQLite connection. Reads skip soft-deleted rows. Both
 * write paths use the same insert-or-update statement, which brings back a soft-deleted row for
 * the same product and type and marks it sync_status 'pending', and then call the catalog sync
 * trigger so the change can be sent on.
 */
using Microsoft.Data.Sqlite;
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Repositories;

public class ProductSpecialPriceRepository : IProductSpecialPriceRepository
{
    public async Task<List<ProductSpecialPrice>> GetByProductIdAsync(int productId)
    {
        var list = new List<ProductSpecialPrice>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        // COALESCE makes a NULL is_deleted count as live, so only rows flagged 1 are hidden; an
        // unknown product gives an empty list, not null.
        cmd.CommandText = "SELECT Id, ProductId, SpecialPriceTypeId, Price FROM ProductSpecialPrices WHERE ProductId=@Pid AND COALESCE(is_deleted, 0) = 0";
        cmd.Parameters.AddWithValue("@Pid", productId);

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Price is read with GetDouble and converted to decimal, so a stored 12.5 comes back
            // as 12.5m.
            list.Add(new ProductSpecialPrice
            {
                Id = r.GetInt32(0),
                ProductId = r.GetInt32(1),
                SpecialPriceTypeId = r.GetInt32(2),
                Price = (decimal)r.GetDouble(3)
            });
        }
        return list;
    }

    /// <summary>
    /// Makes the given list the product's full set of live prices: every existing row is flagged
    /// deleted first, and only the types present in prices are brought back, so a type left out
    /// stays deleted and an empty list deletes them all.
    /// </summary>
    public async Task ReplacePricesAsync(int productId, IEnumerable<ProductSpecialPrice> prices)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        // Deleting and upserting in one transaction means a failure partway leaves the old prices
        // in place, since disposing the transaction without Commit rolls it back.
        using var tx = conn.BeginTransaction();

        // Soft-delete old prices so the upsert below can reuse the row,
        // avoiding UNIQUE(ProductId, SpecialPriceTypeId) constraint violation.
        using (var del = conn.CreateCommand())
        {
            del.CommandText = "UPDATE ProductSpecialPrices SET is_deleted=1, sync_status='pending', last_updated=@SyncUpdated, UpdatedAt=strftime('%Y-%m-%d %H:%M:%S','now') WHERE ProductId=@Pid";
            del.Parameters.AddWithValue("@Pid", productId);
            del.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            await del.ExecuteNonQueryAsync();
        }

        foreach (var p in prices)
        {
            using var cmd = conn.CreateCommand();
            // Upsert on SpecialPriceTypeId: UPDATE the existing row even if it was
            // soft-deleted (is_deleted=1).
            cmd.CommandText = "INSERT INTO ProductSpecialPrices (ProductId, SpecialPriceTypeId, Price, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status) " +
                "VALUES (@Pid, @TypeId, @Price, strftime('%Y-%m-%d %H:%M:%S','now'), strftime('%Y-%m-%d %H:%M:%S','now'), @SyncUpdated, 0, 'pending') " +
                "ON CONFLICT(ProductId, SpecialPriceTypeId) DO UPDATE SET " +
                "Price=excluded.Price, " +
                "UpdatedAt=excluded.UpdatedAt, " +
                "last_updated=excluded.last_updated, " +
                "is_deleted=0, " +
                "sync_status='pending'";
            cmd.Parameters.AddWithValue("@Pid", productId);
            cmd.Parameters.AddWithValue("@TypeId", p.SpecialPriceTypeId);
            cmd.Parameters.AddWithValue("@Price", p.Price);
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
        }

        // The sync trigger runs only after the commit succeeds, so it does not fire for a
        // rolled-back replace.
        tx.Commit();
        await CatalogSyncTrigger.AfterCatalogMutationAsync();
    }

    /// <summary>
    /// Sets one type's price without a transaction and without touching the product's other types;
    /// a soft-deleted row for that type is brought back.
    /// </summary>
    public async Task UpsertPriceAsync(int productId, int specialPriceTypeId, decimal price)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO ProductSpecialPrices (ProductId, SpecialPriceTypeId, Price, CreatedAt, UpdatedAt, last_updated, is_deleted, sync_status) " +
            "VALUES (@Pid, @TypeId, @Price, strftime('%Y-%m-%d %H:%M:%S','now'), strftime('%Y-%m-%d %H:%M:%S','now'), @SyncUpdated, 0, 'pending') " +
            "ON CONFLICT(ProductId, SpecialPriceTypeId) DO UPDATE SET " +
            "Price=excluded.Price, " +
            "UpdatedAt=excluded.UpdatedAt, " +
            "last_updated=excluded.last_updated, " +
            "is_deleted=0, " +
            "sync_status='pending'";
        cmd.Parameters.AddWithValue("@Pid", productId);
        cmd.Parameters.AddWithValue("@TypeId", specialPriceTypeId);
        cmd.Parameters.AddWithValue("@Price", price);
        cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
        await CatalogSyncTrigger.AfterCatalogMutationAsync();
    }
}
