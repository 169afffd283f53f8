namespace Cylania.Translator.Domain.Enums;

/// <summary>The dual-mode toggle that governs all routing.</summary>
public enum ConnectivityMode
{
    /// <summary>Try cloud first; fall back to SDK/Bundled if network/server is unavailable.</summary>
    Online,

    /// <summary>Prefer SDK/Bundled; cloud is tried only if no local provider exists for the requested capability.</summary>
    Offline
}
