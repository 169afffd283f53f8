/*
 * Lets the user drop files onto this view to queue them in the file-translation view model. The
 * constructor enables dropping, hooks drag-over and drop on the whole control, and hooks
 * drag-leave on the "DropZone" border. While a drag carries files, that border gets the "dragOver"
 * class, and leaving or dropping removes it. On drop, only items with a local path reach
 * AddDroppedFiles.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class FileTranslationView : UserControl
{
    private Border? _dropZone;

    public FileTranslationView()
    {
        InitializeComponent();
        DragDrop.SetAllowDrop(this, true);
        // Direct plus Bubble routing makes the handler fire for drags over the control itself and
        // over any child inside it.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // If no "DropZone" control exists, the field stays null and every highlight call below is
        // skipped.
        _dropZone = this.FindControl<Border>("DropZone");
        if (_dropZone is not null)
        {
            _dropZone.AddHandler(DragDrop.DragLeaveEvent, OnDropZoneLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer.Contains(DataFormat.File))
        {
            e.DragEffects = DragDropEffects.Copy;
            _dropZone?.Classes.Add("dragOver");
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
            _dropZone?.Classes.Remove("dragOver");
        }

        e.Handled = true;
    }

    private void OnDropZoneLeave(object? sender, DragEventArgs e)
    {
        _dropZone?.Classes.Remove("dragOver");
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        _dropZone?.Classes.Remove("dragOver");
        if (DataContext is not FileTranslationViewModel vm)
            return;

        if (!e.DataTransfer.Contains(DataFormat.File))
            return;

        var files = e.DataTransfer.TryGetFiles();
        if (files is null)
            return;

        // TryGetLocalPath returns null for items without a local file path, and those are left
        // out.
        var paths = files
            .Select(f => f.TryGetLocalPath())
            .Where(p => p is not null)
            .Cast<string>()
            .ToList();

        if (paths.Count > 0)
        {
            vm.AddDroppedFiles(paths);
        }

        // Marked handled even when no path was usable, but not on the early returns above.
        e.Handled = true;
    }
}
