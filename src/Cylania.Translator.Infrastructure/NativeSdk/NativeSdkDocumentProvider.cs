/*
 * Translates a whole .docx or .odt document through the native SDK and returns the path of the
 * translated copy. TranslateAsync checks cancellation, reports 0 progress and moves the blocking
 * work onto the thread pool. There TranslateDocumentCore picks an output path and runs the SDK
 * with the aligner enabled, and once more without it if the worker crashes. When no output path is
 * requested, the name comes from the source name and target code. It is placed in the requested
 * folder, else the source folder if a write probe succeeds, else an app temp folder, and numbered
 * so it does not match a file already on disk.
 */
using System.Diagnostics;
using Cylania.Translator.Application.Contracts.FileTranslation;
using Cylania.Translator.Application.Storage;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.NativeSdk;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.NativeSdk;

/// <summary>Document translation provider backed by the native SDK (fully offline).</summary>
internal sealed class NativeSdkDocumentProvider : IDocumentTranslationProvider
{
    private static readonly string[] SupportedDocumentFormats = new[] { ".docx", ".odt" };

    /// <summary>
    /// Lazy defers creating the native translator until the first document is translated, and every
    /// later call reuses the same instance.
    /// </summary>
    private readonly Lazy<INativeSdkTranslator> _client;
    private readonly ILogger<NativeSdkDocumentProvider> _logger;

    public NativeSdkDocumentProvider(Lazy<INativeSdkTranslator> client, ILogger<NativeSdkDocumentProvider> logger)
    {
        _client = client;
        _logger = logger;
    }

    public IReadOnlyList<string> GetSupportedDocumentFormats() => SupportedDocumentFormats;

    public async Task<FileTranslationResult> TranslateAsync(FileTranslationRequest request, IProgress<int>? progress, CancellationToken ct)
    {
        // The native worker does not report granular progress; signal the start only.
        ct.ThrowIfCancellationRequested();
        progress?.Report(0);

        // The token passed to Task.Run only stops the work from starting. Once it is running,
        // cancellation depends on the SDK call and on the check made before the retry.
        return await Task.Run(() => TranslateDocumentCore(request, ct), ct);
    }

    private FileTranslationResult TranslateDocumentCore(FileTranslationRequest request, CancellationToken ct)
    {
        // An explicit OutputFilePath wins; otherwise a free name is built. The parent folder is
        // created in either case so the SDK can write the file.
        var outputPath = request.OutputFilePath ?? BuildOutputPath(request.FilePath, request.Pair.Target.Code, request.OutputDirectory);
        var outputDir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(outputDir))
            Directory.CreateDirectory(outputDir);

        var stopwatch = Stopwatch.StartNew();
        var success = TranslateWithAlignerFallback(request, outputPath, ct);
        stopwatch.Stop();

        // A false return and a missing output file are both turned into exceptions, so a result is
        // returned only for an output file that exists.
        if (!success)
            throw new InvalidOperationException($"Native SDK reported failure for document translation of '{request.FilePath}'.");

        if (!File.Exists(outputPath))
            throw new FileNotFoundException($"Native SDK reported success but the output file was not created: '{outputPath}'.", outputPath);

        return new FileTranslationResult
        {
            OutputFilePath = outputPath,
            UsedProviderKind = CapabilityProviderKind.SdkApi,
            Duration = stopwatch.Elapsed
        };
    }

    private bool TranslateWithAlignerFallback(FileTranslationRequest request, string outputPath, CancellationToken ct)
    {
        try
        {
            // The first attempt runs with the aligner. Only NativeSdkWorkerCrashedException
            // triggers the retry; other exceptions, and a crash on the second attempt, reach the
            // caller.
            return _client.Value.TranslateDocument(request.Pair.Source.Code, request.Pair.Target.Code, request.FilePath, outputPath, useAligner: true, ct);
        }
        catch (NativeSdkWorkerCrashedException crashEx)
        {
            _logger.LogError(crashEx,
                "Native SDK aligner crashed translating '{FileName}' {From}->{To}; retrying without the aligner. {ProviderError}",
                Path.GetFileName(request.FilePath),
                request.Pair.Source.Code,
                request.Pair.Target.Code,
                crashEx.Message);
            // Checked before retrying so that a cancelled request does not start a second full
            // document translation.
            ct.ThrowIfCancellationRequested();
            return _client.Value.TranslateDocument(request.Pair.Source.Code, request.Pair.Target.Code, request.FilePath, outputPath, useAligner: false, ct);
        }
    }

    private static string BuildOutputPath(string sourceFilePath, string targetLangCode, string? outputDirectory)
    {
        var directory = ResolveOutputDirectory(sourceFilePath, outputDirectory);
        var baseName = Path.GetFileNameWithoutExtension(sourceFilePath);
        var extension = Path.GetExtension(sourceFilePath);
        // Only the part before the first '_' or '-' is kept, lower-cased. For example, 'pt-BR'
        // gives 'pt', so 'report.docx' becomes 'report (pt).docx'.
        var safeLabel = targetLangCode.Split('_', '-')[0].ToLowerInvariant();

        var candidate = Path.Combine(directory, $"{baseName} ({safeLabel}){extension}");
        if (!File.Exists(candidate))
            return candidate;

        // Avoid silently overwriting an existing translated file the user already has.
        var counter = 2;
        while (true)
        {
            candidate = Path.Combine(directory, $"{baseName} ({safeLabel} {counter}){extension}");
            if (!File.Exists(candidate))
                return candidate;
            counter++;
        }
    }

    /// <summary>
    /// Picks where to save the translated file. Respects an explicit request; otherwise prefers the
    /// source folder, falling back to the app temp directory when it is not writable.
    /// </summary>
    private static string ResolveOutputDirectory(string sourceFilePath, string? requestedDirectory)
    {
        if (!string.IsNullOrWhiteSpace(requestedDirectory))
        {
            Directory.CreateDirectory(requestedDirectory);
            return requestedDirectory;
        }

        var sourceDir = Path.GetDirectoryName(sourceFilePath);
        if (!string.IsNullOrWhiteSpace(sourceDir) && CanWriteToDirectory(sourceDir))
            return sourceDir;

        Directory.CreateDirectory(OfflineOutputTempDirectory);
        return OfflineOutputTempDirectory;
    }

    private static string OfflineOutputTempDirectory { get; } =
        Path.Combine(AppDataPaths.TempRoot, "OfflineDocuments");

    private static bool CanWriteToDirectory(string directoryPath)
    {
        try
        {
            Directory.CreateDirectory(directoryPath);
            // Writability is tested by creating and deleting a uniquely named probe file. Any
            // exception, including access denied, counts as not writable.
            var probePath = Path.Combine(directoryPath, $".write-test-{Guid.NewGuid():N}.tmp");
            using (File.Create(probePath)) { /* probe only */ }
            File.Delete(probePath);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
