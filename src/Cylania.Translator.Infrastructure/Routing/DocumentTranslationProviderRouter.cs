/*
 * Chooses between the native SDK and cloud document providers on every call by reading the
 * workspace's active provider kind, so a provider switch takes effect on the next call without
 * rebuilding this object.
 */
using Cylania.Translator.Application.Contracts.FileTranslation;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Infrastructure.CloudApi;
using Cylania.Translator.Infrastructure.NativeSdk;

namespace Cylania.Translator.Infrastructure.Routing;

/// <summary>Translates documents with the native SDK while the workspace is on <see cref="CapabilityProviderKind.SdkApi"/>, else with the cloud.</summary>
internal sealed class DocumentTranslationProviderRouter : IDocumentTranslationProvider
{
    private readonly WorkspaceStateStore _workspace;
    private readonly CylaniaCloudProvider _cloud;
    private readonly NativeSdkDocumentProvider _native;

    public DocumentTranslationProviderRouter(WorkspaceStateStore workspace, CylaniaCloudProvider cloud, NativeSdkDocumentProvider native)
    {
        _workspace = workspace;
        _cloud = cloud;
        _native = native;
    }

    /// <summary>
    /// The formats come from whichever provider is active at this moment; a list read before a
    /// switch may not match the provider that a later TranslateAsync uses.
    /// </summary>
    public IReadOnlyList<string> GetSupportedDocumentFormats() => Active.GetSupportedDocumentFormats();

    public Task<FileTranslationResult> TranslateAsync(FileTranslationRequest request, IProgress<int>? progress, CancellationToken ct)
        => Active.TranslateAsync(request, progress, ct);

    /// <summary>
    /// Every kind other than SdkApi goes to the cloud.
    /// </summary>
    private IDocumentTranslationProvider Active
        => _workspace.ActiveProviderKind == CapabilityProviderKind.SdkApi ? _native : _cloud;
}
