/*
 * Lists update states, from idle through checking and downloading to scheduling on exit, plus
 * failure outcomes.
 */
namespace Cylania.Translator.Desktop.UI.ViewModels;

public enum AppUpdatePhase
{
    Idle,
    Checking,
    Available,
    Downloading,
    Downloaded,
    ScheduledOnExit,
    UpToDate,
    CheckFailed,
    DownloadFailed
}
