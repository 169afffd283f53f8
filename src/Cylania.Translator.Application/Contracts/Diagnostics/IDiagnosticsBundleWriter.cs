/*
 * Writes a diagnostics bundle to the given zip path, asynchronously.
 */
namespace Cylania.Translator.Application.Contracts.Diagnostics;

public interface IDiagnosticsBundleWriter
{
    Task WriteBundleAsync(string destinationZipPath, CancellationToken ct = default);
}
