using System.Collections.Concurrent;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Application.Contracts.Analytics;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class VoiceAndCaptureViewModel : ViewModelBase, IDisposable
{
    private readonly ISpeechService _speech;
    private readonly IServerSpeechService _serverSpeech;
    private readonly ISttService _stt;
    private readonly IServerSttService _serverStt;
    private readonly IOcrService _ocr;
    private readonly IScreenCaptureOverlayService _screenCapture;
    private readonly IDialogService _dialogs;
    private readonly IWindowCoordinator _windowCoordinator;
    private readonly IAnalyticsService _analytics;
    private readonly ICapabilityService _capabilities;
    private readonly WorkspaceStateStore _workspaceState;
    private readonly ILogger<VoiceAndCaptureViewModel> _logger;
    private TextTranslationViewModel? _text;

    // Separate cancellation for speech playback and for recording.
    private CancellationTokenSource? _speechCts;
    private CancellationTokenSource? _recordingCts;
    // Which field the running source/target speech is from. The play<->stop toggle icons/captions are
    // shared, so this keeps the highlight attached to the row that actually started speaking.
    private bool _lastSpeechWasSource;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSpeakingSource))]
    [NotifyPropertyChangedFor(nameof(IsSpeakingTarget))]
    private bool _isSpeaking;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MicrophoneTooltip))]
    private bool _isRecording;

    // Open/closed state of the compact, expandable speed control.
    [ObservableProperty]
    private bool _isVoiceSpeedMenuOpen;

    /// <summary>
    /// Provides the caret position in the visible source editor so recognized/dictated text is inserted
    /// where the cursor is. A value outside 0..Length means "append at end".
    /// </summary>
    internal Func<int> GetSourceCaretIndex { private get; set; } = () => -1;
    /// <summary>
    /// Replaces the visible source text. When set, recognized text is written through it instead of
    /// being raised via <see cref="TextRecognized"/>.
    /// </summary>
    internal Action<string>? SetSourceText { private get; set; }
    /// <summary>
    /// Moves the caret in the visible source editor to the given index after recognized text is inserted.
    /// </summary>
    internal Action<int>? SetSourceCaretIndex { private get; set; }

    // Playback rate for the text-to-speech engines.
    [ObservableProperty]
    private double _speechRate = 1.0;

    public VoiceAndCaptureViewModel(
        ISpeechService speechService,
        IServerSpeechService serverSpeechService,
        ISttService sttService,
        IServerSttService serverSttService,
        IOcrService ocrService,
        IScreenCaptureOverlayService screenCapture,
        IDialogService dialogs,
        IWindowCoordinator windowCoordinator,
        IAnalyticsService analytics,
        ICapabilityService capabilities,
        WorkspaceStateStore workspaceState,
        ILogger<VoiceAndCaptureViewModel> logger)
    {
        _speech = speechService;
        _serverSpeech = serverSpeechService;
        _stt = sttService;
        _serverStt = serverSttService;
        _ocr = ocrService;
        _screenCapture = screenCapture;
        _dialogs = dialogs;
        _windowCoordinator = windowCoordinator;
        _analytics = analytics;
        _capabilities = capabilities;
        _workspaceState = workspaceState;
        _logger = logger;

        _capabilities.SnapshotChanged += OnSnapshotChanged;
        _workspaceState.ProviderKindChanged += OnProviderKindChanged;
    }

    public void Dispose()
    {
        _capabilities.SnapshotChanged -= OnSnapshotChanged;
        _workspaceState.ProviderKindChanged -= OnProviderKindChanged;
        // Cancel only; the running commands dispose their own sources. ObjectDisposedException
        // covers a finally that disposed the source but has not yet set the field to null.
        try { _speechCts?.Cancel(); }
        catch (ObjectDisposedException) { }
        try { _recordingCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    internal void AttachTextWorkspace(TextTranslationViewModel text)
    {
        // Copy/Paste actions live on TextTranslationViewModel. Keep the toolbar-focused VM backed
        // by that existing workspace so heavy workspaces do not duplicate translation/sync code.
        _text = text;
    }

    /// <summary>Raised after STT or OCR finishes; carries recognized plain text.</summary>
    public event EventHandler<string>? TextRecognized;

    // Read from / write to `_text` if it's wired; otherwise no-op.
    string GetSourceText() => _text?.SourceText ?? string.Empty;
    string GetTranslatedText() => _text?.TranslatedText ?? string.Empty;
    string? GetSourceLangCode() => _text?.SourceLanguageCode;
    string? GetTargetLangCode() => _text?.TargetLanguageCode;
    bool IsSourceAutoDetect() => _text?.IsSourceAutoDetect ?? false;
    void OnTextRecognized(string text) => TextRecognized?.Invoke(this, text);
    void OnError(string message)
    {
        if (_text is not null) _text.ErrorMessage = message;
    }

    /// <summary>
    /// STT counts as available through the capability, or through the server engine only while the
    /// provider is SdkApi.
    /// </summary>
    public bool IsSttSupported =>
        _capabilities.GetFeatureAvailability(FeatureKind.SpeechToText).IsAvailable ||
        (_workspaceState.ActiveProviderKind == CapabilityProviderKind.SdkApi && _serverStt.IsSupported);

    /// <summary>
    /// The microphone can only dictate once a concrete (non auto-detect) source language is chosen — with
    /// Auto chosen there is no language to record in. Combined with
    /// <see cref="IsSttSupported"/> for the actual button state.
    /// </summary>
    public bool IsMicrophoneEnabled => IsSttSupported && !IsSourceAutoDetect();

    /// <summary>
    /// Re-raises the change notification for <see cref="IsMicrophoneEnabled"/>, e.g. after the source
    /// language changes.
    /// </summary>
    internal void RefreshMicrophoneEnabled() => OnPropertyChanged(nameof(IsMicrophoneEnabled));

    public bool IsOcrSupported => _capabilities.GetFeatureAvailability(FeatureKind.ImageTranslation).IsAvailable;

    public bool IsSpeakingSource => IsSpeaking && _lastSpeechWasSource;
    public bool IsSpeakingTarget => IsSpeaking && !_lastSpeechWasSource;

    // Footer microphone button: icon + tooltip flip between the idle and stop states when recording.
    public string MicrophoneTooltip => IsRecording ? UIStrings.Get("VM_Mic_Tooltip_Recording") : UIStrings.Get("VM_Mic_Tooltip_Idle");

    /// <summary>Recomputes the culture-dependent tooltip when the UI language changes.</summary>
    protected override void OnCultureChanged() => OnPropertyChanged(nameof(MicrophoneTooltip));

    void OnSnapshotChanged(object? sender, Domain.Capabilities.CapabilitySnapshot snapshot)
    {
        OnPropertyChanged(nameof(IsSttSupported));
        // Microphone gates on the source language too.
        OnPropertyChanged(nameof(IsMicrophoneEnabled));
        OnPropertyChanged(nameof(IsOcrSupported));
    }

    void OnProviderKindChanged(object? sender, CapabilityProviderKind kind)
    {
        OnPropertyChanged(nameof(IsSttSupported));
        OnPropertyChanged(nameof(IsMicrophoneEnabled));
    }

    [RelayCommand]
    void StopSpeech()
    {
        // Stop whichever engine is currently speaking — the native (offline) one or the REST (cloud)
        // one dispatched in Speak*Async. Calling both is safe: the non-active engine's Stop() no-ops.
        _speechCts?.Cancel();
        // Both engines are stopped along with the token, covering engine-side playback that is not
        // tied to the token.
        _speech.Stop();
        _serverSpeech.Stop();
    }

    [RelayCommand]
    async Task SpeakSourceTextAsync(CancellationToken ct)
    {
        // The same button stops the utterance that is playing instead of queuing another. A click
        // on either row stops speech started by the other.
        if (IsSpeaking)
        {
            _speechCts?.Cancel();
            _speech.Stop();
            return; // play<->stop in one button; the running utterance ends via its own finally/cancel
        }

        var text = GetSourceText();
        if (string.IsNullOrWhiteSpace(text)) return;
        // Auto-detect has no language to voice — mirrors the mic guard.
        if (IsSourceAutoDetect()) return;

        _lastSpeechWasSource = true;
        // The token is linked to the command token, so cancelling either the command or _speechCts
        // ends playback. The finally disposes it and sets it to null.
        _speechCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        IsSpeaking = true;
        try
        {
            await _speech.SpeakAsync(text, GetSourceLangCode(), SpeechRate, _speechCts.Token);
            // Speech counts toward the "Dictation" analytics event.
            _analytics.Capture("Dictation");
        }
        catch (OperationCanceledException) { /* user pressed stop or left the toolbar */ }
        catch (LanguagePackNotFoundException lpe) when (_workspaceState.ActiveProviderKind == CapabilityProviderKind.SdkApi)
        {
            // The offline pack isn't installed. Rather than asking the user to go download it, check the
            // server: if it supports this language, just speak the text via the cloud (Native-only — in
            // Server mode the engine already IS the cloud). A server failure here is shown, not
            // re-prompted as a download.
            var lang = GetSourceLangCode();
            bool supported;
            try { supported = lang is not null && await _serverSpeech.IsLanguageSupportedAsync(lang, _speechCts.Token); }
            catch (OperationCanceledException) { return; }
            catch (Exception probeEx) { supported = true; _logger.LogWarning(probeEx, "Server speech-support probe failed; assuming supported."); } // unknown → don't block
            if (!supported) { await ShowLanguagePackMissingAsync(lpe); return; }
            try
            {
                // lang cannot be null here. A null lang short-circuits the probe to false without
                // calling it, so it returns through the missing-pack prompt first.
                await _serverSpeech.SpeakAsync(text, lang!, SpeechRate, _speechCts.Token);
                _analytics.Capture("Dictation");
            }
            catch (OperationCanceledException) { /* user pressed stop */ }
            catch (Exception ex) { OnError(ex.Message); }
        }
        catch (LanguagePackNotFoundException lpe) { await ShowLanguagePackMissingAsync(lpe); }
        finally
        {
            IsSpeaking = false;
            _speechCts?.Dispose();
            _speechCts = null;
        }
    }

    [RelayCommand]
    async Task SpeakTranslatedTextAsync(CancellationToken ct)
    {
        if (IsSpeaking)
        {
            _speechCts?.Cancel();
            _speech.Stop();
            return;
        }

        var text = GetTranslatedText();
        if (string.IsNullOrWhiteSpace(text)) return;

        _lastSpeechWasSource = false;
        _speechCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        IsSpeaking = true;
        try
        {
            await _speech.SpeakAsync(text, GetTargetLangCode(), SpeechRate, _speechCts.Token);
            _analytics.Capture("Dictation");
        }
        catch (OperationCanceledException) { }
        catch (LanguagePackNotFoundException lpe) when (_workspaceState.ActiveProviderKind == CapabilityProviderKind.SdkApi)
        {
            // Same offline-pack-missing flow as speaking the source: prefer the online engine if
            // it supports this language, and only surface a (real) server failure — never a download prompt.
            var lang = GetTargetLangCode();
            bool supported;
            try { supported = lang is not null && await _serverSpeech.IsLanguageSupportedAsync(lang, _speechCts.Token); }
            catch (OperationCanceledException) { return; }
            catch (Exception probeEx) { supported = true; _logger.LogWarning(probeEx, "Server speech-support probe failed; assuming supported."); } // unknown → don't block
            if (!supported) { await ShowLanguagePackMissingAsync(lpe); return; }
            try
            {
                await _serverSpeech.SpeakAsync(text, lang!, SpeechRate, _speechCts.Token);
                _analytics.Capture("Dictation");
            }
            catch (OperationCanceledException) { /* user pressed stop */ }
            catch (Exception ex) { OnError(ex.Message); }
        }
        catch (LanguagePackNotFoundException lpe) { await ShowLanguagePackMissingAsync(lpe); }
        finally
        {
            IsSpeaking = false;
            _speechCts?.Dispose();
            _speechCts = null;
        }
    }

    // Latch: the first click starts recording and keeps running until the button is clicked again.
    // AllowConcurrentExecutions lets that stop click run while the start click is still in flight.
    [RelayCommand(AllowConcurrentExecutions = true)]
    async Task ToggleMicrophoneAsync()
    {
        if (IsRecording)
        {
            // The stop click only cancels and never disposes. Disposing here would pull the token
            // source out from under the in-flight recognizer await.
            IsRecording = false; // the in-flight recording's finally disposes the token source
            _recordingCts?.Cancel();
            return;
        }

        // After a stop click, IsRecording is already false but the cancelled call has not reached
        // its finally yet. A click in that window returns here until _recordingCts is cleared.
        if (_recordingCts is not null) return; // a recording is already in flight

        // Recognition needs a concrete language — with Auto chosen there is no
        // single language to record in, so don't start (the mic button is disabled for this too).
        if (IsSourceAutoDetect()) return;
        var sourceCode = GetSourceLangCode() ?? string.Empty;
        // Normalize the underscore tag ("ar_JO") to the BCP-47 form ("ar-JO") for the recognizer.
        var languageHint = sourceCode.Replace('_', '-');

        // Both are set before the first await, so a second click always sees a recording in
        // progress.
        _recordingCts = new CancellationTokenSource();
        IsRecording = true;

        // Click-to-move-cursor support: snapshot text AND caret position before recording so
        // the recognized text is inserted where the cursor was.
        var currentText = GetSourceText();
        var raw = GetSourceCaretIndex();
        // An out-of-range caret means append. For example, raw -1 on "Hello" gives caret 5, prefix
        // "Hello" and suffix "". Raw 3 gives prefix "Hel" and suffix "lo".
        var caret = raw >= 0 && raw <= currentText.Length ? raw : currentText.Length;
        // Prefix and suffix are fixed for the whole recording. Each partial and the final result
        // rebuild the full text from them, so a later partial replaces the earlier one instead of
        // stacking. Edits made while recording are overwritten.
        var prefix = currentText[..caret];
        var suffix = currentText[caret..];

        // Live dictation: push the accumulating transcript into the source editor as each phrase is
        // recognized; the final insertion below supersedes these partial writes.
        Action<string>? progressCallback = SetSourceText is null ? null : (partial => ApplyRecognized(partial));

        try
        {
            var recognized = await _stt.RecognizeAsync(languageHint, progressCallback, _recordingCts.Token);
            if (!string.IsNullOrWhiteSpace(recognized))
            {
                ApplyRecognized(recognized);
                _analytics.Capture("Speech Recognition");
            }
        }
        catch (OperationCanceledException) { /* user pressed stop */ }
        catch (LanguagePackNotFoundException lpe) when (_workspaceState.ActiveProviderKind == CapabilityProviderKind.SdkApi)
        {
            // Offline speech pack missing: instead of a download prompt, ask the server whether it
            // supports this language and transcribe via the cloud — the same outcome as switching to
            // online mode, without flipping the whole provider. A server failure here is shown, not
            // treated as a missing pack.
            bool supported;
            // Cancelling the probe returns without a prompt; the finally still clears the
            // recording state.
            try { supported = await _serverStt.IsLanguageSupportedAsync(sourceCode, _recordingCts.Token); }
            catch (OperationCanceledException) { return; }
            catch (Exception probeEx) { supported = true; _logger.LogWarning(probeEx, "Server speech-support probe failed; assuming supported."); } // unknown → don't block
            if (!supported) { await ShowLanguagePackMissingAsync(lpe); return; }
            try
            {
                var recognized = await _serverStt.RecognizeAsync(languageHint, progressCallback, _recordingCts.Token);
                if (!string.IsNullOrWhiteSpace(recognized))
                {
                    ApplyRecognized(recognized);
                    _analytics.Capture("Speech Recognition");
                }
            }
            catch (OperationCanceledException) { /* user pressed stop */ }
            catch (Exception ex) { OnError(ex.Message); }
        }
        catch (LanguagePackNotFoundException lpe) { await ShowLanguagePackMissingAsync(lpe); }
        catch (Exception ex) { OnError(ex.Message); }
        finally
        {
            IsRecording = false;
            _recordingCts?.Dispose();
            _recordingCts = null;
        }

        // Single insertion path: runs the caret-safe adjust (prefix/suffix from the pre-recording
        // snapshot) so the recognized text lands in place. Also used for the live partial transcripts
        // fed through `progressCallback` above.
        void ApplyRecognized(string recognized)
        {
            if (SetSourceText is not null)
            {
                var adjusted = AdjustRecognized(recognized, prefix, suffix);
                SetSourceText(adjusted.Full);
                SetSourceCaretIndex?.Invoke(adjusted.NewCaretPos);
            }
            else
            {
                // On the event path the recognized text is raised as-is: no caret seam handling,
                // spacing or de-capitalizing.
                OnTextRecognized(recognized);
            }
        }
    }

    /// <summary>Inserts recognized <paramref name="recognized"/> text between <paramref name="prefix"/> and
    /// <paramref name="suffix"/>, de-capitalizing the first letter when appropriate and padding with
    /// spaces at the seams.</summary>
    static AdjustResult AdjustRecognized(string recognized, string prefix, string suffix)
    {
        // No recognition result — nothing to modify; return current text unchanged.
        if (string.IsNullOrEmpty(recognized))
            return new(prefix + suffix, prefix.Length);

        // Sentence-start detection: caret is at position 0 (empty prefix) or last char of
        // the (whitespace-trimmed) prefix is one of the sentence-terminating punctuation marks.
        var trimmedPrefix = prefix.TrimEnd();
        // Example: prefix "Hi. " trims to "Hi.", which ends in '.', so the insert keeps its
        // capital.
        var fresh = trimmedPrefix.Length == 0 || trimmedPrefix[^1] is '.' or '?' or '!';
        var hasSentencePunct = recognized.AsSpan().IndexOfAny(new[] { '.', '?', '!' }) >= 0;

        // De-capitalize the first letter when not at a sentence start, unless the recognized text
        // already has inline sentence punctuation (then respect whatever the engine produced).
        var inserted = fresh || hasSentencePunct || !char.IsUpper(recognized[0])
            ? recognized
            : char.ToLowerInvariant(recognized[0]) + recognized[1..];

        // Pad inserted text with a leading/trailing space so adjacent words don't run together.
        // Padding is skipped when either side of the seam is already whitespace or there is no
        // text on that side.
        var leadSpace  = prefix.Length > 0 && !char.IsWhiteSpace(prefix[^1]) && !char.IsWhiteSpace(inserted[0])  ? " " : "";
        // inserted is never empty here, because recognized is non-empty and lower-casing the first
        // char keeps the length. That makes [0] and [^1] safe.
        var trailSpace = suffix.Length > 0 && !char.IsWhiteSpace(suffix[0])  && !char.IsWhiteSpace(inserted[^1]) ? " " : "";

        var full = prefix + leadSpace + inserted + trailSpace + suffix;
        var newCaretPos = prefix.Length + leadSpace.Length + inserted.Length;
        return new(full, newCaretPos);
    }

    [RelayCommand]
    async Task CaptureScreenTextAsync(CancellationToken ct)
    {
        if (!IsOcrSupported) return;

        // OCR matches text against a fixed model per language — with Auto chosen there is no single
        // language to recognize in, so don't start (the scan button is disabled for this too).
        if (IsSourceAutoDetect()) return;
        var languageHint =
            (GetSourceLangCode() ?? string.Empty).Replace('_', '-'); // "ja_JP" → "ja-JP" (see STT)

        // Proactive check: if the OCR model for this language is missing, show the language pack prompt
        // before grabbing a screen region (no need to wait for the engine to fail).
        try
        {
            // Checked before hiding any window, so the prompt is never hidden behind the capture.
            _ocr.EnsureLanguageAvailable(languageHint);
        }
        catch (LanguagePackNotFoundException lpe)
        {
            await _dialogs.ShowLanguagePackMissingAsync(lpe.FeatureName, lpe.Message, lpe.SettingsUri);
            return;
        }

        // Windows are hidden so they do not appear in the selected screen region. Every exit path
        // below restores them.
        _windowCoordinator.HideAllWindows();
        PixelRect? rectPx;
        try
        {
            rectPx = await _screenCapture.SelectRegionAsync(ct);
        }
        catch
        {
            // Restores the windows before rethrowing, because the later finally is not reached
            // from here.
            _windowCoordinator.RestoreHiddenWindows();
            throw;
        }

        // A selection under 4 pixels on either side is treated like a dismissed selection.
        if (!rectPx.HasValue || rectPx.Value.Width < 4 || rectPx.Value.Height < 4)
        {
            _windowCoordinator.RestoreHiddenWindows();
            return;
        }

        var region = new ScreenRegion(rectPx.Value.X, rectPx.Value.Y, rectPx.Value.Width, rectPx.Value.Height);
        try
        {
            await Task.Delay(150, ct); // capture pixels after the overlay closes
            var recognized = await _ocr.RecognizeRegionAsync(region, languageHint, ct);
            if (!string.IsNullOrWhiteSpace(recognized))
            {
                OnTextRecognized(recognized);
                // The main window is brought back only when text was recognized; other outcomes
                // rely on the finally.
                _windowCoordinator.UnhideWindow<MainWindowViewModel>();
            }
        }
        catch (OperationCanceledException) { /* user pressed stop / canceled the capture */ }
        catch (LanguagePackNotFoundException lpe)
        {
            // Restore the hidden windows so the prompt is not stuck behind them.
            _windowCoordinator.RestoreHiddenWindows();
            await _dialogs.ShowLanguagePackMissingAsync(lpe.FeatureName, lpe.Message, lpe.SettingsUri);
        }
        catch (Exception ex)
        {
            OnError(ex.Message);
        }
        finally
        {
            // No-op when the OCR result already unhid the main window. Otherwise this restores the
            // capture-hidden windows after errors and cancellations too.
            _windowCoordinator.RestoreHiddenWindows();
        }
    }

    Task ShowLanguagePackMissingAsync(LanguagePackNotFoundException ex)
    {
        // Name the missing pack's language; fall back to the raw language tag when no display
        // name is available.
        var localized = LanguageDisplayNames.GetDisplayNameOrCode(ex.LanguageTag);
        // An empty display name falls back to the raw tag, so the headline never has a blank
        // language.
        if (localized.Length == 0)
        {
            localized = ex.LanguageTag;
        }
        var headline = string.Format(UIStrings.Get("VM_Voice_LanguagePackMissing"), localized, ex.FeatureName);
        return _dialogs.ShowLanguagePackMissingAsync(ex.FeatureName, headline, ex.SettingsUri);
    }

    private readonly record struct AdjustResult(string Full, int NewCaretPos);
}
