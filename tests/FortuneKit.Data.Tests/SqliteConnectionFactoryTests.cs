/*
 * Tests of opening the encrypted database file.
 */
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Tests;

/// <summary>
/// Opens the file twice with the shared test key and once with another key. The checks are that
/// opening creates the missing data folder, turns foreign keys on, and writes a file whose first 16
/// bytes are not the plain SQLite header. The last check is that a wrong key is refused.
/// </summary>
public sealed class SqliteConnectionFactoryTests : IDisposable
{
    private readonly TempDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void Open_CreatesTheFolderAndAnEncryptedFileWithForeignKeysOn()
    {
        using (var connection = _db.Factory().Open())
        {
            Assert.Equal(1, connection.ExecuteScalar<int>("PRAGMA foreign_keys;"));
            connection.Execute("CREATE TABLE t (v TEXT); INSERT INTO t VALUES ('secret');");
        }

        var header = File.ReadAllBytes(_db.DatabasePath)[..16];
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));

        // A second factory with the same key must read the row back, which shows the unreadable
        // header still belongs to a working database.
        using (var again = _db.Factory().Open())
        {
            Assert.Equal("secret", again.ExecuteScalar<string>("SELECT v FROM t;"));
        }

        var error = Assert.Throws<SqliteException>(() => _db.Factory("wrong-key").Open());
        Assert.Equal(26, error.SqliteErrorCode); // SQLITE_NOTADB
    }
}
