/*
 * Guards a document translation request and maps the provider's outcome to a Result. It checks the
 * session entitlement, that the file exists through the file system service, and that source and
 * target codes are not blank, returning a localized user-facing failure at the first check that
 * fails. Only then is the provider called, with progress and cancellation passed straight through.
 * A successful result is returned as-is with its elapsed time logged; cancellation, network errors
 * and other exceptions each become a distinct error kind and code. Supported formats come directly
 * from the same provider.
 */
using System.Diagnostics;
using System.Net.Http;
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.FileTranslation;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Application.FileTranslation;

public sealed class TranslateFileUseCase
{
    private readonly IDocumentTranslationProvider _provider;
    private readonly SessionStateStore _session;
    private readonly ILocalizationService _localization;
    private readonly IFileSystemService _fileSystem;
    private readonly ILogger<TranslateFileUseCase> _logger;

    public TranslateFileUseCase(
        IDocumentTranslationProvider provider,
        SessionStateStore session,
        ILocalizationService localization,
        IFileSystemService fileSystem,
        ILogger<TranslateFileUseCase> logger)
    {
        _provider = provider;
        _session = session;
        _localization = localization;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public IReadOnlyList<string> GetSupportedDocumentFormats() => _provider.GetSupportedDocumentFormats();

    public async Task<Result<FileTranslationResult>> ExecuteAsync(
        FileTranslationRequest request,
        IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // Entitlement is checked first, so a user without document rights gets the subscription
        // error even when the file is missing or the language pair is bad.
        if (!_session.CurrentEntitlement.CanTranslateDocuments)
        {
            return Result<FileTranslationResult>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "SUBSCRIPTION_REQUIRED",
                _localization.Get("Err_File_SubscriptionRequired")));
        }

        if (!_fileSystem.FileExists(request.FilePath))
        {
            return Result<FileTranslationResult>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "FILE_NOT_FOUND",
                _localization.Format("Err_File_NotFound", Path.GetFileName(request.FilePath))));
        }

        // Blank or whitespace-only source or target codes are rejected before any provider call.
        if (string.IsNullOrWhiteSpace(request.Pair.Source.Code) || string.IsNullOrWhiteSpace(request.Pair.Target.Code))
        {
            return Result<FileTranslationResult>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "INVALID_LANGUAGE_PAIR",
                _localization.Get("Err_File_InvalidLanguagePair")));
        }

        _logger.LogInformation(
            "Translating document '{FileName}' from {From} to {To}.",
            Path.GetFileName(request.FilePath),
            request.Pair.Source.Code,
            request.Pair.Target.Code);

        // Timing covers only the provider call, and the elapsed time is logged only on success.
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await _provider.TranslateAsync(request, progress, ct);

            sw.Stop();
            _logger.LogInformation(
                "Document translation completed in {Duration}ms. Output: '{OutputFile}'.",
                sw.ElapsedMilliseconds,
                Path.GetFileName(result.OutputFilePath));

            return Result<FileTranslationResult>.Ok(result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation becomes a user-facing failed Result instead of propagating, so callers
            // must check for the CANCELLED code rather than catch an exception.
            return Result<FileTranslationResult>.Fail(new OperationError(
                ErrorKind.UserFacing,
                "CANCELLED",
                _localization.Get("Err_File_Cancelled")));
        }
        catch (HttpRequestException ex)
        {
            // Network failures are marked retryable and logged as warnings; every other exception
            // falls through to the technical error below.
            _logger.LogWarning(ex, "Network error during document translation.");
            return Result<FileTranslationResult>.Fail(new OperationError(
                ErrorKind.Retryable,
                "DOCUMENT_NETWORK_ERROR",
                _localization.Get("Err_File_Network"),
                ex.Message));
        }
        catch (Exception ex)
        {
            // The provider's exception text goes both into the log and into the error detail.
            _logger.LogError(
                ex,
                "Document translation unexpected error {From}->{To}: {ProviderError}",
                request.Pair.Source.Code,
                request.Pair.Target.Code,
                ex.Message);

            return Result<FileTranslationResult>.Fail(new OperationError(
                ErrorKind.Technical,
                "DOCUMENT_TRANSLATION_ERROR",
                _localization.Get("Err_File_Unexpected"),
                ex.Message));
        }
    }
}
