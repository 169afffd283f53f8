using CommunityToolkit.Mvvm.Input;

namespace Cylania.Translator.Desktop.UI.ViewModels;

/// <summary>The "How to" window: how to use the app, with the current shortcuts.</summary>
public sealed partial class InformationWindowViewModel : ViewModelBase
{
    public InformationWindowViewModel(ShortcutsSettingsViewModel shortcuts)
    {
        Shortcuts = shortcuts;
    }

    public ShortcutsSettingsViewModel Shortcuts { get; }

    /// <summary>
    /// Raised only by the Close command. This view-model never closes a window itself.
    /// </summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);
}
