using System.Diagnostics;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>Runs the command-line engines (tesseract, espeak-ng, pocketsphinx, ImageMagick) the Linux adapters use.</summary>
internal static class ProcessRunner
{
    /// <summary>Returns the standard output; a non-zero exit throws with the standard error. Cancelling kills the process.</summary>
    public static async Task<string> RunAsync(string fileName, IEnumerable<string> arguments, CancellationToken ct = default)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(startInfo)!;
        using var kill = ct.Register(() => process.Kill(entireProcessTree: true));
        // Standard error is read at the same time as standard output, because reading them one
        // after the other can deadlock once the child fills the unread pipe.
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var output = await process.StandardOutput.ReadToEndAsync(CancellationToken.None).ConfigureAwait(false);
        await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        // The kill lets the waits above finish normally, so cancellation is only reported here,
        // after the process has exited.
        ct.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{fileName} failed ({process.ExitCode}): {(await error.ConfigureAwait(false)).Trim()}");
        return output;
    }

    /// <summary>
    /// This only checks for an existing file with that name in each colon-separated PATH entry; it
    /// does not check the execute bit.
    /// </summary>
    public static bool IsOnPath(string fileName) =>
        (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(':').Any(dir => File.Exists(Path.Combine(dir, fileName)));
}
