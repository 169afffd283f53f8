using Avalonia;
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using Cylania.Translator.Desktop.UI.Localization;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class SettingsWindow : Window
{
    private partial class XamlClosure_7
    {
        public static object Build_1(IServiceProvider serviceProvider)
        {
            var row = new Border();
            row.Classes.Add("offline-model-row");
            row.BindClass("active", new Binding("IsActive"), null);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 18
            };
            row.Child = grid;

            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            grid.Children.Add(nameText);

            var statusText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusText, 1);
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Bind(Visual.IsVisibleProperty, new Binding("!HasError"));
            statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("AppMutedTextBrush"));
            grid.Children.Add(statusText);

            var errorText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(errorText, 1);
            errorText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            errorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("AppErrorTextBrush"));
            errorText.Bind(ToolTip.TipProperty, new Binding("ErrorDetails"));
            grid.Children.Add(errorText);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            var downloadButton = new Button();
            downloadButton.Classes.Add("offline-model-action");
            downloadButton.Bind(Button.CommandProperty, new Binding("DownloadCommand"));
            downloadButton.Bind(Visual.IsVisibleProperty, new Binding("CanDownload"));
            downloadButton.Bind(ToolTip.TipProperty, new Binding("DownloadToolTip"));
            var downloadIcons = new Panel();
            downloadButton.Content = downloadIcons;

            var downloadIcon = new SymbolIcon
            {
                Symbol = Symbol.ArrowDownload
            };
            downloadIcon.Classes.Add("icon-accent");
            downloadIcon.Bind(Visual.IsVisibleProperty, new Binding("!HasError"));
            downloadIcons.Children.Add(downloadIcon);

            var retryIcon = new SymbolIcon
            {
                Symbol = Symbol.ArrowClockwise
            };
            retryIcon.Classes.Add("icon-accent");
            retryIcon.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            downloadIcons.Children.Add(retryIcon);
            actions.Children.Add(downloadButton);

            var deleteButton = new Button();
            deleteButton.Classes.Add("offline-model-action");
            deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("CanDelete"));
            deleteButton.Bind(ToolTip.TipProperty, new Binding("DeleteToolTip"));
            var deleteIcon = new SymbolIcon
            {
                Symbol = Symbol.Delete
            };
            deleteIcon.Classes.Add("icon-muted");
            deleteButton.Content = deleteIcon;
            actions.Children.Add(deleteButton);

            var cancelButton = new Button();
            cancelButton.Classes.Add("offline-model-action");
            cancelButton.Bind(Button.CommandProperty, new Binding("CancelDownloadCommand"));
            cancelButton.Bind(Visual.IsVisibleProperty, new Binding("IsDownloading"));
            var cancelTip = new LocExtension("VM_Offline_CancelDownload").ProvideValue(serviceProvider);
            if (cancelTip is BindingBase cancelTipBinding)
                cancelButton.Bind(ToolTip.TipProperty, cancelTipBinding);
            else
                ToolTip.SetTip(cancelButton, cancelTip);
            var cancelIcon = new SymbolIcon
            {
                Symbol = Symbol.Dismiss
            };
            cancelIcon.Classes.Add("icon-muted");
            cancelButton.Content = cancelIcon;
            actions.Children.Add(cancelButton);

            var busyIcon = new SymbolIcon
            {
                Symbol = Symbol.ArrowClockwise
            };
            busyIcon.Classes.Add("icon-accent");
            busyIcon.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));
            actions.Children.Add(busyIcon);

            return row;
        }
    }
}
