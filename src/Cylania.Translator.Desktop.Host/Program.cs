using System;
using System.IO;
using Avalonia;
using Cylania.Translator.Application.Storage;
using Cylania.Translator.Desktop.Host.Composition;
using Cylania.Translator.Desktop.Host.SingleInstance;
using Cylania.Translator.NativeSdk.OutOfProcess;
using Serilog;

namespace Cylania.Translator.Desktop.Host;

internal static class Program
{
    /// <summary>The single-instance guard this process holds; App starts listening on it once the main window exists.</summary>
    public static SingleInstanceGuard? SingleInstance { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // The out-of-process native SDK worker is this program started with the worker argument.
        if (args is [NativeSdkWorker.Argument, var pipeName])
            return NativeSdkWorker.Run(pipeName);
#if WINDOWS
        Velopack.VelopackApp.Build().Run();
#endif
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(AppDataPaths.Logs, "cylania-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
            .CreateLogger();
        UnhandledExceptionBridge.InitializeProcessHandlers();

        try
        {
            if (!SingleInstanceGuard.TryAcquire(out var guard))
            {
                Log.Information("Another instance is running; it was asked to come to the front.");
                return 0;
            }

            using (guard)
            {
                SingleInstance = guard;
                return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "The application terminated unexpectedly.");
            return 1;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>Avalonia configuration; public for the designer.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
