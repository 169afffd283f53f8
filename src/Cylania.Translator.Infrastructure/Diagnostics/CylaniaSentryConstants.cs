/*
 * Exposes the Sentry DSN as a public compile-time constant.
 */
namespace Cylania.Translator.Infrastructure.Diagnostics;

public static class CylaniaSentryConstants
{
    public const string Dsn = "<SENTRY_DSN>";
}
