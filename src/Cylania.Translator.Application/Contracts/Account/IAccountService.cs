/*
 * Account operations: login and registration yield the profile inside a Result, forgot-password
 * yields a plain Result, and profile refresh may yield null.
 */
using Cylania.Translator.Application.Common;
using Cylania.Translator.Domain.Account;

namespace Cylania.Translator.Application.Contracts.Account;

public interface IAccountService
{
    Task<Result<UserProfile>> LoginAsync(string email, string password, CancellationToken ct = default);

    Task<Result<UserProfile>> RegisterAsync(string email, string password, string username = "", CancellationToken ct = default);

    Task LogoutAsync(CancellationToken ct = default);

    Task<Result> ForgotPasswordAsync(string email, CancellationToken ct = default);

    Task<UserProfile?> RefreshProfileAsync(CancellationToken ct = default);
}
