/*
 * Tells whether this is the first launch and lets callers mark it done.
 */
namespace Cylania.Translator.Application.Contracts.Lifecycle;

public interface IFirstLaunchService
{
    bool IsFirstLaunch { get; }

    void MarkCompleted();
}
