/*
 * Plays a byte array of encoded audio through a WinRT MediaPlayer and returns when playback ends,
 * fails or is cancelled. A one-slot semaphore lets one PlayAsync play at a time. A new call first
 * pauses the current player and cancels its pending task through StopPlayer, so the earlier call
 * returns and releases the gate. _player and _playback are the shared state that Stop and the
 * cancellation callback use to reach the running call.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Cylania.Translator.Application.Contracts.Platform;
using WinFoundation = global::Windows.Foundation;
using WinMedia = global::Windows.Media;
using WinPlayback = global::Windows.Media.Playback;
using WinStorage = global::Windows.Storage.Streams;

namespace Cylania.Translator.Platform.Windows.Speech;

[ExcludeFromCodeCoverage]
[SupportedOSPlatform("windows10.0.16299.0")]
internal sealed class WindowsSpeechAudioPlayer : ISpeechAudioPlayer
{
    /// <summary>
    /// One slot: a second PlayAsync waits here until the running call's finally releases it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WinPlayback.MediaPlayer? _player;
    private TaskCompletionSource? _playback;

    public async Task PlayAsync(byte[] audioBytes, CancellationToken ct = default)
    {
        // Stop any in-flight playback before starting this one.
        StopPlayer();
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ct.ThrowIfCancellationRequested();
            using var iras = new WinStorage.InMemoryRandomAccessStream();
            using (var writer = new WinStorage.DataWriter(iras))
            {
                writer.WriteBytes(audioBytes);
                await writer.StoreAsync().AsTask(ct).ConfigureAwait(false);
                writer.DetachStream();
            }

            // The writer leaves the position at the end of the data, so the stream is rewound for
            // the player to read from the first byte.
            iras.Seek(0);

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // player event thread that completes the task. Storing the task in the field lets
            // StopPlayer cancel this exact call.
            var tcs = _playback = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var player = _player = new WinPlayback.MediaPlayer();

            void OnEnded(WinPlayback.MediaPlayer _, object __) => tcs.TrySetResult();
            void OnFailed(WinPlayback.MediaPlayer _, WinPlayback.MediaPlayerFailedEventArgs e) =>
                tcs.TrySetException(new Exception(e.ErrorMessage));

            _player.MediaEnded += OnEnded;
            _player.MediaFailed += OnFailed;
            _player.SetStreamSource(iras);
            _player.Play();

            // A cancel pauses the player and ends the wait as cancelled with ct. Disposing the
            // registration when the method leaves keeps later cancels away from a finished call.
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
}
