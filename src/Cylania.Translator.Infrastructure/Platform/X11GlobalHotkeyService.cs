/*
 * Exposes the screen-capture hotkey by delegating to an X11HotkeyListener. The listener starts
 * only on EnsureStarted and applies combo and suspend changes on its own background thread. The
 * event is raised from that thread, and the focused window the listener reports is dropped.
 */
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>The system-wide screen-capture hotkey, grabbed on the X root window.</summary>
internal sealed class X11GlobalHotkeyService : IGlobalHotkeyService
{
    private readonly X11HotkeyListener _listener;

    public X11GlobalHotkeyService(ILogger<X11GlobalHotkeyService> logger)
    {
        _listener = new X11HotkeyListener(_ => ScreenCaptureTriggered?.Invoke(this, EventArgs.Empty), logger);
    }

    public bool IsSupported => X11.IsAvailable;

    public event EventHandler? ScreenCaptureTriggered;

    public void EnsureStarted() => _listener.EnsureStarted();

    public void UpdateScreenCaptureHotkey(string combo) => _listener.SetCombo(combo);

    public void SetSuspended(bool suspended) => _listener.SetSuspended(suspended);
}
