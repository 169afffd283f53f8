/*
 * Speech output contracts: a voice that speaks and stops, a cloud variant that also answers
 * whether a language is supported, and a player for audio given as bytes.
 */
namespace Cylania.Translator.Application.Contracts.Platform;

/// <summary>Text-to-speech. Throws <see cref="LanguagePackNotFoundException"/> when no voice fits the language.</summary>
public interface ISpeechService
{
    bool IsSupported { get; }

    Task SpeakAsync(string text, string? languageCode, double rate, CancellationToken ct = default);

    void Stop();
}

/// <summary>Cloud text-to-speech.</summary>
public interface IServerSpeechService : ISpeechService
{
    Task<bool> IsLanguageSupportedAsync(string langCode, CancellationToken ct = default);
}

public interface ISpeechAudioPlayer
{
    Task PlayAsync(byte[] audioBytes, CancellationToken ct = default);

    void Stop();
}
