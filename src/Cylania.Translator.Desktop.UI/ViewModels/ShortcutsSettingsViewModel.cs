using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.Contracts.Persistence;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// VM for the Keyboard shortcuts settings tab. Lets the user remap the two
/// hotkeys the app listens for: the gesture that translates the
/// current selection and the screen-capture-and-translate hotkey.
///
/// <para>Recording flow: clicking the recorder button puts it in
/// <see cref="IsRecordingTranslation"/> / <see cref="IsRecordingScreenCapture"/>
/// mode. While recording, both hook services are suspended. When the view
/// hands over a complete combo via <see cref="CommitActiveRecording"/>, it is
/// applied to the matching platform service and recording mode ends;
/// <see cref="CancelRecordingCommand"/> leaves recording mode without changes.</para>
///
/// <para>Defaults: Ctrl+C+C (double press of C) for translation, Ctrl+Alt+A
/// for screen capture. Chosen hotkeys are persisted and restored on startup.</para>
/// </summary>
public sealed partial class ShortcutsSettingsViewModel : ViewModelBase
{
    private const string DefaultTranslationShortcut = "Ctrl+C+C";
    private const string DefaultScreenCaptureShortcut = "Ctrl+Alt+A";
    private const string TranslationHotkeyStoreKey = "shortcuts.translation_hotkey";
    private const string ScreenCaptureHotkeyStoreKey = "shortcuts.screen_capture_hotkey";

    private readonly ISelectionTranslationTriggerService _translationTrigger;
    private readonly IGlobalHotkeyService _globalHotkeyService;
    private readonly IKeyValueStore _store;
    private readonly ILogger<ShortcutsSettingsViewModel> _logger;

    public ShortcutsSettingsViewModel(
        ISelectionTranslationTriggerService selectionTranslationTrigger,
        IGlobalHotkeyService globalHotkeyService,
        IKeyValueStore store,
        ILogger<ShortcutsSettingsViewModel> logger)
    {
        _translationTrigger = selectionTranslationTrigger;
        _globalHotkeyService = globalHotkeyService;
        _store = store;
        _logger = logger;

        // Recording stays available if at least one of the two hook services works on this
        // platform.
        IsHotkeyRegistrationSupported = selectionTranslationTrigger.IsSupported || globalHotkeyService.IsSupported;
        PlatformGuidance = IsHotkeyRegistrationSupported
            ? null
            : UIStrings.Get("Settings_Shortcuts_HotkeysUnavailable");

        TranslationHotkey = DefaultTranslationShortcut;
        ScreenCaptureHotkey = DefaultScreenCaptureShortcut;
        // Fire-and-forget: the defaults above show until the store answers, then the stored values
        // replace them. On failure the defaults stay and a warning is logged.
        _ = LoadPersistedHotkeysAsync();
    }

    /// <inheritdoc />
    protected override void OnCultureChanged()
    {
        // PlatformGuidance stays null when hotkeys are supported, so only the unsupported text
        // needs re-localizing.
        if (!IsHotkeyRegistrationSupported)
            PlatformGuidance = UIStrings.Get("Settings_Shortcuts_HotkeysUnavailable");
        OnPropertyChanged(nameof(TranslationDoublePressHint));
        OnPropertyChanged(nameof(ScreenCaptureDoublePressHint));
        OnPropertyChanged(nameof(TranslationHint));
        OnPropertyChanged(nameof(ScreenCaptureHint));
    }

    // ---- Observable state ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotRecordingTranslation))]
    [NotifyPropertyChangedFor(nameof(IsRecording))]
    [NotifyPropertyChangedFor(nameof(TranslationDisplayText))]
    [NotifyPropertyChangedFor(nameof(ShowTranslationDoublePressHint))]
    private bool _isRecordingTranslation;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotRecordingScreenCapture))]
    [NotifyPropertyChangedFor(nameof(IsRecording))]
    [NotifyPropertyChangedFor(nameof(ScreenCaptureDisplayText))]
    [NotifyPropertyChangedFor(nameof(ShowScreenCaptureDoublePressHint))]
    private bool _isRecordingScreenCapture;

    /// <summary>
    /// Text shown inside the recorder button while a hotkey is being recorded
    /// (e.g. "Ctrl+Shift+…"). Empty when not recording.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TranslationDisplayText))]
    [NotifyPropertyChangedFor(nameof(ScreenCaptureDisplayText))]
    private string _recordingPreview = string.Empty;

    /// <summary>
    /// The current shortcut for translating the selection. The trigger
    /// service runs with this combo and the recorder displays it after a
    /// successful record.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TranslationDisplayText))]
    [NotifyPropertyChangedFor(nameof(TranslationDoublePressHint))]
    [NotifyPropertyChangedFor(nameof(ShowTranslationDoublePressHint))]
    [NotifyPropertyChangedFor(nameof(TranslationHint))]
    private string _translationHotkey = string.Empty;

    /// <summary>
    /// The current shortcut for triggering screen capture + OCR translate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ScreenCaptureDisplayText))]
    [NotifyPropertyChangedFor(nameof(ScreenCaptureDoublePressHint))]
    [NotifyPropertyChangedFor(nameof(ShowScreenCaptureDoublePressHint))]
    [NotifyPropertyChangedFor(nameof(ScreenCaptureHint))]
    private string _screenCaptureHotkey = string.Empty;

    /// <summary>Non-empty when the user's recorded combo collides with the screen-capture hotkey.</summary>
    [ObservableProperty]
    private string? _translationHotkeyConflict;

    /// <summary>Non-empty when the user's recorded combo collides with the translation hotkey.</summary>
    [ObservableProperty]
    private string? _screenCaptureHotkeyConflict;

    /// <summary>
    /// False if both hook services report unsupported. Hotkey recording is
    /// disabled in that case and the UI shows <see cref="PlatformGuidance"/>.
    /// </summary>
    [ObservableProperty]
    private bool _isHotkeyRegistrationSupported;

    /// <summary>Hint shown when hotkeys can't be registered on this platform.</summary>
    [ObservableProperty]
    private string? _platformGuidance;

    public bool IsNotRecordingTranslation => !IsRecordingTranslation;
    public bool IsNotRecordingScreenCapture => !IsRecordingScreenCapture;
    public bool IsRecording => IsRecordingTranslation || IsRecordingScreenCapture;

    public string TranslationHint =>
        UIStrings.Get("Settings_Shortcuts_TranslateText_Desc") + TranslationHotkey;

    public string ScreenCaptureHint =>
        UIStrings.Get("Settings_Shortcuts_CaptureScreen_Desc") + ScreenCaptureHotkey;

    /// <summary>
    /// What the recorder button shows: the live recording preview while
    /// recording, otherwise the current hotkey.
    /// </summary>
    public string TranslationDisplayText =>
        IsRecordingTranslation ? RecordingPreview : TranslationHotkey;

    public string ScreenCaptureDisplayText =>
        IsRecordingScreenCapture ? RecordingPreview : ScreenCaptureHotkey;

    public string TranslationDoublePressHint => BuildDoublePressHint(TranslationHotkey);
    public string ScreenCaptureDoublePressHint => BuildDoublePressHint(ScreenCaptureHotkey);

    /// <summary>
    /// The hint is hidden while recording so it does not sit next to the live preview.
    /// </summary>
    public bool ShowTranslationDoublePressHint => IsNotRecordingTranslation && IsDoublePress(TranslationHotkey);
    public bool ShowScreenCaptureDoublePressHint => IsNotRecordingScreenCapture && IsDoublePress(ScreenCaptureHotkey);

    // ---- Commands ----

    [RelayCommand]
    private void BeginRecordTranslation()
    {
        if (!IsHotkeyRegistrationSupported) return;
        TranslationHotkeyConflict = null;
        RecordingPreview = string.Empty;
        // Clearing the other flag before setting this one keeps at most one recorder active. Both
        // hooks are suspended so pressing a current hotkey while recording does not trigger it.
        IsRecordingScreenCapture = false;
        IsRecordingTranslation = true;
        SetHooksSuspended(true);
    }

    [RelayCommand]
    private void BeginRecordScreenCapture()
    {
        if (!IsHotkeyRegistrationSupported) return;
        ScreenCaptureHotkeyConflict = null;
        RecordingPreview = string.Empty;
        IsRecordingTranslation = false;
        IsRecordingScreenCapture = true;
        SetHooksSuspended(true);
    }

    [RelayCommand]
    private void CancelRecording()
    {
        RecordingPreview = string.Empty;
        IsRecordingTranslation = false;
        IsRecordingScreenCapture = false;
        SetHooksSuspended(false);
    }

    [RelayCommand]
    private void ResetAllToDefault()
    {
        RecordingPreview = string.Empty;
        IsRecordingTranslation = false;
        IsRecordingScreenCapture = false;
        TranslationHotkeyConflict = null;
        ScreenCaptureHotkeyConflict = null;
        // Both defaults are applied and persisted, then the hooks resume in case a recording was
        // in progress.
        ApplyTranslationHotkey(DefaultTranslationShortcut);
        ApplyScreenCaptureHotkey(DefaultScreenCaptureShortcut);
        SetHooksSuspended(false);
    }

    /// <summary>
    /// Both services are always suspended or resumed together, whichever recorder is active.
    /// </summary>
    private void SetHooksSuspended(bool suspended)
    {
        _translationTrigger.SetSuspended(suspended);
        _globalHotkeyService.SetSuspended(suspended);
    }

    /// <summary>
    /// Called by the view's recorder when the user has captured a complete
    /// combo. Routes the combo to whichever recorder is active.
    /// </summary>
    public void CommitActiveRecording(string combo)
    {
        // A combo arriving when neither recorder is active is ignored.
        if (IsRecordingTranslation)
            CommitRecording(combo, forTranslation: true);
        else if (IsRecordingScreenCapture)
            CommitRecording(combo, forTranslation: false);
    }

    /// <summary>
    /// Recording ends and the hooks resume before the conflict check. A rejected combo therefore
    /// still leaves recording mode, and the previous hotkey stays in effect.
    /// </summary>
    private void CommitRecording(string combo, bool forTranslation)
    {
        RecordingPreview = string.Empty;
        IsRecordingTranslation = false;
        IsRecordingScreenCapture = false;
        SetHooksSuspended(false);

        var otherHotkey = forTranslation ? ScreenCaptureHotkey : TranslationHotkey;
        // An empty other hotkey cannot conflict, so the combo is applied.
        if (!string.IsNullOrEmpty(otherHotkey)
            && NormalizeCombo(combo).Equals(NormalizeCombo(otherHotkey), StringComparison.OrdinalIgnoreCase))
        {
            var msg = forTranslation
                ? UIStrings.Get("Settings_Shortcuts_Conflict_Capture")
                : UIStrings.Get("Settings_Shortcuts_Conflict_Translate");
            if (forTranslation) TranslationHotkeyConflict = msg;
            else ScreenCaptureHotkeyConflict = msg;
            return;
        }

        if (forTranslation) ApplyTranslationHotkey(combo);
        else ApplyScreenCaptureHotkey(combo);
    }

    private void ApplyTranslationHotkey(string combo)
    {
        // A successful apply clears any earlier conflict message for this hotkey.
        TranslationHotkeyConflict = null;
        TranslationHotkey = combo;
        _translationTrigger.UpdateTriggerCombo(combo);
        _ = SaveHotkeyAsync(TranslationHotkeyStoreKey, combo);
    }

    private void ApplyScreenCaptureHotkey(string combo)
    {
        ScreenCaptureHotkeyConflict = null;
        ScreenCaptureHotkey = combo;
        _globalHotkeyService.UpdateScreenCaptureHotkey(combo);
        _ = SaveHotkeyAsync(ScreenCaptureHotkeyStoreKey, combo);
    }

    /// <summary>
    /// Normalizes a "Ctrl+Shift+X"-shaped combo so case/spacing differences
    /// don't make the comparison miss. Sorts the tokens alphabetically
    /// so "Ctrl+Shift+C" and "Shift+Ctrl+C" compare equal.
    /// </summary>
    private static string NormalizeCombo(string combo)
    {
        // Tokens are upper-cased, trimmed, emptied ones dropped, sorted and joined without
        // separators. "shift + ctrl+c" becomes "CCTRLSHIFT", the same as "Ctrl+Shift+C". Repeats
        // stay, so "Ctrl+C+C" becomes "CCCTRL" and does not match "Ctrl+C".
        var parts = combo.ToUpperInvariant().Split('+');
        var trimmed = parts.Select(p => p.Trim()).Where(p => p.Length > 0);
        return string.Concat(trimmed.OrderBy(p => p));
    }

    /// <summary>
    /// Tokens are compared upper-case, so "ctrl" counts as a modifier but "Control" does not.
    /// </summary>
    private static readonly string[] ModifierTokens = ["CTRL", "SHIFT", "ALT", "WIN"];

    private static bool IsDoublePress(string combo)
        => TrySplitDoublePress(combo, out _, out _);

    private static string BuildDoublePressHint(string combo)
    {
        if (!TrySplitDoublePress(combo, out var modifiers, out var key))
            return string.Empty;

        return string.Format(
            UIStrings.Get("Settings_Shortcuts_DoublePressHint"),
            modifiers,
            key);
    }

    /// <summary>
    /// A double press is one or more modifiers followed by the same non-modifier key twice.
    /// "Ctrl+C+C" gives modifiers "Ctrl" and key "C". "Ctrl+Alt+A" fails because the last two
    /// differ, "C+C" fails because it has no modifier, and "Ctrl+Shift+Shift" fails because the
    /// repeated key is a modifier.
    /// </summary>
    private static bool TrySplitDoublePress(string combo, out string modifiers, out string key)
    {
        modifiers = string.Empty;
        key = string.Empty;

        if (string.IsNullOrWhiteSpace(combo))
            return false;

        var tokens = combo
            .Split('+')
            .Select(p => p.Trim())
            .Where(p => p.Length > 0)
            .ToArray();

        if (tokens.Length < 3)
            return false;

        var lastTwoAreSameKey = tokens[^1].Equals(tokens[^2], StringComparison.OrdinalIgnoreCase);
        if (!lastTwoAreSameKey || IsModifierToken(tokens[^1]))
            return false;

        var modifierTokens = tokens[..^2];
        if (modifierTokens.Length == 0 || modifierTokens.Any(token => !IsModifierToken(token)))
            return false;

        modifiers = string.Join("+", modifierTokens);
        key = PrettifyKeyName(tokens[^1]);
        return true;
    }

    private static bool IsModifierToken(string token) =>
        ModifierTokens.Contains(token.ToUpperInvariant());

    private static string PrettifyKeyName(string keyName)
    {
        // A two-character token of D plus a digit is shown as the digit alone, e.g. "D5" becomes
        // "5". Other names are kept as typed.
        if (keyName.Length == 2
            && (keyName[0] is 'D' or 'd')
            && char.IsDigit(keyName[1]))
        {
            return keyName[1].ToString();
        }

        return keyName;
    }

    private async Task LoadPersistedHotkeysAsync()
    {
        try
        {
            var storedTranslation = await _store.GetAsync(TranslationHotkeyStoreKey);
            var storedScreenCapture = await _store.GetAsync(ScreenCaptureHotkeyStoreKey);

            // Each key falls back to its own default independently, so one missing or whitespace
            // value does not reset the other.
            var translation = string.IsNullOrWhiteSpace(storedTranslation)
                ? DefaultTranslationShortcut
                : storedTranslation;
            var screenCapture = string.IsNullOrWhiteSpace(storedScreenCapture)
                ? DefaultScreenCaptureShortcut
                : storedScreenCapture;

            TranslationHotkey = translation;
            ScreenCaptureHotkey = screenCapture;
            // Loaded values go straight to the services and are not written back to the store.
            _translationTrigger.UpdateTriggerCombo(translation);
            _globalHotkeyService.UpdateScreenCaptureHotkey(screenCapture);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load persisted hotkeys; using defaults.");
        }
    }

    private async Task SaveHotkeyAsync(string key, string combo)
    {
        try
        {
            // Only logging follows the await, so continuing off the captured context is harmless.
            await _store.SetAsync(key, combo).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to persist hotkey {Key}.", key);
        }
    }
}
