using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Serilog;

namespace Cylania.Translator.Desktop.Host.Composition;

/// <summary>Routes exceptions nobody caught to the log (and, through its global hooks, to the crash reporter).</summary>
internal static class UnhandledExceptionBridge
{
    public static void InitializeProcessHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception (terminating: {IsTerminating}).", e.IsTerminating);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "Unobserved task exception.");
            // Marking the exception observed after logging keeps the runtime's
            // unobserved-exception policy from escalating it any further.
            e.SetObserved();
        };
    }

    /// <summary>A UI-thread exception is logged and the app keeps running.</summary>
    public static void InitializeAvaloniaHandlers()
    {
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log.Error(e.Exception, "Unhandled exception on the UI thread.");
            // Setting Handled stops the dispatcher from rethrowing, so the app keeps running after
            // the error is logged.
            e.Handled = true;
        };
    }
}
