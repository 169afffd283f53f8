/*
 * Builds and caches one capability snapshot, then answers feature-availability questions from it.
 * The snapshot combines the session's current entitlement, the delivery profile's cloud flag and
 * class, the speech, speech-to-text and OCR services' support flags, and a connectivity mode taken
 * from the workspace's active provider kind. It is rebuilt in the constructor, whenever the
 * session store raises Changed or the workspace raises ProviderKindChanged, and on RefreshAsync.
 * Each rebuild replaces the cached reference and raises SnapshotChanged. Dispose detaches both
 * store handlers, so the service stops following those stores afterwards.
 */
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Application.Capabilities;

internal sealed class CapabilityService : ICapabilityService, IDisposable
{
    private readonly SessionStateStore _session;
    private readonly WorkspaceStateStore _workspace;
    private readonly IDeliveryProfile _delivery;
    private readonly ISpeechService _speech;
    private readonly ISttService _stt;
    private readonly IOcrService _ocr;
    /// <summary>
    /// Volatile because Refresh may run on whichever thread raised a store event while readers use
    /// Current elsewhere; the snapshot is replaced as a whole reference and never changed in place
    /// here.
    /// </summary>
    private volatile CapabilitySnapshot _current;

    public CapabilityService(
        SessionStateStore session,
        WorkspaceStateStore workspace,
        IDeliveryProfile delivery,
        ISpeechService speech,
        ISttService stt,
        IOcrService ocr)
    {
        _session  = session;
        _workspace = workspace;
        _delivery  = delivery;
        _speech    = speech;
        _stt       = stt;
        _ocr       = ocr;
        // The first snapshot is built before the handlers are attached, so Current is set from
        // construction on and no SnapshotChanged is raised for it.
        _current   = BuildSnapshot();
        _session.Changed         += OnSessionChanged;
        _workspace.ProviderKindChanged += OnProviderKindChanged;
    }

    public CapabilitySnapshot Current => _current;
    public event EventHandler<CapabilitySnapshot>? SnapshotChanged;

    public Task RefreshAsync(CancellationToken ct = default)
    {
        // The rebuild runs synchronously, so the returned task is already complete and the token
        // is never checked.
        Refresh();
        return Task.CompletedTask;
    }

    private void Refresh()
    {
        var snap = BuildSnapshot();
        // Assigning before raising the event means a handler that reads Current sees the same
        // snapshot it was passed.
        _current = snap;
        SnapshotChanged?.Invoke(this, snap);
    }

    /// <summary>
    /// Reads the cached snapshot, so the delivery flag and the speech, speech-to-text and OCR
    /// support values reflect the last rebuild; nothing here subscribes to changes in those
    /// sources.
    /// </summary>
    public FeatureAvailabilityResult GetFeatureAvailability(FeatureKind feature) => Evaluate(feature, _current);

    public void Dispose()
    {
        _session.Changed          -= OnSessionChanged;
        _workspace.ProviderKindChanged -= OnProviderKindChanged;
    }

    private void OnSessionChanged(object? sender, SessionSnapshot e) => Refresh();
    private void OnProviderKindChanged(object? sender, CapabilityProviderKind e) => Refresh();

    private CapabilitySnapshot BuildSnapshot()
    {
        var ent = _session.CurrentEntitlement;
        var providers = new List<CapabilityProviderDescriptor>
        {
            new(CapabilityProviderKind.CloudApi, "cloud_api", _delivery.CloudFeaturesEnabled, "Cloud API"),
            new(CapabilityProviderKind.OsPlatform, "os_tts", _speech.IsSupported, "Text-to-Speech"),
            new(CapabilityProviderKind.OsPlatform, "os_stt", _stt.IsSupported, "Speech-to-Text"),
            new(CapabilityProviderKind.OsPlatform, "os_ocr", _ocr.IsSupported, "OCR"),
        };
        // Only SdkApi counts as Offline; CloudApi, OsPlatform or any other kind yields Online.
        var mode = _workspace.ActiveProviderKind == CapabilityProviderKind.SdkApi
            ? ConnectivityMode.Offline : ConnectivityMode.Online;
        return new CapabilitySnapshot(providers, mode, ent, _delivery.Class, _delivery.CloudFeaturesEnabled);
    }

    internal static FeatureAvailabilityResult Evaluate(FeatureKind feature, CapabilitySnapshot snap)
    {
        // Matches on the string ids set in BuildSnapshot, so "os_ocr" here must match the id
        // there; an unmatched id gives false and the feature reports NotSupportedOnPlatform.
        bool OsProviderAvailable(string id) => snap.Providers.Any(p => p.ProviderId == id && p.IsAvailable);

        // Text translation is always available, with SdkApi when offline and CloudApi otherwise,
        // and no entitlement check. File translation adds the document entitlement. Models and
        // offline translation check only CanDownloadModels, not the mode. Web translation checks
        // in order: the delivery cloud flag, then Subscribed tier, then online mode. For example,
        // cloud enabled, Guest and offline gives RequiresSubscription because the tier is tested
        // before the mode. Unlisted kinds give Unknown.
        return feature switch
        {
            FeatureKind.TextTranslation =>
                Available(feature, snap.ActiveMode == ConnectivityMode.Offline
                    ? CapabilityProviderKind.SdkApi : CapabilityProviderKind.CloudApi),

            FeatureKind.FileTranslation =>
                snap.Entitlement.CanTranslateDocuments
                    ? Available(feature, snap.ActiveMode == ConnectivityMode.Offline
                        ? CapabilityProviderKind.SdkApi : CapabilityProviderKind.CloudApi)
                    : Unavailable(feature, FeatureUnavailabilityReason.RequiresSubscription),

            FeatureKind.ImageTranslation =>
                OsProviderAvailable("os_ocr") ? Available(feature, CapabilityProviderKind.OsPlatform)
                    : Unavailable(feature, FeatureUnavailabilityReason.NotSupportedOnPlatform),

            FeatureKind.SpeechToText =>
                OsProviderAvailable("os_stt") ? Available(feature, CapabilityProviderKind.OsPlatform)
                    : Unavailable(feature, FeatureUnavailabilityReason.NotSupportedOnPlatform),

            FeatureKind.TextToSpeech =>
                OsProviderAvailable("os_tts") ? Available(feature, CapabilityProviderKind.OsPlatform)
                    : Unavailable(feature, FeatureUnavailabilityReason.NotSupportedOnPlatform),

            FeatureKind.Models or FeatureKind.OfflineTranslation =>
                snap.Entitlement.CanDownloadModels ? Available(feature, CapabilityProviderKind.SdkApi)
                    : Unavailable(feature, FeatureUnavailabilityReason.RequiresSubscription),


            FeatureKind.WebTranslation =>
                snap.CloudFeaturesEnabled
                    ? snap.Entitlement.Tier == PublicUserTier.Subscribed
                        ? snap.ActiveMode == ConnectivityMode.Offline
                            ? Unavailable(feature, FeatureUnavailabilityReason.RequiresOnlineMode)
                            : Available(feature, CapabilityProviderKind.CloudApi)
                        : Unavailable(feature, FeatureUnavailabilityReason.RequiresSubscription)
                    : Unavailable(feature, FeatureUnavailabilityReason.NotOfferedInThisDelivery),

            _ => Unavailable(feature, FeatureUnavailabilityReason.Unknown),
        };
    }

    /// <summary>
    /// An available result carries a null message and reason None, plus the provider that serves
    /// it.
    /// </summary>
    private static FeatureAvailabilityResult Available(FeatureKind feature, CapabilityProviderKind provider) =>
        new(feature, true, null, provider, FeatureUnavailabilityReason.None);

    /// <summary>
    /// An unavailable result uses the enum name as its message and has no provider.
    /// </summary>
    private static FeatureAvailabilityResult Unavailable(FeatureKind feature, FeatureUnavailabilityReason reason) =>
        new(feature, false, reason.ToString(), null, reason);
}
