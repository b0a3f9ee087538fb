/*
 * Reads and writes rows of the MeasureUnits table, and each method opens its own connection, which
 * is disposed when the method returns. The three read methods share one column list and hand each
 * row to Map. The write methods normalize Code and Name and stamp LastUpdated with local time as
 * "yyyy-MM-dd HH:mm:ss", the text that Map later parses back into a DateTime.
 */
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories;

public class MeasureUnitRepository : IMeasureUnitRepository
{
    /// <summary>
    /// Returns only rows with IsActive = 1, sorted by SortOrder with Code breaking ties, so two
    /// units both at SortOrder 1 come out as "BOX" before "KG".
    /// </summary>
    public async Task<List<MeasureUnit>> GetActiveOrderedAsync()
    {
        var list = new List<MeasureUnit>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT UnitId, Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated
FROM MeasureUnits WHERE IsActive = 1 ORDER BY SortOrder, Code";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    public async Task<List<MeasureUnit>> GetAllOrderedAsync()
    {
        var list = new List<MeasureUnit>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT UnitId, Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated
FROM MeasureUnits ORDER BY SortOrder, Code";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Returns null when no row has the given UnitId, otherwise the single matching row built by
    /// Map.
    /// </summary>
    public async Task<MeasureUnit?> GetByIdAsync(int id)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT UnitId, Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated
FROM MeasureUnits WHERE UnitId = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<int> InsertAsync(MeasureUnit unit)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO MeasureUnits (Code, Name, SortOrder, IsActive, CreatedDate, LastUpdated)
VALUES (@Code, @Name, @Sort, @Active, @Created, @Updated)";
        // Code is trimmed and upper-cased, so " kg " is stored as "KG". Code must not be null
        // because Trim is called on it directly, while a null Name is stored as an empty string.
        cmd.Parameters.AddWithValue("@Code", unit.Code.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@Name", unit.Name?.Trim() ?? "");
        cmd.Parameters.AddWithValue("@Sort", unit.SortOrder);
        cmd.Parameters.AddWithValue("@Active", unit.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@Created", now);
        cmd.Parameters.AddWithValue("@Updated", now);
        await cmd.ExecuteNonQueryAsync();
        // The new id is read from the same connection that ran the INSERT, so this call must stay
        // after ExecuteNonQueryAsync and before the connection is disposed.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    public async Task UpdateAsync(MeasureUnit unit)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        using var cmd = conn.CreateCommand();
        // CreatedDate is not in the SET list, so an update keeps the original creation timestamp.
        // Code and Name get the same normalization as in InsertAsync.
        cmd.CommandText = @"UPDATE MeasureUnits SET Code=@Code, Name=@Name, SortOrder=@Sort, IsActive=@Active, LastUpdated=@Updated
WHERE UnitId=@Id";
        cmd.Parameters.AddWithValue("@Id", unit.UnitId);
        cmd.Parameters.AddWithValue("@Code", unit.Code.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("@Name", unit.Name?.Trim() ?? "");
        cmd.Parameters.AddWithValue("@Sort", unit.SortOrder);
        cmd.Parameters.AddWithValue("@Active", unit.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@Updated", now);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Changes only IsActive and LastUpdated. An id with no matching row updates nothing and raises
    /// no error.
    /// </summary>
    public async Task SetActiveAsync(int id, bool active)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "UPDATE MeasureUnits SET IsActive=@A, LastUpdated=@U WHERE UnitId=@Id";
        cmd.Parameters.AddWithValue("@Id", id);
        cmd.Parameters.AddWithValue("@A", active ? 1 : 0);
        cmd.Parameters.AddWithValue("@U", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads columns by position, so every SELECT that feeds it must list UnitId, Code, Name,
    /// SortOrder, IsActive, CreatedDate and LastUpdated in that order. IsActive is stored as an
    /// integer where any nonzero value means true.
    /// </summary>
    private static MeasureUnit Map(System.Data.Common.DbDataReader r) =>
        new()
        {
            UnitId = r.GetInt32(0),
            Code = r.GetString(1),
            Name = r.GetString(2),
            SortOrder = r.GetInt32(3),
            IsActive = r.GetInt32(4) != 0,
            CreatedDate = DateTime.Parse(r.GetString(5)),
            LastUpdated = DateTime.Parse(r.GetString(6))
        };
}
