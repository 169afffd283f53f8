/*
 * Declares cancellable async clipboard text reads and writes; a read may return null.
 */
namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public interface IClipboardService
{
    Task<string?> GetTextAsync(CancellationToken ct = default);
    Task SetTextAsync(string text, CancellationToken ct = default);
}
