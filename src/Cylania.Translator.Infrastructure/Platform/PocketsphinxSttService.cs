/*
 * Turns recorded speech into text with the pocketsphinx_continuous command. RecognizeAsync picks a
 * model folder, then records through the recorder service. When a partial callback is given, it
 * also transcribes each periodic snapshot during recording, and afterwards it transcribes the full
 * recording once more. Each transcription resamples the WAV to 16 kHz mono and writes it to a
 * temporary file for the tool, deleting the file afterwards. If the final pass yields nothing, the
 * last non-empty partial text is returned.
 */
using System.Text;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>
/// On-device speech-to-text: pocketsphinx_continuous on the WAV that <see cref="IAudioRecorderService"/> records,
/// with the models under /usr/share/pocketsphinx/model (Debian's pocketsphinx-en-us). While recording, each snapshot
/// is recognised too and reported as a partial result.
/// </summary>
internal sealed class PocketsphinxSttService : ISttService
{
    private const string ModelRoot = "/usr/share/pocketsphinx/model";
    private const int FinalRecognitionTimeoutSeconds = 30;
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromSeconds(1.5);

    private readonly IAudioRecorderService _recorder;
    private readonly ILogger<PocketsphinxSttService> _logger;

    public PocketsphinxSttService(IAudioRecorderService recorder, ILogger<PocketsphinxSttService> logger)
    {
        _recorder = recorder;
        _logger = logger;
    }

    public bool IsSupported => ProcessRunner.IsOnPath("pocketsphinx_continuous") && Directory.Exists(ModelRoot);

    public async Task<string> RecognizeAsync(string? languageHint = null, Action<string>? onPartialResult = null, CancellationToken ct = default)
    {
        // Resolving the model before recording means a missing language pack throws before the
        // microphone starts.
        var model = FindModel(languageHint ?? "en-US");
        var bestPartial = string.Empty;
        var wav = onPartialResult is null
            ? await _recorder.RecordAsync(ct).ConfigureAwait(false)
            : await _recorder.RecordAsync(SnapshotInterval, async (snapshot, snapshotCt) =>
            {
                // A failed snapshot pass is only logged, so it doesn't end the recording;
                // bestPartial keeps the latest non-empty text.
                try
                {
                    var text = await TranscribeAsync(snapshot, model, snapshotCt).ConfigureAwait(false);
                    if (text.Length > 0)
                        onPartialResult(bestPartial = text);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Partial speech recognition failed; recording continues.");
                }
            }, ct).ConfigureAwait(false);
        // An empty recording skips the final pass and returns whatever partial text arrived, or an
        // empty string.
        if (wav.Length == 0)
            return bestPartial;

        // The recording ends when ct is cancelled (the user pressed stop), so the final pass has its own time limit.
        using var finalCts = new CancellationTokenSource(TimeSpan.FromSeconds(FinalRecognitionTimeoutSeconds));
        var final = await TranscribeAsync(wav, model, finalCts.Token).ConfigureAwait(false);
        return final.Length > 0 ? final : bestPartial;
    }

    /// <summary>The model folder for the language ("en-us" exactly, else any of the same base language); throws when none is installed.</summary>
    private static string FindModel(string languageTag)
    {
        // For example, "en_US" becomes "en-us". A folder named "en-us" wins; otherwise the first
        // folder whose name before the dash is "en", such as "en-gb", is used. A missing root
        // yields no candidates and ends in the exception.
        var tag = languageTag.Replace('_', '-').ToLowerInvariant();
        var models = Directory.Exists(ModelRoot) ? Directory.GetDirectories(ModelRoot) : [];
        return models.FirstOrDefault(m => Path.GetFileName(m) == tag)
            ?? models.FirstOrDefault(m => Path.GetFileName(m).Split('-')[0] == tag.Split('-')[0])
            ?? throw new LanguagePackNotFoundException(languageTag, "Speech recognition",
                "https://packages.debian.org/search?keywords=pocketsphinx",
                $"No speech recognition model is installed for {languageTag}.");
    }

    private static async Task<string> TranscribeAsync(byte[] wav, string model, CancellationToken ct)
    {
        var pcm = To16KhzMono(wav);
        // 44 bytes is exactly the header that To16KhzMono writes, so this length means no samples,
        // as with a WAV that has no data chunk.
        if (pcm.Length <= 44)
            return string.Empty;
        var file = Path.Combine(Path.GetTempPath(), $"cylania-stt-{Guid.NewGuid():N}.wav");
        try
        {
            await File.WriteAllBytesAsync(file, pcm, ct).ConfigureAwait(false);
            var name = Path.GetFileName(model);
            // The model folder must hold an acoustic-model folder of the same name, a
            // "<name>.lm.bin" file and a .dict file.
            var output = await ProcessRunner.RunAsync("pocketsphinx_continuous",
                ["-infile", file, "-logfn", "/dev/null", "-hmm", Path.Combine(model, name), "-lm", Path.Combine(model, name + ".lm.bin"), "-dict", Directory.GetFiles(model, "*.dict")[0]],
                ct).ConfigureAwait(false);
            return string.Join(' ', output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>Converts 16-bit PCM WAV (any rate, any channel count) to the 16 kHz mono 16-bit WAV pocketsphinx expects.</summary>
    private static byte[] To16KhzMono(byte[] wav)
    {
        // The mono 16 kHz defaults apply when no fmt chunk comes before the data chunk. Scanning
        // starts at byte 12, past the RIFF header and WAVE tag.
        int channels = 1, rate = 16000, offset = 12, dataStart = 0, dataLength = 0;
        while (offset + 8 <= wav.Length)
        {
            var id = Encoding.ASCII.GetString(wav, offset, 4);
            var size = BitConverter.ToUInt32(wav, offset + 4);
            if (id == "fmt ")
                (channels, rate) = (BitConverter.ToInt16(wav, offset + 10), BitConverter.ToInt32(wav, offset + 12));
            if (id == "data")
            {
                dataStart = offset + 8;
                dataLength = (int)Math.Min(size, (uint)(wav.Length - dataStart)); // a snapshot may be cut short
                break;
            }
            // Chunks are padded to an even length, so an odd size skips one extra byte: a 17-byte
            // chunk advances 8 + 17 + 1 = 26.
            offset += 8 + (int)size + (int)(size & 1);
        }

        // Example: one second of 44.1 kHz stereo is 176400 bytes, so frames = 176400 / 4 = 44100
        // and samples = 44100 × 16000 / 44100 = 16000. The long cast keeps frames × 16000 from
        // overflowing int.
        var frames = dataLength / (2 * channels);
        var samples = (int)((long)frames * 16000 / rate);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        // This is the 44-byte PCM header: RIFF size is 36 plus the data bytes, byte rate 32000 is
        // 16000 samples × 2 bytes, and block align is 2.
        writer.Write(36 + samples * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(16000);
        writer.Write(32000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (var i = 0; i < samples; i++)
        {
            // Interpolates linearly between neighbouring source frames. From 44.1 kHz, output
            // sample 1 sits at position 2.75625, about 76% of the way from frame 2 to frame 3.
            // next is clamped so the last sample never reads past the final frame.
            var position = (double)i * rate / 16000;
            var frame = (int)position;
            var next = Math.Min(frame + 1, frames - 1);
            writer.Write((short)(Mix(frame) + (Mix(next) - Mix(frame)) * (position - frame)));
        }
        writer.Flush();
        return stream.ToArray();

        double Mix(int frame)
        {
            double sum = 0;
            for (var c = 0; c < channels; c++)
                sum += BitConverter.ToInt16(wav, dataStart + (frame * channels + c) * 2);
            return sum / channels;
        }
    }
}
