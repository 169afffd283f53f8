using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.State;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// Row wrapper around a <see cref="TranslationHistoryEntry"/> adding
/// view-only display state (relative timestamp, truncated text).
/// </summary>
public sealed class HistoryEntryViewModel
{
    /// <summary>
    /// Resolves the pair's languages through <paramref name="catalog"/> when
    /// one is supplied, so the row shows the same localised names as the
    /// dropdowns via <see cref="LanguageDisplayNames.GetDisplayName(Language)"/>.
    /// Falls back to the raw language code when no display name exists.
    /// </summary>
    public HistoryEntryViewModel(TranslationHistoryEntry entry, LanguageCatalogStore? catalog = null)
    {
        Entry = entry;
        // Each preview is capped at 120 UTF-16 chars. For example, a 200-char text shows its first
        // 120 chars followed by "…".
        SourceText = entry.Request.Text.Length > 120
            ? entry.Request.Text[..120] + "…"
            : entry.Request.Text;
        TranslatedText = entry.Result.TranslatedText.Length > 120
            ? entry.Result.TranslatedText[..120] + "…"
            : entry.Result.TranslatedText;
        // Uses the entry's own language when there is no catalog or the code is not in it.
        var source = catalog?.FindByCode(entry.Request.Pair.Source.Code) ?? entry.Request.Pair.Source;
        var target = catalog?.FindByCode(entry.Request.Pair.Target.Code) ?? entry.Request.Pair.Target;
        LanguagePair = $"{NameOrCode(source)}  →  {NameOrCode(target)}";
        TimeLabel = FormatTime(entry.CompletedAt);
    }

    private static string NameOrCode(Language language)
    {
        var display = LanguageDisplayNames.GetDisplayName(language);
        return string.IsNullOrEmpty(display) ? language.Code : display;
    }

    public TranslationHistoryEntry Entry { get; }
    public string SourceText { get; }
    public string TranslatedText { get; }
    public string LanguagePair { get; }
    public string TimeLabel { get; }

    private static string FormatTime(DateTimeOffset ts)
    {
        // The label is computed once, when the row is built, so it only changes on reload. The
        // casts truncate: 90 minutes shows 1 hour and 36 hours shows 1 day. A future timestamp
        // gives a negative span, which shows as "just now". Entries 7 or more days old show a
        // local "MMM d" date instead.
        var ago = DateTimeOffset.UtcNow - ts;
        if (ago.TotalMinutes < 1)
            return UIStrings.Get("History_Time_JustNow");
        if (ago.TotalHours < 1)
            return string.Format(UIStrings.Get("History_Time_MinutesAgo"), (int)ago.TotalMinutes);
        if (ago.TotalDays < 1)
            return string.Format(UIStrings.Get("History_Time_HoursAgo"), (int)ago.TotalHours);
        if (ago.TotalDays < 7)
            return string.Format(UIStrings.Get("History_Time_DaysAgo"), (int)ago.TotalDays);
        return ts.LocalDateTime.ToString("MMM d", System.Globalization.CultureInfo.CurrentUICulture);
    }
}

/// <summary>
/// View-model behind the dockable History tool panel. Loads the most
/// recent <see cref="MaxEntries"/> rows via
/// <see cref="GetTranslationHistoryUseCase"/>, exposes copy / delete
/// per-entry, and raises <see cref="ReopenRequested"/> when the user
/// asks to reopen a row so the host can pre-fill the translate pane.
/// </summary>
public sealed partial class HistoryPanelViewModel : ViewModelBase
{
    /// <summary>
    /// 30 rows shows a couple of screens of history before requiring scroll.
    /// </summary>
    private const int MaxEntries = 30;

    private readonly GetTranslationHistoryUseCase _getHistory;
    private readonly DeleteTranslationHistoryEntryUseCase _deleteEntry;
    private readonly IClipboardService _clipboard;
    private readonly ILogger<HistoryPanelViewModel> _logger;
    private readonly IAnalyticsService _analytics;
    private readonly LanguageCatalogStore _languageCatalog;

    public ObservableCollection<HistoryEntryViewModel> Entries { get; } = [];

    public HistoryPanelViewModel(
        GetTranslationHistoryUseCase getHistory,
        DeleteTranslationHistoryEntryUseCase deleteEntry,
        IClipboardService clipboard,
        ILogger<HistoryPanelViewModel> logger,
        IAnalyticsService analytics,
        LanguageCatalogStore catalog)
    {
        _getHistory = getHistory;
        _deleteEntry = deleteEntry;
        _clipboard = clipboard;
        _logger = logger;
        _analytics = analytics;
        _languageCatalog = catalog;
        // The catalog can refresh while the panel is open; reload the rows
        // so language names follow without forcing the user to close /
        // reopen the surface.
        catalog.LanguagesChanged += (_, _) => PostToUiThread(() =>
        {
            // Not awaited. A failed reload shows up in ErrorMessage and keeps the current rows.
            if (_hasLoadedEntries) LoadAsync();
        });
    }

    /// <summary>
    /// Reloads the rows so their localised labels follow the new culture.
    /// Nothing happens until the rows have been loaded once; the first load
    /// builds them against the current culture anyway.
    /// </summary>
    protected override void OnCultureChanged()
    {
        if (_hasLoadedEntries) LoadAsync();
    }

    public bool HasLoadedEntries => _hasLoadedEntries;
    public int EntryCount => Entries.Count;

    /// <summary>
    /// Raised when the user asks to reopen a row; the host pre-fills the
    /// translate pane with this entry.
    /// </summary>
    public event EventHandler<HistoryEntryViewModel>? ReopenRequested;

    private bool _hasLoadedEntries;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [RelayCommand]
    public async Task EnsureLoadedAsync()
    {
        if (_hasLoadedEntries)
            return;

        await LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        var result = await _getHistory.ExecuteAsync(MaxEntries);
        if (result.IsSuccess)
        {
            // Repopulate on the UI thread to avoid cross-thread
            // ObservableCollection mutation. _hasLoadedEntries flips only
            // once the rows have landed.
            await RunOnUiThreadAsync(() =>
            {
                Entries.Clear();
                foreach (var e in result.Value!)
                {
                    Entries.Add(new HistoryEntryViewModel(e, _languageCatalog));
                }
                _hasLoadedEntries = true;
            });
        }
        else
        {
            // On failure the previous rows stay visible.
            ErrorMessage = result.Error!.UserMessage;
        }

        // The await above returns once the repopulation is posted, so this can run before the rows
        // change.
        IsLoading = false;
    }

    [RelayCommand]
    private void Reopen(HistoryEntryViewModel entry)
    {
        ReopenRequested?.Invoke(this, entry);
    }

    [RelayCommand]
    private async Task CopyEntryAsync(HistoryEntryViewModel entry)
    {
        try
        {
            // Clipboard failures are only logged; the user sees no error.
            await _clipboard.SetTextAsync(entry.Entry.Result.TranslatedText);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to copy history entry to clipboard.");
        }
    }

    [RelayCommand]
    private async Task DeleteAsync(HistoryEntryViewModel entry)
    {
        // The row leaves the list only after the store deletes it. A failed delete leaves the row
        // with no message, and no analytics event is sent.
        var result = await _deleteEntry.ExecuteAsync(entry.Entry.Id);
        if (!result.IsSuccess)
            return;

        await RunOnUiThreadAsync(() => Entries.Remove(entry));
        _analytics.Capture("Delete Item");
    }

    /// <summary>
    /// Inserts <paramref name="entry"/> at the top of the visible list and
    /// caps the collection at <see cref="MaxEntries"/>.
    /// </summary>
    public async Task PrependAsync(HistoryEntryViewModel entry)
    {
        if (!_hasLoadedEntries)
            return; // No-op until the panel's been opened once — opening lazily loads anyway.

        await RunOnUiThreadAsync(() =>
        {
            Entries.Insert(0, entry);
            // Trims the oldest rows from the bottom so the count never exceeds MaxEntries.
            while (Entries.Count > MaxEntries)
                Entries.RemoveAt(Entries.Count - 1);
        });
    }

    /// <summary>
    /// Returns a completed task right after posting. Awaiting it does not wait for the action to
    /// run.
    /// </summary>
    private static Task RunOnUiThreadAsync(Action action)
    {
        PostToUiThread(action);
        return Task.CompletedTask;
    }
}
