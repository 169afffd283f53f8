/*
 * Code-behind for a language picker control: its constructor loads the markup, then stops
 * bring-into-view requests on the full language list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FluentIcons.Avalonia;
using Cylania.Translator.Desktop.UI.Localization;
using Cylania.Translator.Domain.Translation;

namespace Cylania.Translator.Desktop.UI.Views;

public partial class LanguagePickerPopup : UserControl
{
    public LanguagePickerPopup()
    {
        InitializeComponent();
        // Marks direct or tunneling bring-into-view requests on the list as handled, so later
        // handlers that skip handled events ignore them.
        AllLanguagesListBox.AddHandler(RequestBringIntoViewEvent, (_, e) => { e.Handled = true; }, RoutingStrategies.Direct | RoutingStrategies.Tunnel, handledEventsToo: false);
    }
}
