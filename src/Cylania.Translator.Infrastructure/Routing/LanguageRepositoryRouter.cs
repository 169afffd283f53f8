/*
 * Picks the source of the language list from the workspace's active provider kind on each call:
 * the native SDK repository for SdkApi, the cloud repository for any other kind.
 */
using Cylania.Translator.Application.Contracts.Languages;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Infrastructure.CloudApi;
using Cylania.Translator.Infrastructure.NativeSdk;

namespace Cylania.Translator.Infrastructure.Routing;

/// <summary>Lists the installed offline languages while the workspace is on <see cref="CapabilityProviderKind.SdkApi"/>, else the cloud ones.</summary>
internal sealed class LanguageRepositoryRouter : ILanguageRepository
{
    private readonly WorkspaceStateStore _workspace;
    private readonly CylaniaCloudLanguageRepository _cloud;
    private readonly NativeSdkLanguageRepository _native;

    public LanguageRepositoryRouter(WorkspaceStateStore workspace, CylaniaCloudLanguageRepository cloud, NativeSdkLanguageRepository native)
    {
        _workspace = workspace;
        _cloud = cloud;
        _native = native;
    }

    /// <summary>
    /// The kind is read when the call starts, so a list fetched before a provider switch still
    /// belongs to the previous provider.
    /// </summary>
    public Task<IReadOnlyList<Language>> GetLanguagesAsync(CancellationToken ct = default)
        => _workspace.ActiveProviderKind == CapabilityProviderKind.SdkApi
            ? _native.GetLanguagesAsync(ct)
            : _cloud.GetLanguagesAsync(ct);
}
