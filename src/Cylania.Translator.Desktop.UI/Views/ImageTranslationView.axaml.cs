/*
 * Lets the user drag image files onto this view and passes them to the view model. The constructor
 * allows dropping on the whole control and attaches the drag-over and drop handlers. Drag-over
 * adds a "dragOver" class to the drop-zone border for styling, and leave and drop remove it. Drop
 * keeps only absolute local paths whose extensions are supported, then calls AddDroppedImages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Cylania.Translator.Desktop.UI.ViewModels;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class ImageTranslationView : UserControl
{
    /// <summary>
    /// May be null if no control named DropZone is found; every use goes through ?. so dragging
    /// still works without it.
    /// </summary>
    private readonly Border? _dropZone;

    public ImageTranslationView()
    {
        InitializeComponent();

        DragDrop.SetAllowDrop(this, true);
        // Including Bubble lets drags over child controls reach this handler as well.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        _dropZone = this.FindControl<Border>("DropZone");
        if (_dropZone is not null)
            _dropZone.AddHandler(DragDrop.DragLeaveEvent, OnDropZoneLeave, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Drags that carry no files get None, so no drop is offered.
        if (e.DataTransfer.Contains(Avalonia.Input.DataFormat.File))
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
        if (DataContext is not ImageTranslationViewModel vm)
            return;

        if (!e.DataTransfer.Contains(Avalonia.Input.DataFormat.File))
            return;

        var files = e.DataTransfer.TryGetFiles();
        if (files == null)
            return;

        // Non-absolute URIs become null and are removed. Extensions compare case-insensitively, so
        // "scan.PNG" passes when ".png" is listed.
        var localPaths = files
            .Select(f => f.Path?.IsAbsoluteUri == true ? f.Path.LocalPath : null)
            .Where(p => p is not null)
            .Cast<string>()
            .Where(p => ImageTranslationViewModel.SupportedExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
            .ToList();

        // When no file qualifies, the event is left unhandled.
        if (localPaths.Count == 0)
            return;

        vm.AddDroppedImages(localPaths);
        e.Handled = true;
    }
}
