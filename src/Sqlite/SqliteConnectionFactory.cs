/*
 * Opens encrypted SQLite connections. Each Open call initializes the native SQLCipher bundle once
 * per process, makes sure the database folder exists, opens the file with the configured key and
 * enables foreign keys. The caller owns the returned connection and must dispose it.
 */
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace FortuneKit.Data.Sqlite;

public sealed class SqliteConnectionFactory : ISqliteConnectionFactory
{
    private readonly SqliteDataOptions _options;
    private static readonly Lock _initLock = new();
    private static bool _initialized;

    public SqliteConnectionFactory(SqliteDataOptions options)
    {
        _options = options;
    }

    public SqliteConnection Open()
    {
        EnsureSqlCipherInitialized();

        var directory = Path.GetDirectoryName(_options.DatabasePath)!;
        Directory.CreateDirectory(directory);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _options.DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = _options.EncryptionKey
        };

        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // SQLite keeps this setting per connection, so every new connection has to set it again.
            command.CommandText = "PRAGMA foreign_keys = ON;";
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // The caller never receives a connection that failed to open, so it is released here.
            connection.Dispose();
            throw;
        }
    }

    private static void EnsureSqlCipherInitialized()
    {
        // Other threads wait until the first caller's Init has finished; a failed Init leaves the
        // flag unset, so the next call tries again.
        lock (_initLock)
        {
            if (!_initialized)
            {
                Batteries_V2.Init();
                _initialized = true;
            }
        }
    }
}
