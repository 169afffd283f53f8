/*
 * Drives the Text tab. Each edit to the source text cancels any pending translation and schedules
 * a new one through a fresh CancellationTokenSource, delayed by the remote-config send time unless
 * it must run at once. A successful result sets the translation, the limit notice and an analytics
 * event, and reloads history if it is loaded. Swapping, opening outside text, showing history
 * entries and clearing set the texts while _suppressAutoTranslate is on, so the change hook does
 * not translate them again. _historyIndex tracks which history entry is shown and goes back to -1
 * after each fresh translation. Dispose cancels the pending run and removes the three event
 * subscriptions made in the constructor.
 */
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Policies;
using Cylania.Translator.Application.State;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Domain.Translation;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>One text-size choice of the toolbar flyout.</summary>
public sealed record TextSizeOption(string Name, double FontSize)
{
    /// <summary>
    /// A record's generated ToString would print every member, so this override makes a list or
    /// flyout that has no item template show only the name, such as "14".
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// The Text tab: translates as the user types (after the remote-config pause), shows the character
/// counter and limit notice of the current tier, steps through and reopens history, and offers the
/// clipboard and insert-back actions.
/// </summary>
public sealed partial class TextTranslationViewModel : ViewModelBase, IDisposable
{
    private readonly TranslateTextUseCase _translateText;
    private readonly SessionStateStore _sessionState;
    private readonly TextTranslationLimitsPolicyService _limitsPolicy;
    private readonly RemoteConfigStateStore _remoteConfig;
    private readonly HistoryPanelViewModel _historyPanel;
    private readonly IClipboardService _clipboard;
    private readonly IExternalTextInsertionService _textInsertion;
    private readonly IAnalyticsService _analytics;
    private readonly ILogger<TextTranslationViewModel> _logger;

    /// <summary>
    /// Null until the first SetLanguagePair call; while it is null, TranslateAsync returns without
    /// sending anything and both language codes read as null.
    /// </summary>
    private LanguagePair? _pair;
    /// <summary>
    /// Token source of the one translation allowed to run. Each schedule replaces it, and
    /// CancelPendingTranslation cancels, disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _pendingTranslation;
    /// <summary>
    /// True only while texts or languages are set from code; OnSourceTextChanged and
    /// SetLanguagePair do not schedule a translation while it is set.
    /// </summary>
    private bool _suppressAutoTranslate;
    /// <summary>
    /// Records a pair change that came in without scheduling, so a later scheduled call with the
    /// same codes still counts as a change.
    /// </summary>
    private bool _pairChangeNotTranslated;
    /// <summary>
    /// Set only by OpenText and cleared by Clear and ShowHistoryEntry; CanInsertBack needs it.
    /// </summary>
    private bool _openedFromSelection;
    /// <summary>
    /// Index into the history panel's Entries of the entry on show, or -1 for live text.
    /// PreviousHistory raises it and NextHistory lowers it, but never below 0.
    /// </summary>
    private int _historyIndex = -1;

    public TextTranslationViewModel(
        TranslateTextUseCase translateText,
        SessionStateStore sessionState,
        TextTranslationLimitsPolicyService limitsPolicy,
        RemoteConfigStateStore remoteConfig,
        HistoryPanelViewModel historyPanel,
        IClipboardService clipboard,
        IExternalTextInsertionService textInsertion,
        IAnalyticsService analytics,
        ILogger<TextTranslationViewModel> logger)
    {
        _translateText = translateText;
        _sessionState = sessionState;
        _limitsPolicy = limitsPolicy;
        _remoteConfig = remoteConfig;
        _historyPanel = historyPanel;
        _clipboard = clipboard;
        _textInsertion = textInsertion;
        _analytics = analytics;
        _logger = logger;

        // Index 1 is the 14 option, matching the 14 fallback in FontSize. Setting the backing
        // field raises no change notification during construction.
        _selectedTextSize = TextSizeOptions[1];
        // The session store and history panel keep this instance reachable through these handlers
        // until Dispose removes them.
        _sessionState.Changed += OnSessionChanged;
        _historyPanel.ReopenRequested += OnHistoryReopenRequested;
        _historyPanel.Entries.CollectionChanged += OnHistoryEntriesChanged;
    }

    /// <summary>
    /// Raised by OpenText and by a history reopen, with empty event args.
    /// </summary>
    public event EventHandler? ActivationRequested;

    /// <summary>Raised with (source code, target code) when a history entry brings its languages back.</summary>
    public event EventHandler<(string SourceCode, string TargetCode)>? HistoryLanguagesRequested;

    public IReadOnlyList<TextSizeOption> TextSizeOptions { get; } =
    [
        new("12", 12),
        new("14", 14),
        new("16", 16),
        new("20", 20),
        new("24", 24),
    ];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FontSize))]
    private TextSizeOption? _selectedTextSize;

    /// <summary>
    /// With no option selected (null), the font size falls back to 14.
    /// </summary>
    public double FontSize => SelectedTextSize?.FontSize ?? 14;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceText), nameof(CharCounterText), nameof(IsOverLimit), nameof(IsSourceRtl))]
    private string _sourceText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTranslation), nameof(CanInsertBack))]
    [NotifyCanExecuteChangedFor(nameof(CopyCommand), nameof(InsertBackCommand))]
    private string _translatedText = string.Empty;

    [ObservableProperty]
    private bool _isTranslating;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _noticeText;

    public string? SourceLanguageCode => _pair?.Source.Code;
    public string? TargetLanguageCode => _pair?.Target.Code;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSourceRtl))]
    private bool _isSourceAutoDetect;

    public bool HasSourceText => !string.IsNullOrEmpty(SourceText);
    public bool HasTranslation => !string.IsNullOrEmpty(TranslatedText);
    public bool HasNotice => !string.IsNullOrEmpty(NoticeText);
    public bool HasHistory => _historyPanel.Entries.Count > 0;

    /// <summary>
    /// With auto-detect on, the direction comes from the text itself, so every SourceText change
    /// notifies this. Otherwise it comes from the source language code.
    /// </summary>
    public bool IsSourceRtl => IsSourceAutoDetect
        ? TextDirection.StartsWithRightToLeftText(SourceText)
        : TextDirection.IsRightToLeftLanguage(SourceLanguageCode);

    public bool IsTargetRtl => TextDirection.IsRightToLeftLanguage(TargetLanguageCode);

    public string SourcePlaceholder => UIStrings.Get("Text_Source_Placeholder");

    /// <summary>
    /// Read live from the current entitlement. IsOverLimit treats 0 or less as "no limit": with a
    /// limit of 5000, 5001 characters is over, and with a limit of 0 no length is.
    /// </summary>
    private int CharacterLimit => _sessionState.CurrentEntitlement.MaxTextLength;

    public string CharCounterText =>
        TextTranslationLimitsPolicyService.BuildCharacterUsageText(SourceText.Length, CharacterLimit);

    public bool IsOverLimit => CharacterLimit > 0 && SourceText.Length > CharacterLimit;

    /// <summary>
    /// _openedFromSelection raises no notification, so OpenText and Clear raise this one
    /// themselves; TranslatedText changes raise it through their attribute.
    /// </summary>
    public bool CanInsertBack => _openedFromSelection && HasTranslation && _textInsertion.IsSupported;

    public void SetLanguagePair(Language source, Language target, bool isSourceAutoDetect, bool scheduleTranslate)
    {
        // A pick reaches here twice (through the shared store, then directly): the first, unscheduled call must not hide the change.
        var changed = _pairChangeNotTranslated || _pair is null || _pair.Source.Code != source.Code || _pair.Target.Code != target.Code;
        // The flag stays set only when a change was not acted on. Example: the pair is en→fr and
        // an unscheduled en→de call arrives, so the flag becomes true. The following scheduled
        // en→de call then sees changed as true through the flag, clears it and schedules a
        // translation.
        _pairChangeNotTranslated = changed && !scheduleTranslate;
        _pair = new LanguagePair(source, target);
        IsSourceAutoDetect = isSourceAutoDetect;
        OnPropertyChanged(nameof(SourceLanguageCode));
        OnPropertyChanged(nameof(TargetLanguageCode));
        // Raised again because a new source code with IsSourceAutoDetect unchanged causes no
        // generated notification.
        OnPropertyChanged(nameof(IsSourceRtl));
        OnPropertyChanged(nameof(IsTargetRtl));

        // While ShowHistoryEntry has suppression on, a history entry's languages are applied
        // without translating its stored text again.
        if (changed && scheduleTranslate && HasSourceText && !_suppressAutoTranslate)
            ScheduleTranslation(immediate: false);
    }

    /// <summary>Puts the translation into the source box after the languages were swapped.</summary>
    public void SwapTexts()
    {
        // Cancelling first means a request still running for the old direction drops its result
        // instead of overwriting the swapped texts.
        CancelPendingTranslation();
        var previousSource = SourceText;
        // The old translation becomes the source and the old source becomes the translation; the
        // notice and error are cleared and nothing is scheduled.
        SetTextsWithoutTranslating(TranslatedText, previousSource);
    }

    /// <summary>Opens text that came from outside (a selection, OCR, dictation) and translates it at once.</summary>
    public void OpenText(string text)
    {
        _openedFromSelection = true;
        SetTextsWithoutTranslating(text, string.Empty);
        OnPropertyChanged(nameof(CanInsertBack));
        // Zero delay: outside text is sent at once instead of waiting for the typing pause.
        ScheduleTranslation(immediate: true);
        ActivationRequested?.Invoke(this, EventArgs.Empty);
    }

    public Task EnsureHistoryLoadedAsync() => _historyPanel.EnsureLoadedAsync();

    partial void OnSourceTextChanged(string value)
    {
        if (_suppressAutoTranslate)
            return;

        // Empty or whitespace-only text clears the outputs at once and sends nothing.
        if (string.IsNullOrWhiteSpace(value))
        {
            CancelPendingTranslation();
            TranslatedText = string.Empty;
            NoticeText = null;
            ErrorMessage = null;
            return;
        }

        // Each keystroke restarts the wait. With a send time of 1 s, three characters typed 0.3 s
        // apart give one request, 1 s after the last one.
        ScheduleTranslation(immediate: false);
    }

    private void ScheduleTranslation(bool immediate)
    {
        CancelPendingTranslation();
        var cts = new CancellationTokenSource();
        _pendingTranslation = cts;
        // The returned task is discarded; TranslateAsync handles its own exceptions. A zero delay
        // skips Task.Delay entirely.
        _ = TranslateAsync(immediate ? TimeSpan.Zero : _remoteConfig.TranslationSendTime, cts.Token);
    }

    private async Task TranslateAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, ct);

            // Read after the delay, so the text current at send time is used, not the text when
            // the wait was scheduled.
            var text = SourceText;
            if (_pair is null || string.IsNullOrWhiteSpace(text))
                return;

            // Set only after the wait, so pauses while typing do not show progress.
            IsTranslating = true;
            var request = new TranslationRequest(text, _pair);
            var result = await _translateText.ExecuteAsync(request, ct);
            // A newer schedule, Clear or swap cancelled this run while the call was in progress;
            // its result is dropped so only the newest request updates the view.
            if (ct.IsCancellationRequested)
                return;

            if (!result.IsSuccess)
            {
                // On failure the previous translation stays on screen; only the error message
                // changes.
                ErrorMessage = result.Error!.UserMessage;
                return;
            }

            ErrorMessage = null;
            TranslatedText = result.Value!.TranslatedText;
            // The notice is worked out from the text that was actually sent, checked against the
            // entitlement as it is now.
            NoticeText = _limitsPolicy.Evaluate(text, _sessionState.CurrentEntitlement).BuildTranslatedNotice(_limitsPolicy);
            // A fresh translation ends history browsing, so the next PreviousHistory starts again
            // at entry 0.
            _historyIndex = -1;
            // For source "en" and target "de", the pair value is "en_de".
            _analytics.Capture("Text Translate", new Dictionary<string, object?>
            {
                ["Language First"] = request.Pair.Source.Code,
                ["Language Second"] = request.Pair.Target.Code,
                ["Language Pair"] = request.Pair.Source.Code + "_" + request.Pair.Target.Code,
                ["Text Length"] = text.Length,
                ["Position"] = "Main"
            });

            // History reloads only when the panel already has loaded entries; an unloaded panel is
            // left to load on first use.
            if (_historyPanel.HasLoadedEntries)
                await _historyPanel.LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other exception is logged, and its raw message is shown as the error text.
            _logger.LogWarning(ex, "Text translation failed.");
            ErrorMessage = ex.Message;
        }
        finally
        {
            // A cancelled run leaves the flag alone: CancelPendingTranslation has already cleared
            // it, and a newer run may have set it again.
            if (!ct.IsCancellationRequested)
                IsTranslating = false;
        }
    }

    private void CancelPendingTranslation()
    {
        _pendingTranslation?.Cancel();
        _pendingTranslation?.Dispose();
        _pendingTranslation = null;
        // Clears the progress flag straight away, because the cancelled run's finally block does
        // not touch it.
        IsTranslating = false;
    }

    private void SetTextsWithoutTranslating(string source, string translated)
    {
        _suppressAutoTranslate = true;
        try
        {
            SourceText = source;
            TranslatedText = translated;
            NoticeText = null;
            ErrorMessage = null;
        }
        finally
        {
            // The finally block clears the flag even if a property-change handler throws, so
            // typing keeps translating afterwards.
            _suppressAutoTranslate = false;
        }
    }

    [RelayCommand]
    private async Task PreviousHistoryAsync()
    {
        // Loads history on first use before indexing into it. Example with 3 entries: from -1,
        // each call shows 0, 1, then 2, and after that does nothing.
        await _historyPanel.EnsureLoadedAsync();
        if (_historyIndex + 1 < _historyPanel.Entries.Count)
            ShowHistoryEntry(_historyPanel.Entries[++_historyIndex]);
    }

    [RelayCommand]
    private void NextHistory()
    {
        // Stops at 0: from 2, calls show 1 and then 0, and it never goes back to -1.
        if (_historyIndex > 0)
            ShowHistoryEntry(_historyPanel.Entries[--_historyIndex]);
    }

    private void OnHistoryReopenRequested(object? sender, HistoryEntryViewModel entry)
    {
        // IndexOf returns -1 for an entry not in Entries, so the next PreviousHistory starts from
        // 0.
        _historyIndex = _historyPanel.Entries.IndexOf(entry);
        ShowHistoryEntry(entry);
        ActivationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ShowHistoryEntry(HistoryEntryViewModel entry)
    {
        CancelPendingTranslation();
        _openedFromSelection = false;
        SetTextsWithoutTranslating(entry.Entry.Request.Text, entry.Entry.Result.TranslatedText);
        // Suppression stays on while handlers apply the entry's languages, so a SetLanguagePair
        // they call synchronously does not send the stored text again.
        _suppressAutoTranslate = true;
        try
        {
            HistoryLanguagesRequested?.Invoke(this, (entry.Entry.Request.Pair.Source.Code, entry.Entry.Request.Pair.Target.Code));
        }
        finally
        {
            _suppressAutoTranslate = false;
        }
    }

    [RelayCommand]
    private void Clear()
    {
        CancelPendingTranslation();
        _openedFromSelection = false;
        SetTextsWithoutTranslating(string.Empty, string.Empty);
        // Raised by hand because clearing _openedFromSelection notifies nothing.
        OnPropertyChanged(nameof(CanInsertBack));
    }

    [RelayCommand]
    private async Task PasteAsync()
    {
        var text = await _clipboard.GetTextAsync();
        // A null or empty clipboard leaves the source unchanged. Otherwise the paste goes through
        // OnSourceTextChanged and gets the usual delayed translation.
        if (!string.IsNullOrEmpty(text))
            SourceText = text;
    }

    [RelayCommand(CanExecute = nameof(HasTranslation))]
    private Task CopyAsync() => _clipboard.SetTextAsync(TranslatedText);

    [RelayCommand(CanExecute = nameof(HasTranslation))]
    private Task InsertBackAsync() => _textInsertion.TryInsertAsync(TranslatedText);

    /// <summary>
    /// Only the counter and the over-limit flag depend on the entitlement. They are raised through
    /// PostToUiThread instead of on the thread that raised the store's event.
    /// </summary>
    private void OnSessionChanged(object? sender, SessionSnapshot snapshot) => PostToUiThread(() =>
    {
        OnPropertyChanged(nameof(CharCounterText));
        OnPropertyChanged(nameof(IsOverLimit));
    });

    private void OnHistoryEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        OnPropertyChanged(nameof(HasHistory));

    /// <summary>
    /// The placeholder is looked up in UIStrings on every read, so raising the notification is
    /// enough to show the new culture.
    /// </summary>
    protected override void OnCultureChanged() => OnPropertyChanged(nameof(SourcePlaceholder));

    public void Dispose()
    {
        // Cancelling first stops a pending run from writing to this instance after it is disposed.
        CancelPendingTranslation();
        _sessionState.Changed -= OnSessionChanged;
        _historyPanel.ReopenRequested -= OnHistoryReopenRequested;
        _historyPanel.Entries.CollectionChanged -= OnHistoryEntriesChanged;
    }
}
