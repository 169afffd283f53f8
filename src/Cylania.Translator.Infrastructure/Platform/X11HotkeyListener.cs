using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>
/// Grabs one key combo in the app's format ("Ctrl+Alt+A"; "Ctrl+C+C" = C pressed twice with Ctrl) on the X root window,
/// from a background thread with its own display connection that polls for events and applies combo/suspend changes.
/// A plain combo is swallowed and fires when pressed. Each press of a double-press combo is passed on to the focused
/// application when the key is released (so Ctrl+C still copies), and the second one within a second fires.
/// </summary>
internal sealed class X11HotkeyListener
{
    /// <summary>
    /// A plain combo fires only when the event state, limited to these bits, equals the combo's
    /// modifiers exactly.
    /// </summary>
    private const uint ComboModifiers = X11.ShiftMask | X11.ControlMask | X11.Mod1Mask | X11.Mod4Mask;
    private static readonly (uint Mask, string Keysym)[] ModifierKeys =
        [(X11.ControlMask, "Control_L"), (X11.ShiftMask, "Shift_L"), (X11.Mod1Mask, "Alt_L"), (X11.Mod4Mask, "Super_L")];
    /// <summary>
    /// XGrabKey matches modifiers exactly, so each combo is grabbed once per entry here; otherwise
    /// Caps or Num Lock would stop it firing.
    /// </summary>
    private static readonly uint[] IgnoredModifiers = [0, X11.LockMask, X11.Mod2Mask, X11.LockMask | X11.Mod2Mask]; // Caps/Num Lock

    private readonly Action<nint> _pressed;
    private readonly ILogger _logger;
    private readonly object _startLock = new();
    private string _combo = string.Empty;
    private bool _suspended;
    /// <summary>
    /// This starts true, so the first loop pass grabs whatever combo was set before the thread
    /// began.
    /// </summary>
    private volatile bool _changed = true;
    private Thread? _thread;

    /// <param name="pressed">Receives the window that had the focus when the combo was pressed.</param>
    public X11HotkeyListener(Action<nint> pressed, ILogger logger)
    {
        _pressed = pressed;
        _logger = logger;
    }

    /// <summary>
    /// This only records the change; the listener thread does the regrab, because its display
    /// connection is used from that thread alone.
    /// </summary>
    public void SetCombo(string combo)
    {
        _combo = combo;
        _changed = true;
    }

    public void SetSuspended(bool suspended)
    {
        _suspended = suspended;
        _changed = true;
    }

    public void EnsureStarted()
    {
        lock (_startLock)
        {
            // The thread starts at most once. Without X it never starts, and SetCombo and
            // SetSuspended only store their values.
            if (_thread is not null || !X11.IsAvailable)
                return;
            _thread = new Thread(Run) { IsBackground = true, Name = "X11 hotkey" };
            _thread.Start();
        }
    }

    private void Run()
    {
        var display = X11.Open();
        if (display == 0)
            return;
        var root = X11.XDefaultRootWindow(display);
        var xevent = new long[24];
        var combo = default(Combo);
        long lastPress = 0;
        while (true)
        {
            // The flag is cleared before the regrab, so a change made during this block is picked
            // up on the next pass. Suspending leaves nothing grabbed.
            if (_changed)
            {
                _changed = false;
                Grab(display, root, combo, false);
                combo = _suspended ? default : Parse(display, _combo);
                Grab(display, root, combo, true);
                X11.XSync(display, false);
            }
            // The loop polls instead of blocking in XNextEvent, so combo and suspend changes apply
            // within about 30 ms even when no events arrive.
            if (X11.XPending(display) == 0)
            {
                Thread.Sleep(30);
                continue;
            }
            X11.XNextEvent(display, xevent);
            // XKeyEvent: type at 0, state and keycode share the long at offset 80.
            var (type, state) = ((int)xevent[0], (uint)xevent[10]);
            // The low 32 bits of that long hold the state and the high 32 bits the keycode.
            // Double-press combos act on release, plain ones on press.
            if ((int)(xevent[10] >> 32) != combo.Keycode || type != (combo.Twice ? X11.KeyRelease : X11.KeyPress))
                continue;
            if (combo.Twice)
            {
                // The grab ends with the key's release: replay the combo to the focused application, re-pressing
                // any of its modifiers already let go.
                X11.XUngrabKeyboard(display, 0);
                // The combo is ungrabbed first, so the faked keys below reach the focused
                // application instead of this grab.
                Grab(display, root, combo, false);
                // These are the combo's modifiers no longer held at the release, e.g. Ctrl let go
                // before C gives Control_L.
                var released = ModifierKeys.Where(m => (combo.Modifiers & ~state & m.Mask) != 0)
                    .Select(m => (uint)X11.XKeysymToKeycode(display, X11.XStringToKeysym(m.Keysym))).ToList();
                released.ForEach(key => X11.XTestFakeKeyEvent(display, key, true, 0));
                X11.XTestFakeKeyEvent(display, (uint)combo.Keycode, true, 0);
                X11.XTestFakeKeyEvent(display, (uint)combo.Keycode, false, 0);
                released.ForEach(key => X11.XTestFakeKeyEvent(display, key, false, 0));
                X11.XSync(display, false);
                Thread.Sleep(50); // the server delivers XTest input asynchronously: let it pass before grabbing again
                Grab(display, root, combo, true);
                var now = Environment.TickCount64;
                // A release within 1000 ms of the stored one fires, and the stamp is reset to 0,
                // so a third press starts a new pair.
                var second = now - lastPress <= 1000;
                lastPress = second ? 0 : now;
                if (!second)
                    continue;
            }
            else if ((state & ComboModifiers) != combo.Modifiers)
            {
                continue;
            }
            // The handler gets the window focused now; its exceptions are logged, so the loop
            // keeps running.
            X11.XGetInputFocus(display, out var focus, out _);
            try { _pressed(focus); }
            catch (Exception ex) { _logger.LogWarning(ex, "Hotkey {Combo} handler failed.", _combo); }
        }
    }

    private static Combo Parse(nint display, string text)
    {
        // E.g. "Ctrl+C+C" gives [Ctrl, C, C]. Every token but the last counts as a modifier, and
        // unknown ones add nothing.
        var tokens = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two tokens, e.g. "" or "A", gives the default combo, whose keycode 0 grabs
        // nothing.
        if (tokens.Length < 2)
            return default;
        var modifiers = 0u;
        foreach (var token in tokens[..^1])
            modifiers |= token.ToUpperInvariant() switch { "CTRL" => X11.ControlMask, "SHIFT" => X11.ShiftMask, "ALT" => X11.Mod1Mask, "WIN" => X11.Mod4Mask, _ => 0u };
        // Avalonia key names: "D1" is the digit 1, "F5"/"Return"/"Tab" are keysyms as they are, "Space" is "space".
        var key = tokens[^1] is ['D', >= '0' and <= '9'] digit ? digit[1..] : tokens[^1];
        var keysym = X11.XStringToKeysym(key);
        // The name is retried in lowercase for keysyms that are only valid that way, e.g. "Space"
        // as "space".
        if (keysym == 0)
            keysym = X11.XStringToKeysym(key.ToLowerInvariant());
        // A combo counts as a double press when its last two tokens are the same key, ignoring
        // case.
        var twice = tokens.Length > 2 && tokens[^1].Equals(tokens[^2], StringComparison.OrdinalIgnoreCase);
        // An unknown key gives keycode 0, which Grab skips, so the combo stays inert.
        return new Combo(keysym == 0 ? 0 : X11.XKeysymToKeycode(display, keysym), modifiers, twice);
    }

    private static void Grab(nint display, nint root, Combo combo, bool grab)
    {
        if (combo.Keycode == 0)
            return;
        foreach (var ignored in IgnoredModifiers)
        {
            if (grab)
                X11.XGrabKey(display, combo.Keycode, combo.Modifiers | ignored, root, false, 1, 1); // GrabModeAsync
            else
                X11.XUngrabKey(display, combo.Keycode, combo.Modifiers | ignored, root);
        }
    }

    private readonly record struct Combo(int Keycode, uint Modifiers, bool Twice);
}
