using BillingApp.Database;
using Microsoft.Data.Sqlite;

// Forms need one UI thread: all tests run one at a time on one worker thread (see TestUi).
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, MaxParallelThreads = 1)]

namespace BillingApp.Tests;

/// <summary>Each test starts from a brand-new database file beside the test assembly.</summary>
public static class TestDb
{
    static TestDb() => SQLitePCL.Batteries.Init();

    public static void Reset()
    {
        SqliteConnection.ClearAllPools();
        var path = DatabaseInitializer.GetDatabasePath();
        foreach (var f in new[] { path, path + "-wal", path + "-shm" })
            if (File.Exists(f)) File.Delete(f);
        DatabaseInitializer.Initialize();
    }

    public static void Exec(string sql)
    {
        using var conn = DbConnectionFactory.CreateConnection();
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
