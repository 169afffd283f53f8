/*
 * Fetches one remote configuration snapshot per call, cancellable by token.
 */
using Cylania.Translator.Application.State;

namespace Cylania.Translator.Application.Contracts.Configuration;

public interface IRemoteConfigProvider
{
    Task<RemoteConfigSnapshot> FetchAsync(CancellationToken ct = default);
}
