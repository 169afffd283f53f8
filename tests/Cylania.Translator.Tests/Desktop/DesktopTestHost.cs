using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Diagnostics;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Lifecycle;
using Cylania.Translator.Desktop.UI.Composition;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Tests.Application;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(Cylania.Translator.Tests.Desktop.TestApp))]

namespace Cylania.Translator.Tests.Desktop;

/// <summary>A headless Avalonia application with the Fluent theme, for loading the views.</summary>
public sealed class TestApp : Avalonia.Application
{
    /// <summary>
    /// Headless platform with default options, so windows and input run without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The Fluent theme gives the views the control templates they load with.
    /// </summary>
    public override void Initialize() => Styles.Add(new FluentTheme());

    /// <summary>Many tests block a pool thread while the program's work runs on the pool; two cores give it two threads.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void WidenThreadPool() => ThreadPool.SetMinThreads(32, 32);

    /// <summary>Runs <paramref name="action"/> on the headless UI thread.</summary>
    public static void Run(Action action) =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(TestApp).Assembly).Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}

/// <summary>
/// The Application test host plus AddDesktopUiServices, as the program composes the UI, with
/// inert doubles for the desktop-integration contracts that the platform layer implements.
/// </summary>
internal sealed class DesktopTestHost
{
    /// <summary>
    /// The wrapped application host. It owns the service provider that Get resolves from.
    /// </summary>
    public ApplicationTestHost App { get; }
    /// <summary>
    /// One instance registered below for thirteen contracts, so tests can read its recorded events
    /// and clipboard.
    /// </summary>
    public InertDesktop Desktop { get; } = new();

    public DesktopTestHost(IKeyValueStore? store = null, Action<IServiceCollection>? configure = null)
    {
        App = new ApplicationTestHost(configure: services =>
        {
            // The optional store is only registered when one is passed.
            if (store is not null)
                services.AddSingleton(store);
            // Adds the program's UI services on top of the application registrations.
            services.AddDesktopUiServices();
            services.AddSingleton<ILocalizationService, KeyLocalization>();
            services.AddSingleton<IAnalyticsService>(Desktop);
            services.AddSingleton<IClipboardService>(Desktop);
            services.AddSingleton<IExternalTextInsertionService>(Desktop);
            services.AddSingleton<IStartupService>(Desktop);
            services.AddSingleton<ISelectionTranslationTriggerService>(Desktop);
            services.AddSingleton<IGlobalHotkeyService>(Desktop);
            services.AddSingleton<IWindowFocusService>(Desktop);
            services.AddSingleton<IUrlOpener>(Desktop);
            services.AddSingleton<IWebPageTranslator>(Desktop);
            services.AddSingleton<ITrayMinimizeHintService>(Desktop);
            services.AddSingleton<IOfflineModelPackageRemover>(Desktop);
            services.AddSingleton<IOfflineModelArchiveImporter>(Desktop);
            services.AddSingleton<IDiagnosticsBundleWriter>(Desktop);
            services.AddSingleton<IServerSpeechService, UnsupportedPlatform>();
            services.AddSingleton<IServerSttService, UnsupportedPlatform>();
            services.AddSingleton<IAppUpdateService, NoopUpdateService>();
            // The test's registrations come last, so for a single service they override the
            // doubles above.
            configure?.Invoke(services);
        });
    }

    /// <summary>
    /// Delegates to the application host's provider.
    /// </summary>
    public T Get<T>() where T : notnull => App.Get<T>();
}

/// <summary>
/// Answers every contract it implements with nothing: false, null, empty or no-op. It records only
/// the names of analytics events and keeps a clipboard string. The three file operations throw
/// NotSupportedException.
/// </summary>
internal sealed class InertDesktop :
    IAnalyticsService, IExternalTextInsertionService, IStartupService, ISelectionTranslationTriggerService,
    IGlobalHotkeyService, IWindowFocusService, IUrlOpener, IWebPageTranslator, ITrayMinimizeHintService,
    IOfflineModelPackageRemover, IOfflineModelArchiveImporter, IDiagnosticsBundleWriter, IClipboardService
{
    public List<string> Events { get; } = [];
    public string? Clipboard { get; set; }
    public Task<string?> GetTextAsync(CancellationToken ct = default) => Task.FromResult(Clipboard);
    public Task SetTextAsync(string text, CancellationToken ct = default) { Clipboard = text; return Task.CompletedTask; }
    public Task<bool> SetupAsync(CancellationToken ct = default) => Task.FromResult(false);
    public Task IdentifyAsync(string email, long userId, CancellationToken ct = default) => Task.CompletedTask;
    public void Reset() { }
    /// <summary>
    /// Takes a lock, because analytics events can be captured from more than one thread.
    /// </summary>
    public void Capture(string eventName, Dictionary<string, object?>? properties = null) { lock (Events) Events.Add(eventName); }
    public bool IsSupported => false;
    public Task<bool> TryInsertAsync(string text, CancellationToken ct = default) => Task.FromResult(false);
    public bool IsStartupEnabled => false;
    public void Enable() { }
    public void Disable() { }
    /// <summary>
    /// The empty accessors drop every subscription, so these events never fire.
    /// </summary>
    public event EventHandler? SelectionTranslationRequested { add { } remove { } }
    public event EventHandler? ScreenCaptureTriggered { add { } remove { } }
    public void EnsureStarted() { }
    public void UpdateTriggerCombo(string combo) { }
    public void UpdateScreenCaptureHotkey(string combo) { }
    /// <summary>
    /// One method serves the SetSuspended of both the trigger and the hotkey interfaces.
    /// </summary>
    public void SetSuspended(bool suspended) { }
    public (int X, int Y)? GetCursorPosition() => null;
    public void BringToFront(nint handle) { }
    public void Open(string url) { }
    public Task<Uri?> TranslateAsync(Uri url, string fromCode, string toCode, CancellationToken ct = default) => Task.FromResult<Uri?>(null);
    public bool ShouldShow => false;
    public void DismissPermanently() { }
    /// <summary>
    /// Removing, importing and writing a bundle throw, so a test that reaches them fails loudly.
    /// </summary>
    public Task RemoveAsync(OfflineModelPackage package, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<IReadOnlyList<string>> ImportAsync(string archivePath, IProgress<int>? progress, CancellationToken ct = default) => throw new NotSupportedException();
    public Task WriteBundleAsync(string destinationZipPath, CancellationToken ct = default) => throw new NotSupportedException();
}
