/*
 * Serves one request per line on a named pipe. Each JSON line becomes a WorkerRequest, runs
 * against a NativeSdkClient that is built on first need, and is answered with one JSON WorkerReply
 * line. The loop ends when ReadLine returns null at the end of the pipe. The client is then
 * disposed and the worker returns 0.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;

namespace Cylania.Translator.NativeSdk.OutOfProcess;

/// <summary>
/// Entry point of the worker process (the program started with <see cref="Argument"/> and a pipe name):
/// answers the <see cref="NativeSdkWorkerClient"/> calls with a <see cref="NativeSdkClient"/> until the pipe closes.
/// </summary>
public static class NativeSdkWorker
{
    public const string Argument = "--native-sdk-worker";

    public static int Run(string pipeName)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
        pipe.Connect(TimeSpan.FromSeconds(30));
        var reader = new StreamReader(pipe);
        var writer = new StreamWriter(pipe) { AutoFlush = true };
        var options = new NativeSdkOptions();
        NativeSdkClient? client = null;
        while (reader.ReadLine() is { } line)
        {
            var request = JsonSerializer.Deserialize<WorkerRequest>(line)!;
            WorkerReply reply;
            try
            {
                // Options in a request replace the current ones and drop the client, so the next
                // operation builds a new client with them.
                if (request.Options is not null)
                {
                    options = request.Options;
                    client?.Dispose();
                    client = null;
                }
                // A clear request only needs that reset, so it answers with an empty string
                // without building a client.
                reply = new WorkerReply(request.Op == "clear" ? string.Empty
                    : Execute(client ??= new NativeSdkClient(options, NullLogger<NativeSdkClient>.Instance), request), null);
            }
            catch (Exception ex)
            {
                // A failure is sent back as the message in the reply, and the worker stays alive
                // for the next request.
                reply = new WorkerReply(null, ex.Message);
            }
            writer.WriteLine(JsonSerializer.Serialize(reply));
        }
        client?.Dispose();
        return 0;
    }

    private static string Execute(NativeSdkClient client, WorkerRequest request) => request.Op switch
    {
        "translate" => client.Translate(request.From!, request.To!, request.Text!),
        "document" => client.TranslateDocument(request.From!, request.To!, request.Text!, request.ToPath!, request.UseAligner).ToString(),
        "hardwareId" => client.GetHardwareId(),
        _ => throw new NotSupportedException($"Unknown worker request '{request.Op}'."),
    };
}
