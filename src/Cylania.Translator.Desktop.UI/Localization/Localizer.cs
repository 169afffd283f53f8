/*
 * Single change source for localized bindings: Invalidate bumps Tick and raises PropertyChanged,
 * so every binding on Tick re-runs its converter.
 */
using System.ComponentModel;

namespace Cylania.Translator.Desktop.UI.Localization;

public sealed class Localizer : INotifyPropertyChanged
{
    private Localizer() { }

    public static Localizer Instance { get; } = new();

    public int Tick { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Invalidate()
    {
        Tick++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Tick)));
    }
}
