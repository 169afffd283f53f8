/*
 * Lists file job states: waiting, sending, translating, then completed, error or cancelled.
 */
namespace Cylania.Translator.Desktop.UI.ViewModels;

public enum FileJobStatus
{
    Waiting,
    Sending,
    Translating,
    Completed,
    Error,
    Cancelled
}
