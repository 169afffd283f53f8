using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>
/// Raises <see cref="SelectionTranslationRequested"/> when the trigger combo (default Ctrl+C+C) is pressed in any
/// application; the copy itself still reaches that application, so the app reads the selection from the clipboard.
/// </summary>
internal sealed class X11SelectionTranslationTriggerService : ISelectionTranslationTriggerService
{
    private readonly X11HotkeyListener _listener;

    public X11SelectionTranslationTriggerService(ILogger<X11SelectionTranslationTriggerService> logger)
    {
        _listener = new X11HotkeyListener(focus =>
        {
            // This is set on the listener thread before the event is raised;
            // X11TextInsertionService reads it to find the window to paste into.
            X11.LastForeignFocus = focus;
            SelectionTranslationRequested?.Invoke(this, EventArgs.Empty);
        }, logger);
    }

    public bool IsSupported => X11.IsAvailable;

    public event EventHandler? SelectionTranslationRequested;

    public void EnsureStarted() => _listener.EnsureStarted();

    public void UpdateTriggerCombo(string combo) => _listener.SetCombo(combo);

    public void SetSuspended(bool suspended) => _listener.SetSuspended(suspended);
}
