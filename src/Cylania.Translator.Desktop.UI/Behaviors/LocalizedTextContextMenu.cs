/*
 * Gives a TextBox, when its Enable attached property becomes true, a cut, copy, paste and
 * select-all flyout whose labels are bound to Localizer.Tick through LocConverter, so each
 * Invalidate call re-reads the labels in the current UI culture. The static constructor hooks
 * changes to the property, OnEnableChanged builds or removes the flyout, and every opening
 * recomputes which items are enabled from the box's current state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Cylania.Translator.Desktop.UI.Localization;

namespace Cylania.Translator.Desktop.UI.Behaviors;

/// <summary>
/// Attached property that replaces the built-in TextBox context menu with one
/// whose item labels re-evaluate whenever <see cref="Localizer.Tick"/> changes,
/// so the menu reflects the current UI language without being recreated.
/// </summary>
public static class LocalizedTextContextMenu
{
    public static readonly AttachedProperty<bool> EnableProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>(
            "Enable", typeof(LocalizedTextContextMenu));

    public static bool GetEnable(TextBox element) => element.GetValue(EnableProperty);
    public static void SetEnable(TextBox element, bool value) => element.SetValue(EnableProperty, value);

    static LocalizedTextContextMenu()
    {
        // The class handler is registered in the static constructor, which runs before
        // EnableProperty is first read, so it is in place before any TextBox can set the property.
        EnableProperty.Changed.AddClassHandler<TextBox>(OnEnableChanged);
    }

    private static void OnEnableChanged(TextBox textBox, AvaloniaPropertyChangedEventArgs e)
    {
        // Setting the property to false assigns null and drops whatever flyout the box had.
        // Setting it to true again builds a fresh flyout tied to this box.
        textBox.ContextFlyout = e.GetNewValue<bool>() ? BuildFlyout(textBox) : null;
    }

    private static MenuFlyout BuildFlyout(TextBox textBox)
    {
        var cut      = CreateItem("Ctx_Cut",       textBox.Cut,       new KeyGesture(Key.X, KeyModifiers.Control));
        var copy     = CreateItem("Ctx_Copy",      textBox.Copy,      new KeyGesture(Key.C, KeyModifiers.Control));
        var paste    = CreateItem("Ctx_Paste",     textBox.Paste,     new KeyGesture(Key.V, KeyModifiers.Control));
        var selectAll = CreateItem("Ctx_SelectAll", textBox.SelectAll, new KeyGesture(Key.A, KeyModifiers.Control));

        var flyout = new MenuFlyout();
        flyout.Items.Add(cut);
        flyout.Items.Add(copy);
        flyout.Items.Add(paste);
        flyout.Items.Add(new Separator());
        flyout.Items.Add(selectAll);

        // Enabled states are computed at each opening, because the selection, the read-only state
        // and the text can change between openings. For example, a read-only box with a selection
        // enables only Copy, plus Select All if it has text.
        flyout.Opening += (_, _) =>
        {
            var hasSelection = textBox.SelectionStart != textBox.SelectionEnd;
            var isEditable   = !textBox.IsReadOnly;
            cut.IsEnabled       = hasSelection && isEditable;
            copy.IsEnabled      = hasSelection;
            paste.IsEnabled     = isEditable;
            selectAll.IsEnabled = !string.IsNullOrEmpty(textBox.Text);
        };

        return flyout;
    }

    private static MenuItem CreateItem(string key, Action action, KeyGesture gesture)
    {
        // The gesture is only shown beside the label. A click calls the TextBox method directly.
        var item = new MenuItem { InputGesture = gesture };
        item.Bind(MenuItem.HeaderProperty, new Binding(nameof(Localizer.Tick))
        {
            Source    = Localizer.Instance,
            Mode      = BindingMode.OneWay,
            Converter = LocConverter.Instance,
            ConverterParameter = key,
        });
        item.Click += (_, _) => action();
        return item;
    }
}
