/*
 * Carries the database file path and the key that encrypts it.
 */
namespace FortuneKit.Data.Sqlite;

public sealed record SqliteDataOptions(string DatabasePath, string EncryptionKey);
