/*
 * Stores translation history in a SQLite table and keeps only the 30 most recent entries. The
 * constructor creates the database folder and table, then prunes once. SaveAsync inserts a row and
 * prunes on the same connection, so the cap is applied after every save. Each public call opens
 * its own connection. GetRecentAsync rebuilds entries from the stored rows: languages carry only
 * their codes, and the engine name is mapped back to a provider kind.
 */
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Persistence;

internal sealed class SqliteHistoryRepository : IHistoryRepository
{
    /// <summary>
    /// Upper bound on stored rows, used by both prune methods. Recency is decided by CompletedAt,
    /// then by Id.
    /// </summary>
    private const int MaxStoredEntries = 30;

    private readonly string _connectionString;
    private readonly ILogger<SqliteHistoryRepository> _logger;

    public SqliteHistoryRepository(IOptions<StorageOptions> options, ILogger<SqliteHistoryRepository> logger)
    {
        _logger = logger;
        
        var dbPath = options.Value.DatabasePath;
        
        var directory = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        
        // The database path is used as given. A bare file name has no directory part, so no folder
        // is created for it.
        _connectionString = $"Data Source={dbPath}";
        // The schema must exist before pruning, because the DELETE references the table.
        EnsureSchema();
        PruneToLatestLimit();
    }

    public async Task SaveAsync(TranslationHistoryEntry entry, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO TranslationHistory
                (Id, SourceCode, TargetCode, SourceText, TranslatedText, Engine, DurationMs, CompletedAt)
            VALUES
                (@id, @sourceCode, @targetCode, @sourceText, @translatedText, @engine, @durationMs, @completedAt)
            """;
        cmd.Parameters.AddWithValue("@id", entry.Id.ToString());
        cmd.Parameters.AddWithValue("@sourceCode", entry.Request.Pair.Source.Code);
        cmd.Parameters.AddWithValue("@targetCode", entry.Request.Pair.Target.Code);
        cmd.Parameters.AddWithValue("@sourceText", entry.Request.Text);
        cmd.Parameters.AddWithValue("@translatedText", entry.Result.TranslatedText);
        cmd.Parameters.AddWithValue("@engine", entry.Result.UsedProviderKind.ToString());
        // The cast truncates to whole milliseconds, so 1234.9 ms is stored as 1234.
        cmd.Parameters.AddWithValue("@durationMs", (long)entry.Result.Duration.TotalMilliseconds);
        // The round-trip 'O' format keeps the offset and full precision, so DateTimeOffset.Parse
        // in GetRecentAsync restores the same value. Ordering by this column compares the stored
        // text.
        cmd.Parameters.AddWithValue("@completedAt", entry.CompletedAt.ToString("O"));

        await cmd.ExecuteNonQueryAsync(ct);
        // Pruning runs after the insert, so a save beyond the cap drops the oldest row. That row
        // is the new one if its CompletedAt is older than all 30 kept rows.
        await PruneToLatestLimitAsync(conn, ct);
    }

    public async Task<IReadOnlyList<TranslationHistoryEntry>> GetRecentAsync(int count, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT Id, SourceCode, TargetCode, SourceText, TranslatedText, Engine, DurationMs, CompletedAt
            FROM TranslationHistory
            ORDER BY CompletedAt DESC, Id DESC
            LIMIT @count
            """;
        cmd.Parameters.AddWithValue("@count", count);

        var results = new List<TranslationHistoryEntry>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var id = Guid.Parse(reader.GetString(0));
            // Display names are not stored, so rebuilt languages carry only their codes, with
            // empty names.
            var sourceLang = new Language(reader.GetString(1), string.Empty, string.Empty, true, false);
            var targetLang = new Language(reader.GetString(2), string.Empty, string.Empty, true, false);
            var pair = new LanguagePair(sourceLang, targetLang);
            var request = new TranslationRequest(reader.GetString(3), pair);
            var resultKind = ParseStoredProviderKind(reader.GetString(5));
            var result = new TranslationResult(
                reader.GetString(4),
                resultKind,
                TimeSpan.FromMilliseconds(reader.GetInt64(6)));
            var completedAt = DateTimeOffset.Parse(reader.GetString(7));
            results.Add(new TranslationHistoryEntry(id, request, result, completedAt));
        }
        return results;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM TranslationHistory WHERE Id = @id";
        cmd.Parameters.AddWithValue("@id", id.ToString());
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private void EnsureSchema()
    {
        try
        {
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS TranslationHistory (
                    Id             TEXT     PRIMARY KEY NOT NULL,
                    SourceCode     TEXT     NOT NULL,
                    TargetCode     TEXT     NOT NULL,
                    SourceText     TEXT     NOT NULL,
                    TranslatedText TEXT     NOT NULL,
                    Engine         TEXT     NOT NULL,
                    DurationMs     INTEGER  NOT NULL,
                    CompletedAt    TEXT     NOT NULL
                );
                CREATE INDEX IF NOT EXISTS IX_TranslationHistory_CompletedAt
                    ON TranslationHistory (CompletedAt DESC);
                """;
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // The data source is read back out of the connection string for the log. The exception
            // is rethrown, so construction fails and no repository is returned.
            _logger.LogError(
                ex,
                "Failed to initialise SQLite schema at {Path}.",
                new SqliteConnectionStringBuilder(_connectionString).DataSource);
            throw;
        }
    }

    private void PruneToLatestLimit()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();

        using var cmd = conn.CreateCommand();
        // Keeps the newest MaxStoredEntries rows by CompletedAt, then Id, and deletes the rest.
        // With 30 or fewer rows nothing is removed.
        cmd.CommandText = """
            DELETE FROM TranslationHistory
            WHERE Id NOT IN (
                SELECT Id
                FROM TranslationHistory
                ORDER BY CompletedAt DESC, Id DESC
                LIMIT @keep
            )
            """;
        cmd.Parameters.AddWithValue("@keep", MaxStoredEntries);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the same DELETE as PruneToLatestLimit, on the caller's already open connection.
    /// </summary>
    private static async Task PruneToLatestLimitAsync(SqliteConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            DELETE FROM TranslationHistory
            WHERE Id NOT IN (
                SELECT Id
                FROM TranslationHistory
                ORDER BY CompletedAt DESC, Id DESC
                LIMIT @keep
            )
            """;
        cmd.Parameters.AddWithValue("@keep", MaxStoredEntries);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Maps engine names that are not current enum members onto current kinds. Other strings go
    /// through a case-sensitive Enum.TryParse, and any string still unrecognized reads back as
    /// CloudApi.
    /// </summary>
    private static CapabilityProviderKind ParseStoredProviderKind(string rawValue)
        => rawValue switch
        {
            "CloudApi" or "CustomerHostedApi" => CapabilityProviderKind.CloudApi,
            "EmbeddedSdk" or "BundledModels" or "DownloadableModels" => CapabilityProviderKind.SdkApi,
            "OsCapability" => CapabilityProviderKind.OsPlatform,
            _ when Enum.TryParse(rawValue, out CapabilityProviderKind parsed) => parsed,
            _ => CapabilityProviderKind.CloudApi
        };
}
