using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Translation;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// View model for the Web Translation page.
/// </summary>
public sealed partial class WebTranslationViewModel : ViewModelBase, IDisposable
{
    private readonly IWebPageTranslator _webPageTranslator;
    private readonly WorkspaceStateStore _workspaceState;
    private Uri? _currentOriginalUri;
    private int _translationGeneration;

    public WebTranslationViewModel(
        IWebPageTranslator webPageTranslator,
        WorkspaceStateStore workspaceState)
    {
        _webPageTranslator = webPageTranslator;
        _workspaceState = workspaceState;
        _workspaceState.PairChanged += OnLanguagePairChanged;
    }

    public void Dispose()
    {
        // Detaches from the store so it does not keep this view model alive or re-translate after
        // disposal.
        _workspaceState.PairChanged -= OnLanguagePairChanged;
    }

    /// <summary>
    /// Event invoked when the left web view should navigate to an original URL.
    /// </summary>
    public event Action<Uri>? OriginalNavigationRequested;

    /// <summary>
    /// Event invoked when the right web view should navigate to a translated URL.
    /// </summary>
    public event Action<Uri>? TranslatedNavigationRequested;

    /// <summary>
    /// Event invoked when all web views should reset.
    /// </summary>
    public event Action? ResetRequested;

    [ObservableProperty]
    public partial string UrlInput { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; set; }

    /// <summary>
    /// Gets a value indicating whether the view model is showing an error message.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsTranslatedWebViewVisible))]
    [NotifyCanExecuteChangedFor(nameof(NavigateCommand))]
    public partial bool IsTranslating { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsTranslatedWebViewVisible))]
    public partial bool IsTranslatedPageLoading { get; set; }

    [ObservableProperty]
    public partial bool IsOriginalPageLoading { get; set; }

    [ObservableProperty]
    public partial bool HasOriginalPageError { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTranslatedWebViewVisible))]
    public partial bool HasTranslatedPageError { get; set; }

    [ObservableProperty]
    public partial string? TranslatedPaneMessage { get; set; }

    /// <summary>
    /// Gets a value indicating whether a translation or page load is in progress.
    /// </summary>
    public bool IsBusy => IsTranslating || IsTranslatedPageLoading;

    /// <summary>
    /// Gets a value indicating whether the translated page web view should be shown.
    /// </summary>
    public bool IsTranslatedWebViewVisible => !IsBusy && !HasTranslatedPageError;

    [ObservableProperty]
    public partial bool HasNavigated { get; set; }

    [ObservableProperty]
    public partial bool SyncScroll { get; set; } = true;

    [RelayCommand(CanExecute = nameof(CanNavigate))]
    private Task NavigateAsync(CancellationToken ct)
    {
        var input = UrlInput.Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            return Task.CompletedTask;
        }

        // Default to HTTPS if no scheme is provided
        if (!input.Contains("://", StringComparison.Ordinal))
        {
            input = "https://" + input;
        }

        // Only absolute http and https URLs are accepted; other schemes get the invalid-URL
        // message.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            ErrorMessage = UIStrings.Get("VM_Web_InvalidUrl");
            return Task.CompletedTask;
        }

        return TranslateUriAsync(uri, navigateOriginal: true, ct);
    }

    /// <summary>
    /// Navigation stays disabled while a translation runs; IsTranslating notifies this command when
    /// it changes.
    /// </summary>
    private bool CanNavigate() => !IsTranslating;

    [RelayCommand]
    private void Clear()
    {
        // Bumping the generation makes any in-flight translation discard its result instead of
        // repopulating the cleared page.
        _translationGeneration++;
        _currentOriginalUri = null;
        UrlInput = string.Empty;
        ErrorMessage = null;
        HasNavigated = false;
        IsTranslating = false;
        IsTranslatedPageLoading = false;
        IsOriginalPageLoading = false;
        HasOriginalPageError = false;
        HasTranslatedPageError = false;
        TranslatedPaneMessage = null;
        ResetRequested?.Invoke();
    }

    /// <summary>
    /// Handled when the original page finishes navigating to a new URL (e.g., via in-page links).
    /// </summary>
    public Task OnOriginalPageNavigatedAsync(Uri newUri, CancellationToken ct = default)
    {
        UrlInput = newUri.AbsoluteUri;
        // The left pane is already on this URL, so only the translation is refreshed.
        return TranslateUriAsync(newUri, navigateOriginal: false, ct);
    }

    /// <summary>
    /// Handled when the right web view requests a native link activation.
    /// </summary>
    public Task OnLinkActivatedAsync(Uri originalUri, CancellationToken ct = default)
    {
        UrlInput = originalUri.AbsoluteUri;
        return TranslateUriAsync(originalUri, navigateOriginal: true, ct);
    }

    /// <summary>
    /// Marks the original (left) pane as loading after navigation starts.
    /// </summary>
    public void NotifyOriginalPageLoadStarted()
    {
        IsOriginalPageLoading = true;
        HasOriginalPageError = false;
    }

    /// <summary>
    /// Clears the original (left) pane loading overlay after navigation completes.
    /// </summary>
    public void NotifyOriginalPageLoadCompleted()
    {
        IsOriginalPageLoading = false;
        HasOriginalPageError = false;
    }

    /// <summary>
    /// Shows retry UI when the original page fails to load.
    /// </summary>
    public void NotifyOriginalPageLoadFailed()
    {
        IsOriginalPageLoading = false;
        HasOriginalPageError = true;
    }

    /// <summary>
    /// Clears the translated pane loading state when a load of the translated page finishes.
    /// </summary>
    public void NotifyTranslatedPageLoadCompleted(bool isSuccess = true)
    {
        // Load events that arrive while a translation is still running are ignored, so they cannot
        // hide the loading state of the pending run.
        if (IsTranslating)
        {
            return;
        }

        IsTranslatedPageLoading = false;

        if (!isSuccess)
        {
            ShowTranslatedPaneError(UIStrings.Get("VM_Web_TranslateFailed"));
        }
    }

    /// <summary>
    /// Shows a friendly state when the translated document is blank or empty.
    /// </summary>
    public void NotifyTranslatedPageBlank()
    {
        // A blank document seen mid-translation or mid-load is not treated as an empty result.
        if (IsTranslating || IsTranslatedPageLoading)
        {
            return;
        }

        ShowTranslatedPaneError(UIStrings.Get("VM_Web_TranslatedEmpty"));
    }

    private void ShowTranslatedPaneError(string message)
    {
        TranslatedPaneMessage = message;
        HasTranslatedPageError = true;
    }

    private async Task TranslateUriAsync(Uri uri, bool navigateOriginal, CancellationToken ct)
    {
        // Each run takes a new generation number so that results from older runs are dropped.
        // Example: navigating to A takes generation 1, then B takes 2; when A's call returns, 1 !=
        // 2 and its result is ignored.
        var generation = ++_translationGeneration;
        _currentOriginalUri = uri;
        ErrorMessage = null;
        HasNavigated = true;
        IsTranslating = true;
        HasTranslatedPageError = false;
        TranslatedPaneMessage = null;
        IsTranslatedPageLoading = true;

        if (navigateOriginal)
        {
            // The left pane starts loading the original page before the translation is awaited.
            OriginalNavigationRequested?.Invoke(uri);
        }

        try
        {
            // The language pair is read when the run starts, so a pair change triggers a new run
            // instead.
            var source = _workspaceState.CurrentPair.Source.Code;
            var target = _workspaceState.CurrentPair.Target.Code;

            // Resumes on the captured context because the code after this sets bound properties
            // and raises view events.
            var translatedUri = await _webPageTranslator.TranslateAsync(uri, source, target, ct).ConfigureAwait(true);

            // Another run or Clear may have started while awaiting; only the latest generation may
            // update state or navigate the right pane.
            if (generation != _translationGeneration)
            {
                return;
            }

            if (translatedUri is null)
            {
                ErrorMessage = UIStrings.Get("VM_Web_TranslateFailed");
                IsTranslatedPageLoading = false;
                ShowTranslatedPaneError(UIStrings.Get("VM_Web_TranslateFailed"));
                return;
            }

            // IsTranslatedPageLoading stays true here; NotifyTranslatedPageLoadCompleted clears it
            // once the right pane has loaded.
            TranslatedNavigationRequested?.Invoke(translatedUri);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (generation == _translationGeneration)
            {
                IsTranslatedPageLoading = false;
            }
        }
        catch (Exception ex)
        {
            if (generation == _translationGeneration)
            {
                ErrorMessage = string.Format(UIStrings.Get("VM_Web_TranslationError"), ex.Message);
                IsTranslatedPageLoading = false;
                ShowTranslatedPaneError(UIStrings.Get("VM_Web_TranslateFailed"));
            }
        }
        finally
        {
            // Only the current run clears IsTranslating; a newer run already owns the flag and
            // clears it itself.
            if (generation == _translationGeneration)
            {
                IsTranslating = false;
            }
        }
    }

    private void OnLanguagePairChanged(object? sender, LanguagePair e)
    {
        if (_currentOriginalUri is not null)
        {
            // Not awaited and not cancellable; a later navigation still wins through the
            // generation check.
            _ = TranslateUriAsync(_currentOriginalUri, navigateOriginal: false, CancellationToken.None);
        }
    }
}
