/*
 * Drives the real host end to end against an in-process server on a free port. A registered
 * account is given a subscription through the server's test endpoint. Offline packs are then
 * downloaded through the background job coordinator. The app switches to the native SDK provider
 * and translates with the installed models, and finally model import and removal are checked.
 * BuildHost and WriteSettings are also used from other test classes. Each run keeps its settings,
 * database and models in its own temp folder.
 */
using System.IO.Compression;
using Cylania.Stubs.CloudServer;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Application.State;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Desktop.Host.Composition;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Tests.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Cylania.Translator.Tests.Host;

public class OfflineModeTests
{
    /// <summary>The real host with the local settings pointed at an in-process stand-in server and temp folders.</summary>
    internal static IHost BuildHost(string serverUrl, string folder)
    {
        var root = InfrastructureTestHost.RepositoryRoot;
        // The arguments are read after the rewritten settings file, so storage, models and the
        // native engine paths given here take precedence over it.
        return ServiceRegistration.BuildHost(["--SettingsFile", WriteSettings(serverUrl, folder), "--Storage:DatabasePath", Path.Combine(folder, "cylania.db"),
            "--OfflineModels:BasePath", Path.Combine(folder, "models"), "--NativeSdk:ReleaseFolderPath", Path.Combine(root, "stubs", "run", "native"),
            "--NativeSdk:WorkerExecutablePath", InfrastructureTestHost.WorkerPath]);
    }

    /// <summary>The local settings with every URL pointed at <paramref name="serverUrl"/>, written into <paramref name="folder"/>.</summary>
    internal static string WriteSettings(string serverUrl, string folder)
    {
        var settings = Path.Combine(folder, "settings.json");
        File.WriteAllText(settings, File.ReadAllText(Path.Combine(InfrastructureTestHost.RepositoryRoot, "stubs", "appsettings.Local.json"))
            .Replace("http://127.0.0.1:5080/", serverUrl).Replace("ws://127.0.0.1:5080/", serverUrl.Replace("http", "ws")));
        return settings;
    }

    [Fact]
    public async Task A_subscriber_downloads_packs_switches_offline_and_translates_through_the_native_engine()
    {
        await using var server = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        // The trailing slash lets relative paths such as "test/subscription" be appended directly.
        var url = server.Urls.First() + "/";
        var folder = Directory.CreateTempSubdirectory("cylania-offline-").FullName;
        using var host = BuildHost(url, folder);
        T Get<T>() where T : notnull => host.Services.GetRequiredService<T>();

        // Offline packs need the paid tier: the test's own call to the stand-in grants it.
        await Get<IAccountService>().RegisterAsync("ann@example.test", "secret-1");
        using (var http = new HttpClient())
            (await http.PostAsync(url + "test/subscription",
                new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "ann@example.test", ["active"] = "true" }))).EnsureSuccessStatusCode();
        // Refreshing makes the session see the subscription just granted, before the catalog is
        // requested.
        await Get<SessionStateStore>().RefreshAsync();

        var packages = (await Get<GetOfflineModelCatalogUseCase>().ExecuteAsync()).Value!.Packages;
        Assert.Equal(["ar", "de", "es", "fr"], packages.Select(p => p.Id).Order());
        var jobs = Get<IBackgroundJobCoordinator>();
        var progress = new List<int>();
        jobs.JobUpdated += (_, job) => { lock (progress) progress.Add(job.Progress.Percent); };
        // Queues one pack's download and polls every 20 ms until the job leaves Queued or Running,
        // then returns the final status. With cancel set, Cancel is called right after queuing, so
        // the job is expected to end Cancelled. There is no timeout, so a job that never finishes
        // hangs the test.
        async Task<BackgroundJobStatus> Download(string id, bool cancel = false)
        {
            var job = Get<QueueOfflineModelDownloadUseCase>().Execute(packages.Single(p => p.Id == id)).Value;
            if (cancel)
                jobs.Cancel(job);
            while (jobs.Get(job)!.Status is BackgroundJobStatus.Queued or BackgroundJobStatus.Running)
                await Task.Delay(20);
            return jobs.Get(job)!.Status;
        }
        Assert.Equal(BackgroundJobStatus.Completed, await Download("de"));
        Assert.Equal(BackgroundJobStatus.Completed, await Download("fr"));
        Assert.Equal(BackgroundJobStatus.Cancelled, await Download("es", cancel: true));
        // Some update must have reported exactly 90 percent, so progress has to be reported before
        // a job ends.
        Assert.Contains(90, progress);

        Assert.True(await Get<IOfflineTranslationActivator>().TryActivateAsync());
        Assert.Equal(CapabilityProviderKind.SdkApi, Get<WorkspaceStateStore>().ActiveProviderKind);
        var languages = (await Get<FetchLanguagesUseCase>().ExecuteAsync(forceRefresh: true)).Value!;
        // Only completed packs count: de and fr around English give de, en and fr, and the
        // cancelled es is absent.
        Assert.Equal(["de", "en", "fr"], languages.Select(l => l.Code).Order());
        var pair = new LanguagePair(languages.Single(l => l.Code == "fr"), languages.Single(l => l.Code == "de"));
        // Installed pairs are to and from English (see the fr_en and en_fr check below), so fr to
        // de goes through both packs' models.
        var translated = await Get<TranslateTextUseCase>().ExecuteAsync(new TranslationRequest("Bonjour ami", pair));
        Assert.Equal("Hallo freund", translated.Value!.TranslatedText);
        // The newest history entry records which provider served the request, so the translation
        // must have come from the native engine.
        Assert.Equal(CapabilityProviderKind.SdkApi, (await Get<IHistoryRepository>().GetRecentAsync(1))[0].Result.UsedProviderKind);

        var notAModel = Path.Combine(folder, "notes.zip");
        using (var zip = ZipFile.Open(notAModel, ZipArchiveMode.Create))
            zip.CreateEntry("readme.txt");
        // A zip holding only readme.txt is not a model archive, and import must report failure.
        Assert.False((await Get<ImportOfflineModelArchiveUseCase>().ExecuteAsync(notAModel)).IsSuccess);
        var german = (await Get<GetOfflineModelCatalogUseCase>().ExecuteAsync()).Value!.Packages.Single(p => p.Id == "de");
        Assert.True((await Get<RemoveOfflineModelPackageUseCase>().ExecuteAsync(german)).IsSuccess);
        // Removing de leaves only the French pack's two pairs, and OrderDescending puts "fr_en"
        // before "en_fr".
        Assert.Equal(["fr_en", "en_fr"], (await Get<GetOfflineModelCatalogUseCase>().ExecuteAsync()).Value!.InstalledModelPairs.OrderDescending());
        await server.StopAsync();
    }
}
