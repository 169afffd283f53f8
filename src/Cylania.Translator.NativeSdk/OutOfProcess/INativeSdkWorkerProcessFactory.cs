/*
 * Starts a worker process for a given pipe name and returns its handle.
 */
namespace Cylania.Translator.NativeSdk.OutOfProcess;

internal interface INativeSdkWorkerProcessFactory
{
    INativeSdkWorkerProcess Start(string pipeName);
}
