/*
 * Runs initialization work in the background, cancellable by token.
 */
namespace Cylania.Translator.Application.Contracts.Lifecycle;

public interface IStartupOrchestrator
{
    Task RunBackgroundInitAsync(CancellationToken cancellationToken = default);
}
