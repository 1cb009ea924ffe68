/*
 * A fresh database file in a temp folder that does not exist yet, with the real connection
 * factory over it. Dispose removes the folder.
 */
using FortuneKit.Data.Sqlite;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Tests;

public sealed class TempDatabase : IDisposable
{
    public const string Key = "test-key";

    private readonly string _folder = Path.Combine(Path.GetTempPath(), $"fortunekit-{Guid.NewGuid():N}");

    public string DatabasePath => Path.Combine(_folder, "data", "fortune.db");

    public SqliteConnectionFactory Factory(string key = Key) => new(new SqliteDataOptions(DatabasePath, key));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }
}
