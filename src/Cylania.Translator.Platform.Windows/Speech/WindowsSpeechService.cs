/*
 * Speaks text by synthesizing it to an audio stream with a WinRT SpeechSynthesizer and playing
 * that stream through a MediaPlayer. SpeakAsync first stops any current utterance, then takes a
 * one-slot semaphore, picks a voice for the language, synthesizes, and waits on a
 * TaskCompletionSource. That task is completed by the player's ended or failed events, by Stop, or
 * by cancellation. The synthesizer, gate, player and pending task are shared by every call, so
 * voice and rate are changed on the one synthesizer only while the gate is held. Dispose stops
 * playback and releases the synthesizer and semaphore.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Cylania.Translator.Application.Contracts.Platform;
using WinMedia = global::Windows.Media;
using WinSpeech = global::Windows.Media.SpeechSynthesis;
using WinStorage = global::Windows.Storage;
using WinPlayback = global::Windows.Media.Playback;

namespace Cylania.Translator.Platform.Windows.Speech;

[ExcludeFromCodeCoverage]
[SupportedOSPlatform("windows10.0.16299.0")]
internal sealed class WindowsSpeechService : ISpeechService, IDisposable
{
    private readonly WinSpeech.SpeechSynthesizer _synth = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILocalizationService _localization;
    private WinPlayback.MediaPlayer? _player;
    private TaskCompletionSource? _playback;

    public WindowsSpeechService(ILocalizationService localization)
    {
        _localization = localization;
    }

    public bool IsSupported => true;

    public async Task SpeakAsync(string text, string languageCode, double rate, CancellationToken ct = default)
    {
        // Cancel any in-flight utterance before queueing this one so
        // double-tapping Speak doesn't overlap audio.
        StopPlayer();

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The rate is clamped to the range 0.25 to 6.0. For example, 10 becomes 6.0 and 0.1
            // becomes 0.25.
            _synth.Options.SpeakingRate = Math.Clamp(rate, 0.25, 6.0);

            // A missing voice pack is surfaced as a user-actionable exception
            // with a localized message.
            if (!TrySelectVoiceForLanguage(languageCode))
                throw new LanguagePackNotFoundException(
                    languageCode,
                    _localization.Get("Feature_Tts"),
                    "ms-settings:speech",
                    _localization.Format("Err_Tts_VoiceNotFound", languageCode));

            // A cancel during synthesis throws from here. The check below catches a cancel that
            // lands just after synthesis completes, before any audio starts.
            using var stream = await _synth.SynthesizeTextToStreamAsync(text).AsTask(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();

            var tcs = _playback = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var player = _player = new WinPlayback.MediaPlayer();

            void OnEnded(WinPlayback.MediaPlayer _, object __) => tcs.TrySetResult();
            void OnFailed(WinPlayback.MediaPlayer _, WinPlayback.MediaPlayerFailedEventArgs e) =>
                tcs.TrySetException(new Exception(e.ErrorMessage));

            _player.MediaEnded += OnEnded;
            _player.MediaFailed += OnFailed;
            _player.SetStreamSource(stream);
            _player.Play();

            await using var reg = ct.Register(() =>
            {
                StopPlayer();
                tcs.TrySetCanceled(ct);
            });

            await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            _player = null;
            _gate.Release();
        }
    }

    public void Stop() => StopPlayer();

    private void StopPlayer()
    {
        _player?.Pause();
        _player = null;
        // Pausing raises no MediaEnded: end the running call here, or it holds the gate.
        _playback?.TrySetCanceled();
    }

    private bool TrySelectVoiceForLanguage(string? languageCode)
    {
        // A null or empty code keeps whatever voice the synthesizer already has, and speaking goes
        // ahead.
        if (string.IsNullOrEmpty(languageCode))
            return true;

        // Cylania codes are like "en_US", "pt_BR", "ht_HT", "sr_Latn", "rm_RO".
        // OS voices are like "en-US"; some locales ship multiple voices (Zira/David).
        var prefix = languageCode
            .Replace('_', '-')
            .ToLowerInvariant();

        // This is the fallback key. For example, "pt_BR" becomes "pt-br" and then "pt", so a
        // Portuguese voice for another region can still match.
        var twoLetter = prefix.Split('-')[0];

        var voices = WinSpeech.SpeechSynthesizer.AllVoices;
        // The full-prefix pass runs first. With "en_US", a voice whose Language starts with
        // "en-us" is preferred over any other "en" voice. In each pass, the first match in
        // AllVoices order wins.
        var match = voices.FirstOrDefault(v => v.Language.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                  ?? voices.FirstOrDefault(v => v.Language.StartsWith(twoLetter, StringComparison.OrdinalIgnoreCase));

        if (match is null)
            return false;

        _synth.Voice = match;
        return true;
    }

    public void Dispose()
    {
        StopPlayer();
        _gate.Dispose();
        _synth.Dispose();
    }
}
