/*
 * Decides whether offline translation can be switched on, and starts the switch when it can. It
 * first checks that the offline feature is available and opens the upgrade window if not. It then
 * checks that at least one model pair is installed, and if none is, it shows a message and can
 * open the offline section of settings. Only when both checks pass does it begin a provider switch
 * to SdkApi in the shared workspace state and return true.
 */
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Models;
using Cylania.Translator.Application.Models;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Desktop.UI.Services;

internal sealed class OfflineTranslationActivator : IOfflineTranslationActivator
{
    private readonly ICapabilityService _capabilities;
    private readonly GetOfflineModelCatalogUseCase _getOfflineModelCatalog;
    private readonly IWindowCoordinator _windowCoordinator;
    private readonly IDialogService _dialogService;
    private readonly Application.State.WorkspaceStateStore _workspaceState;

    public OfflineTranslationActivator(
        ICapabilityService capabilities,
        GetOfflineModelCatalogUseCase getOfflineModelCatalog,
        IWindowCoordinator windowCoordinator,
        IDialogService dialogService,
        Application.State.WorkspaceStateStore workspaceState)
    {
        _capabilities = capabilities;
        _getOfflineModelCatalog = getOfflineModelCatalog;
        _windowCoordinator = windowCoordinator;
        _dialogService = dialogService;
        _workspaceState = workspaceState;
    }

    public async Task<bool> TryActivateAsync(bool openSettingsOnMissingModels = false, CancellationToken ct = default)
    {
        var availability = _capabilities.GetFeatureAvailability(FeatureKind.OfflineTranslation);
        if (!availability.IsAvailable)
        {
            // The upgrade window is opened and the method returns false without checking the
            // models.
            _windowCoordinator.ShowWindow<UpgradeWindowViewModel>();
            return false;
        }

        if (!await HasInstalledModelsAsync())
        {
            // With the DialogService shown, the result is true only when OK is clicked, not when
            // the window is closed.
            var result = await _dialogService.ShowMessageAsync(
                UIStrings.Get("VM_Offline_EnableBlockedTitle"),
                UIStrings.Get("VM_Offline_DownloadAtLeastOne"));

            // Settings open only if the caller asked for it and the user acknowledged the message.
            if (result && openSettingsOnMissingModels)
            {
                _windowCoordinator.ShowWindow<SettingsWindowViewModel>(vm => vm.SelectedSection = SettingsSection.Offline);
            }

            return false;
        }

        // This is the only path that returns true, and it is reached only after both the
        // availability and the model checks succeed.
        _workspaceState.BeginProviderSwitch(CapabilityProviderKind.SdkApi);
        return true;
    }

    private async Task<bool> HasInstalledModelsAsync()
    {
        var result = await _getOfflineModelCatalog.ExecuteAsync();
        // A failed catalog lookup counts as having no models, and Value is read only after
        // IsSuccess is true.
        return result.IsSuccess && result.Value.InstalledModelPairs.Count > 0;
    }
}
