/*
 * Each test builds the Website profile's services over a fresh temp folder, an in-process server
 * on a free port and file-backed microphone and speaker devices. It then drives the main window's
 * view model the way the view would. The helpers nest: WithStandInServer supplies the server URL,
 * and StartAsync wires the container and waits for languages. The screen tests also wrap
 * themselves in OnScreenWithText, which starts a private Xvfb through OnXvfb, paints an image on
 * its root window and dispatches onto the headless Avalonia UI thread. External tools run as child
 * processes: convert and display for images, espeak-ng to record the microphone file, and Xvfb for
 * the screen.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Cylania.Stubs.CloudServer;
using Cylania.Stubs.Devices;
using Cylania.Translator.Application.Composition;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Delivery;
using Cylania.Translator.Application.Lifecycle;
using Cylania.Translator.Desktop.UI.Composition;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Infrastructure.Composition;
using Cylania.Translator.Tests.Desktop;
using Cylania.Translator.Tests.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Host;

/// <summary>
/// Read aloud, dictation, screen text and images through the program's layers as ServiceRegistration joins them
/// (espeak-ng, pocketsphinx, tesseract, the device stand-ins, the in-process stand-in server); only the dialogs are
/// recorded. The screen tests run on their own X server, so the collection runs apart from the others.
/// </summary>
[CollectionDefinition(nameof(SpeechAndImageTests), DisableParallelization = true)]
[Collection(nameof(SpeechAndImageTests))]
public class SpeechAndImageTests
{
    /// <summary>
    /// Records only the missing-language-pack prompt, keeping its message text. Every other dialog
    /// throws NotSupportedException, so a test that opens one fails.
    /// </summary>
    private sealed class Dialogs : IDialogService
    {
        public List<string> Shown { get; } = [];
        public Task ShowLanguagePackMissingAsync(string featureName, string message, string settingsUri) { Shown.Add(message); return Task.CompletedTask; }
        public Task<bool> ShowMessageAsync(string title, string message) => throw new NotSupportedException();
        public Task<bool> ShowConfirmationAsync(string title, string message) => throw new NotSupportedException();
        public Task<(Language Source, Language Target)?> ShowFileTranslationOptionsAsync(IReadOnlyList<Language> availableLanguages, Language initialSource,
            Language initialTarget, IReadOnlyList<string> fileNames, GeneralSettingsViewModel generalSettings, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Shared by all tests in the class: the microphone WAV and the rendered images live here. Each
    /// StartAsync call gets its own folder for the database and speaker output.
    /// </summary>
    private static readonly string Folder = Directory.CreateTempSubdirectory("cylania-speech-").FullName;
    private static readonly string Microphone = Path.Combine(Folder, "microphone.wav");

    /// <summary>
    /// Process.Kill sends only SIGKILL, so libc's kill is called directly to send SIGINT or
    /// SIGTERM. It is internal so other test classes can signal their processes, and its return
    /// value is ignored.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    internal static extern int kill(int pid, int signal);

    /// <summary>
    /// Blocks until the tool exits, so the file or screen content it produces exists before the
    /// next step.
    /// </summary>
    private static void Run(string program, params string[] args)
    {
        using var process = Process.Start(program, args);
        process.WaitForExit();
    }

    /// <summary>The main window's view model with en -> es chosen, over a fresh speaker folder.</summary>
    private static async Task<(MainWindowViewModel Main, Dialogs Dialogs, string Speaker, IServiceProvider Services)> StartAsync(string serverUrl)
    {
        // A separate folder per call keeps one test's database and speaker files from being
        // counted by another.
        var folder = Directory.CreateTempSubdirectory("cylania-speech-").FullName;
        // The in-memory values are added after the JSON, so these three keys override the local
        // settings file; later configuration providers win.
        var configuration = new ConfigurationBuilder()
            .AddJsonStream(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(File.ReadAllText(
                Path.Combine(InfrastructureTestHost.RepositoryRoot, "stubs", "appsettings.Local.json")).Replace("http://127.0.0.1:5080/", serverUrl))))
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Storage:DatabasePath"] = Path.Combine(folder, "cylania.db"),
                ["Devices:MicrophoneWavPath"] = Microphone,
                ["Devices:SpeakerOutputFolder"] = Path.Combine(folder, "speaker"),
            }).Build();
        var dialogs = new Dialogs();
        var services = new ServiceCollection().AddLogging().AddSingleton(new SessionRefreshOptions());
        services.AddApplicationServices(DeliveryProfile.Website).AddInfrastructureServices(configuration).AddDesktopUiServices();
        // In Microsoft DI the last registration of a service is the one GetRequiredService
        // returns, so these calls replace the update and dialog services registered earlier.
        services.AddSingleton<IAppUpdateService, NoopUpdateService>().AddStandInDevices(configuration).AddSingleton<IDialogService>(dialogs);
        var provider = services.BuildServiceProvider();
        var main = provider.GetRequiredService<MainWindowViewModel>();
        // Languages load asynchronously after the view model is created, and Choose's First would
        // throw if none had arrived.
        await WaitUntil(() => main.AvailableLanguages.Count > 0 && main.SelectedSourceLanguage is not null);
        Choose(main, "en", "es");
        return (main, dialogs, Path.Combine(folder, "speaker"), provider);
    }

    /// <summary>
    /// Matches by code prefix in AvailableLanguages order, so "en" picks the first code starting
    /// with en, such as en_GB. First throws if nothing matches.
    /// </summary>
    private static void Choose(MainWindowViewModel main, string source, string target)
    {
        main.SelectedSourceLanguage = main.AvailableLanguages.First(l => l.Code.StartsWith(source));
        main.SelectedTargetLanguage = main.AvailableLanguages.First(l => l.Code.StartsWith(target));
    }

    private static async Task WithStandInServer(Func<string, Task> test)
    {
        await using var server = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        await test(server.Urls.First() + "/");
        await server.StopAsync();
    }

    /// <summary>Runs <paramref name="test"/> on the headless UI thread with DISPLAY on an Xvfb whose root window shows two printed lines.</summary>
    private static Task OnScreenWithText(Func<Task> test) => OnXvfb(async () =>
    {
        var image = Path.Combine(Folder, "two-languages.png");
        // Renders two printed lines into a 700x220 white image, the second line in German, so
        // reading the whole region must return both.
        Run("convert", "-size", "700x220", "xc:white", "-font", "DejaVu-Sans", "-pointsize", "36", "-fill", "black",
            "-annotate", "+30+80", "hello world good friend", "-annotate", "+30+170", "Guten Morgen, mein Freund", image);
        // Makes the image the root window background of the current DISPLAY, which OnXvfb has
        // already pointed at the private server.
        Run("display", "-window", "root", image);
        // Dispatch runs the test on the headless session's UI thread; the returned true only fills
        // Dispatch's result type.
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(TestApp).Assembly).Dispatch(async () => { await test(); return true; }, CancellationToken.None);
    });

    /// <summary>Runs <paramref name="test"/> with DISPLAY on an Xvfb of its own.</summary>
    internal static async Task OnXvfb(Func<Task> test)
    {
        // Takes the first display number from 70 to 99 whose socket and lock files are both
        // absent; First throws if all 30 are taken.
        var display = Enumerable.Range(70, 30).First(n => !File.Exists($"/tmp/.X11-unix/X{n}") && !File.Exists($"/tmp/.X{n}-lock"));
        using var xvfb = Process.Start("Xvfb", [$":{display}", "-screen", "0", "1200x800x24"]);
        var previous = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", $":{display}");
        try
        {
            // Xvfb creates the socket once it accepts connections, so waiting for it keeps clients
            // from connecting too early.
            await WaitUntil(() => File.Exists($"/tmp/.X11-unix/X{display}"));
            await test();
        }
        finally
        {
            // DISPLAY is process-wide, so the previous value is restored before the server is
            // stopped.
            Environment.SetEnvironmentVariable("DISPLAY", previous);
            kill(xvfb.Id, 15); // SIGTERM: Xvfb removes its socket and lock
            xvfb.WaitForExit();
        }
    }

    [Fact]
    public Task Read_aloud_speaks_the_source_and_the_translation_into_the_speaker_and_stop_ends_it() => WithStandInServer(async url =>
    {
        var (main, _, speaker, services) = await StartAsync(url);
        main.Text.SourceText = "hello world";
        await WaitUntil(() => main.Text.TranslatedText == "hola mundo");

        await main.VoiceCapture.SpeakSourceTextCommand.ExecuteAsync(null);
        await main.VoiceCapture.SpeakTranslatedTextCommand.ExecuteAsync(null);
        // Each spoken command writes one WAV into the speaker folder, so source plus translation
        // give 2.
        Assert.Equal(2, Directory.GetFiles(speaker, "*.wav").Length);

        // Thirty repetitions make the speech long enough that stop arrives while it is still
        // running; the test waits for a third file before stopping.
        main.Text.SourceText = string.Concat(Enumerable.Repeat("hello world ", 30));
        var speaking = main.VoiceCapture.SpeakSourceTextCommand.ExecuteAsync(null);
        await WaitUntil(() => Directory.GetFiles(speaker).Length == 3);
        main.VoiceCapture.StopSpeechCommand.Execute(null);
        // Stop must end the pending command within 3 seconds, or WaitAsync throws
        // TimeoutException.
        await speaking.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.False(main.VoiceCapture.IsSpeaking);

        // Offline mode falls back to the cloud voice, asking with the native language code ("es", not "es_ES").
        Assert.True(await services.GetRequiredService<IServerSpeechService>().IsLanguageSupportedAsync("es"));
    });

    [Fact]
    public Task Dictation_puts_the_spoken_sentence_at_the_caret_prompts_for_a_missing_pack_and_is_off_with_auto_detect() => WithStandInServer(async url =>
    {
        // Writes the spoken phrase into the WAV file that the configured microphone reads as its
        // input.
        Run("espeak-ng", "-v", "en-us+m3", "-s", "140", "-w", Microphone, "hello world");
        var (main, dialogs, _, _) = await StartAsync(url);
        var voice = main.VoiceCapture;
        main.Text.SourceText = "good friend";
        // A caret at 0 puts the dictated words before the existing text: "hello world" and "good
        // friend" give the asserted "hello world good friend".
        voice.GetSourceCaretIndex = () => 0; // as the view hands over its caret and text box
        voice.SetSourceText = text => main.Text.SourceText = text;

        var recording = voice.ToggleMicrophoneCommand.ExecuteAsync(null);
        // Recording stays open for 2.5 seconds, and the second toggle stops it.
        await Task.Delay(2500);
        await voice.ToggleMicrophoneCommand.ExecuteAsync(null);
        await recording;
        Assert.Equal("hello world good friend", main.Text.SourceText);

        Choose(main, "fr", "es");
        await voice.ToggleMicrophoneCommand.ExecuteAsync(null);
        // With French as the source, the toggle shows one missing-pack prompt naming French
        // instead of recording.
        Assert.Contains("French", Assert.Single(dialogs.Shown));
        Assert.False(voice.IsRecording);

        main.SourceLanguagePicker.SelectedLanguage = main.SourceLanguagePicker.FilteredLanguages.First(l => l.Code == "auto");
        // Choosing auto-detect as the source turns the microphone off.
        Assert.False(voice.IsMicrophoneEnabled);
    });

    [Fact]
    public Task Screen_text_is_read_from_the_dragged_region_and_escape_cancels() => WithStandInServer(async url =>
    {
        await OnScreenWithText(async () =>
        {
            var (main, _, _, _) = await StartAsync(url);
            ScreenCaptureOverlay? overlay = null;
            // The class handler catches the overlay when it opens; disposing the subscription at
            // the end removes the handler.
            using var opened = Window.WindowOpenedEvent.AddClassHandler<ScreenCaptureOverlay>((window, _) => overlay = window);
            var capture = main.VoiceCapture.CaptureScreenTextCommand.ExecuteAsync(null);
            await WaitUntil(() => overlay is not null);
            // The drag from (5,5) to (600,210) covers both text lines of the painted image.
            overlay!.MouseDown(new Point(5, 5), MouseButton.Left);
            overlay.MouseMove(new Point(600, 210));
            overlay.MouseUp(new Point(600, 210), MouseButton.Left);
            await capture;
            // Reading separates the two printed lines with a blank line, so the result holds both
            // languages.
            Assert.Equal("hello world good friend\n\nGuten Morgen, mein Freund", main.Text.SourceText);
            await WaitUntil(() => main.Text.TranslatedText.StartsWith("hola mundo bueno amigo"));

            overlay = null;
            capture = main.VoiceCapture.CaptureScreenTextCommand.ExecuteAsync(null);
            await WaitUntil(() => overlay is not null);
            // Escape cancels the capture, which must finish within 5 seconds and leave the text
            // from the first capture in place.
            overlay!.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await capture.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.StartsWith("hello world", main.Text.SourceText);
        });
    });

    [Fact]
    public Task Images_dropped_are_read_into_the_text_tab_and_an_image_without_text_says_so() => WithStandInServer(async url =>
    {
        await OnScreenWithText(async () =>
        {
            var (main, _, _, _) = await StartAsync(url);
            // Dropping an image with text reads it, switches to Text mode and translates the
            // result.
            main.HandleDroppedFiles([Path.Combine(Folder, "two-languages.png")]);
            await WaitUntil(() => main.Text.TranslatedText.StartsWith("hola mundo bueno amigo"));
            Assert.Equal(MainWindowMode.Text, main.Mode);

            var blank = Path.Combine(Folder, "no-text.png");
            // A white image with only a blue circle has no text, so the view model stays in Image
            // mode and shows the no-text message.
            Run("convert", "-size", "300x200", "xc:white", "-fill", "blue", "-draw", "circle 150,100 150,40", blank);
            main.HandleDroppedFiles([blank]);
            await WaitUntil(() => main.ImageTranslation.ErrorMessage == "No text was found in the image.");
            Assert.Equal(MainWindowMode.Image, main.Mode);
        });
    });
}
