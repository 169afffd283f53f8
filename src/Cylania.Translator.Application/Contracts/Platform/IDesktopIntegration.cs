namespace Cylania.Translator.Application.Contracts.Platform;

/// <summary>Types text into the application that had the focus before ours.</summary>
public interface IExternalTextInsertionService
{
    bool IsSupported { get; }

    /// <summary>
    /// Insertion reports its outcome as a bool.
    /// </summary>
    Task<bool> TryInsertAsync(string text, CancellationToken ct = default);
}

/// <summary>Launch at login.</summary>
public interface IStartupService
{
    bool IsStartupEnabled { get; }

    void Enable();

    void Disable();
}

/// <summary>Raises a request to translate the selected text when the trigger combo is pressed anywhere.</summary>
public interface ISelectionTranslationTriggerService
{
    bool IsSupported { get; }

    event EventHandler? SelectionTranslationRequested;

    void EnsureStarted();

    void UpdateTriggerCombo(string combo);

    void SetSuspended(bool suspended);
}

/// <summary>
/// Same shape as the selection trigger service: start it, change its combo, suspend it.
/// </summary>
public interface IGlobalHotkeyService
{
    bool IsSupported { get; }

    event EventHandler? ScreenCaptureTriggered;

    void EnsureStarted();

    void UpdateScreenCaptureHotkey(string combo);

    void SetSuspended(bool suspended);
}

/// <summary>
/// GetCursorPosition may return null, so callers need a fallback position.
/// </summary>
public interface IWindowFocusService
{
    (int X, int Y)? GetCursorPosition();

    void BringToFront(nint handle);
}
