/*
 * Translates a piece of text passed in from another application in a small popup and lets the user
 * copy the result, insert it back into that application, or reopen the source text in the main
 * window. Open stores the text and starts a background translation. The embedded picker writes a
 * new target into the shared workspace pair, and any PairChanged notification from that store runs
 * the translation again while source text is held. Each run swaps in a fresh cancellation source,
 * so only the newest run writes results or clears the busy flag. Dispose unhooks both event
 * handlers and cancels a run still in flight.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Application.Translation;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Domain.Translation;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class AgentWindowViewModel : ViewModelBase, IDisposable
{
    private readonly TranslateTextUseCase _translateUseCase;
    private readonly WorkspaceStateStore _workspaceState;
    private readonly LanguageCatalogStore _languageCatalog;
    private readonly IClipboardService _clipboard;
    private readonly IExternalTextInsertionService _externalTextInsertion;
    private readonly IWindowCoordinator _windowCoordinator;
    private readonly IAnalyticsService _analytics;

    [ObservableProperty] private bool _isTargetPickerOpen;
    [ObservableProperty] private string _targetLanguageName;

    private string _sourceText = "";
    /// <summary>
    /// Source for the active translation run only; TranslateAsync replaces it on every start, which
    /// cancels the token an older run captured.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private bool _disposed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTranslatedText))]
    [NotifyPropertyChangedFor(nameof(CanReplace))]
    [NotifyCanExecuteChangedFor(nameof(ReplaceCommand))]
    private string _translatedText = "";

    [ObservableProperty] private bool _isTranslating;
    [ObservableProperty] private string? _errorMessage;

    public bool ShowEditInCylania { get; set; } = true;

    public AgentWindowViewModel(
        TranslateTextUseCase translateUseCase,
        WorkspaceStateStore workspaceState,
        LanguageCatalogStore languageCatalog,
        IClipboardService clipboard,
        IExternalTextInsertionService externalTextInsertion,
        IWindowCoordinator windowCoordinator,
        IAnalyticsService analytics)
    {
        _translateUseCase = translateUseCase;
        _workspaceState = workspaceState;
        _languageCatalog = languageCatalog;
        _clipboard = clipboard;
        _externalTextInsertion = externalTextInsertion;
        _windowCoordinator = windowCoordinator;
        _analytics = analytics;
        _targetLanguageName = LanguageDisplayNames.GetDisplayName(workspaceState.CurrentPair.Target);

        TargetLanguagePicker = new LanguagePickerViewModel();
        TargetLanguagePicker.LanguageSelected += OnTargetLanguageSelected;

        _workspaceState.PairChanged += OnPairChanged;
    }

    public LanguagePickerViewModel TargetLanguagePicker { get; }

    public bool HasTranslatedText => !string.IsNullOrWhiteSpace(TranslatedText);
    /// <summary>
    /// Replace needs non-blank output and a way to deliver it: platform insertion into the foreign
    /// app, or the override.
    /// </summary>
    public bool CanReplace => HasTranslatedText && (_externalTextInsertion.IsSupported || ReplaceOverride is not null);

    /// <summary>When set (the onboarding demo), the Replace action invokes this instead of inserting into the foreign app.</summary>
    public Func<string, Task>? ReplaceOverride { get; set; }

    /// <summary>When set (the onboarding demo), Close invokes this instead of closing the window.</summary>
    public Action? CloseOverride { get; set; }

    public event Action<PixelPoint>? RepositionRequested;
    public PixelPoint? RequestedScreenPosition { get; set; }

    public void Open(string sourceText, PixelPoint? screenPosition = null)
    {
        RequestedScreenPosition = screenPosition;
        _sourceText = sourceText;
        // Earlier output and errors are cleared before the new run starts. The run is
        // fire-and-forget, and TranslateAsync catches its own exceptions.
        TranslatedText = "";
        ErrorMessage = null;
        if (screenPosition.HasValue)
            RepositionRequested?.Invoke(screenPosition.Value);
        _ = TranslateAsync();
    }

    private async Task TranslateAsync()
    {
        // The new source is installed before the old one is cancelled, so a run still awaiting
        // sees its captured token cancelled and leaves the properties to the newer run.
        var cts = Interlocked.Exchange(ref _cts, new CancellationTokenSource());
        cts.Cancel();
        cts.Dispose();

        var ct = _cts.Token;
        IsTranslating = true;
        ErrorMessage = null;

        try
        {
            var attempt = 0;
            // The use case can report a "CANCELLED" error instead of throwing; that result is
            // retried with the then-current pair, for at most two calls. If both come back
            // cancelled, the loop ends with no text and no error, and finally clears
            // IsTranslating.
            while (attempt < 2)
            {
                var pair = _workspaceState.CurrentPair;
                var request = new TranslationRequest(_sourceText, pair);
                var result = await _translateUseCase.ExecuteAsync(request, ct);

                // A newer run may have started during the await; returning here keeps an older
                // result from overwriting the newer one.
                if (ct.IsCancellationRequested) return;

                if (result.IsSuccess)
                {
                    TranslatedText = result.Value.TranslatedText;

                    // The pair property joins both codes with an underscore, e.g. source "en_GB"
                    // and target "es_ES" give "en_GB_es_ES".
                    _analytics.Capture("Text Translate", new Dictionary<string, object>
                    {
                        ["Language First"] = request.Pair.Source.Code,
                        ["Language Second"] = request.Pair.Target.Code,
                        ["Language Pair"] = request.Pair.Source.Code + "_" + request.Pair.Target.Code,
                        ["Text Length"] = _sourceText.Length,
                        ["Position"] = "Agent"
                    });
                    return;
                }

                if (result.Error.Code != "CANCELLED")
                {
                    ErrorMessage = result.Error.UserMessage;
                    return;
                }

                attempt++;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
                ErrorMessage = ex.Message;
        }
        finally
        {
            // A superseded run leaves the busy flag alone, because the newer run that cancelled it
            // is still working.
            if (!ct.IsCancellationRequested)
                IsTranslating = false;
        }
    }

    [RelayCommand]
    private async Task CopyAsync(CancellationToken ct)
    {
        // Blank output does nothing; the window closes only after the clipboard write finishes.
        if (!HasTranslatedText) return;
        await _clipboard.SetTextAsync(TranslatedText, ct);
        _windowCoordinator.CloseWindow<AgentWindowViewModel>();
    }

    [RelayCommand]
    private void EditInCylania()
    {
        _windowCoordinator.ShowWindow<MainWindowViewModel>(vm =>
            vm.OpenSelectionTranslation(_sourceText));
        _windowCoordinator.CloseWindow<AgentWindowViewModel>();
    }

    [RelayCommand(CanExecute = nameof(CanReplace))]
    private async Task ReplaceAsync(CancellationToken ct)
    {
        // The override path skips the clipboard, the insertion and the closing of the window.
        if (ReplaceOverride is not null) { await ReplaceOverride(TranslatedText); return; }
        await _clipboard.SetTextAsync(TranslatedText, ct);
        // The clipboard is filled before insertion is attempted. The return value of
        // TryInsertAsync is not inspected, so the window closes either way.
        await _externalTextInsertion.TryInsertAsync(TranslatedText, ct);
        _windowCoordinator.CloseWindow<AgentWindowViewModel>();
    }

    [RelayCommand]
    private void Close()
    {
        // Clearing the text stops a later pair change from starting a translation for a popup that
        // is no longer shown.
        _sourceText = "";
        if (CloseOverride is { } action) { action(); return; }
        _windowCoordinator.CloseWindow<AgentWindowViewModel>();
    }

    [RelayCommand]
    private void OpenTargetPicker()
    {
        if (!IsTargetPickerOpen)
        {
            // Languages are reloaded from the catalog only on the opening toggle, not on the
            // closing one.
            TargetLanguagePicker.LoadLanguages(_languageCatalog.Languages);
        }
        IsTargetPickerOpen = !IsTargetPickerOpen;
    }

    private void OnTargetLanguageSelected(object? sender, Language lang)
    {
        IsTargetPickerOpen = false;
        var current = _workspaceState.CurrentPair;
        // Only the target changes; the current source language is kept.
        _workspaceState.CurrentPair = new LanguagePair(current.Source, lang);
    }

    private void OnPairChanged(object? sender, LanguagePair pair)
    {
        TargetLanguageName = LanguageDisplayNames.GetDisplayName(pair.Target);
        // No translation runs before the first Open or after Close, when the text is empty.
        if (!string.IsNullOrEmpty(_sourceText))
            _ = TranslateAsync();
    }

    public void Dispose()
    {
        // Repeat calls return early, so the handlers are not removed twice and the
        // already-disposed source is not cancelled again.
        if (_disposed) return;
        _disposed = true;
        _workspaceState.PairChanged -= OnPairChanged;
        TargetLanguagePicker.LanguageSelected -= OnTargetLanguageSelected;
        _cts.Cancel();
        _cts.Dispose();
    }
}
