/*
 * Gives crash reporting the capability snapshot and an optional user id and email.
 */
using Cylania.Translator.Domain.Capabilities;

namespace Cylania.Translator.Application.Contracts.Diagnostics;

public interface ICrashReporter
{
    void SetAppContext(CapabilitySnapshot snapshot);

    void SetUser(string? userId, string? email);
}
