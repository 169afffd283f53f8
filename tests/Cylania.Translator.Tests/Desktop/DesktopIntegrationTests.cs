using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views;
using Cylania.Translator.Infrastructure.Platform;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Desktop;

/// <summary>
/// Selection translation, the agent popup, hotkeys, launch at login and the tray as the windows join them,
/// over a recording double of the X11 adapters. Apart from the other tests: launch at login sets XDG_CONFIG_HOME.
/// </summary>
[Collection(nameof(SettingsTests))]
public class DesktopIntegrationTests
{
    /// <summary>
    /// Pumps the UI dispatcher and sleeps 10 ms, at most 300 times, roughly three seconds, until
    /// the condition holds. The test body runs on the UI thread, so work posted back to it only
    /// runs during RunJobs. The final assert fails the test on timeout.
    /// </summary>
    private static void Until(Func<bool> done)
    {
        for (var i = 0; i < 300 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    /// <summary>
    /// Registers one X11Double for seven contracts. These registrations come after the inert
    /// doubles of DesktopTestHost, so they are the ones resolved.
    /// </summary>
    private static (DesktopTestHost Host, X11Double X11, MainWindow Main, IWindowCoordinator Windows) Start()
    {
        var x11 = new X11Double();
        var host = new DesktopTestHost(configure: s =>
        {
            s.AddSingleton<ISelectionTranslationTriggerService>(x11);
            s.AddSingleton<IGlobalHotkeyService>(x11);
            s.AddSingleton<IWindowFocusService>(x11);
            s.AddSingleton<IExternalTextInsertionService>(x11);
            s.AddSingleton<IClipboardService>(x11);
            s.AddSingleton<IOcrService>(x11);
            s.AddSingleton<IScreenCaptureOverlayService>(x11);
        });
        var main = host.Get<MainWindow>();
        var windows = host.Get<IWindowCoordinator>();
        windows.RegisterExistingWindow<MainWindowViewModel>(main); // as App does
        main.Show();
        return (host, x11, main, windows);
    }

    /// <summary>The open agent popup's view model; a fresh one when the popup was closed.</summary>
    private static AgentWindowViewModel Agent(IWindowCoordinator windows)
    {
        AgentWindowViewModel agent = null!;
        // ShowWindow hands the window's view model to the callback, which captures it.
        windows.ShowWindow<AgentWindowViewModel>(vm => agent = vm);
        return agent;
    }

    [Fact]
    public void Selection_trigger_opens_the_popup_at_the_cursor_or_the_main_window_as_settings_say()
    {
        TestApp.Run(() =>
        {
            var (host, x11, main, windows) = Start();
            x11.Clipboard = "good day";
            x11.Select();
            Until(() => host.App.Provider.Requests.Count == 1);
            var agent = Agent(windows);
            Until(() => agent.TranslatedText == "GOOD DAY");
            // The popup asks for the cursor position that X11Double reports, (300, 400).
            Assert.Equal(new PixelPoint(300, 400), agent.RequestedScreenPosition);

            // With the target set to MainWindow, the next selection is translated in the main
            // window.
            host.Get<GeneralSettingsViewModel>().SelectionTranslationTarget = SelectionTranslationTarget.MainWindow;
            x11.Clipboard = "good friend";
            x11.Select();
            Until(() => ((MainWindowViewModel)main.DataContext!).Text.TranslatedText == "GOOD FRIEND");
            // Selecting again did not replace the open popup's view model.
            Assert.Same(agent, Agent(windows));
        });
    }

    [Fact]
    public void Agent_popup_changes_target_copies_replaces_edits_in_the_main_window_and_closes()
    {
        TestApp.Run(() =>
        {
            var (host, x11, main, windows) = Start();
            var mainVm = (MainWindowViewModel)main.DataContext!;
            // The target picker needs the language list to be loaded.
            Until(() => !mainVm.IsLoadingLanguages);
            var agent = Agent(windows);
            agent.Open("good day");
            agent.OpenTargetPickerCommand.Execute(null);
            // Picks any language other than the workspace's current target, so the change produces
            // a new request.
            var other = agent.TargetLanguagePicker.FilteredLanguages.First(l => l.Code != host.Get<WorkspaceStateStore>().CurrentPair.Target.Code);
            agent.TargetLanguagePicker.SelectedLanguage = other;
            // Waits for a request with the new target and for its result in the popup.
            Until(() => host.App.Provider.Requests.LastOrDefault()?.Pair.Target == other && agent.HasTranslatedText);

            agent.CopyCommand.Execute(null);
            Until(() => x11.Clipboard == "GOOD DAY");
            Assert.NotSame(agent, agent = Agent(windows)); // copy closed it

            agent.Open("good day");
            // Replace becomes executable only once the popup has a translation.
            Until(() => agent.ReplaceCommand.CanExecute(null));
            agent.ReplaceCommand.Execute(null);
            Until(() => x11.Inserted.SequenceEqual(["GOOD DAY"]));

            agent = Agent(windows);
            agent.Open("good day");
            // Hands the popup's source text to the main window. Inserting back from there goes
            // through the same insertion adapter, which makes the second entry in Inserted.
            agent.EditInCylaniaCommand.Execute(null);
            Until(() => mainVm.Text.CanInsertBack);
            Assert.Equal("good day", mainVm.Text.SourceText);
            mainVm.Text.InsertBackCommand.Execute(null);
            Until(() => x11.Inserted.Count == 2);

            agent = Agent(windows);
            agent.CloseCommand.Execute(null);
            // After Close, the next lookup yields a new view model.
            Assert.NotSame(agent, Agent(windows));
        });
    }

    [Fact]
    public void Screen_capture_hotkey_starts_the_capture_flow()
    {
        TestApp.Run(() =>
        {
            var (_, x11, _, _) = Start();
            x11.PressCaptureHotkey();
            // The capture flow asks the overlay for a region once. The double returns no region.
            Until(() => x11.RegionRequests == 1);
        });
    }

    [Fact]
    public void Shortcuts_record_cancel_and_reset_with_the_hotkeys_suspended_meanwhile_and_persist()
    {
        TestApp.Run(() =>
        {
            var (host, x11, _, _) = Start();
            var settings = host.Get<SettingsWindow>();
            settings.Show();
            var shortcuts = host.Get<ShortcutsSettingsViewModel>();
            shortcuts.BeginRecordTranslationCommand.Execute(null);
            // Recording a shortcut suspends both the selection trigger and the capture hotkey.
            Assert.Equal((true, true), (x11.TriggerSuspended, x11.CaptureSuspended));
            settings.KeyPress(Key.Q, RawInputModifiers.Control, PhysicalKey.Q, "q");
            settings.KeyPress(Key.Q, RawInputModifiers.Control, PhysicalKey.Q, "q");
            // Two presses of Ctrl+Q are recorded as "Ctrl+Q+Q". Recording then ends, applies the
            // combination, and lifts both suspensions.
            Assert.Equal(("Ctrl+Q+Q", false, false), (x11.TriggerCombo, x11.TriggerSuspended, x11.CaptureSuspended));

            shortcuts.BeginRecordScreenCaptureCommand.Execute(null);
            // Escape cancels recording. The screen capture hotkey stays Ctrl+Alt+A in both the
            // view model and the adapter, and the suspension is lifted.
            settings.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.Equal(("Ctrl+Alt+A", "Ctrl+Alt+A", false), (shortcuts.ScreenCaptureHotkey, x11.CaptureCombo, x11.CaptureSuspended));

            // Clearing the adapter's combo shows that a new view model loads the stored value and
            // pushes it to the adapter again.
            x11.TriggerCombo = null;
            var next = ActivatorUtilities.CreateInstance<ShortcutsSettingsViewModel>(host.App.Services);
            Until(() => (next.TranslationHotkey, x11.TriggerCombo) == ("Ctrl+Q+Q", "Ctrl+Q+Q"));

            shortcuts.ResetAllToDefaultCommand.Execute(null);
            // Resetting applies the default to the adapter and writes it under the
            // "shortcuts.translation_hotkey" key.
            Assert.Equal(("Ctrl+C+C", "Ctrl+C+C"), (x11.TriggerCombo, host.Get<IKeyValueStore>().GetAsync("shortcuts.translation_hotkey").Result));
            settings.Close();
        });
    }

    [Fact]
    public void Launch_at_login_writes_and_removes_the_autostart_entry_and_reads_it_back()
    {
        // XDG_CONFIG_HOME is pointed at a fresh folder so that the autostart entry is written
        // there and not in the user's configuration.
        var config = Directory.CreateTempSubdirectory("cylania-xdg-").FullName;
        var entry = Path.Combine(config, "autostart", "cylania-translator.desktop");
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var host = new DesktopTestHost(configure: s => s.AddSingleton<IStartupService, XdgStartupService>());
            var general = host.Get<GeneralSettingsViewModel>();
            Assert.False(general.LaunchAtStartup);
            general.LaunchAtStartup = true;
            // The program as it was started (here the test runner, which dotnet runs): the host, the .dll, its arguments and folder.
            Assert.Equal(string.Join(' ', Environment.GetCommandLineArgs().Prepend(Environment.ProcessPath).Select(a => $"\"{a}\"")),
                File.ReadAllLines(entry).Single(l => l.StartsWith("Exec="))[5..]);
            Assert.Contains($"Path={Environment.CurrentDirectory}", File.ReadAllLines(entry));
            // A fresh view model reads the state back from the entry on disk.
            Assert.True(ActivatorUtilities.CreateInstance<GeneralSettingsViewModel>(host.App.Services).LaunchAtStartup);
            general.LaunchAtStartup = false;
            // Turning the option off deletes the entry.
            Assert.False(File.Exists(entry));
            Assert.False(ActivatorUtilities.CreateInstance<GeneralSettingsViewModel>(host.App.Services).LaunchAtStartup);
        }
        finally
        {
            // The variable is restored even when an assertion fails, because it is process-wide.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        }
    }

    /// <summary>The tray runs on Windows only (App joins it there); its close-to-tray works on any platform.</summary>
    [Fact]
    public void Tray_hides_the_main_window_on_close_until_the_app_exits()
    {
        TestApp.Run(() =>
        {
            var (host, _, main, _) = Start();
            var closed = false;
            main.Closed += (_, _) => closed = true;
            var tray = host.Get<ITrayPresentationService>();
            // A 1×1 bitmap is enough for the icon. The last argument is an action that does
            // nothing.
            tray.Initialize(main, new WindowIcon(new WriteableBitmap(new PixelSize(1, 1), new Vector(96, 96))), () => { });
            main.Close();
            // While the tray is set up, closing only hides the window, and Closed is not raised.
            Assert.Equal((false, false), (main.IsVisible, closed));
            // Once the app is marked as exiting, closing closes the window for real.
            tray.NotifyAppExiting();
            main.Show();
            main.Close();
            Assert.True(closed);
        });
    }
}

/// <summary>Records what the app hands the X11 adapters, and plays the user's key presses.</summary>
internal sealed class X11Double :
    ISelectionTranslationTriggerService, IGlobalHotkeyService, IWindowFocusService, IExternalTextInsertionService,
    IClipboardService, IOcrService, IScreenCaptureOverlayService
{
    public string? Clipboard { get; set; }
    public string? TriggerCombo { get; set; }
    /// <summary>
    /// Suspension and the combos are kept per interface, so the tests can check the selection
    /// trigger and the capture hotkey separately.
    /// </summary>
    public string? CaptureCombo { get; private set; }
    public bool TriggerSuspended { get; private set; }
    public bool CaptureSuspended { get; private set; }
    public List<string> Inserted { get; } = [];
    public int RegionRequests { get; private set; }

    public bool IsSupported => true;
    public event EventHandler? SelectionTranslationRequested;
    public event EventHandler? ScreenCaptureTriggered;
    /// <summary>
    /// Raises the event the app subscribes to, standing in for a user selecting text.
    /// </summary>
    public void Select() => SelectionTranslationRequested?.Invoke(this, EventArgs.Empty);
    public void PressCaptureHotkey() => ScreenCaptureTriggered?.Invoke(this, EventArgs.Empty);
    public void EnsureStarted() { }
    public void UpdateTriggerCombo(string combo) => TriggerCombo = combo;
    public void UpdateScreenCaptureHotkey(string combo) => CaptureCombo = combo;
    /// <summary>
    /// Explicit interface implementations keep the two SetSuspended calls apart.
    /// </summary>
    void ISelectionTranslationTriggerService.SetSuspended(bool suspended) => TriggerSuspended = suspended;
    void IGlobalHotkeyService.SetSuspended(bool suspended) => CaptureSuspended = suspended;
    /// <summary>
    /// A fixed cursor position that the popup's requested position is asserted against.
    /// </summary>
    public (int X, int Y)? GetCursorPosition() => (300, 400);
    public void BringToFront(nint handle) { }
    public Task<bool> TryInsertAsync(string text, CancellationToken ct = default) { Inserted.Add(text); return Task.FromResult(true); }
    public Task<string?> GetTextAsync(CancellationToken ct = default) => Task.FromResult(Clipboard);
    public Task SetTextAsync(string text, CancellationToken ct = default) { Clipboard = text; return Task.CompletedTask; }
    public void EnsureLanguageAvailable(string languageTag) { }
    public Task<string> RecognizeRegionAsync(ScreenRegion region, string languageTag, CancellationToken ct = default) => Task.FromResult("");
    public Task<string> RecognizeImageFileAsync(string filePath, string languageTag, CancellationToken ct = default) => Task.FromResult("");
    /// <summary>
    /// Counts each region request and answers with no region.
    /// </summary>
    public Task<PixelRect?> SelectRegionAsync(CancellationToken ct = default) { RegionRequests++; return Task.FromResult<PixelRect?>(null); }
}
