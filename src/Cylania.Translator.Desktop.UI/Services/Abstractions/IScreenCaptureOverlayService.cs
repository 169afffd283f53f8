/*
 * Declares a cancellable screen-region selection that returns an Avalonia PixelRect or null.
 */
using Avalonia;

namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public interface IScreenCaptureOverlayService
{
    Task<PixelRect?> SelectRegionAsync(CancellationToken ct = default);
}
