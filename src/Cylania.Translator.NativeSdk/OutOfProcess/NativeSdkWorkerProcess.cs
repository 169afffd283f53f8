/*
 * Launches the worker process. The factory picks the configured worker path, or else the running
 * program, using its entry .dll when dotnet hosts it. A .dll is run through dotnet, and the worker
 * argument and pipe name are appended. The process wrapper collects stdout and stderr lines into
 * one bounded buffer for crash reports.
 */
using System.Diagnostics;
using System.Text;

namespace Cylania.Translator.NativeSdk.OutOfProcess;

/// <summary>Starts the worker: <see cref="NativeSdkOptions.WorkerExecutablePath"/> (an .exe, or a .dll run by dotnet), else this program itself.</summary>
internal sealed class NativeSdkWorkerProcessFactory(NativeSdkOptions options) : INativeSdkWorkerProcessFactory
{
    public INativeSdkWorkerProcess Start(string pipeName)
    {
        var host = Environment.ProcessPath!;
        var hostIsDotnet = Path.GetFileNameWithoutExtension(host) == "dotnet";
        // Example: when started as "dotnet App.dll", ProcessPath is the dotnet host and the first
        // command-line argument is App.dll, so App.dll becomes the worker.
        var worker = !string.IsNullOrWhiteSpace(options.WorkerExecutablePath) ? options.WorkerExecutablePath
            : hostIsDotnet ? Environment.GetCommandLineArgs()[0] : host;
        // A .dll worker reuses the current dotnet host when there is one, and otherwise uses
        // "dotnet" from the search path.
        var startInfo = worker.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo(hostIsDotnet ? host : "dotnet") { ArgumentList = { worker } }
            : new ProcessStartInfo(worker);
        startInfo.ArgumentList.Add(NativeSdkWorker.Argument);
        startInfo.ArgumentList.Add(pipeName);
        return new NativeSdkWorkerProcess(startInfo);
    }
}

/// <summary>The worker process, keeping the tail of its output for crash reports.</summary>
internal sealed class NativeSdkWorkerProcess : INativeSdkWorkerProcess
{
    private const int TailLength = 4000;
    private readonly Process _process;
    private readonly StringBuilder _tail = new();

    public NativeSdkWorkerProcess(ProcessStartInfo startInfo)
    {
        // Both streams must be redirected before Start for the asynchronous line reads to receive
        // data.
        startInfo.RedirectStandardOutput = startInfo.RedirectStandardError = true;
        _process = new Process { StartInfo = startInfo };
        _process.OutputDataReceived += (_, e) => Append(e.Data);
        _process.ErrorDataReceived += (_, e) => Append(e.Data);
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public int ProcessId => _process.Id;

    public bool HasExited => _process.HasExited;

    public int? ExitCodeOrNull => _process.HasExited ? _process.ExitCode : null;

    public bool WaitForExit(TimeSpan timeout) => _process.WaitForExit(timeout);

    public void Kill() => _process.Kill(entireProcessTree: true);

    public string OutputTail
    {
        get { lock (_tail) return _tail.ToString(); }
    }

    public void Dispose() => _process.Dispose();

    private void Append(string? line)
    {
        if (line is null) return;
        lock (_tail)
        {
            _tail.AppendLine(line);
            // Trimming from the front keeps the newest 4000 characters. For example, at 4100
            // characters after an append, the first 100 are removed.
            if (_tail.Length > TailLength)
                _tail.Remove(0, _tail.Length - TailLength);
        }
    }
}
