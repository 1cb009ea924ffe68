/*
 * Opens SQLite connections for the data layer's repositories.
 */
using Microsoft.Data.Sqlite;

namespace FortuneKit.Data.Sqlite;

public interface ISqliteConnectionFactory
{
    SqliteConnection Open();
}
