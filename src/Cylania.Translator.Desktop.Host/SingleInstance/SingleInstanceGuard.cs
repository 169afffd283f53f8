using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Serilog;

namespace Cylania.Translator.Desktop.Host.SingleInstance;

/// <summary>
/// One running instance per user: a named mutex marks the first instance, and a named pipe carries
/// "come to the front" from every later launch.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    /// <summary>
    /// The same per-user name is used for the mutex (with the Global\ prefix) and for the pipe, so
    /// launches by other users never see this instance.
    /// </summary>
    private static readonly string Name = "Cylania.Translator.Desktop." + Environment.UserName;

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstanceGuard(Mutex mutex) => _mutex = mutex;

    /// <summary>Raised on the UI thread when a later launch asks this instance to show itself.</summary>
    public Action? ActivationRequested { get; set; }

    /// <summary>Takes the guard, or signals the instance that holds it and returns false.</summary>
    public static bool TryAcquire(out SingleInstanceGuard? guard)
    {
        // createdNew tells whether this process made the mutex; only then does initiallyOwned give
        // ownership, held until Dispose.
        var mutex = new Mutex(initiallyOwned: true, @"Global\" + Name, out var createdNew);
        if (createdNew)
        {
            guard = new SingleInstanceGuard(mutex);
            return true;
        }

        mutex.Dispose();
        guard = null;
        try
        {
            using var client = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            // Waits at most 3000 ms; a timeout or pipe error is logged and this launch still
            // exits.
            client.Connect(3000);
            client.WriteByte(1);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            Log.Warning(ex, "Could not signal the running instance.");
        }

        // False even when the signal failed: a second instance never starts while the mutex
        // exists.
        return false;
    }

    public void StartListening() => _ = Task.Run(ListenAsync);

    private async Task ListenAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A pipe server serves one connection, so each loop makes a fresh one; at most one
                // instance of this name at a time.
                await using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(_stop.Token);
                // -1 means the client disconnected without writing, which raises no activation.
                if (server.ReadByte() >= 0)
                {
                    // The listener runs on the thread pool, so activation is posted to the UI
                    // thread.
                    Dispatcher.UIThread.Post(() => ActivationRequested?.Invoke());
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "Single-instance pipe failed; listening again.");
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the pending WaitForConnectionAsync, and the listen loop returns.
        // ReleaseMutex has to run on the thread that took the mutex, which is Main's thread
        // through its using block.
        _stop.Cancel();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
