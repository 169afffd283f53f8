/*
 * Lists the five settings sections: account, license, general, shortcuts and offline.
 */
namespace Cylania.Translator.Desktop.UI.ViewModels;

public enum SettingsSection
{
    Account,
    License,
    General,
    Shortcuts,
    Offline
}
