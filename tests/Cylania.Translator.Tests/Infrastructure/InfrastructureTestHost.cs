/*
 * Builds a service provider for tests that adds the infrastructure registrations on top of the
 * application test host. The configuration it uses points storage and models at a fresh temp
 * folder, both HTTP APIs at a loopback server, and the native worker at the host project's build
 * output, which sits at the same relative place as this test build. LoopbackServer takes a free
 * port, starts an HttpListener and runs a background loop. That loop records each request into a
 * queue and answers through a replaceable Handler delegate. Tests set Handler, resolve services
 * through Get, then inspect Requests; disposing the host closes the listener and ends the loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Cylania.Translator.Infrastructure.Composition;
using Cylania.Translator.Tests.Application;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Infrastructure;

/// <summary>
/// The Application test host with AddInfrastructureServices on top, configured as the program
/// configures it, with every URL pointed at a loopback listener and storage in a temp folder.
/// </summary>
internal sealed class InfrastructureTestHost : IDisposable
{
    public string Folder { get; }
    public LoopbackServer Server { get; }

    public InfrastructureTestHost()
    {
        // CreateTempSubdirectory returns a new, uniquely named folder for each host, so tests
        // running in parallel never share a database or model folder.
        Folder = Directory.CreateTempSubdirectory("cylania-infra-").FullName;
        // The server must exist before the configuration is built, because the API URLs embed its
        // port.
        Server = new LoopbackServer();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Storage:DatabasePath"] = Path.Combine(Folder, "data", "cylania.db"),
            ["OfflineModels:BasePath"] = Path.Combine(Folder, "models"),
            ["CylaniaApi:ApiBaseUrl"] = Server.BaseUrl + "v2/api/v3",
            ["CylaniaApi:TranslationBearerToken"] = "test-token",
            ["AccountApi:BillingApiBaseUrl"] = Server.BaseUrl + "billing",
            ["AccountApi:BasicAuthToken"] = "Basic dGVzdDp0ZXN0",
            // The native SDK stand-in (stubs/NativeSdk/build.sh) and the program itself as its worker.
            ["NativeSdk:ReleaseFolderPath"] = Path.Combine(RepositoryRoot, "stubs", "run", "native"),
            ["NativeSdk:WorkerExecutablePath"] = WorkerPath,
        }).Build();
        // Only the resulting provider is kept; the configure callback layers the infrastructure
        // registrations over the application host's own.
        Services = new ApplicationTestHost(configure: s => s.AddInfrastructureServices(configuration)).Services;
    }

    public IServiceProvider Services { get; }

    /// <summary>
    /// Computed once, when the type is first used, and shared by every host in the test run.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    /// <summary>The program's own build (bin/&lt;configuration&gt;/net10.0, as this one), run by dotnet with its runtime config.</summary>
    public static string WorkerPath { get; } = Path.Combine(RepositoryRoot, "src", "Cylania.Translator.Desktop.Host",
        Path.GetRelativePath(Path.Combine(RepositoryRoot, "tests", "Cylania.Translator.Tests"), AppContext.BaseDirectory), "Cylania.Translator.Desktop.Host.dll");

    /// <summary>
    /// Walks up from the test output folder, one parent at a time, until a folder holds the
    /// solution file; past the filesystem root GetDirectoryName returns null and Path.Combine
    /// throws.
    /// </summary>
    private static string FindRepositoryRoot()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CylaniaTranslator.slnx")))
            root = Path.GetDirectoryName(root)!;
        return root;
    }

    /// <summary>
    /// GetRequiredService throws when T is not registered, so a missing registration fails the test
    /// at once.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, which is how ServeAsync stops.
    /// </summary>
    public void Dispose() => Server.Dispose();
}

/// <summary>An HttpListener on a free loopback port that records each request and answers through <see cref="Handler"/>.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The loop runs in the background for the listener's lifetime and is not awaited.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public ConcurrentQueue<RecordedRequest> Requests { get; } = new();
    /// <summary>
    /// Until a test sets it, every request gets a 404 with an empty body; it is invoked on the
    /// serve loop.
    /// </summary>
    public Func<RecordedRequest, (int Status, string Body)> Handler { get; set; } = _ => (404, "");

    private async Task ServeAsync()
    {
        // Requests are handled one after another, so the queue order is the arrival order.
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Any failure here, including the one raised when Dispose closes the listener, ends
            // the loop quietly.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // The body is decoded as UTF-8 whatever charset the request declares.
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var recorded = new RecordedRequest(
                context.Request.HttpMethod,
                context.Request.Url!.AbsolutePath,
                context.Request.Url.Query,
                context.Request.Headers["Authorization"],
                await reader.ReadToEndAsync());
            // The request is queued before the handler runs, so it is already in Requests when the
            // client gets its response.
            Requests.Enqueue(recorded);
            var (status, body) = Handler(recorded);
            context.Response.StatusCode = status;
            // Every response is labelled JSON, whatever the handler returns.
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// Authorization is null when the request carries no such header.
/// </summary>
internal sealed record RecordedRequest(string Method, string Path, string Query, string? Authorization, string Body);
