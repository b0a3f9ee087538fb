/*
 * Handles category create, read, update and soft delete in the Categories SQLite table. Each write
 * marks the row sync_status 'pending', stamps last_updated in UTC, and then calls
 * CatalogSyncTrigger.AfterCatalogMutationAsync so the change can be picked up for syncing. Reads
 * hide rows flagged as deleted, treating a NULL flag as not deleted. Each method opens its own
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BillingApp.Database;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Repositories
{
    public class CategoryRepository : ICategoryRepository
    {
        public async Task<List<Category>> GetAllAsync()
        {
            var list = new List<Category>();
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Returns live categories sorted by name, or an empty list when there are none.
            cmd.CommandText =
                @"SELECT CategoryId, CategoryName, CreatedDate FROM Categories WHERE COALESCE(is_deleted, 0) = 0 ORDER BY CategoryName";
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
                list.Add(new Category
                {
                    CategoryId = r.GetInt32(0),
                    CategoryName = r.GetString(1),
                    CreatedDate = DateTime.Parse(r.GetString(2))
                });
            return list;
        }

        /// <summary>
        /// Returns null both for an unknown id and for a soft-deleted category.
        /// </summary>
        public async Task<Category?> GetByIdAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT CategoryId, CategoryName, CreatedDate FROM Categories WHERE CategoryId=@Id AND COALESCE(is_deleted, 0) = 0";
            cmd.Parameters.AddWithValue("@Id", id);
            using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return new Category
                {
                    CategoryId = r.GetInt32(0),
                    CategoryName = r.GetString(1),
                    CreatedDate = DateTime.Parse(r.GetString(2))
                };
            return null;
        }

        /// <summary>
        /// Returns the new CategoryId. CreatedDate comes from the caller's object, while
        /// last_updated is always the current UTC time.
        /// </summary>
        public async Task<int> InsertAsync(Category category)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "INSERT INTO Categories (CategoryName, CreatedDate, last_updated, is_deleted, sync_status) VALUES (@Name, @Created, @SyncUpdated, 0, 'pending')";
            cmd.Parameters.AddWithValue("@Name", category.CategoryName);
            cmd.Parameters.AddWithValue("@Created", category.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            await cmd.ExecuteNonQueryAsync();
            var id = DbConnectionFactory.GetLastInsertRowId(conn);
            // The sync trigger runs after the row is written, so it sees the new category. If it
            // throws, the caller gets the exception, though the insert is already stored.
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return id;
        }

        /// <summary>
        /// Returns the number of rows changed, 0 for an unknown id. Setting is_deleted to 0 means
        /// updating a soft-deleted category brings it back.
        /// </summary>
        public async Task<int> UpdateAsync(Category category)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "UPDATE Categories SET CategoryName=@Name, last_updated=@SyncUpdated, is_deleted=0, sync_status='pending' WHERE CategoryId=@Id";
            cmd.Parameters.AddWithValue("@Id", category.CategoryId);
            cmd.Parameters.AddWithValue("@Name", category.CategoryName);
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            var n = await cmd.ExecuteNonQueryAsync();
            // The trigger is called even when no row matched.
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with is_deleted set to 1 and is marked pending,
        /// so the deletion itself can be synced. It returns the rows changed.
        /// </summary>
        public async Task<int> DeleteAsync(int id)
        {
            using var conn = DbConnectionFactory.CreateConnection();
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "UPDATE Categories SET is_deleted=1, sync_status='pending', last_updated=@SyncUpdated WHERE CategoryId=@Id";
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@SyncUpdated", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
            var n = await cmd.ExecuteNonQueryAsync();
            await CatalogSyncTrigger.AfterCatalogMutationAsync();
            return n;
        }
    }
}
