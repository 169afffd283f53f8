/*
 * Speaks text by running espeak-ng to write a temporary WAV file, then passing its bytes to the
 * injected player. A semaphore lets only one synthesis and playback run at a time. The temporary
 * file is deleted and the semaphore released even when the voice lookup, espeak-ng or playback
 * throws or is cancelled. The voice is chosen from espeak-ng's voice list on every call.
 */
using System.Globalization;
using Cylania.Translator.Application.Contracts.Platform;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>Text-to-speech: espeak-ng writes a WAV that <see cref="ISpeechAudioPlayer"/> plays.</summary>
internal sealed class EspeakSpeechService : ISpeechService
{
    private const int DefaultWordsPerMinute = 175;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ISpeechAudioPlayer _player;
    private readonly ILocalizationService _localization;

    public EspeakSpeechService(ISpeechAudioPlayer player, ILocalizationService localization)
    {
        _player = player;
        _localization = localization;
    }

    public bool IsSupported => ProcessRunner.IsOnPath("espeak-ng");

    public async Task SpeakAsync(string text, string? languageCode, double rate, CancellationToken ct = default)
    {
        // Cancel any in-flight utterance before queueing this one so double-tapping Speak doesn't overlap audio.
        _player.Stop();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        var file = Path.Combine(Path.GetTempPath(), $"cylania-tts-{Guid.NewGuid():N}.wav");
        try
        {
            // A null or empty code yields "en", so the exception is reached only with a real code
            // that matched no voice; the null-forgiving operators rely on that.
            var voice = await FindVoiceAsync(languageCode, ct).ConfigureAwait(false)
                ?? throw new LanguagePackNotFoundException(
                    languageCode!,
                    _localization.Get("Feature_Tts"),
                    "https://packages.debian.org/espeak-ng-data",
                    _localization.Format("Err_Tts_VoiceNotFound", languageCode!));
            // Scales the default 175 words per minute by rate, then clamps the result: 1.0 gives
            // 175, 2.0 gives 350, 3.0 is capped at 450, and 0.25 (43.75) is raised to 80.
            var wordsPerMinute = (int)Math.Clamp(DefaultWordsPerMinute * rate, 80, 450);
            // The "--" ends option parsing, so text that begins with a dash is spoken instead of
            // being read as a flag.
            await ProcessRunner.RunAsync("espeak-ng", ["-v", voice, "-s", wordsPerMinute.ToString(CultureInfo.InvariantCulture), "-w", file, "--", text], ct).ConfigureAwait(false);
            await _player.PlayAsync(await File.ReadAllBytesAsync(file, ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        }
        finally
        {
            File.Delete(file);
            _gate.Release();
        }
    }

    public void Stop() => _player.Stop();

    /// <summary>"en_GB" -> "en-gb"; else the base language ("de_DE" -> "de") or one of its regional voices ("fr_FR" -> "fr-fr"); null when espeak-ng has none.</summary>
    private static async Task<string?> FindVoiceAsync(string? languageCode, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(languageCode))
            return "en";
        var full = languageCode.Replace('_', '-').ToLowerInvariant();
        var language = full.Split('-')[0];
        var voices = (await ProcessRunner.RunAsync("espeak-ng", ["--voices"], ct).ConfigureAwait(false))
            .Split('\n').Skip(1).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Where(c => c.Length > 1).Select(c => c[1]).ToList();
        // Tries an exact match first, then the bare base language, then the first regional variant
        // in list order: "pt_BR" tries "pt-br", then "pt", then the first "pt-…".
        return voices.FirstOrDefault(v => v == full) ?? voices.FirstOrDefault(v => v == language) ?? voices.FirstOrDefault(v => v.StartsWith(language + "-"));
    }
}
