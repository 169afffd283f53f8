/*
 * Hosts the settings tab view models and picks which ones apply from the delivery profile:
 * enterprise builds show License and hide Account and Offline, and all others do the opposite. The
 * initial section matches, License or Account. SelectSection updates the selection and records an
 * analytics event for each known section. Dispose releases the Offline, Account and License tabs.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Domain.Enums;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class SettingsWindowViewModel : ViewModelBase, IDisposable
{
    private readonly IAnalyticsService _analytics;

    public GeneralSettingsViewModel   GeneralTab   { get; }
    public OfflineSettingsViewModel   OfflineTab   { get; }
    public ShortcutsSettingsViewModel ShortcutsTab { get; }
    public AccountSettingsViewModel   AccountTab   { get; }
    public LicenseSettingsViewModel   LicenseTab   { get; }
    public AppUpdateViewModel         AppUpdate    { get; }

    /// <summary>
    /// Fixed at construction, so the tab visibility flags derived from it never change.
    /// </summary>
    public bool IsEnterprise { get; }
    public bool IsAccountTabVisible => !IsEnterprise;
    public bool IsLicenseTabVisible => IsEnterprise;
    public bool IsOfflineTabVisible => !IsEnterprise;

    /// <summary>
    /// Each Is...SectionSelected flag is re-raised on change, so exactly one matches any defined
    /// section.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAccountSectionSelected))]
    [NotifyPropertyChangedFor(nameof(IsLicenseSectionSelected))]
    [NotifyPropertyChangedFor(nameof(IsGeneralSectionSelected))]
    [NotifyPropertyChangedFor(nameof(IsShortcutsSectionSelected))]
    [NotifyPropertyChangedFor(nameof(IsOfflineSectionSelected))]
    private SettingsSection _selectedSection;

    public bool IsAccountSectionSelected => SelectedSection == SettingsSection.Account;
    public bool IsLicenseSectionSelected => SelectedSection == SettingsSection.License;
    public bool IsGeneralSectionSelected => SelectedSection == SettingsSection.General;
    public bool IsShortcutsSectionSelected => SelectedSection == SettingsSection.Shortcuts;
    public bool IsOfflineSectionSelected => SelectedSection == SettingsSection.Offline;

    public SettingsWindowViewModel(
        GeneralSettingsViewModel   generalTab,
        ShortcutsSettingsViewModel shortcutsTab,
        OfflineSettingsViewModel   offlineTab,
        AccountSettingsViewModel   accountTab,
        LicenseSettingsViewModel   licenseTab,
        AppUpdateViewModel         appUpdate,
        IAnalyticsService          analytics,
        IDeliveryProfile           deliveryProfile)
    {
        GeneralTab   = generalTab;
        ShortcutsTab = shortcutsTab;
        OfflineTab   = offlineTab;
        AccountTab   = accountTab;
        LicenseTab   = licenseTab;
        AppUpdate    = appUpdate;
        _analytics   = analytics;

        IsEnterprise    = deliveryProfile.Class == DeliveryClass.Enterprise;
        // Writing the field directly sets the starting section without a change notification or an
        // analytics event.
        _selectedSection = IsEnterprise ? SettingsSection.License : SettingsSection.Account;

        // Account initialisation runs only for non-enterprise builds, and the call is not awaited,
        // so the constructor returns before it finishes.
        if (!IsEnterprise)
            AccountTab.InitialiseAsync();
    }

    [RelayCommand]
    private void SelectSection(SettingsSection section)
    {
        SelectedSection = section;

        // Values outside the five sections map to null and record no event, though the selection
        // still changes.
        string? tab = section switch
        {
            SettingsSection.Account   => "Tab: Account",
            SettingsSection.License   => "Tab: License",
            SettingsSection.General   => "Tab: General",
            SettingsSection.Shortcuts => "Tab: Shortcuts",
            SettingsSection.Offline   => "Tab: Offline",
            _                         => null
        };

        if (tab != null)
            _analytics.Capture(tab);
    }

    /// <summary>
    /// Only these three tabs are disposed here, while General, Shortcuts and AppUpdate are left
    /// alone.
    /// </summary>
    public void Dispose()
    {
        OfflineTab.Dispose();
        AccountTab.Dispose();
        LicenseTab.Dispose();
    }
}
