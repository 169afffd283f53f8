/*
 * Base for view models: it relays the Localizer's Tick change to OnCultureChanged on the UI
 * thread, and it provides UI-thread marshalling.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Cylania.Translator.Desktop.UI.Localization;
using System.ComponentModel;

namespace Cylania.Translator.Desktop.UI.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    protected ViewModelBase()
    {
        // A weak reference keeps the Localizer singleton from holding view models alive. Once the
        // target is collected, the handler removes itself on the next Tick.
        var weakSelf = new WeakReference<ViewModelBase>(this);
        PropertyChangedEventHandler? handler = null;
        handler = (_, e) =>
        {
            if (e.PropertyName != nameof(Localizer.Tick))
            {
                return;
            }

            if (weakSelf.TryGetTarget(out var target))
            {
                PostToUiThread(target.OnCultureChanged);
            }
            else if (handler is not null)
            {
                Localizer.Instance.PropertyChanged -= handler;
            }
        };
        Localizer.Instance.PropertyChanged += handler;
    }

    protected virtual void OnCultureChanged()
    {
    }

    /// <summary>
    /// Runs synchronously on the Avalonia UI thread when called from another thread. It runs inline
    /// when already on the UI thread, when there is no Avalonia application, or when the dispatcher
    /// check throws.
    /// </summary>
    protected static void PostToUiThread(Action action)
    {
        var dispatcher = TryGetUiDispatcherOffUiThread();
        if (dispatcher is not null)
        {
            dispatcher.Invoke(action);
            return;
        }

        action();
    }

    private static Avalonia.Threading.Dispatcher? TryGetUiDispatcherOffUiThread()
    {
        try
        {
            if (Avalonia.Application.Current is null)
            {
                return null;
            }

            return Avalonia.Threading.Dispatcher.UIThread.CheckAccess() ? null : Avalonia.Threading.Dispatcher.UIThread;
        }
        catch
        {
            return null;
        }
    }
}
