/*
 * Starts Sentry once, in the constructor, and only when a usable DSN is compiled in. Events are
 * tagged with the app release, and the handle it keeps doubles as the on/off switch. SetAppContext
 * and SetUser configure the scope only while that handle exists, and Dispose releases it.
 */
using Cylania.Translator.Application.Contracts.Diagnostics;
using Cylania.Translator.Application.Lifecycle;
using Cylania.Translator.Domain.Capabilities;
using Microsoft.Extensions.Logging;
using Sentry;

namespace Cylania.Translator.Infrastructure.Diagnostics;

/// <summary>
/// Crash reporting through Sentry. While <see cref="CylaniaSentryConstants.Dsn"/> is empty or the placeholder,
/// Sentry is never initialised and every call does nothing.
/// </summary>
internal sealed class SentryCrashReporter : ICrashReporter, IDisposable
{
    /// <summary>
    /// Null when reporting is off. Every member checks it before touching SentrySdk.
    /// </summary>
    private readonly IDisposable? _sentry;

    public SentryCrashReporter(ILogger<SentryCrashReporter> logger)
    {
        if (!IsRealDsn(CylaniaSentryConstants.Dsn))
        {
            logger.LogInformation("Crash reporting is off: no Sentry DSN is set.");
            return;
        }

        _sentry = SentrySdk.Init(o =>
        {
            o.Dsn = CylaniaSentryConstants.Dsn;
            o.Release = AppVersion.Semantic;
        });
    }

    public void SetAppContext(CapabilitySnapshot snapshot)
    {
        if (_sentry is null) return;
        SentrySdk.ConfigureScope(scope =>
        {
            // The tags come from the capability snapshot, so events carry the connectivity mode,
            // delivery and tier that were in force when the snapshot was last set.
            scope.SetTag("connectivity", snapshot.ActiveMode.ToString());
            scope.SetTag("delivery", snapshot.Delivery.ToString());
            scope.SetTag("tier", snapshot.Entitlement.Tier.ToString());
        });
    }

    public void SetUser(string? userId, string? email)
    {
        if (_sentry is null) return;
        SentrySdk.ConfigureScope(scope => scope.User = new SentryUser { Id = userId, Email = email });
    }

    /// <summary>Flushes pending events on shutdown.</summary>
    public void Dispose() => _sentry?.Dispose();

    /// <summary>
    /// Rejects blank values and the literal token "&lt;SENTRY_DSN&gt;".
    /// </summary>
    private static bool IsRealDsn(string dsn) => !string.IsNullOrWhiteSpace(dsn) && dsn != "<SENTRY_DSN>";
}
