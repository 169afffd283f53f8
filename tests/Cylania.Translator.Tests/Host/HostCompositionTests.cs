/*
 * Starts the program's real composition root in two ways and checks it end to end. First it builds
 * the host in-process and resolves each top-level window type from its container. Then it runs the
 * worker as a separate process, sends it SIGINT once it logs that startup completed, and requires
 * exit code 0 and a logged exit request. Both tests keep their database and settings in fresh temp
 * folders. Sharing the SpeechAndImageTests collection keeps these tests from running alongside the
 * ones that start their own X server.
 */
using System.Diagnostics;
using Cylania.Stubs.CloudServer;
using Cylania.Translator.Desktop.Host.Composition;
using Cylania.Translator.Desktop.UI.Views;
using Cylania.Translator.Tests.Desktop;
using Cylania.Translator.Tests.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Host;

[Collection(nameof(SpeechAndImageTests))]
public class HostCompositionTests
{
    [Fact]
    public void The_real_host_with_the_local_settings_resolves_every_window()
    {
        var folder = Directory.CreateTempSubdirectory("cylania-host-").FullName;
        using var host = ServiceRegistration.BuildHost(
            ["--SettingsFile", Path.Combine(InfrastructureTestHost.RepositoryRoot, "stubs", "appsettings.Local.json"), "--Storage:DatabasePath", Path.Combine(folder, "cylania.db")]);

        TestApp.Run(() =>
        {
            foreach (var window in new[] { typeof(MainWindow), typeof(SettingsWindow), typeof(OnboardingWindow), typeof(ActivationWindow),
                         typeof(UpgradeWindow), typeof(AgentWindow), typeof(InformationWindow) })
                Assert.IsType(window, host.Services.GetRequiredService(window));
        });
    }

    [Fact]
    public Task Ctrl_C_ends_the_program_the_way_closing_its_main_window_does() => SpeechAndImageTests.OnXvfb(async () =>
    {
        await using var server = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        var folder = Directory.CreateTempSubdirectory("cylania-signal-").FullName;
        // Port 0 in the server's URL lets the OS pick a free port, and server.Urls reports the
        // bound address after StartAsync. The worker's settings file is rewritten to point at that
        // address.
        var start = new ProcessStartInfo("dotnet", [InfrastructureTestHost.WorkerPath, "--SettingsFile", OfflineModeTests.WriteSettings(server.Urls.First() + "/", folder),
            "--OfflineModels:BasePath", Path.Combine(folder, "models")]) { RedirectStandardOutput = true, WorkingDirectory = InfrastructureTestHost.RepositoryRoot };
        // Anything the worker puts under the XDG data directory lands in the temp folder instead
        // of the user's home.
        start.Environment["XDG_DATA_HOME"] = folder;
        using var program = Process.Start(start)!;
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // output-reading thread that calls TrySetResult.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var exitRequested = false;
        program.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains("Background startup sequence completed.") == true) started.TrySetResult();
            // The compound assignment keeps the flag true once the exit line has been seen, so
            // later lines cannot clear it.
            exitRequested |= e.Data?.Contains("Application exit requested (ExitCode=0).") == true;
        };
        program.BeginOutputReadLine();
        // WaitAsync throws TimeoutException after 60 seconds, so the signal is only sent to a
        // worker that finished starting.
        await started.Task.WaitAsync(TimeSpan.FromSeconds(60));

        SpeechAndImageTests.kill(program.Id, 2); // SIGINT, as Ctrl+C sends it
        var exited = program.WaitForExit(30_000);
        // A worker still running after 30 seconds is killed with its children so the test cannot
        // hang; the assertion on exited still fails.
        if (!exited) program.Kill(entireProcessTree: true);
        program.WaitForExit(); // the rest of its output
        Assert.True(exited);
        Assert.Equal(0, program.ExitCode);
        Assert.True(exitRequested);
        await server.StopAsync();
    });
}
