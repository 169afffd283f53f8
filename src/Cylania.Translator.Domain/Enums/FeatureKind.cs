namespace Cylania.Translator.Domain.Enums;

/// <summary>
/// The catalogue of gateable features. Every controller, mode, tier and audience is
/// answered through this enum — never via string keys. Adding a capability means adding
/// a value here and teaching the gate + the two compositions about it.
/// </summary>
public enum FeatureKind
{
    /// <summary>Plain text translation (CapabilityKeys.Translation).</summary>
    TextTranslation,
    /// <summary>Document / file translation (CapabilityKeys.DocumentTranslation).</summary>
    FileTranslation,
    /// <summary>Image / screen-text OCR + translation (CapabilityKeys.ImageTranslation).</summary>
    ImageTranslation,
    /// <summary>On-device speech-to-text.</summary>
    SpeechToText,
    /// <summary>Text-to-speech.</summary>
    TextToSpeech,
    /// <summary>Model/package download + registry (local, multi-user heavy).</summary>
    Models,
    /// <summary>Offline SDK translation (fully on device).</summary>
    OfflineTranslation,
    /// <summary>Web-page translation (browser extension / dApp tab scripts).</summary>
    WebTranslation
}
