/*
 * Translates plain text through the native SDK one line at a time, so line breaks come back
 * exactly as they were. TranslateAsync runs the blocking work on the thread pool and times it.
 * Text without any '\r' or '\n' is sent in one call. Otherwise each non-blank line is sent
 * separately and the breaks between lines are copied verbatim.
 */
using System.Diagnostics;
using System.Text;
using Cylania.Translator.Application.Contracts.Translation;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.NativeSdk;

namespace Cylania.Translator.Infrastructure.NativeSdk;

/// <summary>Translation provider backed by the native SDK.</summary>
internal sealed class NativeSdkTranslationProvider : ITranslationProvider
{
    private readonly Lazy<INativeSdkTranslator> _client;

    public NativeSdkTranslationProvider(Lazy<INativeSdkTranslator> client)
    {
        _client = client;
    }

    public CapabilityProviderKind ProviderKind
        => CapabilityProviderKind.SdkApi;

    public Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var stopwatch = Stopwatch.StartNew();
            var translated = TranslatePreservingLineBreaks(request, ct);
            ct.ThrowIfCancellationRequested();
            stopwatch.Stop();

            return new TranslationResult(translated, ProviderKind, stopwatch.Elapsed);
        }, ct);
    }

    private string TranslatePreservingLineBreaks(TranslationRequest request, CancellationToken ct)
    {
        if (request.Text.IndexOfAny(new[] { '\r', '\n' }) < 0)
            return TranslateSegment(request, request.Text, ct);

        var builder = new StringBuilder(request.Text.Length);
        var segmentStart = 0;

        // Walks the text once, copying each '\r\n' pair as one break and a lone '\r' or '\n' as
        // itself. For 'Hi\r\n\r\nBye' it translates 'Hi', appends two '\r\n' with the empty
        // segment between them adding nothing, then translates 'Bye'.
        for (var i = 0; i < request.Text.Length; i++)
        {
            if (request.Text[i] is not ('\n' or '\r'))
                continue;

            AppendTranslatedSegment(builder, request, request.Text.AsSpan(segmentStart, i - segmentStart), ct);

            if (request.Text[i] == '\r' && i + 1 < request.Text.Length && request.Text[i + 1] == '\n')
            {
                builder.Append("\r\n");
                i++;
            }
            else
            {
                builder.Append(request.Text[i]);
            }

            segmentStart = i + 1;
            // Checked after each line so that a long multi-line text can stop between SDK calls.
            ct.ThrowIfCancellationRequested();
        }

        // Handles the text after the last break. A trailing break leaves an empty segment, which
        // appends nothing.
        AppendTranslatedSegment(builder, request, request.Text.AsSpan(segmentStart), ct);
        return builder.ToString();
    }

    private void AppendTranslatedSegment(
        StringBuilder builder,
        TranslationRequest request,
        ReadOnlySpan<char> segment,
        CancellationToken ct)
    {
        if (segment.Length == 0)
            return;

        var segmentText = segment.ToString();
        // Whitespace-only lines are copied unchanged without calling the SDK.
        if (string.IsNullOrWhiteSpace(segmentText))
        {
            builder.Append(segmentText);
            return;
        }

        builder.Append(TranslateSegment(request, segmentText, ct));
    }

    private string TranslateSegment(
        TranslationRequest request,
        string text,
        CancellationToken ct)
        => _client.Value.Translate(
            request.Pair.Source.Code,
            request.Pair.Target.Code,
            text,
            ct);
}
