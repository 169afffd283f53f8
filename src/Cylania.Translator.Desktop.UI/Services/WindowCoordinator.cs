/*
 * Opens, hides and restores the app's top-level windows, keyed by view model type so that each
 * type has at most one tracked window. A WindowViewModelMap filled with Add calls gives the window
 * type for each view model. The coordinator resolves that window from the service provider and
 * records it, then drops it and disposes its view model when it closes. Hiding all windows
 * remembers which ones were visible, so restoring brings back just those, main window first. The
 * hide, unhide and restore methods move themselves onto the UI thread when called from another
 * thread.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Threading;
using Cylania.Translator.Desktop.UI.Services.Abstractions;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Cylania.Translator.Desktop.UI.Services;

/// <summary>
/// Maps each top-level ViewModel to its window and resolves the PAIR TOGETHER. Adding a window
/// is one <c>Add&lt;TViewModel, TWindow&gt;()</c> entry here — never an edit to
/// <c>WindowCoordinator</c> itself (Open/Closed Principle).
/// </summary>
public sealed class WindowViewModelMap
{
    /// <summary>
    /// Maps view model type to window type. Add throws ArgumentException when the same view model
    /// type is added twice.
    /// </summary>
    private readonly Dictionary<Type, Type> _map = [];

    public WindowViewModelMap Add<TViewModel, TWindow>()
        where TViewModel : ViewModelBase
        where TWindow : Window
    {
        _map.Add(typeof(TViewModel), typeof(TWindow));
        return this;
    }

    /// <summary>
    /// Returns null for an unmapped view model type, which ShowWindow turns into an
    /// InvalidOperationException.
    /// </summary>
    public Type? Resolve(Type viewModelType) => _map.GetValueOrDefault(viewModelType);

    public IReadOnlyDictionary<Type, Type> Entries => _map;
}

[ExcludeFromCodeCoverage]
internal sealed class WindowCoordinator : IWindowCoordinator
{
    private readonly IServiceProvider _services;
    private readonly WindowViewModelMap _windowMap;
    private readonly ILogger<WindowCoordinator> _logger;
    /// <summary>
    /// Holds one window per view model type. Each window's Closed handler removes its entry.
    /// </summary>
    private readonly Dictionary<Type, Window> _openWindows = new();
    /// <summary>
    /// Windows that HideAllCore hid because they were visible. The list is kept until the next
    /// restore or hide-all.
    /// </summary>
    private readonly List<Window> _hiddenForCapture = [];

    public WindowCoordinator(
        IServiceProvider services,
        WindowViewModelMap windowMap,
        ILogger<WindowCoordinator> logger)
    {
        _services = services;
        _windowMap = windowMap;
        _logger = logger;
    }

    public void ShowWindow<TViewModel>(Action<TViewModel>? configure = null)
        where TViewModel : ViewModelBase
    {
        Type vmType = typeof(TViewModel);

        // If a window of this VM type is already open, just bring it forward.
        if (_openWindows.TryGetValue(vmType, out Window? existing))
        {
            // configure also runs on the view model of an already open window, so repeated
            // ShowWindow calls can push new state into it.
            if (existing.DataContext is TViewModel vm && configure is not null)
            {
                configure(vm);
            }

            if (!existing.IsVisible)
            {
                existing.Show();
            }

            existing.Activate();
            return;
        }

        Type windowType = _windowMap.Resolve(vmType)
            ?? throw new InvalidOperationException(
                $"No window mapped for ViewModel '{vmType.Name}'. Add the pair to the WindowViewModelMap in DesktopUiServiceRegistration.");

        // The window is expected to come from the container with its DataContext already set.
        // configure runs only when that DataContext is a TViewModel.
        Window window = (Window)_services.GetRequiredService(windowType);

        if (window.DataContext is TViewModel newVm && configure is not null)
        {
            configure(newVm);
        }

        // On close the entry is dropped, so the next ShowWindow builds a fresh window, and a
        // disposable view model is disposed along with it.
        window.Closed += (_, _) =>
        {
            _openWindows.Remove(vmType);

            if (window.DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        };

        _openWindows[vmType] = window;

        // The agent window is shown without an owner; every other window is owned by
        // the main window while the main window is open.
        if (window is not AgentWindow
            && _openWindows.TryGetValue(typeof(MainWindowViewModel), out Window? mainWindow))
        {
            window.Show(mainWindow);
        }
        else
        {
            window.Show();
        }
    }

    public void CloseWindow<TViewModel>() where TViewModel : ViewModelBase
    {
        if (_openWindows.TryGetValue(typeof(TViewModel), out Window? window))
        {
            window.Close();
        }
    }

    public void RegisterExistingWindow<TViewModel>(Window window) where TViewModel : ViewModelBase
    {
        Type vmType = typeof(TViewModel);
        // A window already registered for this view model type is kept. The new window is ignored
        // and gets no Closed handler.
        if (_openWindows.ContainsKey(vmType))
        {
            return;
        }

        _openWindows[vmType] = window;
        window.Closed += (_, _) =>
        {
            _openWindows.Remove(vmType);
            if (window.DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        };
    }

    public void HideWindow<TViewModel>() where TViewModel : ViewModelBase
    {
        // The open-window map is the UI thread's: look the window up there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(HideWindow<TViewModel>);
            return;
        }

        if (!_openWindows.TryGetValue(typeof(TViewModel), out Window? window))
        {
            return;
        }

        window.Hide();
    }

    public void UnhideWindow<TViewModel>() where TViewModel : ViewModelBase
    {
        // The open-window map is the UI thread's: look the window up there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(UnhideWindow<TViewModel>);
            return;
        }

        if (!_openWindows.TryGetValue(typeof(TViewModel), out Window? window))
        {
            return;
        }

        window.Show();
    }

    public void HideAllWindows()
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            HideAllCore();
        }
        else
        {
            Dispatcher.UIThread.Post(HideAllCore);
        }
    }

    private void HideAllCore()
    {
        // Clearing first means a second hide-all without a restore forgets the earlier set.
        // Windows that were already hidden are not recorded, because they are not visible.
        _hiddenForCapture.Clear();
        foreach (Window window in _openWindows.Values.ToList())
        {
            if (window.IsVisible)
            {
                _hiddenForCapture.Add(window);
                window.Hide();
            }
        }
    }

    public void RestoreHiddenWindows()
    {
        void Restore()
        {
            // When no main window is registered, mainWindow is null and no entry matches it, so
            // the stable sort keeps the hidden windows in their original order.
            _openWindows.TryGetValue(typeof(MainWindowViewModel), out Window? mainWindow);
            // The main window comes back first, then the other hidden windows.
            foreach (Window window in _hiddenForCapture.OrderByDescending(w => w == mainWindow))
            {
                try
                {
                    window.Show();
                }
                catch (Exception ex)
                {
                    // If the window was closed while hidden, Show throws — nothing to restore.
                    _logger.LogDebug(ex, "Window was closed while hidden; skipping restore.");
                }
            }
            _hiddenForCapture.Clear();
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            Restore();
        }
        else
        {
            Dispatcher.UIThread.Post(Restore);
        }
    }
}
