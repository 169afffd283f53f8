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
        _current   = BuildSnapshot();
        _session.Changed         += OnSessionChanged;
        _workspace.ProviderKindChanged += OnProviderKindChanged;
    }

    public CapabilitySnapshot Current => _current;
    public event EventHandler<CapabilitySnapshot>? SnapshotChanged;

    public Task RefreshAsync(CancellationToken ct = default)
    {
        Refresh();
        return Task.CompletedTask;
    }

    private void Refresh()
    {
        var snap = BuildSnapshot();
        _current = snap;
        SnapshotChanged?.Invoke(this, snap);
    }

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
            new(CapabilityProviderKind.OsProvider, "os_tts", _speech.IsSupported, "Text-to-Speech"),
            new(CapabilityProviderKind.OsProvider, "os_stt", _stt.IsSupported, "Speech-to-Text"),
            new(CapabilityProviderKind.OsProvider, "os_ocr", _ocr.IsSupported, "OCR"),
        };
        var mode = _workspace.ActiveProviderKind == CapabilityProviderKind.OnDeviceEngine
            ? ConnectivityMode.Offline : ConnectivityMode.Online;
        return new CapabilitySnapshot(providers, mode, ent, _delivery.Class, _delivery.CloudFeaturesEnabled);
    }

    internal static FeatureAvailabilityResult Evaluate(FeatureKind feature, CapabilitySnapshot snap)
    {
        bool OsProviderAvailable(string id) => snap.Providers.Any(p => p.ProviderId == id && p.IsAvailable);

        return feature switch
        {
            FeatureKind.Translation =>
                Available(feature, snap.ActiveMode == ConnectivityMode.Offline
                    ? CapabilityProviderKind.OnDeviceEngine : CapabilityProviderKind.CloudApi),

            FeatureKind.Document =>
                snap.Entitlement.CanTranslateDocuments
                    ? Available(feature, snap.ActiveMode == ConnectivityMode.Offline
                        ? CapabilityProviderKind.OnDeviceEngine : CapabilityProviderKind.CloudApi)
                    : Unavailable(feature, FeatureUnavailabilityReason.TierBlocked),

            FeatureKind.Camera =>
                OsProviderAvailable("os_ocr") ? Available(feature, CapabilityProviderKind.OsProvider)
                    : Unavailable(feature, FeatureUnavailabilityReason.ProviderUnavailable),

            FeatureKind.Microphone =>
                OsProviderAvailable("os_stt") ? Available(feature, CapabilityProviderKind.OsProvider)
                    : Unavailable(feature, FeatureUnavailabilityReason.ProviderUnavailable),

            FeatureKind.Speak =>
                OsProviderAvailable("os_tts") ? Available(feature, CapabilityProviderKind.OsProvider)
                    : Unavailable(feature, FeatureUnavailabilityReason.ProviderUnavailable),

            FeatureKind.OfflineDownload =>
                snap.Entitlement.CanDownloadModels ? Available(feature, CapabilityProviderKind.OnDeviceEngine)
                    : Unavailable(feature, FeatureUnavailabilityReason.TierBlocked),

            FeatureKind.OfflineDelete =>
                snap.Entitlement.CanDownloadModels ? Available(feature, CapabilityProviderKind.OnDeviceEngine)
                    : Unavailable(feature, FeatureUnavailabilityReason.TierBlocked),

            FeatureKind.CloudQuota =>
                snap.CloudFeaturesEnabled
                    ? snap.Entitlement.Tier == PublicUserTier.Subscribed
                        ? snap.ActiveMode == ConnectivityMode.Offline
                            ? Unavailable(feature, FeatureUnavailabilityReason.ModeRestricted)
                            : Available(feature, CapabilityProviderKind.CloudApi)
                        : Unavailable(feature, FeatureUnavailabilityReason.TierBlocked)
                    : Unavailable(feature, FeatureUnavailabilityReason.DeliveryBlocked),

            _ => Unavailable(feature, FeatureUnavailabilityReason.Unknown),
        };
    }

    private static FeatureAvailabilityResult Available(FeatureKind feature, CapabilityProviderKind provider) =>
        new(feature, true, null, provider, FeatureUnavailabilityReason.None);

    private static FeatureAvailabilityResult Unavailable(FeatureKind feature, FeatureUnavailabilityReason reason) =>
        new(feature, false, reason.ToString(), null, reason);
}
