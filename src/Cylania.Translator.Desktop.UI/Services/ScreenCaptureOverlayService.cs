/*
 * Lets the user pick a screen region by opening one capture overlay for each screen reported by an
 * open desktop window. When no screens are found it opens a single full-screen fallback overlay
 * instead. Every overlay reports through the same completion callback, the first region reported
 * wins, and cancellation completes with null. Whatever the outcome, all overlays are unsubscribed
 * and closed, and the cancellation registration is released.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.Views;

namespace Cylania.Translator.Desktop.UI.Services;

[ExcludeFromCodeCoverage]
internal sealed class ScreenCaptureOverlayService : IScreenCaptureOverlayService
{
    public async Task<PixelRect?> SelectRegionAsync(CancellationToken ct = default)
    {
        IReadOnlyList<Screen>? screens = ResolveScreens();
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside an
        // overlay's Completed handler or the cancellation callback. TrySetResult lets completions
        // from the other overlays be ignored quietly.
        var tcs = new TaskCompletionSource<PixelRect?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<PixelRect?> onCompleted = region => tcs.TrySetResult(region);

        var overlays = new List<ScreenCaptureOverlay>();
        if (screens is null || screens.Count == 0)
        {
            // No Screens context — fall back to a single full-screen
            // overlay so the user can still select.
            var overlay = new ScreenCaptureOverlay();
            overlay.ConfigureFullScreenFallback();
            overlay.Completed += onCompleted;
            overlays.Add(overlay);
        }
        else
        {
            foreach (Screen screen in screens)
            {
                var overlay = new ScreenCaptureOverlay();
                overlay.ConfigureForScreen(screen);
                overlay.Completed += onCompleted;
                overlays.Add(overlay);
            }
        }

        // Cancellation is marshalled to the UI thread and resolves the selection as null, which
        // then runs the same overlay cleanup as a normal result.
        var registration = ct.Register(() =>
            Dispatcher.UIThread.Post(() => tcs.TrySetResult(null)));
        try
        {
            foreach (ScreenCaptureOverlay overlay in overlays)
            {
                overlay.Show();
            }
            // The list always holds at least one overlay, because the fallback branch adds one, so
            // indexing the first entry is valid. Only that overlay is given focus.
            overlays[0].Activate();

            try
            {
                return await tcs.Task;
            }
            finally
            {
                foreach (ScreenCaptureOverlay overlay in overlays)
                {
                    overlay.Completed -= onCompleted;
                    overlay.Close();
                }
            }
        }
        finally
        {
            registration.Dispose();
        }
    }

    /// <summary>
    /// Returns the screens of the first open window that reports any. Returns null when there is no
    /// classic desktop lifetime or when no window has screens.
    /// </summary>
    private static IReadOnlyList<Screen>? ResolveScreens()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classic)
        {
            foreach (Window window in classic.Windows)
            {
                Screens? screens = window.Screens;
                if (screens is not null && screens.ScreenCount > 0)
                {
                    return screens.All;
                }
            }
        }
        return null;
    }
}
