/*
 * Reads and writes clipboard text through the clipboard of the desktop app's main window, or its
 * first visible window if no main window is set. If no window can be found, reads return null and
 * writes do nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Cylania.Translator.Desktop.UI.Services;

[ExcludeFromCodeCoverage]
internal sealed class ClipboardService : IClipboardService
{
    public async Task<string?> GetTextAsync(CancellationToken ct = default)
    {
        var clipboard = ResolveClipboard();
        // A null result here means no window was found, not that the clipboard is empty.
        return clipboard is null
            ? null
            : await clipboard.TryGetTextAsync();
    }

    public async Task SetTextAsync(string text, CancellationToken ct = default)
    {
        var clipboard = ResolveClipboard();
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    private static IClipboard? ResolveClipboard()
    {
        // Under any lifetime other than a classic desktop one, this cast yields null, so no
        // clipboard is resolved.
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        var window = lifetime?.MainWindow ?? lifetime?.Windows.FirstOrDefault(w => w.IsVisible);
        return window is not null ? TopLevel.GetTopLevel(window)?.Clipboard : null;
    }
}
