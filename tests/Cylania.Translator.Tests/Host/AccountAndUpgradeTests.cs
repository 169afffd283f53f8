/*
 * Runs account and upgrade flows against the real host wired to an in-process StandInServer.
 * StandInProgram starts the server on a free port and copies the local settings with the port
 * replaced. It builds the host with its own temporary database and model folder, and awaits the
 * background startup before returning. Tests drive the view models, then read back through the
 * server's test routes what it received: the analytics events and the subscription flag the test
 * sets.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Cylania.Stubs.CloudServer;
using Cylania.Translator.Application.Contracts.Lifecycle;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.Host.Composition;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Tests.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Mode = Cylania.Translator.Desktop.UI.ViewModels.AccountSettingsViewModel.AccountMode;

namespace Cylania.Translator.Tests.Host;

public class AccountAndUpgradeTests
{
    [Fact]
    public async Task Register_sign_out_and_sign_in_run_against_the_stand_in_and_analytics_reach_its_sink()
    {
        await using var program = await StandInProgram.StartAsync();
        var account = program.Get<AccountSettingsViewModel>();
        // The remote configuration arrives from the server after startup; once PrivacyURL points
        // at this server's root, that fetch has been applied.
        await WaitUntil(() => program.Get<RemoteConfigStateStore>().GetUrl("PrivacyURL", "") == program.Root + "site/privacy-policy/");

        // Register takes the username from the part before the @, so the profile shows "ann".
        await Register(account, "ann@example.test");
        Assert.Equal((Mode.Profile, "ann", PublicUserTier.LoggedIn), (account.Mode, account.AccountDisplayName, program.Get<SessionStateStore>().CurrentPublicTier));
        await account.SignOutCommand.ExecuteAsync(null);
        Assert.Equal((Mode.Login, PublicUserTier.Guest), (account.Mode, program.Get<SessionStateStore>().CurrentPublicTier));

        (account.Email, account.Password) = ("ann@example.test", "wrong");
        // A wrong password keeps the login mode and shows the server's invalid-credentials
        // message; the correct password then signs in.
        await account.SignInCommand.ExecuteAsync(null);
        Assert.Equal((Mode.Login, "Invalid email or password."), (account.Mode, account.ErrorMessage));
        account.Password = "pw-1";
        await account.SignInCommand.ExecuteAsync(null);
        Assert.Equal("ann@example.test", account.AccountEmail);

        // Sorting the received events makes the check independent of the order the batches arrive
        // in; polling continues until exactly these six names are present.
        string[] expected = ["$identify", "$identify", "App Install", "Login", "Logout", "Sign Up"];
        await WaitUntil(() => program.Events().Order().SequenceEqual(expected));
    }

    [Fact]
    public async Task The_store_answers_unpaid_and_check_subscription_takes_up_a_subscription_set_by_the_test()
    {
        await using var program = await StandInProgram.StartAsync();
        await Register(program.Get<AccountSettingsViewModel>(), "bo@example.test");
        var upgrade = program.Get<UpgradeWindowViewModel>();

        // With no subscription on the server, the purchase is expected to record an error and
        // leave the view model unsubscribed.
        await upgrade.PurchaseYearlyCommand.ExecuteAsync(null);
        Assert.Equal((true, false), (upgrade.HasPurchaseError, upgrade.IsSubscribed));

        (await program.Server.PostAsync("test/subscription",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "bo@example.test", ["active"] = "true" }))).EnsureSuccessStatusCode();
        // The test route has just marked the account active on the server, so the check is
        // expected to raise the session tier to Subscribed.
        await upgrade.CheckSubscriptionCommand.ExecuteAsync(null);
        Assert.Equal((true, PublicUserTier.Subscribed), (upgrade.IsSubscribed, program.Get<SessionStateStore>().CurrentPublicTier));
    }

    /// <summary>
    /// Switches the form to registration mode first, then fills all four fields with matching
    /// passwords.
    /// </summary>
    private static async Task Register(AccountSettingsViewModel account, string email)
    {
        account.SwitchToRegisterCommand.Execute(null);
        (account.Username, account.Email, account.Password, account.ConfirmPassword) = (email.Split('@')[0], email, "pw-1", "pw-1");
        await account.RegisterCommand.ExecuteAsync(null);
    }
}

/// <summary>
/// The real host with the local settings, pointed at an in-process stand-in server on a free port,
/// after its background startup sequence.
/// </summary>
internal sealed class StandInProgram : IAsyncDisposable
{
    private readonly WebApplication _server;
    private readonly IHost _host;
    /// <summary>
    /// Cancelled on dispose to stop the background startup work that StartAsync began.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    private StandInProgram(WebApplication server, IHost host, string root)
    {
        (_server, _host, Root) = (server, host, root);
        // A client for the server's own routes, such as the test hooks used by the tests above.
        Server = new HttpClient { BaseAddress = new Uri(root) };
    }

    public string Root { get; }
    public HttpClient Server { get; }

    public static async Task<StandInProgram> StartAsync()
    {
        // Port 0 lets the OS choose a free port; the bound address is read back from Urls after
        // start.
        var server = StandInServer.Create(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        // Normalised to one trailing slash so relative routes such as "test/analytics" resolve
        // under it.
        var root = server.Urls.First().TrimEnd('/') + "/";
        var folder = Directory.CreateTempSubdirectory("cylania-standin-").FullName;
        var settings = Path.Combine(folder, "settings.json");
        File.WriteAllText(settings, File.ReadAllText(Path.Combine(InfrastructureTestHost.RepositoryRoot, "stubs", "appsettings.Local.json"))
            .Replace("127.0.0.1:5080", new Uri(root).Authority));
        var host = ServiceRegistration.BuildHost(["--SettingsFile", settings, "--Storage:DatabasePath", Path.Combine(folder, "cylania.db"),
            "--OfflineModels:BasePath", Path.Combine(folder, "models")]);
        var program = new StandInProgram(server, host, root);
        // Awaited before returning, so the startup sequence has run before any test code uses the
        // host.
        await host.Services.GetRequiredService<IStartupOrchestrator>().RunBackgroundInitAsync(program._stopping.Token);
        return program;
    }

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    /// <summary>The names of the events the stand-in's PostHog sink has received.</summary>
    public List<string> Events() => Server.GetFromJsonAsync<JsonElement[]>("test/analytics").GetAwaiter().GetResult()!
        .Where(r => r.GetProperty("path").GetString() == "/posthog/batch/")
        .SelectMany(r => r.GetProperty("body").GetProperty("batch").EnumerateArray())
        .Select(e => e.GetProperty("event").GetString()!).ToList();

    /// <summary>
    /// Tears down in reverse order of start: it cancels startup work, disposes the host, then
    /// disposes the server and its client.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        await ((IAsyncDisposable)_host).DisposeAsync();
        await _server.DisposeAsync();
        Server.Dispose();
    }
}
