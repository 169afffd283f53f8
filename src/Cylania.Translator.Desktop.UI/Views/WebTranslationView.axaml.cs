/*
 * Connects a WebTranslationViewModel to two native web views. View-model events navigate or reset
 * the panes, and the panes' navigation events report load start, failure, completion and blank
 * pages back to it. After each successful http(s) load, colour-scheme and scroll-listener scripts
 * are injected; when SyncScroll is on, each pane's scroll messages are parsed and applied to the
 * other pane. A left-pane load the view model did not ask for is handed back to it as a followed
 * link, and new-window requests from either pane are cancelled and routed to the view model.
 * _originalNavigationRequested and _lastOriginalUri tell these cases apart, and a reset clears
 * both.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Styling;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views.WebTranslation;

namespace Cylania.Translator.Desktop.UI.Views;

/// <summary>
/// Sites tab: the original page on the left, its translated copy on the right.
/// </summary>
public partial class WebTranslationView : UserControl
{
    /// <summary>Prefix of the messages posted by scroll-listener.js.</summary>
    private const string ScrollMessagePrefix = "__lingvScroll:";

    /// <summary>
    /// Both panes are emptied with this page on reset; IsWebUri rejects it, so its load events are
    /// ignored.
    /// </summary>
    private static readonly Uri BlankUri = new("about:blank");

    private WebTranslationViewModel? _viewModel;

    /// <summary>True while a navigation of the left pane asked for by the view model is under way.</summary>
    private bool _originalNavigationRequested;

    /// <summary>The last page the left pane finished loading.</summary>
    private Uri? _lastOriginalUri;

    public WebTranslationView()
    {
        // Must run before the subscriptions below, which use the web view fields it fills in.
        InitializeComponent();

        OriginalWebView.NavigationStarted += OnOriginalNavigationStarted;
        OriginalWebView.NavigationCompleted += OnOriginalNavigationCompleted;
        OriginalWebView.NewWindowRequested += OnNewWindowRequested;
        OriginalWebView.WebMessageReceived += OnOriginalWebMessageReceived;

        TranslatedWebView.NavigationCompleted += OnTranslatedNavigationCompleted;
        TranslatedWebView.NewWindowRequested += OnNewWindowRequested;
        TranslatedWebView.WebMessageReceived += OnTranslatedWebMessageReceived;

        // A theme change pushes the new colour scheme into the pages already loaded in both panes.
        ActualThemeVariantChanged += OnActualThemeVariantChanged;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Handlers are removed from the previous view model first, so a replaced DataContext stops
        // driving these panes and nothing is subscribed twice.
        if (_viewModel is not null)
        {
            _viewModel.OriginalNavigationRequested -= OnOriginalNavigationRequested;
            _viewModel.TranslatedNavigationRequested -= OnTranslatedNavigationRequested;
            _viewModel.ResetRequested -= OnResetRequested;
        }

        _viewModel = DataContext as WebTranslationViewModel;

        if (_viewModel is not null)
        {
            _viewModel.OriginalNavigationRequested += OnOriginalNavigationRequested;
            _viewModel.TranslatedNavigationRequested += OnTranslatedNavigationRequested;
            _viewModel.ResetRequested += OnResetRequested;
        }
    }

    // ---- View model → web views ----

    private void OnOriginalNavigationRequested(Uri uri)
    {
        // Set before Navigate, so the completion handler treats this load as requested and does
        // not send it back for translation.
        _originalNavigationRequested = true;
        OriginalWebView.Navigate(uri);
    }

    private void OnTranslatedNavigationRequested(Uri uri)
    {
        TranslatedWebView.Navigate(uri);
    }

    private void OnResetRequested()
    {
        _originalNavigationRequested = false;
        // Forgets the previous page, so a later load of the same address is not taken for a
        // repeat.
        _lastOriginalUri = null;
        OriginalWebView.Navigate(BlankUri);
        TranslatedWebView.Navigate(BlankUri);
    }

    // ---- Left pane ----

    private void OnOriginalNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        // Events with no view model, and any navigation that is not absolute http or https such as
        // about:blank, are ignored.
        if (_viewModel is null || !IsWebUri(e.Request))
        {
            return;
        }

        _viewModel.NotifyOriginalPageLoadStarted();
    }

    private void OnOriginalNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        if (_viewModel is null || e.Request is not { } uri || !IsWebUri(uri))
        {
            return;
        }

        // Read and cleared on every http(s) completion, successful or not, so one request covers
        // exactly one load.
        bool requestedByViewModel = _originalNavigationRequested;
        _originalNavigationRequested = false;

        // On failure no scripts are injected and _lastOriginalUri keeps the last good page.
        if (!e.IsSuccess)
        {
            _viewModel.NotifyOriginalPageLoadFailed();
            return;
        }

        _viewModel.NotifyOriginalPageLoadCompleted();
        InjectPageScripts(OriginalWebView);

        Uri? previousUri = _lastOriginalUri;
        _lastOriginalUri = uri;

        // The user followed a link inside the original page: translate the new page too.
        if (!requestedByViewModel && uri != previousUri)
        {
            // Trace: the view model opens A, so the flag is set and A is stored with no callback.
            // A click to B then finds the flag clear and B different from A, so B is passed on. A
            // reload of B matches the previous page and is ignored.
            _ = _viewModel.OnOriginalPageNavigatedAsync(uri);
        }
    }

    private void OnOriginalWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        TrySyncScroll(e.Body, TranslatedWebView);
    }

    // ---- Right pane ----

    private void OnTranslatedNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        if (_viewModel is null || !IsWebUri(e.Request))
        {
            return;
        }

        // The view model hears of success or failure before any scripts run.
        _viewModel.NotifyTranslatedPageLoadCompleted(e.IsSuccess);

        if (e.IsSuccess)
        {
            InjectPageScripts(TranslatedWebView);
            // The translated pane also gets the cookie-domain shim and the blank probe; the probe
            // answers with a web message starting with BlankProbePrefix.
            _ = RunScriptAsync(TranslatedWebView, WebTranslationScripts.CookieDomainShim);
            _ = RunScriptAsync(TranslatedWebView, WebTranslationScripts.BlankProbe);
        }
    }

    private void OnTranslatedWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        // A blank-probe answer is used up here and never read as a scroll position.
        if (e.Body is { } body && body.StartsWith(WebTranslationScripts.BlankProbePrefix, StringComparison.Ordinal))
        {
            _viewModel?.NotifyTranslatedPageBlank();
            return;
        }

        TrySyncScroll(e.Body, OriginalWebView);
    }

    // ---- Both panes ----

    /// <summary>A link asked for a new window: open it here as a new original page instead.</summary>
    private void OnNewWindowRequested(object? sender, WebViewNewWindowRequestedEventArgs e)
    {
        // Marked handled for every request, so no separate window opens even for a non-web
        // address, which is then dropped.
        e.Handled = true;

        if (_viewModel is not null && e.Request is { } uri && IsWebUri(uri))
        {
            _ = _viewModel.OnLinkActivatedAsync(uri);
        }
    }

    private void OnActualThemeVariantChanged(object? sender, EventArgs e)
    {
        string script = WebTranslationScripts.ColorScheme(CurrentColorScheme());
        _ = RunScriptAsync(OriginalWebView, script);
        _ = RunScriptAsync(TranslatedWebView, script);
    }

    private void InjectPageScripts(NativeWebView webView)
    {
        _ = RunScriptAsync(webView, WebTranslationScripts.ColorScheme(CurrentColorScheme()));
        _ = RunScriptAsync(webView, WebTranslationScripts.ScrollListener);
    }

    private void TrySyncScroll(string? body, NativeWebView otherWebView)
    {
        // Expects the prefix followed by an invariant-culture number. "__lingvScroll:0.25" gives
        // 0.25, and 1.3 is clamped to 1. Messages with another prefix or an unparsable number, and
        // all messages while SyncScroll is off, are ignored.
        if (_viewModel is not { SyncScroll: true }
            || body is null
            || !body.StartsWith(ScrollMessagePrefix, StringComparison.Ordinal)
            || !double.TryParse(
                body.AsSpan(ScrollMessagePrefix.Length),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double fraction))
        {
            return;
        }

        _ = RunScriptAsync(otherWebView, WebTranslationScripts.ApplyScroll(Math.Clamp(fraction, 0, 1)));
    }

    /// <summary>
    /// Every theme variant other than Dark maps to "light".
    /// </summary>
    private string CurrentColorScheme() => ActualThemeVariant == ThemeVariant.Dark ? "dark" : "light";

    private static bool IsWebUri(Uri? uri) =>
        uri is { IsAbsoluteUri: true }
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static async Task RunScriptAsync(NativeWebView webView, string script)
    {
        try
        {
            // Callers discard this task, so every exception is caught here and none goes
            // unobserved.
            await webView.InvokeScript(script);
        }
        catch (Exception)
        {
            // The page went away or the web view is not ready; the scripts are best effort.
        }
    }
}
