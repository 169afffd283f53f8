/*
 * Asynchronous string storage by key; a read can yield null.
 */
namespace Cylania.Translator.Application.Contracts.Persistence;

public interface IKeyValueStore
{
    Task<string?> GetAsync(string key, CancellationToken ct = default);

    Task SetAsync(string key, string value, CancellationToken ct = default);
}
