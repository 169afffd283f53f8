/*
 * Builds a diagnostics zip in one pass: each log file, then each appsettings*.json from the app
 * folder, then a JSON dump of the key/value table read straight from the SQLite database. Files
 * are streamed into entries one at a time, because a ZipArchive in create mode allows only one
 * open entry. The dump leaves out keys that name tokens or passwords, and it is sorted, so two
 * bundles can be compared line by line.
 */
using System.IO.Compression;
using System.Text.Json;
using Cylania.Translator.Application.Contracts.Diagnostics;
using Cylania.Translator.Application.Storage;
using Cylania.Translator.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.Diagnostics;

/// <summary>
/// Writes a zip with the log files (<c>logs/</c>), the appsettings*.json beside the app and a dump of the
/// key/value settings store without its secrets (<c>settings/</c>).
/// </summary>
internal sealed class ZipDiagnosticsBundleWriter : IDiagnosticsBundleWriter
{
    private readonly string _databasePath;

    public ZipDiagnosticsBundleWriter(IOptions<StorageOptions> storage) => _databasePath = storage.Value.DatabasePath;

    public async Task WriteBundleAsync(string destinationZipPath, CancellationToken ct = default)
    {
        await using var zipFile = File.Create(destinationZipPath);
        // Declared after the file stream, so it is disposed first and writes the zip's central
        // directory before the file closes. The dump stream below is disposed before both.
        await using var zip = new ZipArchive(zipFile, ZipArchiveMode.Create);

        // A missing log folder yields no log entries rather than an error.
        var logs = Directory.Exists(AppDataPaths.Logs) ? Directory.GetFiles(AppDataPaths.Logs) : [];
        foreach (var log in logs)
            await AddFileAsync(zip, log, "logs/" + Path.GetFileName(log), ct).ConfigureAwait(false);
        foreach (var settings in Directory.GetFiles(AppContext.BaseDirectory, "appsettings*.json"))
            await AddFileAsync(zip, settings, "settings/" + Path.GetFileName(settings), ct).ConfigureAwait(false);

        await using var dump = await zip.CreateEntry("settings/keyvalue.json").OpenAsync(ct).ConfigureAwait(false);
        await JsonSerializer.SerializeAsync(dump, await ReadKeyValuesAsync(ct).ConfigureAwait(false),
            new JsonSerializerOptions { WriteIndented = true }, ct).ConfigureAwait(false);
    }

    private static async Task AddFileAsync(ZipArchive zip, string path, string entryName, CancellationToken ct)
    {
        // The logger keeps today's file open for writing.
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        await using var target = await zip.CreateEntry(entryName).OpenAsync(ct).ConfigureAwait(false);
        await source.CopyToAsync(target, ct).ConfigureAwait(false);
    }

    /// <summary>The AppKeyValue table, leaving out tokens and passwords.</summary>
    private async Task<SortedDictionary<string, string>> ReadKeyValuesAsync(CancellationToken ct)
    {
        var values = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // With no database yet, the dictionary stays empty and is written as {}.
        if (!File.Exists(_databasePath))
            return values;

        // Read-only mode keeps the diagnostics run from creating or changing the database.
        await using var conn = new SqliteConnection($"Data Source={_databasePath};Mode=ReadOnly");
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Key, Value FROM AppKeyValue";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var key = reader.GetString(0);
            // A case-insensitive substring match. For example, a key named native_license_password
            // is left out.
            if (!key.Contains("token", StringComparison.OrdinalIgnoreCase) && !key.Contains("password", StringComparison.OrdinalIgnoreCase))
                values[key] = reader.GetString(1);
        }
        return values;
    }
}
