/*
 * Reads and writes the Users table, opening a separate SQLite connection for each call and binding
 * all values as parameters. Each read uses the shared SelectColumns list and turns rows into User
 * objects through Map, which depends on that column order. Usernames are trimmed both when stored
 * and when looked up, and lookup ignores case. Only the three flags and role, the last-login time
 * and the password hash change after insert, each through its own method.
 */
using BillingApp.Database;
using BillingApp.Models;
using Microsoft.Data.Sqlite;

namespace BillingApp.Repositories;

/// <summary>
/// Local users on the Users table. Dates are stored as yyyy-MM-dd HH:mm:ss local time; the
/// password hash changes only through <see cref="UpdatePasswordHashAsync"/>.
/// </summary>
public class UserRepository : IUserRepository
{
    /// <summary>
    /// The column order must match the ordinals in Map (0 = UserId … 7 = LastLogin); reordering it
    /// breaks mapping.
    /// </summary>
    private const string SelectColumns =
        "SELECT UserId, Username, PasswordHash, Role, IsApproved, IsActive, CreatedDate, LastLogin FROM Users";

    public async Task<User?> GetByUsernameAsync(string username)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // NOCASE makes "Admin" find "admin". If rows differ only in case, the first row read is
        // returned.
        cmd.CommandText = SelectColumns + " WHERE Username = @Username COLLATE NOCASE";
        // Trimming here matches InsertAsync's trimmed storage, so " admin " still finds "admin".
        cmd.Parameters.AddWithValue("@Username", username.Trim());
        using var r = await cmd.ExecuteReaderAsync();
        // Null when no row matches.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<User?> GetByIdAsync(int userId)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE UserId = @Id";
        cmd.Parameters.AddWithValue("@Id", userId);
        using var r = await cmd.ExecuteReaderAsync();
        // Null for an unknown id.
        return await r.ReadAsync() ? Map(r) : null;
    }

    public async Task<List<User>> GetAllUsersAsync()
    {
        var list = new List<User>();
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Sorted by Username for display lists.
        cmd.CommandText = SelectColumns + " ORDER BY Username";
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(Map(r));
        return list;
    }

    /// <summary>Returns the new UserId.</summary>
    public async Task<int> InsertAsync(User user)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO Users (Username, PasswordHash, Role, IsApproved, IsActive, CreatedDate)
VALUES (@Username, @Hash, @Role, @Approved, @Active, @Created)";
        cmd.Parameters.AddWithValue("@Username", user.Username.Trim());
        cmd.Parameters.AddWithValue("@Hash", user.PasswordHash);
        cmd.Parameters.AddWithValue("@Role", user.Role);
        cmd.Parameters.AddWithValue("@Approved", user.IsApproved ? 1 : 0);
        cmd.Parameters.AddWithValue("@Active", user.IsActive ? 1 : 0);
        // Written in the same pattern Map later reads back with DateTime.Parse.
        cmd.Parameters.AddWithValue("@Created", user.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        await cmd.ExecuteNonQueryAsync();
        // Read on the same connection as the insert, since SQLite's last inserted row id is kept
        // per connection.
        return DbConnectionFactory.GetLastInsertRowId(conn);
    }

    /// <summary>Writes role, approval and active flag; returns the rows changed.</summary>
    public async Task<int> UpdateAsync(User user)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        // Username, hash and dates are left unchanged here.
        cmd.CommandText = "UPDATE Users SET Role=@Role, IsApproved=@Approved, IsActive=@Active WHERE UserId=@Id";
        cmd.Parameters.AddWithValue("@Role", user.Role);
        cmd.Parameters.AddWithValue("@Approved", user.IsApproved ? 1 : 0);
        cmd.Parameters.AddWithValue("@Active", user.IsActive ? 1 : 0);
        cmd.Parameters.AddWithValue("@Id", user.UserId);
        // 0 means no user had that id.
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Stores the current local time as text, in the same pattern as CreatedDate.
    /// </summary>
    public Task<int> UpdateLastLoginAsync(int userId) =>
        ExecuteAsync("UPDATE Users SET LastLogin=@Value WHERE UserId=@Id", userId, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

    public Task<int> UpdatePasswordHashAsync(int userId, string passwordHash) =>
        ExecuteAsync("UPDATE Users SET PasswordHash=@Value WHERE UserId=@Id", userId, passwordHash);

    private static async Task<int> ExecuteAsync(string sql, int userId, string value)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        await conn.OpenAsync();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@Value", value);
        cmd.Parameters.AddWithValue("@Id", userId);
        return await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// IsApproved and IsActive treat any non-zero integer as true. CreatedDate must be non-null
    /// text that DateTime.Parse accepts, while a NULL LastLogin maps to null.
    /// </summary>
    private static User Map(SqliteDataReader r) => new()
    {
        UserId = r.GetInt32(0),
        Username = r.GetString(1),
        PasswordHash = r.GetString(2),
        Role = r.GetString(3),
        IsApproved = r.GetInt32(4) != 0,
        IsActive = r.GetInt32(5) != 0,
        CreatedDate = DateTime.Parse(r.GetString(6)),
        LastLogin = r.IsDBNull(7) ? null : DateTime.Parse(r.GetString(7))
    };
}
