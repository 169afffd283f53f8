using System.Diagnostics;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.Desktop;

/// <summary>Opens a web address or a file with the desktop's default handler: the shell on Windows, <c>xdg-open</c> elsewhere.</summary>
internal sealed class ShellUrlOpener : IUrlOpener
{
    private readonly ILogger<ShellUrlOpener> _logger;

    public ShellUrlOpener(ILogger<ShellUrlOpener> logger) => _logger = logger;

    public void Open(string url)
    {
        try
        {
            // Shell execution is needed to hand a web address to its default handler. xdg-open
            // gets the value as one argument, with no shell quoting. Disposing releases only the
            // handle; the opened program keeps running.
            using var process = OperatingSystem.IsWindows()
                ? Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })
                : Process.Start(new ProcessStartInfo("xdg-open", [url]));
        }
        catch (Exception ex)
        {
            // Failures are logged, never thrown.
            _logger.LogWarning(ex, "Could not open '{Url}'.", url);
        }
    }
}
