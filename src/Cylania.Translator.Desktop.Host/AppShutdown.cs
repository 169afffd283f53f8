using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Cylania.Translator.Desktop.Host;

/// <summary>
/// Deterministic shell shutdown: stop + dispose the generic host, flush logs, then exit with an
/// explicit code. Shared by both the tray Exit path and the OS-initiated exit path.
/// </summary>
internal static class AppShutdown
{
    /// <summary>Upper bound for the generic host to stop every background service gracefully.</summary>
    private static readonly TimeSpan HostStopTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Bounded host stop (so a misbehaving service cannot wedge the exit), then explicit
    /// <paramref name="exit"/>. Failures along the way are logged as warnings; the exit happens regardless.
    /// </summary>
    internal static async Task StopHostAndExitAsync(IHost? host, int exitCode, Action<int> exit)
    {
        try
        {
            // A null host completes at once, so the flush and exit still run.
            await (host?.StopAsync(HostStopTimeout) ?? Task.CompletedTask).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Host did not stop cleanly within the timeout.");
        }

        try
        {
            // Dispose runs even after a failed or timed-out stop.
            host?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Host dispose failed during shutdown.");
        }

        try
        {
            // Flush last, right before exit, so the two warnings above still reach the sinks; Log
            // calls after this point are not written.
            Log.CloseAndFlush();
        }
        catch
        {
            // Logging must never block the exit path.
        }

        exit(exitCode);
    }
}
