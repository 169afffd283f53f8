/*
 * Inserts text into another application by owning the X CLIPBOARD selection and faking a paste. A
 * background thread opens its own display, takes the clipboard with a 1x1 window, activates the
 * window recorded by the selection trigger and sends Ctrl+V through XTest. The returned task
 * completes once those keystrokes are synced. The thread then goes on answering selection requests
 * until another client takes the clipboard, and closes its display when it leaves.
 */
using System.Runtime.InteropServices;
using System.Text;
using Cylania.Translator.Application.Contracts.Platform;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Infrastructure.Platform;

/// <summary>
/// Puts the text on the X clipboard (CLIPBOARD, served from a background thread until another client takes it over),
/// focuses the window that had the focus when the selection trigger fired and sends it Ctrl+V through XTest.
/// </summary>
internal sealed class X11TextInsertionService : IExternalTextInsertionService
{
    private const nint XaAtom = 4, XaString = 31;

    private readonly ILogger<X11TextInsertionService> _logger;

    public X11TextInsertionService(ILogger<X11TextInsertionService> logger) => _logger = logger;

    public bool IsSupported => X11.IsAvailable;

    public Task<bool> TryInsertAsync(string text, CancellationToken ct = default)
    {
        var target = X11.LastForeignFocus;
        // A zero window id means no foreign focus has been recorded yet, so there is nowhere to
        // paste.
        if (!IsSupported || target == 0)
            return Task.FromResult(false);
        // Continuations run asynchronously so that SetResult on the clipboard thread does not run
        // the caller's code there and delay the serve loop.
        var pasted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() => ServeClipboard(text, target, pasted)) { IsBackground = true, Name = "X11 clipboard" }.Start();
        return pasted.Task.WaitAsync(ct);
    }

    private void ServeClipboard(string text, nint target, TaskCompletionSource<bool> pasted)
    {
        var display = X11.Open();
        if (display == 0)
        {
            pasted.SetResult(false);
            return;
        }
        try
        {
            var window = X11.XCreateSimpleWindow(display, X11.XDefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0);
            var clipboard = X11.XInternAtom(display, "CLIPBOARD", false);
            var utf8 = X11.XInternAtom(display, "UTF8_STRING", false);
            var targets = X11.XInternAtom(display, "TARGETS", false);
            X11.XSetSelectionOwner(display, clipboard, window, 0);
            // Reading the owner back confirms the clipboard is really ours before any paste is
            // sent; otherwise the paste would fetch another client's text.
            if (X11.XGetSelectionOwner(display, clipboard) != window)
            {
                pasted.SetResult(false);
                return;
            }

            X11.Activate(display, target);
            Thread.Sleep(100); // let a window manager finish the activation
            var control = X11.XKeysymToKeycode(display, X11.XStringToKeysym("Control_L"));
            var v = X11.XKeysymToKeycode(display, X11.XStringToKeysym("v"));
            X11.XTestFakeKeyEvent(display, control, true, 0);
            X11.XTestFakeKeyEvent(display, v, true, 0);
            X11.XTestFakeKeyEvent(display, v, false, 0);
            X11.XTestFakeKeyEvent(display, control, false, 0);
            X11.XSync(display, false);
            // The result is set before the serve loop, because the target only asks for the text
            // after receiving the keystrokes, and this thread must stay free to answer it.
            pasted.SetResult(true);

            var bytes = Encoding.UTF8.GetBytes(text);
            // TARGETS lists three atoms, each stored at native pointer width, the layout Xlib
            // expects for format-32 property data.
            var atoms = MemoryMarshal.AsBytes(new[] { targets, utf8, XaString }.AsSpan()).ToArray();
            var request = new long[24];
            while (true)
            {
                X11.XNextEvent(display, request);
                // SelectionClear means another client took the clipboard; returning ends the
                // thread through the finally block.
                if ((int)request[0] == X11.SelectionClear)
                    return;
                if ((int)request[0] != X11.SelectionRequest)
                    continue;
                // XSelectionRequestEvent: requestor, selection, target, property, time at longs 5..9.
                var (requestor, type, property) = ((nint)request[5], (nint)request[7], (nint)(request[8] == 0 ? request[7] : request[8]));
                // A requestor that named no property is answered in a property named after the
                // target. Unknown targets get property zero in the notify, which refuses the
                // conversion.
                if (type == targets)
                    X11.XChangeProperty(display, requestor, property, XaAtom, 32, 0, atoms, 3);
                else if (type == utf8 || type == XaString)
                    X11.XChangeProperty(display, requestor, property, type, 8, 0, bytes, bytes.Length);
                else
                    property = 0;
                var notify = new long[24];
                notify[0] = X11.SelectionNotify;
                (notify[4], notify[5], notify[6], notify[7], notify[8]) = (requestor, request[6], type, property, request[9]);
                X11.XSendEvent(display, requestor, false, 0, notify);
                X11.XFlush(display);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Inserting text into the focused application failed.");
            pasted.TrySetResult(false);
        }
        finally
        {
            X11.XCloseDisplay(display);
        }
    }
}
