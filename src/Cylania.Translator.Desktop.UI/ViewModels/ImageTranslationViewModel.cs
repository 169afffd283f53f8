using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Cylania.Translator.Application.Contracts.Capabilities;
using Cylania.Translator.Application.Contracts.Platform;
using Cylania.Translator.Application.State;
using Cylania.Translator.Domain.Capabilities;
using Cylania.Translator.Domain.Enums;
using Cylania.Translator.Desktop.UI.Localization.Resources;
using Cylania.Translator.Desktop.UI.Services.Abstractions;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>
/// View-model behind the Images tool panel: lets the user pick
/// image files via the OS file dialog, drop image files onto the panel,
/// or capture a screen region, then routes them through
/// <see cref="IOcrService"/> to extract text. The recognised text is
/// forwarded to the host via <see cref="TextRecognized"/> so the workspace
/// can drop it into the input.
/// </summary>
public sealed partial class ImageTranslationViewModel : ViewModelBase, IDisposable
{
    private readonly IOcrService _ocrService;
    private readonly IScreenCaptureOverlayService _screenCaptureOverlay;
    private readonly IWindowCoordinator _windowCoordinator;
    private readonly IFilePickerService _filePicker;
    private readonly IDialogService _dialogService;
    private readonly WorkspaceStateStore _workspaceState;
    private readonly ICapabilityService _capabilities;
    private readonly ILogger<ImageTranslationViewModel> _logger;

    /// <summary>
    /// File extensions the user can drop or browse to. Kept lowercase so
    /// case-mismatched filesystems don't punt valid drops.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedExtensions =
    [
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff",
    ];

    /// <summary>
    /// Display form of SupportedExtensions: ".jpg" becomes "JPG", giving "JPG, JPEG, PNG, BMP, GIF,
    /// TIF, TIFF".
    /// </summary>
    private static readonly string SupportedFormatsHint =
        string.Join(", ", SupportedExtensions
            .Select(e => e.TrimStart('.'))
            .Select(e => e.ToUpperInvariant()));

    public ImageTranslationViewModel(
        IOcrService ocrService,
        IScreenCaptureOverlayService screenCaptureOverlay,
        IWindowCoordinator windowCoordinator,
        IFilePickerService filePicker,
        IDialogService dialogService,
        WorkspaceStateStore workspaceState,
        ICapabilityService capabilities,
        ILogger<ImageTranslationViewModel> logger)
    {
        _ocrService = ocrService;
        _screenCaptureOverlay = screenCaptureOverlay;
        _windowCoordinator = windowCoordinator;
        _filePicker = filePicker;
        _dialogService = dialogService;
        _workspaceState = workspaceState;
        _capabilities = capabilities;
        _logger = logger;

        // Re-render the "OCR not supported on this platform" notice the
        // moment the platform's capability snapshot changes.
        _capabilities.SnapshotChanged += OnSnapshotChanged;
    }

    /// <summary>
    /// Detaches from the capability service. Otherwise its event would keep this view-model
    /// reachable.
    /// </summary>
    public void Dispose()
    {
        _capabilities.SnapshotChanged -= OnSnapshotChanged;
    }

    [ObservableProperty]
    private bool _isProcessing;

    /// <summary>
    /// Top-level error captured for the most recent OCR pass. Surfaced
    /// in the panel banner; cleared at the start of each new recognition
    /// so the panel doesn't carry forward a stale "couldn't read" message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    /// <summary>
    /// An empty string counts as no error, the same as null.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// Human-readable list of accepted file extensions for the placeholder
    /// cards / status text in the panel.
    /// </summary>
    public string FormatsHint => SupportedFormatsHint;

    /// <summary>
    /// True when the active platform exposes a usable OCR service. Drives
    /// the "not supported on this device" notice in the panel and
    /// disables the pick / capture buttons + drop target. Re-raised from
    /// the snapshot change handler so the UI flips as soon as it changes.
    /// </summary>
    public bool IsOcrSupported => _capabilities.GetFeatureAvailability(FeatureKind.ImageTranslation).IsAvailable;

    /// <summary>
    /// Only re-raises the notification. IsOcrSupported reads the capability service fresh on each
    /// access.
    /// </summary>
    private void OnSnapshotChanged(object? sender, CapabilitySnapshot e)
    {
        OnPropertyChanged(nameof(IsOcrSupported));
    }

    /// <summary>
    /// Raised once per recognition pass that produced non-empty text. The
    /// host (workspace) subscribes and forwards the text into the source
    /// text box the same way clipboard paste lands.
    /// </summary>
    public event EventHandler<string>? TextRecognized;

    /// <summary>
    /// Runs the support check, then the language-pack check, then the picker. A cancelled or empty
    /// pick returns without touching the error banner.
    /// </summary>
    [RelayCommand]
    private async Task AddImagesAsync(CancellationToken ct)
    {
        // Defensive gate: the command may be invoked even when the panel's
        // buttons are disabled.
        if (!_ocrService.IsSupported)
            return;

        // Gate the pick on an installed OCR language pack so the user is
        // told what to install before the picker opens.
        var ocrLanguage = _workspaceState.CurrentPair.Source.Code.Replace('_', '-');
        // Underscores in the workspace code become hyphens for the OCR service, e.g. "en_GB"
        // becomes "en-GB".
        try
        {
            _ocrService.EnsureLanguageAvailable(ocrLanguage);
        }
        catch (LanguagePackNotFoundException ex)
        {
            await _dialogService.ShowLanguagePackMissingAsync(ex.FeatureName, ex.Message, ex.SettingsUri);
            return;
        }

        var paths = await _filePicker.PickSourceFilesAsync(SupportedExtensions, ct);
        if (paths.Count == 0)
            return;

        await ProcessFilesAsync(paths, ct);
    }

    /// <summary>
    /// Once the main window is hidden, every exit path unhides it: overlay cancel, overlay failure,
    /// a too-small selection, and the finally block after recognition.
    /// </summary>
    [RelayCommand]
    private async Task CaptureScreenAsync(CancellationToken ct)
    {
        if (!_ocrService.IsSupported)
            return;

        // Language-pack gate stays clear of the overlay / window-hide work
        // so the user doesn't watch the surface hide only to be told the
        // OCR pack isn't installed.
        var languageHint = _workspaceState.CurrentPair.Source.Code.Replace('_', '-');
        try
        {
            _ocrService.EnsureLanguageAvailable(languageHint);
        }
        catch (LanguagePackNotFoundException ex)
        {
            await _dialogService.ShowLanguagePackMissingAsync(ex.FeatureName, ex.Message, ex.SettingsUri);
            return;
        }

        // Hide the main window first so it isn't captured underneath the
        // overlay.
        _windowCoordinator.HideWindow<MainWindowViewModel>();

        PixelRect? selection;
        try
        {
            selection = await _screenCaptureOverlay.SelectRegionAsync(ct);
        }
        catch (OperationCanceledException)
        {
            _windowCoordinator.UnhideWindow<MainWindowViewModel>();
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Screen-capture overlay failed.");
            _windowCoordinator.UnhideWindow<MainWindowViewModel>();
            return;
        }

        // No selection, or one under 4 pixels wide or high, is dropped without running OCR.
        if (selection is not { } rect || rect.Width < 4 || rect.Height < 4)
        {
            _windowCoordinator.UnhideWindow<MainWindowViewModel>();
            return;
        }

        var region = new ScreenRegion(rect.X, rect.Y, rect.Width, rect.Height);

        // The banner is cleared only once a usable region exists, so backing out of the overlay
        // keeps the previous message.
        IsProcessing = true;
        ErrorMessage = null;
        try
        {
            // Give the window manager a moment to finish hiding the window
            // before the region is captured.
            await Task.Delay(150, ct);

            // Whitespace-only results raise nothing and set no error, unlike the file path.
            var text = await _ocrService.RecognizeRegionAsync(region, languageHint, ct);
            if (!string.IsNullOrWhiteSpace(text))
                TextRecognized?.Invoke(this, text);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the user — silent return so the panel doesn't
            // flash a failure banner for a deliberate gesture.
        }
        catch (LanguagePackNotFoundException ex)
        {
            // Unhidden before the dialog so the main window is visible when the dialog appears.
            _windowCoordinator.UnhideWindow<MainWindowViewModel>();
            await _dialogService.ShowLanguagePackMissingAsync(ex.FeatureName, ex.Message, ex.SettingsUri);
            return;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsProcessing = false;
            _windowCoordinator.UnhideWindow<MainWindowViewModel>();
        }
    }

    /// <summary>
    /// Drag-and-drop entry point invoked by the panel's drop handler.
    /// Keeps only files with a supported extension.
    /// </summary>
    public void AddDroppedImages(IEnumerable<string> filePaths)
    {
        // The extension match ignores case, so "SCAN.PNG" is kept. Paths without an extension are
        // dropped.
        var filtered = filePaths
            .Where(p => SupportedExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (filtered.Count == 0)
        {
            // Only shown when the drop has no supported file at all. Mixed drops process the
            // supported files without a message.
            ErrorMessage = string.Format(UIStrings.Get("VM_Image_UnsupportedFormat"), SupportedFormatsHint);
            return;
        }

        // Fire and forget — the drop handler doesn't wait for recognition.
        _ = ProcessFilesAsync(filtered, CancellationToken.None);
    }

    /// <summary>
    /// Recognises the files in order and raises TextRecognized once with the joined text. Any
    /// failure aborts the batch and discards the text already read from earlier files.
    /// </summary>
    private async Task ProcessFilesAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        // Symmetric gate with AddImagesAsync — protects the drag-drop
        // entry point (AddDroppedImages).
        if (!_ocrService.IsSupported)
            return;

        ErrorMessage = null;
        IsProcessing = true;

        // Example: files yielding "A", "  " and "B" give "A", a newline, then "B". Blank results
        // add no empty lines.
        var allText = new StringBuilder();
        try
        {
            // The service handles one file at a time; for multiple files
            // the results are joined.
            var languageHint = _workspaceState.CurrentPair.Source.Code.Replace('_', '-');
            foreach (var path in paths)
            {
                // Checked before each file, so a cancellation between files starts no further
                // recognition.
                ct.ThrowIfCancellationRequested();
                var recognized = await _ocrService.RecognizeImageFileAsync(path, languageHint, ct);
                if (!string.IsNullOrWhiteSpace(recognized))
                {
                    if (allText.Length > 0) allText.AppendLine();
                    allText.Append(recognized);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Navigation away mid-recognition — just stop. The user has moved
            // on, so flashing an error banner here would be noise.
            return;
        }
        catch (LanguagePackNotFoundException ex)
        {
            IsProcessing = false;
            await _dialogService.ShowLanguagePackMissingAsync(ex.FeatureName, ex.Message, ex.SettingsUri);
            return;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            IsProcessing = false;
            return;
        }
        finally
        {
            // Also runs after every catch, so IsProcessing is reset even on the cancellation
            // return.
            IsProcessing = false;
        }

        var result = allText.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(result))
        {
            TextRecognized?.Invoke(this, result);
        }
        else
        {
            // Reached when every file gave empty or whitespace text, or when the path list was
            // empty.
            ErrorMessage = UIStrings.Get("VM_Image_NoTextRecognised");
        }
    }
}
