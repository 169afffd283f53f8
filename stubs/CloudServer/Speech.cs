// Stand-in for the Garredex speech engines of the Cylania cloud backend: espeak-ng speaks, pocketsphinx listens.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Cylania.Stubs.CloudServer;

public sealed class Speech
{
    private const string PocketsphinxModels = "/usr/share/pocketsphinx/model";
    private static readonly Dictionary<string, string> RecognitionModels = new() { ["en"] = "en-us" };
    private readonly Lazy<HashSet<string>> _voices = new(LoadVoices);

    /// <summary>True when espeak-ng lists a voice for the base language code.</summary>
    public bool CanSpeak(string code) => _voices.Value.Contains(code);

    /// <summary>True when a pocketsphinx acoustic model is installed for the base language code.</summary>
    public bool CanRecognize(string code) => ModelFolder(code) is not null;

    /// <summary>WAV bytes from espeak-ng; rate 1.0 is espeak's default 175 words per minute.</summary>
    public async Task<byte[]> SpeakAsync(string code, string text, double rate, CancellationToken ct)
    {
        var wpm = (int)Math.Clamp(175 * (rate > 0 ? rate : 1), 80, 450);
        var (exit, output, error) = await RunAsync("espeak-ng", ["-v", code, "-s", wpm.ToString(CultureInfo.InvariantCulture), "--stdout", "--stdin"], text, ct);
        return exit == 0 && output.Length > 0 ? output : throw new InvalidOperationException($"espeak-ng failed: {error}");
    }

    /// <summary>Text that pocketsphinx_continuous hears in a PCM WAV (converted to 16 kHz mono first).</summary>
    public async Task<string> RecognizeAsync(string code, byte[] wav, CancellationToken ct)
    {
        var folder = ModelFolder(code) ?? throw new NotSupportedException($"Speech recognition is not supported for {code}.");
        var path = Path.Combine(Path.GetTempPath(), $"cloudserver-{Guid.NewGuid():N}.wav");
        await File.WriteAllBytesAsync(path, To16KhzMono(wav), ct);
        try
        {
            var model = RecognitionModels[code];
            var (exit, output, error) = await RunAsync("pocketsphinx_continuous",
                ["-infile", path, "-hmm", Path.Combine(folder, model), "-lm", Path.Combine(folder, model + ".lm.bin"),
                 "-dict", Path.Combine(folder, $"cmudict-{model}.dict"), "-logfn", "/dev/null"], null, ct);
            if (exit != 0)
                throw new InvalidOperationException($"pocketsphinx failed: {error}");
            return string.Join(' ', Encoding.UTF8.GetString(output).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        finally
        {
            File.Delete(path);
        }
    }

    private static string? ModelFolder(string code)
        => RecognitionModels.TryGetValue(code, out var model) && Directory.Exists(Path.Combine(PocketsphinxModels, model))
            ? Path.Combine(PocketsphinxModels, model) : null;

    private static HashSet<string> LoadVoices()
    {
        // Lines of `espeak-ng --voices`: "Pty Language Age/Gender VoiceName File Other"; the language is e.g. "en-gb" or "de".
        var (_, output, _) = RunAsync("espeak-ng", ["--voices"], null, CancellationToken.None).GetAwaiter().GetResult();
        return [.. Encoding.UTF8.GetString(output).Split('\n').Skip(1)
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(cols => cols.Length > 1)
            .Select(cols => cols[1].Split('-')[0])];
    }

    private static byte[] To16KhzMono(byte[] wav)
    {
        // Walk the RIFF chunks for "fmt " (16-bit PCM only) and "data".
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new InvalidDataException("The audio is not a WAV file.");
        int channels = 0, rate = 0, bits = 0, pos = 12;
        ReadOnlySpan<byte> data = default;
        while (pos + 8 <= wav.Length)
        {
            var id = Encoding.ASCII.GetString(wav, pos, 4);
            var size = (int)Math.Min(BitConverter.ToUInt32(wav, pos + 4), (uint)(wav.Length - pos - 8));
            if (id == "fmt " && size >= 16 && BitConverter.ToUInt16(wav, pos + 8) == 1)
                (channels, rate, bits) = (BitConverter.ToUInt16(wav, pos + 10), BitConverter.ToInt32(wav, pos + 12), BitConverter.ToUInt16(wav, pos + 22));
            else if (id == "data")
                data = wav.AsSpan(pos + 8, size);
            pos += 8 + size + (size & 1);
        }
        if (channels == 0 || rate <= 0 || bits != 16)
            throw new InvalidDataException("The audio must be 16-bit PCM WAV.");

        var frames = data.Length / (2 * channels);
        var mono = new double[frames];
        for (var i = 0; i < frames; i++)
        {
            for (var c = 0; c < channels; c++)
                mono[i] += BitConverter.ToInt16(data.Slice((i * channels + c) * 2, 2));
            mono[i] /= channels;
        }
        var outFrames = (int)((long)frames * 16000 / rate);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + outFrames * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(outFrames * 2);
        for (var i = 0; i < outFrames; i++)
        {
            var at = (double)i * rate / 16000;
            var j = (int)at;
            var next = Math.Min(j + 1, frames - 1);
            w.Write((short)Math.Clamp(mono[j] + (mono[next] - mono[j]) * (at - j), short.MinValue, short.MaxValue));
        }
        w.Flush();
        return ms.ToArray();
    }

    private static async Task<(int Exit, byte[] Output, string Error)> RunAsync(string program, string[] args, string? input, CancellationToken ct)
    {
        var start = new ProcessStartInfo(program)
        {
            RedirectStandardInput = input is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = input is null ? null : new UTF8Encoding(false),
        };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"{program} did not start.");
        var output = new MemoryStream();
        var reading = process.StandardOutput.BaseStream.CopyToAsync(output, ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        if (input is not null)
        {
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }
        await Task.WhenAll(reading, error);
        await process.WaitForExitAsync(ct);
        return (process.ExitCode, output.ToArray(), await error);
    }
}
