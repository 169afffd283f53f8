// Stand-in for the microphone: "records" the WAV file named by Devices:MicrophoneWavPath, in real time.
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Configuration;

namespace Cylania.Stubs.Devices;

/// <summary>
/// Recording runs until <c>ct</c> is cancelled (the user pressed stop) and returns the part of the file "spoken" so far,
/// as a microphone would; snapshots hand over the part captured so far as a valid WAV, one at a time.
/// </summary>
internal sealed class WavFileMicrophone : IAudioRecorderService
{
    private readonly IConfiguration _configuration;

    public WavFileMicrophone(IConfiguration configuration) => _configuration = configuration;

    public Task<byte[]> RecordAsync(CancellationToken ct = default) => RecordAsync(Timeout.InfiniteTimeSpan, null, ct);

    public async Task<byte[]> RecordAsync(TimeSpan snapshotInterval, Func<byte[], CancellationToken, Task>? onSnapshot, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
            return [];
        var wav = await File.ReadAllBytesAsync(_configuration["Devices:MicrophoneWavPath"] ?? string.Empty, ct).ConfigureAwait(false);
        var started = DateTime.UtcNow;
        try
        {
            while (true)
            {
                await Task.Delay(onSnapshot is null ? Timeout.InfiniteTimeSpan : snapshotInterval, ct).ConfigureAwait(false);
                try { await onSnapshot!(CapturedSoFar(wav, DateTime.UtcNow - started), ct).ConfigureAwait(false); }
                catch (Exception) when (!ct.IsCancellationRequested) { } // a failed snapshot must not break the recording
            }
        }
        catch (OperationCanceledException)
        {
            return CapturedSoFar(wav, DateTime.UtcNow - started);
        }
    }

    /// <summary>The header plus the audio of the first <paramref name="elapsed"/>, with the RIFF and data sizes patched.</summary>
    private static byte[] CapturedSoFar(byte[] wav, TimeSpan elapsed)
    {
        var data = wav.AsSpan().IndexOf("data"u8);
        var byteRate = BitConverter.ToInt32(wav, 28);
        var blockAlign = BitConverter.ToInt16(wav, 32);
        var length = (int)Math.Min(wav.Length - data - 8, (long)(elapsed.TotalSeconds * byteRate) / blockAlign * blockAlign);
        var captured = wav[..(data + 8 + length)];
        BitConverter.GetBytes(captured.Length - 8).CopyTo(captured, 4);
        BitConverter.GetBytes(length).CopyTo(captured, data + 4);
        return captured;
    }
}
