/*
 * Lists the special price types that can be offered, returning only rows that are active and not
 * soft-deleted, in Id order.
 */
using Microsoft.Data.Sqlite;
using BillingApp.Database;
using BillingApp.Models;

namespace BillingApp.Repositories;

public class SpecialPriceTypeRepository : ISpecialPriceTypeRepository
{
    public async Task<List<SpecialPriceType>> GetAllActiveAsync()
    {
        var list = new List<SpecialPriceType>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();

        using var cmd = conn.CreateCommand();
        // A type needs IsActive = 1 and no is_deleted flag to appear; a NULL is_deleted counts as
        // live.
        cmd.CommandText = "SELECT Id, Code, Name, Description, IsActive FROM SpecialPriceTypes WHERE IsActive = 1 AND COALESCE(is_deleted, 0) = 0 ORDER BY Id";

        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // A NULL Description becomes null, and IsActive is true only for the stored value 1.
            list.Add(new SpecialPriceType
            {
                Id = r.GetInt32(0),
                Code = r.GetString(1),
                Name = r.GetString(2),
                Description = r.IsDBNull(3) ? null : r.GetString(3),
                IsActive = r.GetInt32(4) == 1
            });
        }
        return list;
    }
}
