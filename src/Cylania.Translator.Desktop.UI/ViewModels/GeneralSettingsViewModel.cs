/*
 * Holds the general preferences (theme, launch at startup, save-path policy and folder, selection
 * translation target) and offers a diagnostics export. Each enum-valued setting is paired with a
 * localized option record for list controls, and the two are kept in step by the generated change
 * hooks. The enum-side hook persists the value to the key-value store without awaiting it, and for
 * the theme it also applies it. The constructor seeds defaults directly into the backing fields
 * and then starts an async load. The load's assignments run through the same hooks, so any stored
 * value that differs is applied and written back.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Diagnostics;
using Cylania.Translator.Application.FileTranslation;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// MVVM view model that drives general app preferences such as theme selection and save-folder path settings.
/// </summary>
public sealed partial class GeneralSettingsViewModel : ViewModelBase
{
    private readonly IThemeManager _themeManager;
    private readonly IFilePickerService _filePicker;
    private readonly IKeyValueStore _store;
    private readonly IStartupService _startupService;
    private readonly IFileSystemService _fileSystem;
    private readonly Func<ExportDiagnosticsUseCase> _exportDiagnostics;
    private readonly ShortcutsSettingsViewModel _shortcuts;

    /// <summary>
    /// Store keys; the enum settings are saved with ToString and read back with Enum.TryParse.
    /// </summary>
    private const string KeyTheme = "settings.theme";
    private const string KeyLaunchAtStartup = "settings.launch_at_startup";
    private const string KeySavePathPolicy = "settings.save_path_policy";
    private const string KeySaveFolder = "settings.save_folder";
    private const string KeySelectionTranslationTarget = "settings.selection_translation_target";

    [ObservableProperty]
    private AppTheme _selectedTheme;

    [ObservableProperty]
    private ThemeOption _selectedThemeOption;

    public AppLanguageViewModel AppLanguage { get; }

    public IReadOnlyList<ThemeOption> AvailableThemeOptions { get; private set; } = BuildThemeOptions();

    [ObservableProperty]
    private bool _launchAtStartup = true;

    /// <summary>
    /// IsSaveToSpecifiedFolder is computed from this field, so the attribute re-raises it whenever
    /// the policy changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSaveToSpecifiedFolder))]
    private SavePathPolicy _savePathPolicy;

    [ObservableProperty]
    private SavePathPolicyOption _selectedSavePathPolicyOption;

    public IReadOnlyList<SavePathPolicyOption> AvailableSavePathPolicyOptions { get; private set; } = BuildSavePathPolicyOptions();

    [ObservableProperty]
    private string _saveFolder;

    [ObservableProperty]
    private SelectionTranslationTarget _selectionTranslationTarget;

    [ObservableProperty]
    private SelectionTargetOption _selectedSelectionTargetOption;

    public IReadOnlyList<SelectionTargetOption> AvailableSelectionTargetOptions { get; private set; } = BuildSelectionTargetOptions();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDiagnosticsExportStatus))]
    private string? _diagnosticsExportStatus;

    public GeneralSettingsViewModel(
        IThemeManager themeManager,
        IFilePickerService filePicker,
        ShortcutsSettingsViewModel shortcuts,
        IKeyValueStore store,
        IStartupService startupService,
        IFileSystemService fileSystem,
        Func<ExportDiagnosticsUseCase> exportDiagnostics,
        AppLanguageViewModel appLanguage)
    {
        _themeManager = themeManager;
        _filePicker = filePicker;
        _store = store;
        _startupService = startupService;
        _fileSystem = fileSystem;
        _exportDiagnostics = exportDiagnostics;
        _shortcuts = shortcuts;
        AppLanguage = appLanguage;

        // Assigning the backing field rather than the property raises no change notification and
        // writes nothing to the store.
        _saveFolder = fileSystem.DownloadsDirectory;

        // SelectionTargetDescription embeds the translation hotkey, so its binding must be
        // refreshed whenever that hotkey changes in the shortcuts view model.
        shortcuts.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShortcutsSettingsViewModel.TranslationHotkey))
            {
                OnPropertyChanged(nameof(SelectionTargetDescription));
            }
        };

        // Seeding the fields directly skips the change hooks, so construction neither re-applies
        // the current theme nor persists anything. First throws if the current theme has no
        // matching option.
        _selectedTheme = themeManager.CurrentTheme;
        _selectedThemeOption = AvailableThemeOptions.First(candidate => candidate.Value == _selectedTheme);
        // Index 0 is the AskEveryTime option.
        _selectedSavePathPolicyOption = AvailableSavePathPolicyOptions[0];
        _selectedSelectionTargetOption = AvailableSelectionTargetOptions.First(o => o.Value == SelectionTranslationTarget.PopupWindow);

        // The task is discarded, so the constructor returns before stored values arrive and the
        // seeded values show until then.
        _ = LoadPersistedSettingsAsync();
    }

    /// <summary>
    /// Raw enum lists with no localized labels, unlike the option lists rebuilt on culture change.
    /// </summary>
    public static IReadOnlyList<AppTheme> AvailableThemes { get; } = Enum.GetValues<AppTheme>();

    public static IReadOnlyList<SavePathPolicy> AvailableSavePathPolicies { get; } = Enum.GetValues<SavePathPolicy>();

    public static IReadOnlyList<SelectionTranslationTarget> AvailableSelectionTargets { get; } = Enum.GetValues<SelectionTranslationTarget>();

    /// <summary>
    /// Labels are read from UIStrings when the list is built, so a language switch needs a rebuild.
    /// </summary>
    private static IReadOnlyList<ThemeOption> BuildThemeOptions() =>
    [
        new(AppTheme.System, UIStrings.Get("VM_Theme_System")),
        new(AppTheme.Light, UIStrings.Get("VM_Theme_Light")),
        new(AppTheme.Dark, UIStrings.Get("VM_Theme_Dark"))
    ];

    public bool IsSaveToSpecifiedFolder => SavePathPolicy == SavePathPolicy.SpecifiedFolder;

    private static IReadOnlyList<SavePathPolicyOption> BuildSavePathPolicyOptions() =>
    [
        new(SavePathPolicy.AskEveryTime, UIStrings.Get("VM_SavePolicy_Ask")),
        new(SavePathPolicy.SourceFolder, UIStrings.Get("VM_SavePolicy_SourceFolder")),
        new(SavePathPolicy.SpecifiedFolder, UIStrings.Get("VM_SavePolicy_Specified"))
    ];

    private static IReadOnlyList<SelectionTargetOption> BuildSelectionTargetOptions() =>
    [
        new(SelectionTranslationTarget.PopupWindow, UIStrings.Get("VM_SelectionTarget_Agent")),
        new(SelectionTranslationTarget.MainWindow, UIStrings.Get("VM_SelectionTarget_MainWindow")),
    ];

    /// <summary>
    /// The hotkey is read on every get; this value is refreshed by the constructor's handler and by
    /// OnCultureChanged.
    /// </summary>
    public string SelectionTargetDescription =>
        string.Format(UIStrings.Get("Settings_General_SelectionTarget_Sub"), _shortcuts.TranslationHotkey);

    /// <summary>
    /// Rebuilds the option lists so their labels follow the new culture.
    /// </summary>
    protected override void OnCultureChanged()
    {
        AvailableThemeOptions = BuildThemeOptions();
        AvailableSavePathPolicyOptions = BuildSavePathPolicyOptions();
        AvailableSelectionTargetOptions = BuildSelectionTargetOptions();
        OnPropertyChanged(nameof(AvailableThemeOptions));
        OnPropertyChanged(nameof(AvailableSavePathPolicyOptions));
        OnPropertyChanged(nameof(AvailableSelectionTargetOptions));

        // The old option instances are no longer in the lists, so each selection is looked up
        // again by value. A new record differs from the old one when its Label changes, so the
        // setter fires. The option hook then finds the enum unchanged and stops there.
        SelectedThemeOption = AvailableThemeOptions.First(o => o.Value == SelectedTheme);
        SelectedSavePathPolicyOption = AvailableSavePathPolicyOptions.First(o => o.Value == SavePathPolicy);
        SelectedSelectionTargetOption = AvailableSelectionTargetOptions.First(o => o.Value == SelectionTranslationTarget);
        OnPropertyChanged(nameof(SelectionTargetDescription));
    }

    /// <summary>
    /// Each setting is applied only when it is present and parses; otherwise the seeded value
    /// stays.
    /// </summary>
    private async Task LoadPersistedSettingsAsync()
    {
        var theme = await _store.GetAsync(KeyTheme);
        if (theme is not null && Enum.TryParse<AppTheme>(theme, out var parsedTheme))
        {
            SelectedTheme = parsedTheme;
        }

        // This setting comes from the startup service, not the store, so it reflects the real OS
        // state. If that state is false, the hook disables startup and stores "False".
        LaunchAtStartup = _startupService.IsStartupEnabled;

        var policy = await _store.GetAsync(KeySavePathPolicy);
        if (policy is not null && Enum.TryParse<SavePathPolicy>(policy, out var parsedPolicy))
        {
            SavePathPolicy = parsedPolicy;
        }

        var folder = await _store.GetAsync(KeySaveFolder);
        // A missing or whitespace-only stored folder keeps the Downloads default.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            SaveFolder = folder;
        }

        var selectionTarget = await _store.GetAsync(KeySelectionTranslationTarget);
        if (selectionTarget is not null && Enum.TryParse<SelectionTranslationTarget>(selectionTarget, out var parsedTarget))
        {
            SelectionTranslationTarget = parsedTarget;
        }
    }

    // ReSharper disable once UnusedMember.Local
    [RelayCommand]
    private async Task BrowseSaveFolderAsync()
    {
        // A null result means the picker returned no folder, and nothing changes.
        var folder = await _filePicker.PickFolderAsync();
        if (folder is not null)
        {
            SaveFolder = folder;
            // SaveFolder has no change hook that persists it, so the store write is made
            // explicitly here.
            _ = _store.SetAsync(KeySaveFolder, folder);
        }
    }

    // ReSharper disable once UnusedMember.Local
    [RelayCommand]
    private void ResetToDefaults()
    {
        // Each assignment goes through the change hooks, which persist it; the theme hook also
        // applies it and the startup hook calls Enable. Values that already match their default
        // trigger nothing.
        SelectedTheme = AppTheme.System;
        LaunchAtStartup = true;
        SavePathPolicy = SavePathPolicy.AskEveryTime;
        SaveFolder = _fileSystem.DownloadsDirectory;
        // As with browsing, the folder must be saved by hand because its setter does not persist
        // it.
        _ = _store.SetAsync(KeySaveFolder, SaveFolder);
        SelectionTranslationTarget = SelectionTranslationTarget.PopupWindow;
    }

    public bool HasDiagnosticsExportStatus => !string.IsNullOrEmpty(DiagnosticsExportStatus);

    // ReSharper disable once UnusedMember.Local
    [RelayCommand]
    private async Task ExportDiagnosticsAsync(CancellationToken ct)
    {
        // The factory supplies a fresh use case for each export.
        var useCase = _exportDiagnostics();
        var path = await _filePicker.PickSavePathAsync(useCase.BuildSuggestedFileName(), ct);
        // No path means the save dialog returned nothing, and the previous status message is left
        // as it was.
        if (path is null)
        {
            return;
        }

        var result = await useCase.ExecuteAsync(path, ct);
        // A non-empty status also flips HasDiagnosticsExportStatus through the attribute on the
        // field.
        DiagnosticsExportStatus = result.IsSuccess
            ? string.Format(UIStrings.Get("Settings_General_Diagnostics_Saved"), result.Value)
            : result.Error.UserMessage;
    }

    /// <summary>
    /// Keeps the option in step with the enum, applies the theme, then stores its name, for example
    /// "Dark".
    /// </summary>
    partial void OnSelectedThemeChanged(AppTheme value)
    {
        var option = AvailableThemeOptions.First(candidate => candidate.Value == value);
        // The guard avoids a redundant set. Records compare by Value and Label, so a matching
        // option is left alone.
        if (!Equals(SelectedThemeOption, option))
        {
            SelectedThemeOption = option;
        }

        _themeManager.ApplyTheme(value);
        _ = _store.SetAsync(KeyTheme, value.ToString());
    }

    /// <summary>
    /// A null selection is ignored, leaving the theme as it was. The inequality check stops the two
    /// hooks from calling each other endlessly.
    /// </summary>
    partial void OnSelectedThemeOptionChanged(ThemeOption value)
    {
        if (value is null)
        {
            return;
        }

        if (SelectedTheme != value.Value)
        {
            SelectedTheme = value.Value;
        }
    }

    /// <summary>
    /// The value is stored as "True" or "False" before the OS startup registration is switched.
    /// </summary>
    partial void OnLaunchAtStartupChanged(bool value)
    {
        _ = _store.SetAsync(KeyLaunchAtStartup, value.ToString());

        if (value)
        {
            _startupService.Enable();
        }
        else
        {
            _startupService.Disable();
        }
    }

    /// <summary>
    /// Mirrors the theme hook: it syncs the option and persists the policy, but applies nothing.
    /// </summary>
    partial void OnSavePathPolicyChanged(SavePathPolicy value)
    {
        var option = AvailableSavePathPolicyOptions.First(candidate => candidate.Value == value);
        if (!Equals(SelectedSavePathPolicyOption, option))
        {
            SelectedSavePathPolicyOption = option;
        }

        _ = _store.SetAsync(KeySavePathPolicy, value.ToString());
    }

    /// <summary>
    /// Ignores null and only writes back a real change, so the two hooks settle after one round.
    /// </summary>
    partial void OnSelectedSavePathPolicyOptionChanged(SavePathPolicyOption value)
    {
        if (value is null)
        {
            return;
        }

        if (SavePathPolicy != value.Value)
        {
            SavePathPolicy = value.Value;
        }
    }

    /// <summary>
    /// Syncs the option and persists the target name, for example "PopupWindow".
    /// </summary>
    partial void OnSelectionTranslationTargetChanged(SelectionTranslationTarget value)
    {
        var option = AvailableSelectionTargetOptions.First(candidate => candidate.Value == value);
        if (!Equals(SelectedSelectionTargetOption, option))
        {
            SelectedSelectionTargetOption = option;
        }

        _ = _store.SetAsync(KeySelectionTranslationTarget, value.ToString());
    }

    /// <summary>
    /// Same null and loop guard as the other option hooks.
    /// </summary>
    partial void OnSelectedSelectionTargetOptionChanged(SelectionTargetOption value)
    {
        if (value is null)
        {
            return;
        }

        if (SelectionTranslationTarget != value.Value)
        {
            SelectionTranslationTarget = value.Value;
        }
    }

    /// <summary>
    /// ToString returns the label, so a control that renders items with ToString shows the
    /// localized text.
    /// </summary>
    public sealed record ThemeOption(AppTheme Value, string Label)
    {
        public override string ToString() => Label;
    }

    public sealed record SavePathPolicyOption(SavePathPolicy Value, string Label)
    {
        public override string ToString() => Label;
    }

    public sealed record SelectionTargetOption(SelectionTranslationTarget Value, string Label)
    {
        public override string ToString() => Label;
    }
}
