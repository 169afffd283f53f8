/*
 * Performs account operations (login, registration, logout, password reset and profile refresh)
 * against a remote auth API by posting form-encoded fields and reading JSON replies. The
 * constructor derives every endpoint URL from the configured billing base URL. Each request
 * creates its own HttpClient from the factory and attaches either the configured basic auth header
 * or a bearer token. Successful login or registration stores the bearer token and a mapped profile
 * in the token store. The token store also keeps a device id, created on first use and sent as
 * "uuid". Transport and parse failures are logged and come back as null, which callers turn into a
 * localized network error.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Account;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Domain.Account;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cylania.Translator.Infrastructure.CloudApi;

internal sealed class CylaniaAccountService : IAccountService
{
    private readonly string _basicAuthHeader;
    private readonly string _loginUrl;
    private readonly string _registerUrl;
    private readonly string _logoutUrl;
    private readonly string _forgotUrl;
    private readonly string _userUrl;
    private readonly IHttpClientFactory _httpFactory;
    private readonly IAccountTokenStore _tokenStore;
    private readonly CylaniaApiOptions _opts;
    private readonly ILocalizationService _localization;
    private readonly ILogger<CylaniaAccountService> _logger;

    public CylaniaAccountService(
        IHttpClientFactory httpFactory,
        IAccountTokenStore tokenStore,
        IOptions<CylaniaApiOptions> options,
        IOptions<AccountApiOptions> accountOptions,
        ILocalizationService localization,
        ILogger<CylaniaAccountService> logger)
    {
        _httpFactory = httpFactory;
        _tokenStore = tokenStore;
        _opts = options.Value;
        _localization = localization;
        _logger = logger;

        var accountApi = accountOptions.Value;
        var baseUrl = accountApi.BillingApiBaseUrl.EndsWith('/')
            ? accountApi.BillingApiBaseUrl
            : accountApi.BillingApiBaseUrl + "/";
        var rootAuthUrl = baseUrl + "auth/";
        _basicAuthHeader = accountApi.BasicAuthToken;
        _loginUrl = rootAuthUrl + "login";
        _registerUrl = rootAuthUrl + "registration";
        _logoutUrl = rootAuthUrl + "logout";
        _forgotUrl = rootAuthUrl + "password/forgot";
        _userUrl = baseUrl + "user";
    }

    public async Task<Result<UserProfile>> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // The locale turns a culture such as "en-US" into "en_US", and reqId is a fresh
        // 32-hex-digit GUID with no hyphens for each call.
        var fields = new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
            ["uuid"] = await GetOrCreateDeviceIdAsync(ct),
            ["platform"] = _opts.Platform,
            ["locale"] = Thread.CurrentThread.CurrentUICulture.Name.Replace('-', '_'),
            ["reqId"] = Guid.NewGuid().ToString("N"),
        };

        // A null reply means the request or deserialization failed and maps to a network error. A
        // parsed reply without a bearer token counts as a rejected login, preferring the server's
        // message over the localized fallback.
        var response = await PostFormAsync<AuthApiResponse>(_loginUrl, fields, basicAuth: true, ct: ct);
        if (response is null)
            return NetworkError<UserProfile>();

        if (string.IsNullOrWhiteSpace(response.Data?.BearerToken))
            return Result<UserProfile>.Fail(new OperationError(
                ErrorKind.Unknown, "LOGIN_FAILED",
                response.ErrorMessage ?? _localization.Get("Err_Account_InvalidCredentials")));

        var token = response.Data.BearerToken!;
        await _tokenStore.StoreTokenAsync(token, ct);

        // The token is already persisted here; if GET /user fails, the profile falls back to the
        // user object embedded in the login reply.
        var fetchedProfile = await FetchUserProfileAsync(token, ct);
        var profile = fetchedProfile ?? MapProfile(response.Data.User!);
        await _tokenStore.StoreProfileAsync(profile, ct);

        return Result<UserProfile>.Ok(profile);
    }

    public async Task<Result<UserProfile>> RegisterAsync(string email, string password, string username = "", CancellationToken ct = default)
    {
        // Registration differs from login by sending a username and a fixed role, and it maps the
        // profile straight from the reply without calling GET /user.
        var fields = new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
            ["username"] = username,
            ["role"] = "preCustomer",
            ["uuid"] = await GetOrCreateDeviceIdAsync(ct),
            ["platform"] = _opts.Platform,
            ["locale"] = Thread.CurrentThread.CurrentUICulture.Name.Replace('-', '_'),
            ["reqId"] = Guid.NewGuid().ToString("N"),
        };

        var response = await PostFormAsync<AuthApiResponse>(_registerUrl, fields, basicAuth: true, ct: ct);
        if (response is null)
            return NetworkError<UserProfile>();

        if (string.IsNullOrWhiteSpace(response.Data?.BearerToken))
            return Result<UserProfile>.Fail(new OperationError(
                ErrorKind.Unknown, "REGISTER_FAILED",
                response.ErrorMessage ?? _localization.Get("Err_Account_RegisterFailed")));

        var token = response.Data.BearerToken!;
        await _tokenStore.StoreTokenAsync(token, ct);

        var profile = MapProfile(response.Data.User!);
        await _tokenStore.StoreProfileAsync(profile, ct);

        return Result<UserProfile>.Ok(profile);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        var token = await _tokenStore.GetTokenAsync(ct);
        // The server logout is attempted only when a token exists, and its failure is only logged.
        // The local token is cleared in every case, so the client ends up signed out even offline.
        if (!string.IsNullOrWhiteSpace(token))
        {
            try
            {
                // Logout: no body except reqId; Bearer header does the actual auth.
                var fields = new Dictionary<string, string>
                {
                    ["reqId"] = Guid.NewGuid().ToString("N"),
                };
                await PostFormAsync<AuthApiResponse>(_logoutUrl, fields, basicAuth: false, bearerToken: token, ct: ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Logout API call failed; clearing local session anyway.");
            }
        }

        await _tokenStore.ClearTokenAsync(ct);
    }

    public async Task<Result> ForgotPasswordAsync(string email, CancellationToken ct = default)
    {
        var fields = new Dictionary<string, string>
        {
            ["email"] = email,
            ["uuid"] = await GetOrCreateDeviceIdAsync(ct),
            ["platform"] = _opts.Platform,
            ["reqId"] = Guid.NewGuid().ToString("N"),
        };
        var response = await PostFormAsync<AuthApiResponse>(_forgotUrl, fields, basicAuth: true, ct: ct);
        if (response is null) return NetworkError();
        // Success is judged only by a missing ErrorMessage, so a parsed reply carrying neither
        // data nor an error counts as success.
        if (response.ErrorMessage is not null)
            return Result.Fail(new OperationError(ErrorKind.Unknown, "FORGOT_PASSWORD_FAILED", response.ErrorMessage));
        return Result.Ok();
    }

    public async Task<UserProfile?> GetStoredProfileAsync(CancellationToken ct = default)
        => await _tokenStore.GetProfileAsync(ct);

    public async Task<UserProfile?> RefreshProfileAsync(CancellationToken ct = default)
    {
        // The stored profile is returned unchanged when there is no token or the fetch fails. Only
        // a successful fetch overwrites the stored copy.
        var stored = await _tokenStore.GetProfileAsync(ct);
        var token = await _tokenStore.GetTokenAsync(ct);
        if (string.IsNullOrWhiteSpace(token))
            return stored;

        var refreshed = await FetchUserProfileAsync(token, ct);
        if (refreshed is null)
            return stored;

        await _tokenStore.StoreProfileAsync(refreshed, ct);
        return refreshed;
    }

    public async Task<string?> GetStoredTokenAsync(CancellationToken ct = default)
        => await _tokenStore.GetTokenAsync(ct);

    /// <summary>
    /// GET /user. Returns null on any failure (network, HTTP error, malformed JSON).
    /// </summary>
    private async Task<UserProfile?> FetchUserProfileAsync(string token, CancellationToken ct)
    {
        try
        {
            // The client is created per call, so the Authorization header added to
            // DefaultRequestHeaders affects only this request.
            using var client = _httpFactory.CreateClient();
            client.DefaultRequestHeaders.Add("Authorization", $"bearer {token}");

            var deviceId = await GetOrCreateDeviceIdAsync(ct);
            var url = $"{_userUrl}?platform={_opts.Platform}&uuid={Uri.EscapeDataString(deviceId)}&reqId={Guid.NewGuid():N}";

            // GetFromJsonAsync throws on a non-success status, and the catch below turns that into
            // null as well.
            var userInfo = (await client.GetFromJsonAsync<UserApiResponse>(url, ct))?.Data;
            return userInfo is not null ? MapProfile(userInfo) : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch user profile from the server.");
            return null;
        }
    }


    /// <summary>
    /// No status code check is made: any reply body is deserialized, so error replies whose JSON
    /// carries ErrorMessage still reach callers. Any exception yields default, which is null for
    /// the reference types used here.
    /// </summary>
    private async Task<TResponse?> PostFormAsync<TResponse>(
        string url,
        Dictionary<string, string> fields,
        bool basicAuth,
        string? bearerToken = null,
        CancellationToken ct = default)
    {
        try
        {
            using var client = _httpFactory.CreateClient();
            // Basic auth takes precedence. The bearer token is used only when basicAuth is false
            // and the token is non-blank; otherwise the request has no Authorization header.
            if (basicAuth)
                client.DefaultRequestHeaders.Add("Authorization", _basicAuthHeader);
            else if (!string.IsNullOrWhiteSpace(bearerToken))
                client.DefaultRequestHeaders.Add("Authorization", $"bearer {bearerToken}");

            using var content = new FormUrlEncodedContent(fields);
            var httpResponse = await client.PostAsync(url, content, ct);
            var raw = await httpResponse.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<TResponse>(raw);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auth API call to {Url} failed.", url);
            return default;
        }
    }

    /// <summary>
    /// The device id is generated once and persisted, then reused by login, registration, password
    /// reset and profile fetches. It keeps the hyphenated GUID format, unlike reqId.
    /// </summary>
    private async Task<string> GetOrCreateDeviceIdAsync(CancellationToken ct)
    {
        var existing = await _tokenStore.GetDeviceIdAsync(ct);
        if (!string.IsNullOrWhiteSpace(existing))
            return existing;

        var newId = Guid.NewGuid().ToString();
        await _tokenStore.StoreDeviceIdAsync(newId, ct);
        return newId;
    }

    /// <summary>
    /// Missing fields default to 0, "" or false. SubscriptionVerifiedAtUtc is stamped with the
    /// mapping time, so it records when server data was last mapped, not a server value.
    /// </summary>
    private static UserProfile MapProfile(AuthUserInfo u) => new(
        Id: u?.Id ?? 0,
        Email: u?.Email ?? "",
        Username: u?.Username ?? "",
        FirstName: u?.FirstName ?? "",
        LastName: u?.LastName ?? "",
        HasActiveSubscription: u?.HasActiveSubscription ?? false,
        SubscriptionExpiresAtUtc: u?.ActiveSubscriptionExpiresAtUtc,
        SubscriptionVerifiedAtUtc: DateTimeOffset.UtcNow);

    /// <summary>
    /// Two overloads produce the same localized network error, one for the generic Result&lt;T&gt;
    /// and one for the plain Result.
    /// </summary>
    private Result<T> NetworkError<T>() => Result<T>.Fail(new OperationError(
        ErrorKind.Network,
        "NETWORK_ERROR",
        _localization.Get("Err_Account_Network")));

    private Result NetworkError() => Result.Fail(new OperationError(
        ErrorKind.Network,
        "NETWORK_ERROR",
        _localization.Get("Err_Account_Network")));
}
