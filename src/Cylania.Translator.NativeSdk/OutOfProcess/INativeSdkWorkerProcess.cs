/*
 * Handle to one started worker process: its id, exit state, bounded waiting, killing and the tail
 * of its output.
 */
namespace Cylania.Translator.NativeSdk.OutOfProcess;

internal interface INativeSdkWorkerProcess : IDisposable
{
    int ProcessId { get; }

    bool HasExited { get; }

    int? ExitCodeOrNull { get; }

    bool WaitForExit(TimeSpan timeout);

    void Kill();

    string OutputTail { get; }
}
