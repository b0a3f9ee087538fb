/*
 * Creates unopened SQLite connections and reads the row id of the latest insert.
 */
using Microsoft.Data.Sqlite;

namespace BillingApp.Database;

public static class DbConnectionFactory
{
    public static SqliteConnection CreateConnection()
    {
        return new SqliteConnection(DatabaseInitializer.GetConnectionString());
    }

    public static int GetLastInsertRowId(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT last_insert_rowid()";
        // last_insert_rowid is per connection, so call this on the inserting connection; values
        // above Int32.MaxValue throw OverflowException.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
}
