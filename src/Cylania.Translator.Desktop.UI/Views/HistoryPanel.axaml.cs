/*
 * Keeps the history list scrolled to the top when a new entry is added at its head. It follows the
 * current view model through DataContext changes, moving its collection subscription along, and
 * reacts only to additions at index 0.
 */
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Cylania.Translator.Desktop.UI.Services;
using Cylania.Translator.Desktop.UI.ViewModels;
using Cylania.Translator.Desktop.UI.Localization;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class HistoryPanel : UserControl
{
    private HistoryPanelViewModel? _viewModel;

    public HistoryPanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching from the old view model first stops a replaced context from still triggering
        // scrolls.
        if (_viewModel != null) _viewModel.Entries.CollectionChanged -= OnEntriesChanged;
        _viewModel = DataContext as HistoryPanelViewModel;
        if (_viewModel != null) _viewModel.Entries.CollectionChanged += OnEntriesChanged;
    }

    //Entries are inserted at index 0, so always show the newest.
    private void OnEntriesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action != NotifyCollectionChangedAction.Add || e.NewStartingIndex != 0) return;
        // Posting defers the scroll to a later UI-thread pass instead of running it inside the
        // change notification.
        Dispatcher.UIThread.Post(() => EntriesScrollViewer.ScrollToHome());
    }
}
