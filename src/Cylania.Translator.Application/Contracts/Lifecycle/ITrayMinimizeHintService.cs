/*
 * Whether the tray minimize hint shows; dismissing it is permanent.
 */
namespace Cylania.Translator.Application.Contracts.Lifecycle;

public interface ITrayMinimizeHintService
{
    bool ShouldShow { get; }

    void DismissPermanently();
}
