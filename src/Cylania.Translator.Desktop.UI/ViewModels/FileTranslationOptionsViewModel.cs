/*
 * Backs a dialog that collects a source and target language for translating a set of files. The
 * constructor loads one language list into both pickers, matches the initial languages against
 * that list, and prepares a preview of the file names. Picker events set the chosen language and
 * close that picker. Confirm stores the pair in Result and closes the attached Window, while
 * Cancel closes it leaving Result null, so callers read Result once the window closes.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Domain.Translation;
using Avalonia.Controls;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class FileTranslationOptionsViewModel : ViewModelBase
{
    public LanguagePickerViewModel SourcePicker { get; } = new();
    public LanguagePickerViewModel TargetPicker { get; } = new();
    public IReadOnlyList<string> FileNamesToShow { get; }
    public bool HasMoreFiles { get; }
    public string MoreFilesLabel { get; } = string.Empty;
    public GeneralSettingsViewModel Settings { get; }
    public (Language Source, Language Target)? Result { get; private set; }
    internal Window? Window { get; set; }


    public FileTranslationOptionsViewModel(
        IReadOnlyList<Language> languages,
        Language initialSource,
        Language initialTarget,
        IReadOnlyList<string> fileNames,
        GeneralSettingsViewModel settings)
    {
        Settings = settings;

        SourcePicker.LoadLanguages(languages, null);
        TargetPicker.LoadLanguages(languages, null);

        // Matching by Code selects the list's own instance when one exists; when no code matches,
        // the passed-in language is kept unchanged.
        _selectedSource = languages.FirstOrDefault(l => l.Code == initialSource.Code) ?? initialSource;
        _selectedTarget = languages.FirstOrDefault(l => l.Code == initialTarget.Code) ?? initialTarget;

        FileNamesToShow = fileNames.Take(4).ToList();
        // Only four names are listed. For example, six files show the first four and a label
        // reading "2 more file(s)".
        if (fileNames.Count > 4)
        {
            HasMoreFiles = true;
            MoreFilesLabel = $"… and {fileNames.Count - 4} more file(s)";
        }

        // Each pick also closes its picker, so the popup disappears once a language is chosen.
        SourcePicker.LanguageSelected += (_, lang) =>
        {
            SelectedSource = lang;
            IsSourcePickerOpen = false;
        };
        TargetPicker.LanguageSelected += (_, lang) =>
        {
            SelectedTarget = lang;
            IsTargetPickerOpen = false;
        };
    }

    [ObservableProperty] private bool _isSourcePickerOpen;
    [ObservableProperty] private bool _isTargetPickerOpen;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceDisplayName))]
    private Language? _selectedSource;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TargetDisplayName))]
    private Language? _selectedTarget;

    public string SourceDisplayName =>
        SelectedSource is not null ? LanguageDisplayNames.GetDisplayName(SelectedSource) : UIStrings.Get("FileOpts_SourceLangFallback");
    public string TargetDisplayName =>
        SelectedTarget is not null ? LanguageDisplayNames.GetDisplayName(SelectedTarget) : UIStrings.Get("FileOpts_TargetLangFallback");

    /// <summary>
    /// The display names are computed, so a culture change must raise change notifications for both
    /// to re-read the localized text.
    /// </summary>
    protected override void OnCultureChanged()
    {
        OnPropertyChanged(nameof(SourceDisplayName));
        OnPropertyChanged(nameof(TargetDisplayName));
    }

    [RelayCommand]
    private void OpenSourcePicker()
    {
        // Closing the other picker first keeps at most one picker open at a time.
        IsTargetPickerOpen = false;
        IsSourcePickerOpen = !IsSourcePickerOpen;
    }

    [RelayCommand]
    private void OpenTargetPicker()
    {
        IsSourcePickerOpen = false;
        IsTargetPickerOpen = !IsTargetPickerOpen;
    }

    [RelayCommand]
    private void SwapLanguages()
    {
        // Both values are captured before assigning, since setting SelectedSource first would
        // otherwise lose the old source.
        var previousTarget = SelectedTarget;
        var previousSource = SelectedSource;
        SelectedSource = previousTarget;
        SelectedTarget = previousSource;
    }

    [RelayCommand]
    private void Confirm()
    {
        // Without both languages the dialog stays open and Result remains null.
        if (SelectedSource is null || SelectedTarget is null) return;
        Result = (SelectedSource, SelectedTarget);
        Window?.Close();
    }

    [RelayCommand]
    private void Cancel() => Window?.Close();
}
