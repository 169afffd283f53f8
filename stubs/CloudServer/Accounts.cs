// Stand-in for the Cylania billing/account API: in-memory accounts, PBKDF2 password hashes, random bearer tokens.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Cylania.Stubs.CloudServer;

public sealed class Accounts
{
    private readonly ConcurrentDictionary<string, Account> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Account> _byToken = new();
    private long _lastId;

    public static void Map(IEndpointRouteBuilder app, Accounts accounts)
    {
        var billing = app.MapGroup("billing/api");
        billing.MapPost("auth/registration", async (HttpRequest request) =>
        {
            if (await ReadBasicFormAsync(request) is not { } form)
                return Error("Basic authorization and a form body are required.", 401);
            var (email, password) = (form["email"].ToString().Trim(), form["password"].ToString());
            if (!email.Contains('@') || password.Length == 0)
                return Error("An email address and a password are required.", 400);
            var salt = RandomNumberGenerator.GetBytes(16);
            var username = form["username"].ToString();
            var account = new Account(Interlocked.Increment(ref accounts._lastId), email, username.Length > 0 ? username : email.Split('@')[0], salt, Hash(password, salt));
            return accounts._byEmail.TryAdd(email, account)
                ? Session(accounts.IssueToken(account), account)
                : Error("An account with this email already exists.", 409);
        });
        billing.MapPost("auth/login", async (HttpRequest request) =>
        {
            if (await ReadBasicFormAsync(request) is not { } form)
                return Error("Basic authorization and a form body are required.", 401);
            return accounts._byEmail.TryGetValue(form["email"].ToString().Trim(), out var account)
                   && CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(form["password"].ToString(), account.Salt))
                ? Session(accounts.IssueToken(account), account)
                : Error("Invalid email or password.", 401);
        });
        billing.MapPost("auth/password/forgot", async (HttpRequest request) =>
            await ReadBasicFormAsync(request) is null ? Error("Basic authorization and a form body are required.", 401) : Results.Json(new { }));
        billing.MapPost("auth/logout", (HttpRequest request) =>
            BearerToken(request) is { } token && accounts._byToken.TryRemove(token, out _) ? Results.Json(new { }) : Error("Not signed in.", 401));
        billing.MapGet("user", (HttpRequest request) =>
            BearerToken(request) is { } token && accounts._byToken.TryGetValue(token, out var account)
                ? Results.Json(new { data = account.ToWire() })
                : Error("Not signed in.", 401));

        // Only tests call this: set the subscription of an account.
        app.MapPost("test/subscription", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!accounts._byEmail.TryGetValue(form["email"].ToString(), out var account))
                return Error("No such account.", 404);
            account.HasActiveSubscription = bool.TryParse(form["active"], out var active) && active;
            account.ExpiresAtUtc = DateTimeOffset.TryParse(form["expiresAtUtc"], out var expires) ? expires : null;
            return Results.Json(new { data = account.ToWire() });
        });
    }

    private string IssueToken(Account account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _byToken[token] = account;
        return token;
    }

    private static byte[] Hash(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static async Task<IFormCollection?> ReadBasicFormAsync(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        var basic = header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) && header[6..].Trim().Length > 0;
        return basic && request.HasFormContentType ? await request.ReadFormAsync() : null;
    }

    private static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    private static IResult Session(string token, Account account) => Results.Json(new { data = new { bearerToken = token, user = account.ToWire() } });

    private static IResult Error(string message, int status) => Results.Json(new { errorMessage = message }, statusCode: status);

    private sealed class Account(long id, string email, string username, byte[] salt, byte[] passwordHash)
    {
        public byte[] Salt { get; } = salt;
        public byte[] PasswordHash { get; } = passwordHash;
        public bool HasActiveSubscription { get; set; }
        public DateTimeOffset? ExpiresAtUtc { get; set; }

        public object ToWire() => new
        {
            id,
            email,
            username,
            firstName = "",
            lastName = "",
            hasActiveSubscription = HasActiveSubscription,
            activeSubscriptionExpiresAtUtc = ExpiresAtUtc,
        };
    }
}
