/*
 * Runs the startup orchestrator against one fake that plays the seeder, analytics, crash reporter,
 * URL opener and remote config. The seeder throws, yet the later steps still run. After
 * RunBackgroundInitAsync returns, the refresh loops keep fetching config and re-reading the
 * session until the token is cancelled. The test waits on those loops, switches the account
 * profile in between, and then checks the recorded calls and the stores they fill.
 */
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Configuration;
using Cylania.Translator.Application.Contracts.Diagnostics;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace Cylania.Translator.Tests.Application;

public class StartupSequenceTests
{
    [Fact]
    public async Task Startup_runs_every_step_past_a_failing_one_and_its_loops_keep_config_session_and_crash_context_current()
    {
        var fakes = new StartupFakes();
        var host = new ApplicationTestHost(configure: s =>
        {
            s.AddSingleton<IBundledModelSeeder>(fakes);
            s.AddSingleton<IAnalyticsService>(fakes);
            s.AddSingleton<ICrashReporter>(fakes);
            s.AddSingleton<IUrlOpener>(fakes);
            s.AddSingleton<IRemoteConfigProvider>(fakes);
            // Refresh intervals of 50 ms let both loops run several times within the test's waits.
            s.AddSingleton(new SessionRefreshOptions { RefreshInterval = TimeSpan.FromMilliseconds(50) });
            s.AddSingleton(new RemoteConfigOptions { RefreshInterval = TimeSpan.FromMilliseconds(50) });
        });
        host.Account.Profile = ApplicationTestHost.FreeUser();
        var session = host.Get<SessionStateStore>();
        using var stopping = new CancellationTokenSource();

        // Startup returns while the loops keep running, which is why fetches can reach two
        // afterwards.
        await host.Get<IStartupOrchestrator>().RunBackgroundInitAsync(stopping.Token);
        await WaitUntil(() => fakes.Fetches >= 2);
        // Changing the profile alone has to reach the crash reporter's context through the session
        // refresh loop.
        host.Account.Profile = ApplicationTestHost.Subscriber();
        await WaitUntil(() => fakes.Context?.Entitlement.Tier == PublicUserTier.Subscribed);
        stopping.Cancel();

        // The loops may still be writing Calls from pool threads, so reading the list takes the
        // same lock as Record.
        lock (fakes.Calls)
            Assert.Equal(["seed", "setup", "capture:App Install", "context", "user:8", "fetch"], fakes.Calls.Distinct().Take(6));
        Assert.Equal(["https://site.test/thanks"], fakes.Opened);
        // The user id is "7" after the profile switch. The 30000 limit comes from
        // CharacterCountRequestLimitPaid in the fetched parameters.
        Assert.Equal(("7", 30000), (fakes.UserId, session.CurrentEntitlement.MaxTextLength));
        // The send time is taken from the snapshot's 0.25 seconds.
        Assert.Equal(TimeSpan.FromSeconds(0.25), host.Get<RemoteConfigStateStore>().TranslationSendTime);
    }

    /// <summary>A seeder that fails, first-install analytics, a recording crash reporter and URL opener, and a remote config.</summary>
    private sealed class StartupFakes : IBundledModelSeeder, IAnalyticsService, ICrashReporter, IUrlOpener, IRemoteConfigProvider
    {
        /// <summary>
        /// Every recorded call goes through Record under a lock, because the startup steps and the
        /// loops add to it concurrently.
        /// </summary>
        public List<string> Calls { get; } = [];
        public List<string> Opened { get; } = [];
        /// <summary>
        /// This is a field rather than a property so that Interlocked can update it from the loop's
        /// threads.
        /// </summary>
        public int Fetches;
        public CapabilitySnapshot? Context;
        public string? UserId;

        private void Record(string call) { lock (Calls) Calls.Add(call); }
        /// <summary>
        /// Records the call before throwing, so the seeding step shows up in Calls even though it
        /// fails.
        /// </summary>
        public Task<bool> SeedAsync(CancellationToken ct = default) { Record("seed"); throw new IOException("no bundled models"); }
        public Task<bool> SetupAsync(CancellationToken ct = default) { Record("setup"); return Task.FromResult(true); }
        public Task IdentifyAsync(string email, long userId, CancellationToken ct = default) => Task.CompletedTask;
        public void Reset() { }
        public void Capture(string eventName, Dictionary<string, object?>? properties = null) => Record("capture:" + eventName);
        public void SetAppContext(CapabilitySnapshot snapshot) { Context = snapshot; Record("context"); }
        public void SetUser(string? userId, string? email) { UserId = userId; Record("user:" + userId); }
        public void Open(string url) => Opened.Add(url);

        public Task<RemoteConfigSnapshot> FetchAsync(CancellationToken ct = default)
        {
            Interlocked.Increment(ref Fetches);
            Record("fetch");
            // Each fetch returns the same snapshot, so repeated refreshes leave the stores
            // unchanged after the first.
            return Task.FromResult(new RemoteConfigSnapshot(TimeSpan.FromSeconds(0.25), new Dictionary<string, string>
            {
                ["CharacterCountRequestLimitPaid"] = "30000",
                ["InstallThankPageFirstOpen"] = "https://site.test/thanks",
            }.AsReadOnly()));
        }
    }
}
