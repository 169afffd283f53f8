namespace Cylania.Translator.Application.Contracts.Platform;

/// <summary>Speech-to-text. Throws <see cref="LanguagePackNotFoundException"/> when no model fits the language.</summary>
public interface ISttService
{
    bool IsSupported { get; }

    /// <summary>
    /// Interim text goes to onPartialResult as it arrives; the awaited string is the final
    /// recognition.
    /// </summary>
    Task<string> RecognizeAsync(string? languageHint = null, Action<string>? onPartialResult = null, CancellationToken ct = default);
}

/// <summary>Cloud speech-to-text.</summary>
public interface IServerSttService : ISttService
{
    Task<bool> IsLanguageSupportedAsync(string langCode, CancellationToken ct = default);
}
