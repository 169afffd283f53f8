/*
 * Declares one cancellable activation attempt that reports success as a bool.
 */
namespace Cylania.Translator.Desktop.UI.Services.Abstractions;

public interface IOfflineTranslationActivator
{
    Task<bool> TryActivateAsync(bool openSettingsOnMissingModels = false, CancellationToken ct = default);
}
