/*
 * Persists string settings as key/value rows in an AppKeyValue table. The table lives in the
 * SQLite database at the configured DatabasePath, the same option the history repository reads.
 * The constructor creates the folder and table, and each get or set then opens its own connection.
 */
using Cylania.Translator.Application.Contracts.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Persistence;

internal sealed class SqliteKeyValueStore : IKeyValueStore
{
    private readonly string _connectionString;

    public SqliteKeyValueStore(IOptions<StorageOptions> options)
    {
        var dbPath = options.Value.DatabasePath;
        
        var directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        
        _connectionString = $"Data Source={dbPath}";
        EnsureSchema();
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Value FROM AppKeyValue WHERE Key = @key";
        cmd.Parameters.AddWithValue("@key", key);
        // ExecuteScalar yields null when no row matches, so an unknown key returns null.
        return await cmd.ExecuteScalarAsync(ct) as string;
    }

    public async Task SetAsync(string key, string value, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Upsert: a new key is inserted and an existing key has its value replaced, so a key never
        // appears twice.
        cmd.CommandText = """
                          INSERT INTO AppKeyValue(Key, Value) VALUES(@key, @value)
                              ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value
                          """;
        cmd.Parameters.AddWithValue("@key", key);
        cmd.Parameters.AddWithValue("@value", value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private void EnsureSchema()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Key is the primary key, which the ON CONFLICT clause in SetAsync relies on.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS AppKeyValue (Key TEXT PRIMARY KEY NOT NULL, Value TEXT NOT NULL)";
        cmd.ExecuteNonQuery();
    }
}
