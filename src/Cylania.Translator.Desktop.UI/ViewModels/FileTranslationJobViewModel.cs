/*
 * Represents one file translation job for display and tracks its status as it moves through
 * Waiting, Sending, Translating and then Completed, Error or Cancelled. Status changes come from
 * the internal Mark methods, and the flags and localized status label derived from it update
 * bindings automatically. Deleting, retranslating, opening files and checking whether files exist
 * are all handled by callbacks supplied by the owner. RefreshFileAvailability checks both files
 * again and re-evaluates both commands. It runs at construction, on completion and on error.
 * PrepareForRetranslate resets the job to Waiting before the owner restarts it.
 */
using System;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.State;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Localization.Resources;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class FileTranslationJobViewModel : ViewModelBase
{
    private readonly Action<FileTranslationJobViewModel> _onDelete;
    private readonly Action<FileTranslationJobViewModel> _onRetranslate;
    /// <summary>
    /// Every existence check in this class goes through this delegate, for both the source path and
    /// the translated path.
    /// </summary>
    private readonly Func<string, bool> _fileExists;
    private readonly Action<string> _onOpenFile;

    public FileTranslationJobViewModel(
        string sourceFilePath,
        string sourceLangCode,
        string targetLangCode,
        string outputFilePath,
        Action<FileTranslationJobViewModel> onDelete,
        Action<FileTranslationJobViewModel> onRetranslate,
        Func<string, bool> fileExists,
        Action<string> onOpenFile,
        string? suggestedSaveFileName = null,
        string? sourceLangName = null,
        string? targetLangName = null,
        Guid? id = null)
    {
        // A supplied id keeps the job's identity; without one, a new Guid is generated.
        Id = id ?? Guid.NewGuid();
        SourceFilePath = sourceFilePath;
        SourceFileName = Path.GetFileName(sourceFilePath);
        SourceLangCode = sourceLangCode;
        TargetLangCode = targetLangCode;
        // A null or empty name falls back to the code, so "de" with no name displays as "de".
        // Assigning the backing field directly raises no change notification during construction.
        _sourceLangName = string.IsNullOrEmpty(sourceLangName) ? sourceLangCode : sourceLangName;
        _targetLangName = string.IsNullOrEmpty(targetLangName) ? targetLangCode : targetLangName;
        OutputFilePath = outputFilePath;
        SuggestedSaveFileName = suggestedSaveFileName;
        _onDelete = onDelete;
        _onRetranslate = onRetranslate;
        _fileExists = fileExists;
        _onOpenFile = onOpenFile;
        AddedAt = DateTime.Now;
        // This must come after _fileExists is assigned, because it calls that delegate.
        // TranslatedFilePath is still null here, so the translated file counts as not missing.
        RefreshFileAvailability();
    }

    public Guid Id { get; }
    public string SourceFilePath { get; }
    public string SourceFileName { get; }
    public string SourceLangCode { get; }
    public string TargetLangCode { get; }

    /// <summary>
    /// Primary output path. May be updated internally after the job was created.
    /// </summary>
    public string OutputFilePath { get; internal set; }
    /// <summary>Already-decided save name; null when none was supplied.</summary>
    internal string? SuggestedSaveFileName { get; }

    [ObservableProperty]
    private string _sourceLangName = string.Empty;

    [ObservableProperty]
    private string _targetLangName = string.Empty;

    /// <summary>
    /// Every flag derived from Status is notified here. A new property that depends on Status needs
    /// its own attribute, or bound views will show stale values.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLabel))]
    [NotifyPropertyChangedFor(nameof(IsInProgress))]
    [NotifyPropertyChangedFor(nameof(IsCompleted))]
    [NotifyPropertyChangedFor(nameof(IsError))]
    [NotifyPropertyChangedFor(nameof(IsWaiting))]
    [NotifyPropertyChangedFor(nameof(CanRetranslate))]
    private FileJobStatus _status = FileJobStatus.Waiting;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusLabel))]
    private int _progress;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TranslatedFileName))]
    [NotifyPropertyChangedFor(nameof(TranslatedFileStatusText))]
    [NotifyCanExecuteChangedFor(nameof(OpenTranslatedFileCommand))]
    private string? _translatedFilePath;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(SourceFileStatusText))]
    [NotifyPropertyChangedFor(nameof(CanRetranslate))]
    private bool _isSourceFileMissing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TranslatedFileStatusText))]
    [NotifyPropertyChangedFor(nameof(CanRetranslate))]
    private bool _isTranslatedFileMissing;

    public DateTime AddedAt { get; }
    public string? TranslatedFileName => TranslatedFilePath is null ? null : Path.GetFileName(TranslatedFilePath);
    public string? SourceFileStatusText => IsSourceFileMissing ? UIStrings.Get("File_Status_DeletedOrMoved") : null;
    public string? TranslatedFileStatusText => IsTranslatedFileMissing ? UIStrings.Get("File_Status_DeletedOrMoved") : null;
    public bool IsWaiting => Status == FileJobStatus.Waiting;
    public bool IsInProgress => Status is FileJobStatus.Sending or FileJobStatus.Translating;
    public bool IsCompleted => Status == FileJobStatus.Completed;
    public bool IsError => Status is FileJobStatus.Error or FileJobStatus.Cancelled;
    /// <summary>
    /// Example: a Completed job whose output was deleted, with its source still present, gives
    /// true. Cancelled counts as an error through IsError. Because the attributes raise
    /// PropertyChanged but not command CanExecute, the Mark methods refresh RetranslateCommand
    /// explicitly.
    /// </summary>
    public bool CanRetranslate => !IsSourceFileMissing && (IsError || (Status == FileJobStatus.Completed && IsTranslatedFileMissing));

    /// <summary>
    /// Sending shows the same label as Waiting. The Translating label formats Progress into the
    /// localized string, which is why Progress also notifies StatusLabel.
    /// </summary>
    public string StatusLabel => Status switch
    {
        FileJobStatus.Waiting      => UIStrings.Get("File_Status_Waiting"),
        FileJobStatus.Sending      => UIStrings.Get("File_Status_Waiting"),
        FileJobStatus.Translating  => string.Format(UIStrings.Get("VM_FileJob_Translating"), Progress),
        FileJobStatus.Completed    => UIStrings.Get("VM_FileJob_Completed"),
        FileJobStatus.Error        => UIStrings.Get("File_Status_Error"),
        FileJobStatus.Cancelled    => UIStrings.Get("VM_FileJob_Cancelled"),
        _                          => ""
    };

    /// <summary>
    /// Refreshes the language name strings from the supplied catalog.
    /// </summary>
    public void RefreshNamesFromCatalog(LanguageCatalogStore catalog)
    {
        // A code that is not in the catalog leaves the current name unchanged.
        var src = catalog.FindByCode(SourceLangCode);
        if (src is not null)
            SourceLangName = LanguageDisplayNames.GetDisplayName(src);

        var tgt = catalog.FindByCode(TargetLangCode);
        if (tgt is not null)
            TargetLangName = LanguageDisplayNames.GetDisplayName(tgt);
    }

    /// <summary>
    /// Re-resolves the language names for the active culture and
    /// notifies the bindings that depend on it.
    /// </summary>
    protected override void OnCultureChanged()
    {
        SourceLangName = LanguageDisplayNames.GetDisplayNameOrCode(SourceLangCode);
        TargetLangName = LanguageDisplayNames.GetDisplayNameOrCode(TargetLangCode);
        // These computed texts come from UIStrings and depend on the culture, but no backing field
        // changes, so they must be raised by hand.
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(SourceFileStatusText));
        OnPropertyChanged(nameof(TranslatedFileStatusText));
    }

    [RelayCommand(CanExecute = nameof(CanOpenTranslatedFile))]
    private void OpenTranslatedFile()
    {
        if (TranslatedFilePath is null) return;
        _onOpenFile(TranslatedFilePath);
    }

    /// <summary>
    /// The delegate alone decides availability. OpenTranslatedFile still returns early when the
    /// path is null.
    /// </summary>
    private bool CanOpenTranslatedFile() => _fileExists(TranslatedFilePath!);

    [RelayCommand]
    private void Delete() => _onDelete(this);

    [RelayCommand(CanExecute = nameof(CanRetranslate))]
    private void Retranslate() => _onRetranslate?.Invoke(this);

    internal void MarkSending()
        => Status = FileJobStatus.Sending;

    internal void MarkTranslating(int progress)
    {
        // Terminal states ignore late progress reports, so an update that arrives after completion
        // cannot switch the job back to Translating.
        if (Status is FileJobStatus.Completed or FileJobStatus.Error or FileJobStatus.Cancelled)
            return;

        Status   = FileJobStatus.Translating;
        Progress = progress;
    }

    internal void MarkCompleted(string path)
    {
        // The path is set before Status, so listeners reacting to Completed already see the output
        // path. The availability refresh then checks that new file.
        TranslatedFilePath = path;
        Progress = 100;
        Status   = FileJobStatus.Completed;
        RefreshFileAvailability();
    }

    internal void MarkError(string message)
    {
        ErrorMessage = message;
        Status = FileJobStatus.Error;
        RefreshFileAvailability();
        // Setting Status does not re-query CanExecute, so the Retranslate command is refreshed
        // here explicitly.
        RetranslateCommand.NotifyCanExecuteChanged();
    }

    internal void MarkCancelled()
    {
        // Unlike MarkError, this does not re-check file availability.
        Status = FileJobStatus.Cancelled;
        RetranslateCommand.NotifyCanExecuteChanged();
    }

    internal void PrepareForRetranslate()
    {
        ErrorMessage = null;
        Progress = 0;
        // Clearing the path disables the open command through its attribute. Waiting makes
        // CanRetranslate false, so the command cannot fire again while the job is queued.
        TranslatedFilePath = null;
        Status = FileJobStatus.Waiting;
        RetranslateCommand.NotifyCanExecuteChanged();
    }

    public void RefreshFileAvailability()
    {
        IsSourceFileMissing = !_fileExists(SourceFilePath);
        // A null or empty translated path counts as not missing, which keeps CanRetranslate false
        // for jobs that have no output yet.
        IsTranslatedFileMissing = !string.IsNullOrEmpty(TranslatedFilePath) && !_fileExists(TranslatedFilePath);
        OpenTranslatedFileCommand.NotifyCanExecuteChanged();
        RetranslateCommand.NotifyCanExecuteChanged();
    }
}
