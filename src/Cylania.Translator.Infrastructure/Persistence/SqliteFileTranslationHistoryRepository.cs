/*
 * Stores finished file translations as rows in a SQLite table and returns them newest first. The
 * constructor creates the database folder, table and index synchronously, so the schema exists
 * before any call. Each method then opens its own short-lived connection from the shared
 * connection string. Every save also prunes the table, so after a successful save it holds at most
 * MaxStoredEntries rows.
 */
using Cylania.Translator.Application.Contracts.FileTranslation;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Persistence;

/// <summary>File-translation history in the same SQLite database as the text history; keeps the newest 30.</summary>
internal sealed class SqliteFileTranslationHistoryRepository : IFileTranslationHistoryRepository
{
    private const int MaxStoredEntries = 30;

    private readonly string _connectionString;

    public SqliteFileTranslationHistoryRepository(IOptions<StorageOptions> options)
    {
        var dbPath = options.Value.DatabasePath;

        // GetDirectoryName returns an empty string for a bare file name, which lives in the
        // working directory and needs no folder.
        var directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        _connectionString = $"Data Source={dbPath}";
        EnsureSchema();
    }

    public async Task SaveAsync(FileTranslationHistoryEntry entry, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Insert and prune run as one command. The DELETE keeps the 30 rows ranked newest by
        // CompletedAt, with Id breaking ties, so the 31st save removes the lowest-ranked row. That
        // can be the new row itself if its CompletedAt is older than all the others. A repeated Id
        // violates the primary key, and the command throws.
        cmd.CommandText = """
            INSERT INTO FileTranslationHistory
                (Id, SourceFilePath, SourceLangCode, TargetLangCode, OutputFilePath, ProviderKind, DurationMs, CompletedAt)
            VALUES
                (@id, @sourceFilePath, @sourceLangCode, @targetLangCode, @outputFilePath, @providerKind, @durationMs, @completedAt);
            DELETE FROM FileTranslationHistory
            WHERE Id NOT IN (
                SELECT Id
                FROM FileTranslationHistory
                ORDER BY CompletedAt DESC, Id DESC
                LIMIT @keep
            );
            """;
        cmd.Parameters.AddWithValue("@id", entry.Id.ToString());
        cmd.Parameters.AddWithValue("@sourceFilePath", entry.SourceFilePath);
        cmd.Parameters.AddWithValue("@sourceLangCode", entry.SourceLangCode);
        cmd.Parameters.AddWithValue("@targetLangCode", entry.TargetLangCode);
        cmd.Parameters.AddWithValue("@outputFilePath", entry.OutputFilePath);
        // The column is NOT NULL, so a missing provider is stored as an empty string and read back
        // as one.
        cmd.Parameters.AddWithValue("@providerKind", entry.ProviderKind ?? string.Empty);
        cmd.Parameters.AddWithValue("@durationMs", entry.DurationMs);
        // This round-trip ("O") text is what ORDER BY compares and what DateTimeOffset.Parse reads
        // back in GetRecentAsync.
        cmd.Parameters.AddWithValue("@completedAt", entry.CompletedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@keep", MaxStoredEntries);

        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<IReadOnlyList<FileTranslationHistoryEntry>> GetRecentAsync(int count, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, SourceFilePath, SourceLangCode, TargetLangCode, OutputFilePath, ProviderKind, DurationMs, CompletedAt
            FROM FileTranslationHistory
            ORDER BY CompletedAt DESC, Id DESC
            LIMIT @count
            """;
        // SQLite treats a negative LIMIT as no limit, and a count of zero returns an empty list.
        cmd.Parameters.AddWithValue("@count", count);

        var results = new List<FileTranslationHistoryEntry>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Column order matches the SELECT list. The Id text written by SaveAsync parses back
            // to the same Guid.
            results.Add(new FileTranslationHistoryEntry(
                Guid.Parse(reader.GetString(0)),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetInt64(6),
                DateTimeOffset.Parse(reader.GetString(7))));
        }
        return results;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // An unknown id matches no row and deletes nothing.
        cmd.CommandText = "DELETE FROM FileTranslationHistory WHERE Id = @id";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private void EnsureSchema()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // IF NOT EXISTS lets every construction run this against an existing database without
        // error. The descending CompletedAt index matches the ordering that saves and reads use.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS FileTranslationHistory (
                Id             TEXT     PRIMARY KEY NOT NULL,
                SourceFilePath TEXT     NOT NULL,
                SourceLangCode TEXT     NOT NULL,
                TargetLangCode TEXT     NOT NULL,
                OutputFilePath TEXT     NOT NULL,
                ProviderKind   TEXT     NOT NULL,
                DurationMs     INTEGER  NOT NULL,
                CompletedAt    TEXT     NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_FileTranslationHistory_CompletedAt
                ON FileTranslationHistory (CompletedAt DESC);
            """;
        cmd.ExecuteNonQuery();
    }
}
