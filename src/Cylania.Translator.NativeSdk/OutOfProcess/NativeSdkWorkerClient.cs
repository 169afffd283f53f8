using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.NativeSdk.OutOfProcess;

/// <summary>
/// The out-of-process translator: hands each call to a worker process hosting <see cref="NativeSdkClient"/>
/// over a named pipe (one JSON line each way), so a native crash ends the worker instead of the app.
/// A worker that dies during a call raises <see cref="NativeSdkWorkerCrashedException"/>; the next call starts a new one.
/// </summary>
public sealed class NativeSdkWorkerClient : INativeSdkTranslator, IDisposable
{
    private readonly NativeSdkOptions _options;
    private readonly INativeSdkWorkerProcessFactory _factory;
    private readonly ILogger<NativeSdkWorkerClient> _logger;
    private readonly object _gate = new();
    private INativeSdkWorkerProcess? _process;
    private NamedPipeServerStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public NativeSdkWorkerClient(NativeSdkOptions options, ILogger<NativeSdkWorkerClient> logger)
        : this(options, new NativeSdkWorkerProcessFactory(options), logger)
    {
    }

    internal NativeSdkWorkerClient(NativeSdkOptions options, INativeSdkWorkerProcessFactory factory, ILogger<NativeSdkWorkerClient> logger)
    {
        _options = options;
        _factory = factory;
        _logger = logger;
    }

    public string Translate(string fromLang, string toLang, string text, CancellationToken ct = default)
        => Send(new WorkerRequest("translate", fromLang, toLang, text), ct);

    public bool TranslateDocument(string fromLang, string toLang, string fromPath, string toPath, bool useAligner = true,
        CancellationToken ct = default)
        => bool.Parse(Send(new WorkerRequest("document", fromLang, toLang, fromPath, toPath, useAligner), ct));

    /// <summary>A running worker rebuilds its client from the current options (e.g. a new licence); none running holds no model.</summary>
    public void ClearModelCache()
    {
        // Send takes _gate again. Monitor locks are reentrant, so the process check and the send
        // stay atomic.
        lock (_gate)
        {
            if (_process is not null)
                Send(new WorkerRequest("clear", Options: _options), default);
        }
    }

    public string GetHardwareId() => Send(new WorkerRequest("hardwareId"), default);

    public void Dispose()
    {
        lock (_gate)
        {
            // The worker's ReadLine then returns null. It gets 5 seconds to exit before being
            // killed.
            _pipe?.Dispose(); // the worker reads the end of the pipe and exits
            if (_process is not null && !_process.WaitForExit(TimeSpan.FromSeconds(5)))
                _process.Kill();
            _process?.Dispose();
            _process = null;
        }
    }

    private string Send(WorkerRequest request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_process is null)
            {
                Start();
                // A new worker starts with default options, so the first request of each worker
                // carries the current ones.
                request = request with { Options = _options };
            }

            string? line;
            // Cancellation kills the worker because a blocked pipe read cannot otherwise be
            // interrupted. The read then fails and the crash path below runs.
            using (ct.Register(() => _process!.Kill()))
            {
                try
                {
                    _writer!.WriteLine(JsonSerializer.Serialize(request));
                    line = _reader!.ReadLine();
                }
                catch (IOException)
                {
                    // A broken pipe is handled like end of stream.
                    line = null;
                }
            }
            if (line is null)
            {
                // Crashed() clears _process before the cancellation check, so the next call starts
                // a fresh worker. A cancelled call surfaces as OperationCanceledException rather
                // than the crash.
                var crashed = Crashed();
                ct.ThrowIfCancellationRequested();
                throw crashed;
            }

            var reply = JsonSerializer.Deserialize<WorkerReply>(line)!;
            // A worker-side error leaves the worker running. Only a missing reply counts as a
            // crash.
            return reply.Error is null ? reply.Result! : throw new InvalidOperationException(reply.Error);
        }
    }

    private void Start()
    {
        var pipeName = $"l7x-{Guid.NewGuid():N}";
        // The name is random per worker, and the server accepts one connection.
        _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1);
        _process = _factory.Start(pipeName);
        var connected = _pipe.WaitForConnectionAsync();
        // Polling every 100 ms turns a worker that exits before connecting into a crash exception
        // instead of an endless wait.
        while (!connected.Wait(100))
        {
            if (_process.HasExited)
                throw Crashed();
        }
        _reader = new StreamReader(_pipe);
        _writer = new StreamWriter(_pipe) { AutoFlush = true };
        _logger.LogInformation("Native SDK worker {ProcessId} started.", _process.ProcessId);
    }

    private NativeSdkWorkerCrashedException Crashed()
    {
        var process = _process!;
        // Waits up to 5 seconds so the exit code and output tail are likely available for the
        // exception.
        process.WaitForExit(TimeSpan.FromSeconds(5));
        var exception = new NativeSdkWorkerCrashedException(
            $"The native SDK worker {process.ProcessId} exited with code {NativeSdkWorkerCrashedException.DescribeExitCode(process.ExitCodeOrNull)} during a request.",
            process.ExitCodeOrNull, process.OutputTail);
        _logger.LogError("{Message} Output: {OutputTail}", exception.Message, exception.WorkerOutputTail);
        _pipe!.Dispose();
        process.Dispose();
        _process = null;
        return exception;
    }
}

/// <summary>One call to the worker; <see cref="Options"/> (first call of a worker, "clear") replaces its client.</summary>
internal sealed record WorkerRequest(string Op, string? From = null, string? To = null, string? Text = null, string? ToPath = null,
    bool UseAligner = false, NativeSdkOptions? Options = null);

internal sealed record WorkerReply(string? Result, string? Error);
