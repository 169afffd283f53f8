/*
 * Runs a three-page onboarding flow (welcome, demo, finish) where the demo page keeps Next
 * disabled until a translation result exists. The constructor hooks the agent view model's replace
 * and close overrides, so the agent panel's actions update this view model instead of acting on
 * their own. Replace hides the panel, stores the text as the demo result and raises
 * ReplaceRequested. Hotkey and culture changes are forwarded as change notifications for the text
 * built from them. Dispose unsubscribes from the shortcuts view model and disposes AgentVm.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Cylania.Translator.Desktop.UI.Localization.Resources;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public sealed partial class OnboardingWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Pages are indexed 0 to 2, and IsLastPage, and therefore Next's switch to closing, depend on
    /// this count.
    /// </summary>
    private const int TotalPages = 3;
    private readonly ShortcutsSettingsViewModel _shortcuts;
    private bool _disposed;

    public event EventHandler? CloseRequested;
    public event EventHandler<string>? ReplaceRequested;

    public AgentWindowViewModel AgentVm { get; }
    public AppLanguageViewModel AppLanguage { get; }

    /// <summary>
    /// Set true by ShowPopupTranslation and false by the agent's replace and close overrides.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHintVisible))]
    [NotifyPropertyChangedFor(nameof(IsAgentPanelVisible))]
    [NotifyPropertyChangedFor(nameof(IsReplaceInstruction))]
    private bool _agentPanelVisible;

    public bool IsAgentPanelVisible => AgentPanelVisible;

    public bool IsReplaceInstruction => AgentPanelVisible;

    /// <summary>
    /// Page index, changed only by Next and Back: Back never goes below 0, and Next never goes past
    /// TotalPages - 1 because it closes instead.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFirstPage))]
    [NotifyPropertyChangedFor(nameof(IsLastPage))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(IsWelcomePage))]
    [NotifyPropertyChangedFor(nameof(IsDemoPage))]
    [NotifyPropertyChangedFor(nameof(IsFinishPage))]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(PrimaryActionText))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private int _currentPage;

    public bool IsPopupVisible => false;

    /// <summary>
    /// Text delivered by the agent's replace action, and a non-empty value unlocks Next on the demo
    /// page.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTranslationResult))]
    [NotifyPropertyChangedFor(nameof(CanGoNext))]
    [NotifyPropertyChangedFor(nameof(IsHintVisible))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private string? _translationResult;

    [ObservableProperty]
    private bool _isTranslating;

    /// <summary>
    /// The hint shows only while the agent panel is closed and no result has arrived yet.
    /// </summary>
    public bool IsHintVisible => !AgentPanelVisible && !HasTranslationResult;
    public bool IsFirstPage => CurrentPage == 0;
    public bool IsLastPage => CurrentPage == TotalPages - 1;
    public bool CanGoBack => CurrentPage > 0;
    public bool IsWelcomePage => CurrentPage == 0;
    public bool IsDemoPage => CurrentPage == 1;
    public bool IsFinishPage => CurrentPage == 2;
    public bool HasTranslationResult => !string.IsNullOrEmpty(TranslationResult);

    /// <summary>
    /// For example, on page 1 with TranslationResult null, CanGoNext is false and NextCommand is
    /// disabled, while pages 0 and 2 always allow Next.
    /// </summary>
    public bool CanGoNext => !IsDemoPage || HasTranslationResult;
    public string PrimaryActionText => IsLastPage
        ? UIStrings.Get("Onboarding_GetStarted")
        : UIStrings.Get("Onboarding_Next");

    public string TranslationShortcut => _shortcuts.TranslationHotkey;
    public string ScreenCaptureShortcut => _shortcuts.ScreenCaptureHotkey;

    /// <summary>
    /// The localized format's placeholder is filled with the current translation hotkey, and the
    /// text is re-raised when the hotkey or the culture changes.
    /// </summary>
    public string DemoTitle => string.Format(
        UIStrings.Get("Onboarding_Demo_Title"), TranslationShortcut);

    public string DemoSub => string.Format(
        UIStrings.Get("Onboarding_Demo_Sub"), TranslationShortcut);

    public string DemoHint => string.Format(
        UIStrings.Get("Onboarding_Demo_Hint"), TranslationShortcut);

    public OnboardingWindowViewModel(
        AgentWindowViewModel agentVm,
        ShortcutsSettingsViewModel shortcuts,
        AppLanguageViewModel appLanguage)
    {
        AgentVm = agentVm;
        _shortcuts = shortcuts;
        AppLanguage = appLanguage;

        // This subscription is removed in Dispose.
        _shortcuts.PropertyChanged += OnShortcutsChanged;

        AgentVm.ShowEditInCylania = false;

        // Replacing from the agent panel closes the panel and records the text as the demo result,
        // which enables Next, then leaves the replacement itself to whoever handles
        // ReplaceRequested.
        AgentVm.ReplaceOverride = async (text) =>
        {
            await Task.CompletedTask;
            AgentPanelVisible = false;
            TranslationResult = text;
            ReplaceRequested?.Invoke(this, text);
        };

        // Closing the panel leaves TranslationResult as it was, so the hint reappears only if no
        // result arrived before.
        AgentVm.CloseOverride = () =>
        {
            AgentPanelVisible = false;
        };
    }

    /// <summary>
    /// Only the two hotkey properties are forwarded, and other property changes on the shortcuts
    /// view model are ignored.
    /// </summary>
    private void OnShortcutsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShortcutsSettingsViewModel.TranslationHotkey))
        {
            OnPropertyChanged(nameof(TranslationShortcut));
            OnPropertyChanged(nameof(DemoTitle));
            OnPropertyChanged(nameof(DemoSub));
            OnPropertyChanged(nameof(DemoHint));
        }
        else if (e.PropertyName == nameof(ShortcutsSettingsViewModel.ScreenCaptureHotkey))
        {
            OnPropertyChanged(nameof(ScreenCaptureShortcut));
        }
    }

    public void Dispose()
    {
        // The guard makes repeated calls do nothing, so AgentVm is disposed once.
        if (_disposed) return;
        _disposed = true;
        _shortcuts.PropertyChanged -= OnShortcutsChanged;
        AgentVm.Dispose();
    }

    /// <summary>
    /// Re-raises every property built from localized strings so that bindings pick up the new
    /// language.
    /// </summary>
    protected override void OnCultureChanged()
    {
        OnPropertyChanged(nameof(PrimaryActionText));
        OnPropertyChanged(nameof(DemoTitle));
        OnPropertyChanged(nameof(DemoSub));
        OnPropertyChanged(nameof(DemoHint));
    }

    /// <summary>
    /// On the last page Next acts as Get started and raises CloseRequested instead of incrementing
    /// the page.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private void Next()
    {
        if (!IsLastPage)
            CurrentPage++;
        else
            GetStarted();
    }

    [RelayCommand]
    private void Back()
    {
        if (CanGoBack)
            CurrentPage--;
    }

    /// <summary>
    /// Skip closes from any page without needing a demo result.
    /// </summary>
    [RelayCommand]
    private void Skip() => GetStarted();

    /// <summary>
    /// The result comes back later through ReplaceOverride, not from this call.
    /// </summary>
    public void ShowPopupTranslation(string selectedText)
    {
        AgentPanelVisible = true;
        AgentVm.Open(selectedText);
    }

    [RelayCommand]
    private void GetStarted()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }
}
