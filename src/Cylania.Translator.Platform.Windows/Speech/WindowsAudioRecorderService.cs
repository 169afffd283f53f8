using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Cylania.Translator.Application.Contracts.Platform;
using WinMedia = global::Windows.Media;
using WinStorage = global::Windows.Storage;

namespace Cylania.Translator.Platform.Windows.Speech;

[ExcludeFromCodeCoverage]
[SupportedOSPlatform("windows10.0.16299.0")]
internal sealed class WindowsAudioRecorderService : IAudioRecorderService
{
    private readonly ILogger<WindowsAudioRecorderService> _logger;

    public WindowsAudioRecorderService(ILogger<WindowsAudioRecorderService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Without snapshots the recording runs until the token is cancelled. Cancellation is the only
    /// way to stop it, and it returns the audio instead of throwing.
    /// </summary>
    public Task<byte[]> RecordAsync(CancellationToken ct = default)
        => RecordCoreAsync(snapshotInterval: null, onSnapshot: null, ct);

    public Task<byte[]> RecordAsync(
        TimeSpan snapshotInterval,
        Func<byte[], CancellationToken, Task> onSnapshot,
        CancellationToken ct = default)
        => RecordCoreAsync(snapshotInterval, onSnapshot, ct);

    private async Task<byte[]> RecordCoreAsync(
        TimeSpan? snapshotInterval,
        Func<byte[], CancellationToken, Task>? onSnapshot,
        CancellationToken ct)
    {
        // An already-cancelled token returns an empty array without opening the microphone.
        if (ct.IsCancellationRequested)
            return Array.Empty<byte>();

        // The recording is kept in memory, so no file is left behind on
        // any cancellation path.
        //
        // When snapshotInterval is set, the bytes written so far are read
        // periodically without stopping the WinRT recorder. That reading
        // uses CloneStream, which InMemoryRandomAccessStream provides.
        var memStream = new WinStorage.Streams.InMemoryRandomAccessStream();
        var capture = new WinMedia.Capture.MediaCapture();
        try
        {
            // Cancellation during initialisation or start is not caught below. It reaches the
            // outer catch, disposes the stream and propagates, unlike cancellation during
            // recording.
            await capture.InitializeAsync(new WinMedia.Capture.MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = WinMedia.Capture.StreamingCaptureMode.Audio,
                MediaCategory = WinMedia.Capture.MediaCategory.Speech,
            }).AsTask(ct).ConfigureAwait(false);

            var profile = WinMedia.MediaProperties.MediaEncodingProfile.CreateWav(
                WinMedia.MediaProperties.AudioEncodingQuality.Medium);

            await capture.StartRecordToStreamAsync(profile, memStream).AsTask(ct).ConfigureAwait(false);

            try
            {
                if (snapshotInterval is { } interval && onSnapshot is not null)
                {
                    await PumpSnapshotsAsync(memStream, interval, onSnapshot, ct).ConfigureAwait(false);
                }
                else
                {
                    // Nothing to do but wait; only cancellation ends this wait.
                    await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // user hit stop or VM disposed — fall through to flush
            }

            try
            {
                // Stop runs without the token, which is already cancelled here. Stop is what
                // finalises the WAV header sizes.
                await capture.StopRecordAsync().AsTask().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // If cancelled before any data was written, the stream may
                // be empty and stop throws — that's expected and benign.
                _logger.LogDebug(ex, "Audio capture stop failed (stream may be empty after immediate cancel).");
            }
        }
        catch
        {
            // Any failure, including an exception thrown by the snapshot callback, frees the
            // stream and propagates.
            memStream.Dispose();
            throw;
        }
        finally
        {
            capture.Dispose();
        }

        // No recorded bytes gives an empty array, the same result as an immediate cancel.
        if (memStream.Size == 0)
        {
            memStream.Dispose();
            return Array.Empty<byte>();
        }

        memStream.Seek(0);
        using var reader = new WinStorage.Streams.DataReader(memStream);
        var size = (uint)memStream.Size;
        await reader.LoadAsync(size).AsTask().ConfigureAwait(false);

        var raw = new byte[size];
        reader.ReadBytes(raw);
        // Detaching keeps the reader's disposal from closing memStream, which is disposed
        // explicitly below.
        reader.DetachStream();

        memStream.Dispose();
        return raw;
    }

    /// <summary>
    /// Polls the in-memory recording stream at <paramref name="interval"/> and
    /// invokes <paramref name="onSnapshot"/> with a fresh WAV-valid byte
    /// array whenever data has grown since the previous snapshot. The
    /// callback decides what to do (typically: send the bytes to the cloud
    /// STT and merge the result with the accumulated transcript).
    ///
    /// WAV header sizes are finalised on stop, so a mid-recording snapshot
    /// would normally have stale sizes (data header would say 0 length).
    /// We patch the RIFF size + data subchunk size into a local copy before
    /// surfacing it so callers can decode safely.
    /// </summary>
    private static async Task PumpSnapshotsAsync(
        WinStorage.Streams.InMemoryRandomAccessStream memStream,
        TimeSpan interval,
        Func<byte[], CancellationToken, Task> onSnapshot,
        CancellationToken ct)
    {
        // A snapshot is taken only when the stream has grown. A snapshot that cannot be patched
        // still advances lastSize, so it is retried only after more bytes arrive.
        ulong lastSize = 0;

        while (true)
        {
            // On cancellation the delay throws, which ends the loop. RecordCoreAsync catches that
            // and stops the recorder.
            await Task.Delay(interval, ct).ConfigureAwait(false);

            var size = memStream.Size;
            if (size <= lastSize)
                continue;
            lastSize = size;

            var bytes = await ReadSnapshotAsync(memStream).ConfigureAwait(false);
            if (bytes is null)
                continue;

            // The callback is awaited inline, so callbacks never overlap, and a slow one delays
            // the next poll.
            await onSnapshot(bytes, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the bytes currently in the recording stream and patches the
    /// WAV container so a cloud STT can parse it as a valid file. The
    /// recorder writes the header with size=0 until stop, so we find the
    /// data chunk and rewrite:
    ///
    ///   [0..4)   "RIFF" stays
    ///   [4..8)   file size - 8     (set to total bytes - 8)
    ///   then search for "data":
    ///   [data]   data subchunk size = total - data subchunk start - 8
    /// </summary>
    private static async Task<byte[]?> ReadSnapshotAsync(WinStorage.Streams.InMemoryRandomAccessStream memStream)
    {
        // The size is read once. Bytes written after this point belong to the next snapshot.
        var size = (uint)memStream.Size;
        if (size < 44) // minimum WAV header size
            return null;

        // CloneStream returns a second view at the same backing data.
        // We then read from the beginning of the clone via DataReader;
        // the using declarations below ensure both are disposed.
        using var clone = memStream.CloneStream();
        // Reading from position 0 of the clone leaves the recorder's write position untouched.
        using var reader = new WinStorage.Streams.DataReader(clone.GetInputStreamAt(0));
        await reader.LoadAsync(size).AsTask().ConfigureAwait(false);

        var raw = new byte[size];
        reader.ReadBytes(raw);
        // Detached so that disposing the reader does not close the clone early.
        reader.DetachStream();

        return PatchWavSizes(raw);
    }

    /// <summary>
    /// Finds the data subchunk and overwrites the RIFF and data-subchunk size
    /// fields to match the bytes actually present in the buffer. Returns
    /// null when the buffer doesn't even look like a WAV (the recorder
    /// hasn't flushed the header yet — typical at recording start).
    ///
    /// Each chunk has the same shape: 4-byte fourCC + 4-byte little-endian size.
    /// </summary>
    private static byte[]? PatchWavSizes(byte[] raw)
    {
        // Find "data" fourCC at offset 12 onward (chunks start right after
        // the 12-byte RIFF…WAVE preamble). If we don't see it, the header
        // is still incomplete and we skip the snapshot.
        int dataHeaderOffset = -1;
        // The bound keeps the fourCC and its 4-byte size field inside the buffer. The first match
        // wins.
        for (var i = 12; i + 8 <= raw.Length; i++)
        {
            if (raw[i] == 'd' && raw[i + 1] == 'a' && raw[i + 2] == 't' && raw[i + 3] == 'a')
            {
                dataHeaderOffset = i;
                break;
            }
        }
        if (dataHeaderOffset < 0)
            return null;

        var dataStart = dataHeaderOffset + 8;
        // A data header with no sample bytes after it yields no snapshot.
        if (dataStart >= raw.Length)
            return null;

        var dataLength = raw.Length - dataStart;

        // Work on a copy so the caller's buffer is left unchanged.
        var result = (byte[])raw.Clone();

        // RIFF size = total - 8 (covers everything from "WAVE" onward).
        var fileSize = (uint)(raw.Length - 8);
        // BitConverter writes in machine order, which is little-endian on Windows, matching WAV.
        // Example: a 1,044-byte buffer with its data header at 36 gets RIFF size 1,036 and data
        // size 1,044 - 44 = 1,000.
        BitConverter.GetBytes(fileSize).CopyTo(result, 4);

        // Data subchunk size covers everything after the data header
        // up to the end of the buffer.
        BitConverter.GetBytes((uint)dataLength).CopyTo(result, dataHeaderOffset + 4);

        return result;
    }
}
