using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Orchestration;
using Cylania.Translator.Application.FileTranslation;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Application.Orchestration.BackgroundJobs.Handlers;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Tests.Application;

public class BackgroundJobTests
{
    private static readonly OfflineModelPackage Package =
        new("en_de", "de", "German", "1", 10, 20, "en_de.zip", IsInstalled: false, IsUpdateAvailable: false);

    [Fact]
    public async Task A_queued_model_download_reaches_its_handler_and_completes()
    {
        var host = new ApplicationTestHost();
        var jobs = host.Get<IBackgroundJobCoordinator>();

        var jobId = host.Get<QueueOfflineModelDownloadUseCase>().Execute(Package).Value;
        var snapshot = await WaitForEndAsync(jobs, jobId);

        Assert.Equal(BackgroundJobStatus.Completed, snapshot.Status);
        Assert.Equal(["en_de"], host.Models.Installed);
    }

    [Fact]
    public async Task A_running_download_is_cancelled_and_a_second_request_joins_it()
    {
        var host = new ApplicationTestHost();
        host.Models.Gate = new TaskCompletionSource();
        var jobs = host.Get<IBackgroundJobCoordinator>();
        var queue = host.Get<QueueOfflineModelDownloadUseCase>();

        var jobId = queue.Execute(Package).Value;
        var again = queue.Execute(Package).Value;
        await WaitUntilAsync(() => jobs.Get(jobId)!.Status == BackgroundJobStatus.Running);
        jobs.Cancel(jobId);
        var snapshot = await WaitForEndAsync(jobs, jobId);

        Assert.Equal(jobId, again);
        Assert.Equal(BackgroundJobStatus.Cancelled, snapshot.Status);
        Assert.Empty(host.Models.Installed);
    }

    [Fact]
    public async Task Failures_end_as_failed_jobs_with_the_users_message()
    {
        var host = new ApplicationTestHost();
        host.Models.Failure = new HttpRequestException("reset");
        var jobs = host.Get<IBackgroundJobCoordinator>();
        var source = Path.Combine(host.FileSystem.Root, "a.txt");
        await File.WriteAllTextAsync(source, "hi");

        var download = await WaitForEndAsync(jobs, host.Get<QueueOfflineModelDownloadUseCase>().Execute(Package).Value);
        var document = await WaitForEndAsync(jobs, jobs.Enqueue(BackgroundJobKind.DocumentTranslation,
            new DocumentTranslationJobPayload(source, source + ".de", "en", "de")));

        Assert.Equal(BackgroundJobStatus.Failed, download.Status);
        Assert.Equal("Err_OfflineModel_DownloadFailed", download.ErrorMessage);
        Assert.Equal(BackgroundJobStatus.Failed, document.Status);
        Assert.Equal("Err_File_SubscriptionRequired", document.ErrorMessage);
    }

    [Fact]
    public async Task A_subscribers_document_job_writes_the_planned_output()
    {
        var host = new ApplicationTestHost();
        host.Account.Profile = ApplicationTestHost.Subscriber();
        await host.Get<Cylania.Translator.Application.State.SessionStateStore>().RefreshAsync();
        var source = Path.Combine(host.FileSystem.Root, "report.txt");
        await File.WriteAllTextAsync(source, "hi");
        var plan = host.Get<FileTranslationWorkflow>().PlanOutput(source, "de_DE", SavePathPolicy.SourceFolder, null);
        var jobs = host.Get<IBackgroundJobCoordinator>();

        var snapshot = await WaitForEndAsync(jobs, jobs.Enqueue(BackgroundJobKind.DocumentTranslation,
            new DocumentTranslationJobPayload(source, plan.OutputPath, "en", "de")));

        Assert.Equal(BackgroundJobStatus.Completed, snapshot.Status);
        Assert.True(File.Exists(Path.Combine(host.FileSystem.Root, "report (de).txt")));
    }

    private static async Task<BackgroundJobSnapshot> WaitForEndAsync(IBackgroundJobCoordinator jobs, Guid id)
    {
        await WaitUntilAsync(() => jobs.Get(id)!.Status is BackgroundJobStatus.Completed or BackgroundJobStatus.Failed or BackgroundJobStatus.Cancelled);
        return jobs.Get(id)!;
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(10);
        }
        Assert.True(condition());
    }
}
