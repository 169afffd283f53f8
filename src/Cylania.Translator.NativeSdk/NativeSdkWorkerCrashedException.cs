using System;

namespace Cylania.Translator.NativeSdk;

// Thrown when the isolated worker process dies (native crash) while a request is in flight.
// Kept free of Process handles so it can cross the proxy/worker boundary cleanly.
public sealed class NativeSdkWorkerCrashedException : InvalidOperationException
{
    public NativeSdkWorkerCrashedException(string message, int? exitCode, string? workerOutputTail)
        : base(message)
    {
        ExitCode = exitCode;
        WorkerOutputTail = workerOutputTail;
    }

    public int? ExitCode { get; }

    public string? WorkerOutputTail { get; }

    // Human-readable rendering of the worker's exit code, e.g. 0xC0000005 (ACCESS_VIOLATION).
    public static string DescribeExitCode(int? exitCode)
    {
        if (exitCode is null) return "unknown (process still running or unobservable)";
        // Cast to uint so negative exit codes match the hex constants, e.g. -1073741819 becomes
        // 0xC0000005.
        var code = (uint)exitCode.Value;
        var named = code switch
        {
            0xC0000005 => " (ACCESS_VIOLATION)",
            0xC00000FD => " (STACK_OVERFLOW)",
            0xC0000374 => " (HEAP_CORRUPTION)",
            0xC0000409 => " (STACK_BUFFER_OVERRUN / FailFast)",
            0xC0000017 => " (NO_MEMORY)",
            0x80131506 => " (CLR_FATAL_EXECUTION_ENGINE_ERROR)",
            _ => string.Empty
        };
        // Unrecognized codes still print as eight zero-padded hex digits with no name suffix.
        return $"0x{code:X8}{named}";
    }
}
