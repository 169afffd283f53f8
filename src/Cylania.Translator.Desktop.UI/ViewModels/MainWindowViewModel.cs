/*
 * Coordinates the main window: it holds the chosen language pair, the active workspace mode (text,
 * file, image or web), the history panel state, the footer account action and the online/offline
 * provider choice, and passes work on to the injected workspace view models. Language choices
 * arrive from the two pickers or from the workspace store. They land in SelectedSourceLanguage and
 * SelectedTargetLanguage, whose change handlers write the pair back to the store and push it to
 * the text workspace. Catalog, store, session and capability events are subscribed in the
 * constructor and removed in Dispose. The offline toggle and the provider dropdown mirror each
 * other, and a suppression flag stops their change handlers from re-entering one another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Common;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Delivery;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Languages;
using Cylania.Translator.Application.Policies;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    private readonly FetchLanguagesUseCase _fetchLanguagesUseCase;
    private readonly WorkspaceStateStore _workspaceState;
    private readonly LanguageCatalogStore _languageCatalog;
    private readonly RemoteConfigStateStore _remoteConfigState;
    private readonly SessionStateStore _sessionState;
    private readonly IWindowCoordinator _windowCoordinator;
    private readonly IDeliveryProfile _deliveryProfile;
    private readonly ICapabilityService _capabilities;
    private readonly IOfflineTranslationActivator _offlineActivator;
    private readonly IAnalyticsService _analytics;
    private readonly IUrlOpener _urlOpener;

    /// <summary>
    /// Wires up the child view models and event handlers and seeds state from the stores. It then
    /// starts loading languages without awaiting, so the window can show before the catalog
    /// arrives.
    /// </summary>
    public MainWindowViewModel(
        FetchLanguagesUseCase fetchLanguagesUseCase,
        WorkspaceStateStore workspaceState,
        LanguageCatalogStore languageCatalog,
        RemoteConfigStateStore remoteConfigState,
        SessionStateStore sessionState,
        IWindowCoordinator windowCoordinator,
        TextTranslationViewModel text,
        FileTranslationViewModel fileTranslation,
        ImageTranslationViewModel imageTranslation,
        WebTranslationViewModel webTranslation,
        VoiceAndCaptureViewModel voiceCapture,
        HistoryPanelViewModel historyPanel,
        IAnalyticsService analytics,
        IUrlOpener urlOpener,
        ICapabilityService capabilities,
        IOfflineTranslationActivator offlineActivator,
        IDeliveryProfile deliveryProfile)
    {
        _fetchLanguagesUseCase = fetchLanguagesUseCase;
        _workspaceState = workspaceState;
        _languageCatalog = languageCatalog;
        _remoteConfigState = remoteConfigState;
        _sessionState = sessionState;
        _windowCoordinator = windowCoordinator;
        _deliveryProfile = deliveryProfile;
        _capabilities = capabilities;
        _offlineActivator = offlineActivator;
        _analytics = analytics;
        _urlOpener = urlOpener;

        Text = text;
        FileTranslation = fileTranslation;
        ImageTranslation = imageTranslation;
        WebTranslation = webTranslation;
        HistoryPanel = historyPanel;
        VoiceCapture = voiceCapture;

        // Text recognized by voice capture or by image translation is routed into the text
        // workspace through OpenSelectionTranslation.
        VoiceCapture.AttachTextWorkspace(text);
        VoiceCapture.TextRecognized += (_, recognized) => OpenSelectionTranslation(recognized);
        imageTranslation.TextRecognized += (_, recognized) => OpenSelectionTranslation(recognized);
        text.ActivationRequested += (_, _) => Mode = MainWindowMode.Text;
        // Applies a history entry's language pair one side at a time. A code the catalog cannot
        // resolve leaves that side unchanged instead of clearing it.
        text.HistoryLanguagesRequested += (_, pair) =>
        {
            var source = _languageCatalog.FindByCode(pair.SourceCode);
            var target = _languageCatalog.FindByCode(pair.TargetCode);
            if (source is not null)
            {
                SelectedSourceLanguage = source;
            }

            if (target is not null)
            {
                SelectedTargetLanguage = target;
            }
        };

        // The backing fields are assigned directly, so OnSourceLanguageCodeChanged and
        // OnTargetLanguageCodeChanged do not run during construction. Nothing is written back to
        // the store or pushed to the text workspace yet.
        _sourceLanguageCode = workspaceState.CurrentPair.Source.Code;
        _targetLanguageCode = workspaceState.CurrentPair.Target.Code;

        SourceLanguagePicker = new LanguagePickerViewModel();
        TargetLanguagePicker = new LanguagePickerViewModel();
        // Both pickers get the same suggested collection, and SaveRecentLanguagesAsync persists
        // the codes from that collection.
        SourceLanguagePicker.SetSharedSuggested(_sharedSuggested);
        TargetLanguagePicker.SetSharedSuggested(_sharedSuggested);

        // Picking a language closes its popup. The recent list is updated and saved only while
        // offline translation is off. The save is fire-and-forget, so a failure does not reach
        // this handler.
        SourceLanguagePicker.LanguageSelected += (_, lang) =>
        {
            SelectedSourceLanguage = lang;
            IsSourcePickerOpen = false;
            if (!IsOfflineTranslationEnabled)
            {
                SourceLanguagePicker.PushRecent(lang);
                _ = SaveRecentLanguagesAsync();
            }
        };
        TargetLanguagePicker.LanguageSelected += (_, lang) =>
        {
            SelectedTargetLanguage = lang;
            IsTargetPickerOpen = false;
            if (!IsOfflineTranslationEnabled)
            {
                TargetLanguagePicker.PushRecent(lang);
                _ = SaveRecentLanguagesAsync();
            }
        };

        // Each subscription here has a matching unsubscribe in Dispose. The handlers keep running
        // as long as the shared stores hold them.
        _languageCatalog.LanguagesChanged += OnLanguagesChanged;
        workspaceState.PairChanged += OnStorePairChanged;
        workspaceState.ProviderKindChanged += OnStoreProviderKindChanged;
        _sessionState.Changed += OnSessionChanged;
        _capabilities.SnapshotChanged += OnCapabilitySnapshotChanged;

        // Records the starting entitlement so ApplyCapabilitySnapshot can tell a real entitlement
        // change from a snapshot that only changed other capabilities.
        _lastAppliedEntitlement = _capabilities.Current.Entitlement;
        // Sets CurrentUserTier, and through it IsSignedIn, before any session event arrives.
        ApplySessionSnapshot(_sessionState.Current);

        // The backing field is written directly, so OnSelectedProviderModeChanged does not fire,
        // and construction triggers no provider switch and no forced language reload. If the
        // stored kind is not among the options, the first option (the cloud one) is used.
        _selectedProviderMode = AvailableProviderModes.FirstOrDefault(mode => mode.Kind == workspaceState.ActiveProviderKind)
            ?? AvailableProviderModes[0];
        // Also written directly, so the toggle handler does not try to activate offline mode
        // during construction. The flag is true only when the stored provider kind is SdkApi.
        _isOfflineTranslationEnabled = workspaceState.ActiveProviderKind == CapabilityProviderKind.SdkApi;

        _ = LoadLanguagesAsync();
    }

    /// <summary>
    /// The footer text and the language display names are localized, so bindings must re-read them
    /// after a culture switch.
    /// </summary>
    protected override void OnCultureChanged()
    {
        OnPropertyChanged(nameof(FooterPrimaryActionText));
        OnPropertyChanged(nameof(SelectedSourceLanguageDisplayName));
        OnPropertyChanged(nameof(SelectedTargetLanguageDisplayName));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHistoryPanelVisible), nameof(HistoryPanelWidth), nameof(LanguageBarContentMargin))]
    private bool _isHistoryPanelOpen;

    /// <summary>
    /// History is loaded only when the panel opens. Closing it only hides the panel and leaves the
    /// loaded history in place.
    /// </summary>
    [RelayCommand]
    private async Task ToggleHistoryPanelAsync()
    {
        IsHistoryPanelOpen = !IsHistoryPanelOpen;
        if (IsHistoryPanelOpen)
        {
            await Text.EnsureHistoryLoadedAsync();
        }
    }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FooterPrimaryActionText))]
    private bool _isSignedIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FooterPrimaryActionText), nameof(IsFooterPrimaryActionVisible))]
    private PublicUserTier _currentUserTier;

    /// <summary>
    /// Any tier other than Guest counts as signed in, so IsSignedIn always follows the tier instead
    /// of being set separately.
    /// </summary>
    partial void OnCurrentUserTierChanged(PublicUserTier value)
    {
        IsSignedIn = value != PublicUserTier.Guest;
    }

    /// <summary>
    /// Guest maps to the sign-in label and LoggedIn to the upgrade label. Any other tier gets an
    /// empty string.
    /// </summary>
    public string FooterPrimaryActionText => CurrentUserTier switch
    {
        PublicUserTier.Guest => UIStrings.Get("Main_Footer_SignIn"),
        PublicUserTier.LoggedIn => UIStrings.Get("Main_Footer_Upgrade"),
        _ => string.Empty
    };

    /// <summary>
    /// Enterprise delivery hides the footer action whatever the tier. Otherwise the limits policy
    /// decides per tier.
    /// </summary>
    public bool IsFooterPrimaryActionVisible =>
        !IsEnterpriseDelivery &&
        TextTranslationLimitsPolicyService.IsFooterPrimaryActionVisible(CurrentUserTier);

    private bool IsEnterpriseDelivery => _deliveryProfile.Class == DeliveryClass.Enterprise;

    // Sub-ViewModels for each workspace
    public TextTranslationViewModel Text { get; }
    public FileTranslationViewModel FileTranslation { get; }
    public ImageTranslationViewModel ImageTranslation { get; }
    public WebTranslationViewModel WebTranslation { get; }
    public HistoryPanelViewModel HistoryPanel { get; }
    public VoiceAndCaptureViewModel VoiceCapture { get; }

    private readonly ObservableCollection<Language> _sharedSuggested = [];
    // Custom language picker popups (source + target)
    public LanguagePickerViewModel SourceLanguagePicker { get; }
    public LanguagePickerViewModel TargetLanguagePicker { get; }

    [ObservableProperty]
    private bool _isSourcePickerOpen;

    [ObservableProperty]
    private bool _isTargetPickerOpen;

    /// <summary>
    /// Clears the search, highlights the current source and excludes the current target code from
    /// the list, so the same language cannot be picked on both sides. The target popup is closed
    /// first, so only one popup is open at a time. A second click closes this popup.
    /// </summary>
    [RelayCommand]
    private void OpenSourcePicker()
    {
        SourceLanguagePicker.SearchText = "";
        SourceLanguagePicker.SetPreselect(SelectedSourceLanguage);
        SourceLanguagePicker.ExcludeLanguageCode = SelectedTargetLanguage?.Code;
        IsTargetPickerOpen = false;
        IsSourcePickerOpen = !IsSourcePickerOpen;
    }

    [RelayCommand]
    private void OpenTargetPicker()
    {
        TargetLanguagePicker.SearchText = "";
        TargetLanguagePicker.SetPreselect(SelectedTargetLanguage);
        // When the source is auto-detect there is no concrete language to exclude, so nothing is
        // hidden from the target list. A null source also gives null here.
        TargetLanguagePicker.ExcludeLanguageCode =
            SelectedSourceLanguage?.Code != "auto"
                ? SelectedSourceLanguage?.Code
                : null;
        IsSourcePickerOpen = false;
        IsTargetPickerOpen = !IsTargetPickerOpen;
    }

    /// <summary>
    /// Starts as true because the constructor always launches LoadLanguagesAsync.
    /// </summary>
    [ObservableProperty]
    private bool _isLoadingLanguages = true;

    public IReadOnlyList<Language> AvailableLanguages => _languageCatalog.Languages;
    public string SelectedSourceLanguageDisplayName => LanguageDisplayNames.GetDisplayName(SelectedSourceLanguage);
    public string SelectedTargetLanguageDisplayName => LanguageDisplayNames.GetDisplayName(SelectedTargetLanguage);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedSourceLanguageDisplayName))]
    private Language? _selectedSourceLanguage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTargetLanguageDisplayName))]
    private Language? _selectedTargetLanguage;

    /// <summary>
    /// Null is ignored, because ApplySelectedLanguages can assign null when a stored code is
    /// missing from the catalog. A real change is written to the store and pushed with
    /// scheduleTranslate true, so the text workspace re-translates. The microphone state depends on
    /// the source language, so it is refreshed here only.
    /// </summary>
    partial void OnSelectedSourceLanguageChanged(Language? value)
    {
        if (value is null) return;
        SyncPairToStore();
        PushLanguagesToText(scheduleTranslate: true);
        VoiceCapture.RefreshMicrophoneEnabled();
    }

    partial void OnSelectedTargetLanguageChanged(Language? value)
    {
        if (value is null) return;
        SyncPairToStore();
        PushLanguagesToText(scheduleTranslate: true);
    }

    // Push both languages to text VM as a batch
    private void PushLanguagesToText(bool scheduleTranslate)
    {
        // A side with no selection falls back to a placeholder Language built from the matching
        // code property with empty names. The auto-detect flag is true only when the selected
        // source code is "auto".
        Text.SetLanguagePair(
            SelectedSourceLanguage ?? new Language(SourceLanguageCode, string.Empty, string.Empty, true, false),
            SelectedTargetLanguage ?? new Language(TargetLanguageCode, string.Empty, string.Empty, true, false),
            SelectedSourceLanguage?.Code == "auto",
            scheduleTranslate);
    }

    // Code-based changes (set externally, e.g. from preferences)
    [ObservableProperty]
    private string _sourceLanguageCode = "en_GB";

    /// <summary>
    /// The constructor overwrites both defaults with the stored pair.
    /// </summary>
    [ObservableProperty]
    private string _targetLanguageCode = "ru_RU";

    /// <summary>
    /// Code changes push the pair without scheduling a translation, unlike selection changes, which
    /// do.
    /// </summary>
    partial void OnSourceLanguageCodeChanged(string value)
    {
        SyncPairToStore();
        PushLanguagesToText(scheduleTranslate: false);
    }

    partial void OnTargetLanguageCodeChanged(string value)
    {
        SyncPairToStore();
        PushLanguagesToText(scheduleTranslate: false);
    }

    [RelayCommand]
    private void SwapLanguages()
    {
        // Auto-detect is no translation target: with it chosen there is nothing to swap.
        if (SelectedSourceLanguage?.Code == "auto") return;

        // Swap displayed languages
        var previousTarget = SelectedTargetLanguage;
        // Each assignment below runs its own change handler. For an en_GB to ru_RU pair, setting
        // the source first briefly syncs and pushes ru_RU to ru_RU, then setting the target gives
        // ru_RU to en_GB. That is two pushes, each with scheduleTranslate true.
        var previousSource = SelectedSourceLanguage;

        // Set selections explicitly (idempotent)
        SelectedSourceLanguage = previousTarget;
        SelectedTargetLanguage = previousSource;

        // Swap texts for active tab
        Text.SwapTexts();
    }

    /// <summary>
    /// Used on start-up and after every provider switch, with forceRefresh true after a switch. On
    /// success the stored pair is resolved against the fresh catalog and applied, the recent codes
    /// are loaded, and both pickers are refilled. Auto-detect is offered only online and in text
    /// mode. On failure the error goes to the text workspace. In both cases the loading flag is
    /// cleared and AvailableLanguages is re-raised.
    /// </summary>
    private async Task LoadLanguagesAsync(bool forceRefresh = false)
    {
        IsLoadingLanguages = true;
        var result = await _fetchLanguagesUseCase.ExecuteAsync(forceRefresh);

        if (result.IsSuccess)
        {
            var pair = await _workspaceState.ResolveCurrentPairAsync(_languageCatalog.Languages);
            ApplySelectedLanguages(pair);

            var recentCodes = await _workspaceState.LoadRecentLanguageCodesAsync();

            SourceLanguagePicker.AllowAutoDetect = !IsOfflineTranslationEnabled && Mode == MainWindowMode.Text;
            SourceLanguagePicker.LoadLanguages(_languageCatalog.Languages, recentCodes);
            TargetLanguagePicker.LoadLanguages(_languageCatalog.Languages, recentCodes);
        }
        else
        {
            Text.ErrorMessage = result.Error.UserMessage;
        }

        IsLoadingLanguages = false;
        OnPropertyChanged(nameof(AvailableLanguages));
    }

    /// <summary>
    /// Reloads the pickers whenever the catalog raises a change, passing null for the recent codes
    /// instead of reading them from storage as LoadLanguagesAsync does.
    /// </summary>
    private void OnLanguagesChanged(object? sender, IReadOnlyList<Language> languages)
    {
        OnPropertyChanged(nameof(AvailableLanguages));
        SourceLanguagePicker.AllowAutoDetect = !IsOfflineTranslationEnabled && Mode == MainWindowMode.Text;
        SourceLanguagePicker.LoadLanguages(languages, null);
        TargetLanguagePicker.LoadLanguages(languages, null);
    }

    /// <summary>
    /// Saves the shared suggested codes in the collection's current order, which both pickers
    /// share.
    /// </summary>
    private async Task SaveRecentLanguagesAsync()
    {
        var codes = _sharedSuggested.Select(l => l.Code).ToList();
        await _workspaceState.SaveRecentLanguageCodesAsync(codes);
    }

    // Mode: Text, File, Image or Web
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTextMode), nameof(IsFileMode), nameof(IsImageMode), nameof(IsWebMode), nameof(CanShowHistoryButton), nameof(IsHistoryPanelVisible), nameof(HistoryPanelWidth), nameof(LanguageBarContentMargin))]
    private MainWindowMode _mode = MainWindowMode.Text;

    // Bound to Mode for convenience with boolean bindings in XAML
    public bool IsTextMode => Mode == MainWindowMode.Text;

    public bool IsFileMode => Mode == MainWindowMode.File;

    public bool IsImageMode => Mode == MainWindowMode.Image;

    public bool IsWebMode => Mode == MainWindowMode.Web;

    public bool IsFileTabEnabled => true;

    public string? FileTabDisabledTooltip => null;

    /// <summary>
    /// Read fresh on each access, so the web tab properties follow the latest capability snapshot
    /// once their change notifications are raised.
    /// </summary>
    private FeatureAvailabilityResult WebTranslationAvailability =>
        _capabilities.GetFeatureAvailability(FeatureKind.WebTranslation);

    /// <summary>
    /// Only the RequiresOnlineMode reason disables the tab. Other reasons, such as a missing
    /// subscription, leave it enabled so SwitchToWebMode can offer an upgrade.
    /// </summary>
    public bool IsWebTabEnabled =>
        WebTranslationAvailability.ReasonCode != FeatureUnavailabilityReason.RequiresOnlineMode;

    public string? WebTabDisabledTooltip =>
        IsWebTabEnabled ? null : UIStrings.Get("VM_Main_WebOnlineOnly");

    /// <summary>
    /// The tab is hidden only when the delivery does not offer web translation at all.
    /// </summary>
    public bool IsWebTabVisible =>
        WebTranslationAvailability.ReasonCode != FeatureUnavailabilityReason.NotOfferedInThisDelivery;

    public bool IsOfflineModeAllowed =>
        _capabilities.GetFeatureAvailability(FeatureKind.OfflineTranslation).IsAvailable;

    public bool IsOfflineToggleVisible => !IsEnterpriseDelivery;

    public string? OfflineModeLockedTooltip =>
        IsOfflineModeAllowed ? null : UIStrings.Get("VM_Main_OfflineLockedMsg");

    public bool CanShowHistoryButton => IsTextMode;

    /// <summary>
    /// The history panel shows only in text mode. Leaving text mode hides it without changing
    /// IsHistoryPanelOpen, so returning to text mode shows it again.
    /// </summary>
    public bool IsHistoryPanelVisible => IsTextMode && IsHistoryPanelOpen;

    public double HistoryPanelWidth => IsHistoryPanelVisible ? 332 : 0;

    /// <summary>
    /// Reserves space on the right equal to the panel width, so the language bar content does not
    /// sit under the 332-wide panel.
    /// </summary>
    public Avalonia.Thickness LanguageBarContentMargin =>
        IsHistoryPanelVisible ? new Avalonia.Thickness(0, 0, HistoryPanelWidth, 0) : default;

    [RelayCommand]
    private void SwitchToTextMode()
    {
        Mode = MainWindowMode.Text;
    }

    [RelayCommand]
    private void SwitchToFileMode()
    {
        // When file translation is unavailable, the upgrade window opens and the mode stays as it
        // was.
        if (!_capabilities.GetFeatureAvailability(FeatureKind.FileTranslation).IsAvailable)
        {
            _windowCoordinator.ShowWindow<UpgradeWindowViewModel>();
            return;
        }

        Mode = MainWindowMode.File;
    }

    [RelayCommand]
    private void SwitchToImageMode()
    {
        Mode = MainWindowMode.Image;
    }

    /// <summary>
    /// Entering file mode refreshes the job file state. Auto-detect is allowed only in online text
    /// mode. Leaving text mode with auto-detect selected replaces the source with the first catalog
    /// language. With an empty catalog the source stays on auto.
    /// </summary>
    partial void OnModeChanged(MainWindowMode value)
    {
        if (value == MainWindowMode.File)
        {
            FileTranslation.RefreshJobFileAvailability();
        }

        SourceLanguagePicker.AllowAutoDetect = !IsOfflineTranslationEnabled && value == MainWindowMode.Text;
        if (value != MainWindowMode.Text && SelectedSourceLanguage?.Code == "auto")
        {
            // Non-text modes cannot use auto-detect — default to the first language.
            var first = _languageCatalog.Languages.FirstOrDefault();
            if (first is not null)
            {
                SelectedSourceLanguage = first;
            }
        }
    }

    /// <summary>
    /// Routes dropped paths by extension, ignoring case. If every path is an image, they go to
    /// image mode. If none are images, they go to file mode, unless none is translatable and image
    /// mode is active, which shows an error. For a mixed drop such as a.png plus b.docx, only
    /// b.docx is passed to file mode.
    /// </summary>
    public void HandleDroppedFiles(IEnumerable<string> paths)
    {
        var list = paths.ToList();
        if (list.Count == 0)
        {
            return;
        }

        var imagePaths = list
            .Where(p => ImageTranslationViewModel.SupportedExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
            .ToList();
        // Except also removes duplicate paths, so the non-image list holds each path once,
        // compared ignoring case.
        var otherPaths = list.Except(imagePaths, StringComparer.OrdinalIgnoreCase).ToList();

        // If every file is an image, route to Image translation.
        if (otherPaths.Count == 0)
        {
            Mode = MainWindowMode.Image;
            ImageTranslation.AddDroppedImages(imagePaths);
            return;
        }

        // Mixed batch or all non-image: hand the non-image remainder off to File mode.
        // Any images in a mixed drop are intentionally discarded to keep the UX simple —
        // the user can re-drop the images after switching to Image mode.
        // If there are no images in the batch, route everything through File translation.
        if (imagePaths.Count == 0)
        {
            // Check if any file is translatable in file mode (document or online-only formats)
            var hasDocument = otherPaths.Any(p => FileTranslation.CanHandleExtension(Path.GetExtension(p)));
            var hasOnlineOnly = otherPaths.Any(p => FileTranslation.IsOnlineOnlyExtension(Path.GetExtension(p)));

            if (hasDocument || hasOnlineOnly)
            {
                TryRouteToFileTranslation(otherPaths);
                return;
            }

            // Other non-image, non-document files: report an error in Image mode,
            // otherwise route to file translation.
            if (Mode == MainWindowMode.Image)
            {
                ImageTranslation.ErrorMessage = UIStrings.Get("VM_Image_UnsupportedDropped");
                return;
            }

            TryRouteToFileTranslation(otherPaths);
            return;
        }

        TryRouteToFileTranslation(otherPaths);
    }

    /// <summary>
    /// File translation is checked again here, so drops follow the same rule as the file tab: the
    /// upgrade window opens and the mode stays unchanged when the feature is unavailable.
    /// </summary>
    private void TryRouteToFileTranslation(IReadOnlyList<string> paths)
    {
        if (!_capabilities.GetFeatureAvailability(FeatureKind.FileTranslation).IsAvailable)
        {
            _windowCoordinator.ShowWindow<UpgradeWindowViewModel>();
            return;
        }

        Mode = MainWindowMode.File;
        FileTranslation.AddDroppedFiles(paths);
    }

    [RelayCommand]
    private void SwitchToWebMode()
    {
        // A missing subscription opens the upgrade window. Any other unavailable reason silently
        // leaves the mode unchanged.
        var availability = WebTranslationAvailability;
        if (availability.ReasonCode == FeatureUnavailabilityReason.RequiresSubscription)
        {
            _windowCoordinator.ShowWindow<UpgradeWindowViewModel>();
            return;
        }

        if (!availability.IsAvailable)
        {
            return;
        }

        Mode = MainWindowMode.Web;
    }

    [RelayCommand]
    private void OpenSettings()
    {
        // Each click is recorded as a named analytics event before the window opens. No extra
        // properties are sent.
        _analytics.Capture("Click: Settings", null);
        _windowCoordinator.ShowWindow<SettingsWindowViewModel>();
    }

    [RelayCommand]
    private void OpenInformation()
    {
        _analytics.Capture("Click: Information", null);
        _windowCoordinator.ShowWindow<InformationWindowViewModel>();
    }

    [RelayCommand]
    private void OpenOfflineSettings()
    {
        // The callback runs on the settings view model so the window opens on the offline section.
        _windowCoordinator.ShowWindow<SettingsWindowViewModel>(vm => vm.SelectedSection = SettingsSection.Offline);
    }

    [RelayCommand]
    private void OpenFooterPrimaryAction()
    {
        // Guests are sent to the account section to sign in. Every other tier gets the upgrade
        // window, matching the footer label.
        if (CurrentUserTier == PublicUserTier.Guest)
        {
            _windowCoordinator.ShowWindow<SettingsWindowViewModel>(vm => vm.SelectedSection = SettingsSection.Account);
        }
        else
        {
            _windowCoordinator.ShowWindow<UpgradeWindowViewModel>();
        }
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        // The remote configuration can override the site address. The literal is the fallback when
        // no value is configured.
        _urlOpener.Open(_remoteConfigState.GetUrl("SiteURL", "https://cylania.com"));
    }

    [RelayCommand]
    private void OpenProducts()
    {
        _urlOpener.Open(_remoteConfigState.GetUrl("MoreAppsURL", "https://cylania.com/all-products/"));
    }

    public void OpenSelectionTranslation(string text)
    {
        Text.OpenText(text);
    }

    /// <summary>
    /// Only asks the session store to refresh. Any new tier arrives through OnSessionChanged.
    /// </summary>
    public async Task RefreshAccountStateAsync(CancellationToken ct = default)
    {
        await _sessionState.RefreshAsync(ct);
    }

    private void OnSessionChanged(object? sender, SessionSnapshot snapshot)
    {
        ApplySessionSnapshot(snapshot);
    }

    private void ApplySessionSnapshot(SessionSnapshot snapshot)
    {
        CurrentUserTier = snapshot.Entitlement.Tier;
    }

    /// <summary>
    /// Syncs the currently selected language pair to the shared store,
    /// so other tabs can resume with the same pair.
    /// </summary>
    private void SyncPairToStore()
    {
        // Auto-detect is never written to the store, so other workspaces keep the last concrete
        // pair. Missing selections fall back to placeholders built from the code properties.
        if (SelectedSourceLanguage?.Code == "auto") return;

        var src = SelectedSourceLanguage
            ?? new Language(SourceLanguageCode, string.Empty, string.Empty, true, false);
        var tgt = SelectedTargetLanguage
            ?? new Language(TargetLanguageCode, string.Empty, string.Empty, true, false);

        _workspaceState.CurrentPair = new LanguagePair(src, tgt);
    }

    private void ApplySelectedLanguages(LanguagePair pair)
    {
        // Either side becomes null when the catalog lacks the code, and the change handlers ignore
        // null.
        SelectedSourceLanguage = _languageCatalog.FindByCode(pair.Source.Code);
        SelectedTargetLanguage = _languageCatalog.FindByCode(pair.Target.Code);
    }

    /// <summary>
    /// Only a side whose code differs from the current code property is updated. The code is set
    /// first, which syncs and pushes without translating. The selection follows only if the catalog
    /// knows the code, and that push schedules a translation.
    /// </summary>
    private void OnStorePairChanged(object? sender, LanguagePair pair)
    {
        if (pair.Source.Code != SourceLanguageCode)
        {
            SourceLanguageCode = pair.Source.Code;
            var source = _languageCatalog.FindByCode(pair.Source.Code);
            if (source is not null)
            {
                SelectedSourceLanguage = source;
            }
        }

        if (pair.Target.Code != TargetLanguageCode)
        {
            TargetLanguageCode = pair.Target.Code;
            var target = _languageCatalog.FindByCode(pair.Target.Code);
            if (target is not null)
            {
                SelectedTargetLanguage = target;
            }
        }
    }

    /// <summary>
    /// Returns early for changes made by SetOfflineToggleWithoutSync. In enterprise delivery an
    /// attempt to switch the toggle off is reverted and the provider is left alone. Turning it on
    /// starts activation unless the provider is already SdkApi. Turning it off selects the cloud
    /// provider unless it is already selected.
    /// </summary>
    partial void OnIsOfflineTranslationEnabledChanged(bool value)
    {
        if (_suppressOfflineToggleSync) return;

        if (IsEnterpriseDelivery)
        {
            if (!value)
            {
                SetOfflineToggleWithoutSync(true);
            }
            return;
        }

        if (value)
        {
            // Skip if the provider is already set to Offline.
            if (SelectedProviderMode.Kind == CapabilityProviderKind.SdkApi) return;

            _ = TryEnableOfflineTranslationAsync();
        }
        else
        {
            if (SelectedProviderMode.Kind == CapabilityProviderKind.CloudApi) return;
            SelectedProviderMode = AvailableProviderModes.First(candidate =>
                candidate.Kind == CapabilityProviderKind.CloudApi);
        }
    }

    /// <summary>
    /// Mirrors the new provider onto the toggle without re-running its handler. It then clears the
    /// text error, starts the provider switch in the store and reloads languages with a forced
    /// refresh. The reload is not awaited. Web mode is left if the new provider makes the web tab
    /// unusable.
    /// </summary>
    partial void OnSelectedProviderModeChanged(ProviderModeOption value)
    {
        SetOfflineToggleWithoutSync(value.Kind == CapabilityProviderKind.SdkApi);
        Text.ErrorMessage = null;
        _workspaceState.BeginProviderSwitch(value.Kind);
        _ = LoadLanguagesAsync(forceRefresh: true);

        // Web translation is online-only.
        if (!IsWebTabEnabled && IsWebMode)
        {
            Mode = MainWindowMode.Text;
        }
    }

    public sealed record ProviderModeOption(string Name, CapabilityProviderKind Kind)
    {
        /// <summary>
        /// The dropdown shows the option's Name.
        /// </summary>
        public override string ToString() => Name;
    }

    // Option items for the unified provider dropdown.
    public static IReadOnlyList<ProviderModeOption> AvailableProviderModes { get; } =
    [
        new("🌐 Online (Cloud API)", CapabilityProviderKind.CloudApi),
        new("⚡ Offline (Native SDK)", CapabilityProviderKind.SdkApi),
    ];

    /// <summary>
    /// Holds the entitlement from the last applied snapshot so repeated snapshots with the same
    /// entitlement skip the mode and toggle checks.
    /// </summary>
    private EntitlementSnapshot _lastAppliedEntitlement;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWebTabEnabled), nameof(WebTabDisabledTooltip))]
    private ProviderModeOption _selectedProviderMode;

    [ObservableProperty]
    private bool _isOfflineTranslationEnabled;
    /// <summary>
    /// True only while SetOfflineToggleWithoutSync assigns the toggle, so its change handler
    /// ignores that assignment.
    /// </summary>
    private bool _suppressOfflineToggleSync;

    private async Task TryEnableOfflineTranslationAsync()
    {
        // Asks the activator to turn offline mode on, and to open settings if models are missing.
        // On success the toggle stays on.
        var activated = await _offlineActivator.TryActivateAsync(openSettingsOnMissingModels: true);
        if (activated) return;

        // Toggle visual changes are processed *after* the notification — bounce back.
        await Task.Yield();
        SetOfflineToggleWithoutSync(false);
    }

    private void SetOfflineToggleWithoutSync(bool value)
    {
        // The flag wraps a single synchronous assignment, so only the change handler that
        // assignment triggers sees it set.
        _suppressOfflineToggleSync = true;
        IsOfflineTranslationEnabled = value;
        _suppressOfflineToggleSync = false;
    }

    public void Dispose()
    {
        // Detaches the same five handlers the constructor attached, then disposes the workspace
        // view models.
        _languageCatalog.LanguagesChanged -= OnLanguagesChanged;
        _workspaceState.PairChanged -= OnStorePairChanged;
        _workspaceState.ProviderKindChanged -= OnStoreProviderKindChanged;
        _sessionState.Changed -= OnSessionChanged;
        _capabilities.SnapshotChanged -= OnCapabilitySnapshotChanged;
        Text.Dispose();
        FileTranslation.Dispose();
        ImageTranslation.Dispose();
        WebTranslation.Dispose();
        VoiceCapture.Dispose();
    }

    private void OnCapabilitySnapshotChanged(object? sender, CapabilitySnapshot snapshot)
    {
        // The snapshot is handed to PostToUiThread rather than applied directly inside the event
        // handler.
        PostToUiThread(() => ApplyCapabilitySnapshot(snapshot));
    }

    /// <summary>
    /// Capability-dependent properties are re-raised on every snapshot, and web mode is left when
    /// the tab becomes disabled. The remaining steps run only when the entitlement differs from the
    /// last one applied, and never in enterprise delivery. File mode falls back to text when the
    /// feature is lost. The offline toggle is cleared through its normal handler, which then
    /// selects the cloud provider.
    /// </summary>
    private void ApplyCapabilitySnapshot(CapabilitySnapshot snapshot)
    {
        OnPropertyChanged(nameof(IsOfflineModeAllowed));
        OnPropertyChanged(nameof(OfflineModeLockedTooltip));
        OnPropertyChanged(nameof(IsWebTabEnabled));
        OnPropertyChanged(nameof(IsWebTabVisible));
        OnPropertyChanged(nameof(WebTabDisabledTooltip));

        if (!IsWebTabEnabled && IsWebMode)
        {
            Mode = MainWindowMode.Text;
        }

        var entitlementChanged = _lastAppliedEntitlement != snapshot.Entitlement;
        _lastAppliedEntitlement = snapshot.Entitlement;
        if (!entitlementChanged)
        {
            return;
        }

        if (IsEnterpriseDelivery)
        {
            return;
        }

        var fileTranslation = _capabilities.GetFeatureAvailability(FeatureKind.FileTranslation);

        if (!fileTranslation.IsAvailable && IsFileMode)
        {
            Mode = MainWindowMode.Text;
        }

        if (!IsOfflineModeAllowed && IsOfflineTranslationEnabled)
        {
            IsOfflineTranslationEnabled = false;
        }
    }

    /// <summary>
    /// Keeps the dropdown in step with the store. An unknown kind is ignored. The equality check
    /// avoids reassigning the current option, which would start another provider switch and
    /// language reload.
    /// </summary>
    private void OnStoreProviderKindChanged(object? sender, CapabilityProviderKind kind)
    {
        var match = AvailableProviderModes.FirstOrDefault(m => m.Kind == kind);
        if (match is not null && match != SelectedProviderMode)
        {
            SelectedProviderMode = match;
        }
    }
}
