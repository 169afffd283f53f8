using System.Text.Json;
using System.Web;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Infrastructure.CloudApi;

namespace Cylania.Translator.Tests.Infrastructure;

public class AccountServiceTests
{
    private static (int, string) AccountApi(RecordedRequest r)
    {
        var form = HttpUtility.ParseQueryString(r.Body);
        return (r.Method, r.Path) switch
        {
            ("POST", "/billing/auth/login") when form["password"] == "secret" => (200, JsonSerializer.Serialize(new
            {
                data = new { bearerToken = "tok-1", user = new { id = 42, email = form["email"], username = "from-login" } },
            })),
            ("POST", "/billing/auth/login") => (200, """{"errorMessage":"Wrong email or password"}"""),
            ("GET", "/billing/user") when r.Authorization == "bearer tok-1" => (200,
                """{"data":{"id":42,"email":"ann@example.test","username":"ann","hasActiveSubscription":true,"activeSubscriptionExpiresAtUtc":"2030-01-01T00:00:00+00:00"}}"""),
            ("POST", "/billing/auth/logout") => (200, "{}"),
            _ => (401, "{}"),
        };
    }

    [Fact]
    public async Task Login_stores_the_fetched_profile_and_logout_forgets_token_and_profile()
    {
        using var host = new InfrastructureTestHost();
        host.Server.Handler = AccountApi;
        var account = (CylaniaAccountService)host.Get<IAccountService>();

        var login = await account.LoginAsync("ann@example.test", "secret");

        Assert.True(login.IsSuccess);
        Assert.Equal(("ann", true, new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero)),
            (login.Value!.Username, login.Value.HasActiveSubscription, login.Value.SubscriptionExpiresAtUtc));
        Assert.Equal("Basic dGVzdDp0ZXN0", host.Server.Requests.First().Authorization);
        Assert.Equal("tok-1", await account.GetStoredTokenAsync());

        await account.LogoutAsync();

        Assert.Contains(host.Server.Requests, r => r.Path == "/billing/auth/logout" && r.Authorization == "bearer tok-1");
        Assert.Null(await account.GetStoredTokenAsync());
        Assert.Null(await account.GetStoredProfileAsync());
        Assert.Null(await account.RefreshProfileAsync());
    }

    [Fact]
    public async Task Login_with_a_wrong_password_fails_with_the_servers_message()
    {
        using var host = new InfrastructureTestHost();
        host.Server.Handler = AccountApi;
        var account = host.Get<IAccountService>();

        var login = await account.LoginAsync("ann@example.test", "wrong");

        Assert.False(login.IsSuccess);
        Assert.Equal("Wrong email or password", login.Error!.UserMessage);
        Assert.Null(await account.RefreshProfileAsync());
    }
}
