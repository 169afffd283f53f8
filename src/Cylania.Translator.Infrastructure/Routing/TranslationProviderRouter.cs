/*
 * Forwards text translation to the native SDK provider while the workspace's active kind is SdkApi
 * and to the cloud provider otherwise, choosing again on each member access.
 */
using Cylania.Translator.Application.Contracts.Translation;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Infrastructure.CloudApi;
using Cylania.Translator.Infrastructure.NativeSdk;

namespace Cylania.Translator.Infrastructure.Routing;

/// <summary>Translates with the native SDK while the workspace is on <see cref="CapabilityProviderKind.SdkApi"/>, else with the cloud.</summary>
internal sealed class TranslationProviderRouter : ITranslationProvider
{
    private readonly WorkspaceStateStore _workspace;
    private readonly CylaniaCloudProvider _cloud;
    private readonly NativeSdkTranslationProvider _native;

    public TranslationProviderRouter(WorkspaceStateStore workspace, CylaniaCloudProvider cloud, NativeSdkTranslationProvider native)
    {
        _workspace = workspace;
        _cloud = cloud;
        _native = native;
    }

    /// <summary>
    /// Reports the kind of the provider chosen at the moment of reading, so it follows the
    /// workspace setting rather than staying fixed for this router.
    /// </summary>
    public CapabilityProviderKind ProviderKind => Active.ProviderKind;

    /// <summary>
    /// The provider is chosen when the call starts; a switch during an awaited translation does not
    /// move it.
    /// </summary>
    public Task<TranslationResult> TranslateAsync(TranslationRequest request, CancellationToken ct)
        => Active.TranslateAsync(request, ct);

    private ITranslationProvider Active
        => _workspace.ActiveProviderKind == CapabilityProviderKind.SdkApi ? _native : _cloud;
}
